/*
 * The 64-pixel-high bar across the top of the window: a larger title and a close button that
 * raises onClickClose, on a lighter background than the panels.
 */
using System;
using System.Drawing;

namespace SelviFen.Scripts.App.Controls
{
    public class TitleBar : AppControl
    {
        public event Action onClickClose;

        public TitleBar() : base(64)
        {
            BackColor = Color.FromArgb(36, 36, 36);
            AddLabel("AlraNo Diagnostic Tool", new Rectangle(24, 20, 560, 28)).Font = new Font(FontFamily.GenericSansSerif, 14f);
            AddButton("X", new Rectangle(656, 12, 40, 40), () => onClickClose?.Invoke());
        }
    }
}
