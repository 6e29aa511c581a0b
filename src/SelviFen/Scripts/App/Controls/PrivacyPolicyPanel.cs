/*
 * Shows what the diagnosis gathers and where it is written, and asks for agreement. Agree raises
 * onClickAgree and Cancel raises onClickCancel, and each does nothing without a subscriber. The
 * panel starts nothing by itself.
 */
using System;
using System.Drawing;

namespace SelviFen.Scripts.App.Controls
{
    public class PrivacyPolicyPanel : AppControl
    {
        private const string PolicyText =
            "To find out why the game does not run well, this tool gathers:\r\n\r\n" +
            "- System: this device's ID, the OS version, the processor, memory, disk and video memory, " +
            "the system's hardware and network information (WMI) and a DirectX diagnostic report.\r\n" +
            "- Installation: the game's files, checked against the launcher's signed file list, and files in use.\r\n" +
            "- Crash dumps and the game's and the launcher's log files.\r\n\r\n" +
            "Everything is written to a folder on this computer, which you can open when the tool is done. " +
            "Do you agree to start the diagnosis?";

        public event Action onClickAgree;
        public event Action onClickCancel;

        public PrivacyPolicyPanel() : base(456)
        {
            // The label is 320 pixels high and ends at y = 344, above the buttons at y = 380.
            AddLabel(PolicyText, new Rectangle(40, 24, 640, 320));
            AddButton("Agree", new Rectangle(400, 380, 130, 40), () => onClickAgree?.Invoke());
            AddButton("Cancel", new Rectangle(550, 380, 130, 40), () => onClickCancel?.Invoke());
        }
    }
}
