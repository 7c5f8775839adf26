/*
 * Shows a deactivation code, passed in through SetDeactivation, in a rich text box. The user can
 * write that text to a chosen file or close the form.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CyraLor
{
    public partial class DeactivationForm : Form
    {
        /// <summary>
        /// Call this after construction, because the text box exists only once InitializeComponent
        /// has run.
        /// </summary>
        public void SetDeactivation(string deactivationCode)
        {
            deactivationBox.Text = deactivationCode;
        }
        public DeactivationForm()
        {
            InitializeComponent();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Text files *.txt | *.txt";
            // The file is written only when the user confirms the dialog, and an existing file at
            // the chosen path is overwritten.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                File.WriteAllText(sfd.FileName, deactivationBox.Text);
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
