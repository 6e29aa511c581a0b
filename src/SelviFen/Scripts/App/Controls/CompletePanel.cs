/*
 * A 456-pixel-high panel that shows the finished run's result in a read-only, scrollable text box
 * under a fixed heading. DisplayResult replaces the whole text, and its button raises
 * onClickOpenFolder.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelviFen.Scripts.App.Controls
{
    public class CompletePanel : AppControl
    {
        public event Action onClickOpenFolder;

        private readonly TextBox _resultText = new TextBox
        {
            Bounds = new Rectangle(40, 64, 640, 290),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(32, 32, 32),
            ForeColor = Color.White,
        };

        public CompletePanel() : base(456)
        {
            AddLabel("The diagnosis is complete.", new Rectangle(40, 24, 640, 28));
            Controls.Add(_resultText);
            // With no subscriber, the ?. makes a click do nothing instead of throwing.
            AddButton("Open folder", new Rectangle(550, 380, 130, 40), () => onClickOpenFolder?.Invoke());
        }

        public void DisplayResult(string message)
        {
            _resultText.Text = message;
        }
    }
}
