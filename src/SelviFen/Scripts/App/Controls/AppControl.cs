using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelviFen.Scripts.App.Controls
{
    /// <summary>
    /// A part of AppForm's 720x520 borderless window, built in code: the title bar across the top,
    /// the panels below it at y = 64.
    /// </summary>
    public abstract class AppControl : UserControl
    {
        protected AppControl(int height)
        {
            Size = new Size(720, height);
            BackColor = Color.FromArgb(20, 20, 20);
            ForeColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 10f);
        }

        /// <summary>
        /// The tool is exiting: the control takes no more input.
        /// </summary>
        public void OnProcessExit()
        {
            Enabled = false;
        }

        protected Button AddButton(string text, Rectangle bounds, Action onClick)
        {
            var button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(48, 48, 48) };
            button.Click += (sender, args) => onClick();
            Controls.Add(button);
            return button;
        }

        protected Label AddLabel(string text, Rectangle bounds)
        {
            var label = new Label { Text = text, Bounds = bounds };
            Controls.Add(label);
            return label;
        }
    }
}
