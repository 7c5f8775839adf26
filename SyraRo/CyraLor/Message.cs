using System.Windows.Forms;

namespace CyraLor
{
    /// <summary>
    /// The engine's message box.
    /// </summary>
    public static class Message
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }
    }
}
