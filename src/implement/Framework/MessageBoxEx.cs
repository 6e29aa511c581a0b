using System.Windows.Forms;

namespace implement.Framework
{
    public static class MessageBoxEx
    {
        /// <summary>
        /// A message box owned by owner, so it stays above the tool's window.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
            MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
