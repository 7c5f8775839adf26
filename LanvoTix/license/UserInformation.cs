/*
 * Shows a form for five licence-request details, which are kept as string values under one subkey
 * of the current user's registry hive. The constructor loads the saved values into the text boxes.
 * The button click trims them, checks every field, marks the labels of failing ones, writes all
 * five values, then has LMSLicense submit a request built by GetClientDetails from the registry,
 * and shows one of two messages. The static GetClientDetails and IsFinishToFill let other code
 * read and check the saved details without opening the form. Read and Write are the only members
 * that touch the registry.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using NLog;
using CyraLor;
using System.Net.Mail;
using LMS;

namespace LanvoTix.license
{
    /// <summary>
    /// Collects the licence details, keeps them per Windows user under HKEY_CURRENT_USER, and
    /// submits them as a licence request.
    /// </summary>
    public class UserInformation : Form
    {
#region Members
        /// <summary>
        /// This subkey name is shared by Read and Write, and so by every static check. Renaming it
        /// makes earlier saved details unreadable.
        /// </summary>
        private static String UserInformation_KEY = "TorreliaUserInformation";
        private static Logger logger = LogManager.GetLogger("UserInformation");

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel NewLicenseTableLayoutPanel;
        private System.Windows.Forms.Label CompanyNameLabel;
        private System.Windows.Forms.Button SaveButton;
        private System.Windows.Forms.TextBox CompanyNametextBox;
        private System.Windows.Forms.TextBox FullNametextBox;
        private System.Windows.Forms.TextBox IDtextBox;
        private System.Windows.Forms.TextBox PhonetextBox;
        private System.Windows.Forms.TextBox EmailtextBox;
        private System.Windows.Forms.Label FullNamelabel;
        private System.Windows.Forms.Label IDlabel;
        private System.Windows.Forms.Label Phonelabel;
        private System.Windows.Forms.Label Emaillabel;
        private System.Windows.Forms.Label UserInformationlabel;
        private System.Windows.Forms.Label MsgToActivateLicenselabel;
#endregion

        public UserInformation()
        {
            InitializeComponent();

            // The fields are filled from the saved details. On first run they come up empty,
            // because Read returns null or String.Empty.
            UIUpdated();
        }

      

#region Private Member Functions

        /// <summary>
        /// Assigning null to a TextBox's Text shows an empty box, so values missing from the
        /// registry need no special handling here.
        /// </summary>
        private void UIUpdated()
        {
            CompanyNametextBox.Text = Read("CompanyName");
            FullNametextBox.Text = Read("FullName");
            IDtextBox.Text = Read("ID");
            PhonetextBox.Text = Read("Phone");
            EmailtextBox.Text = Read("Email");
        }

        private void ImportFromFileButton_Click(object sender, EventArgs e)
        {
            // Trimming comes before validation, so the length rules count only real characters.
            // The trimmed text is also what gets stored.
            CompanyNametextBox.Text = CompanyNametextBox.Text.Trim();
            FullNametextBox.Text = FullNametextBox.Text.Trim();
            IDtextBox.Text = IDtextBox.Text.Trim();
            PhonetextBox.Text = PhonetextBox.Text.Trim();
            EmailtextBox.Text = EmailtextBox.Text.Trim();

            // IsValid has already highlighted every bad field, and nothing is written or sent in
            // that case.
            if (!IsValid())
                return;

            // The values must be written before submitting, because GetClientDetails reads from
            // the registry, not from the text boxes.
            Write("CompanyName", CompanyNametextBox.Text);
            Write("FullName", FullNametextBox.Text);
            Write("ID", IDtextBox.Text);
            Write("Phone", PhonetextBox.Text);
            Write("Email", EmailtextBox.Text);
            String MessageOK = "הבקשה נשלחה בהצלחה";
            String MessageFalse = "לצורך קבלת הרשיון, ייצא את קובץ הבקשה עם הפרטים שלך ושלח אותם במייל הבא לתמיכה support@helpdesk.example";
            // The boolean that SubmitLicenseRequest returns chooses the message: true shows
            // MessageOK and false shows MessageFalse.
            CyraLor.Message.Show(LMSLicense.GetInstance().SubmitLicenseRequest(GetClientDetails()) ? MessageOK : MessageFalse);
            // The form closes after either outcome, so a failed request still leaves the details
            // saved.
            this.Dispose();
        }

        #endregion


        #region Public Member Functions

        /// <summary>
        /// Returns the last saved values, so unsaved edits in an open form are not included.
        /// </summary>
        public static Client GetClientDetails()
        {
            // Each property may be null when its value is absent, or empty when the subkey is
            // missing, because Read is called once per field with no checks. IsFinishToFill
            // reports whether these same values pass the form's rules.
            return new Client() {Company = Read("CompanyName"), Name = Read("FullName"), Id = Read("ID"), Phone = Read("Phone"), Email = Read("Email") };
        }

        /// <summary>
        /// Applies the same rules as IsValid to the saved values. Both must change together.
        /// </summary>
        public static bool IsFinishToFill()
        {
            string CompanyName = Read("CompanyName");
            string FullName = Read("FullName");
            string ID = Read("ID");
            string Phone = Read("Phone");
            string Email = Read("Email");
            // n and phoneNumber exist only as out targets for TryParse. The parsed numbers are
            // discarded and only the text is kept.
            int n = 0;
            long phoneNumber = 0;

            if (String.IsNullOrEmpty(CompanyName) || CompanyName.Length < 3)
                return false;
            if (String.IsNullOrEmpty(FullName) || FullName.Length < 5)
                return false;
            // The ID must fit an int. For example, "123456" passes, but "9999999999" has 10
            // characters and still fails because it exceeds 2147483647.
            if (String.IsNullOrEmpty(ID) || ID.Length < 6 || ID.Length > 10 || !(int.TryParse(ID, out n)))
                return false;
            // long.TryParse accepts a leading sign, so "+1234567" passes. Leading zeros are kept
            // in the stored text.
            if (String.IsNullOrEmpty(Phone) || Phone.Length < 8 || Phone.Length > 15 || !(long.TryParse(Phone, out phoneNumber)))
                return false;
            // A null Email reaches IsValidEmail, where the MailAddress constructor throws and the
            // catch returns false.
            if (!IsValidEmail(Email))
                return false;
            return true;
        }

        #endregion

        #region coordination private member function
        /// <summary>
        /// Returns its argument, so a caller can set Valid and change the label's look in one
        /// assignment.
        /// </summary>
        private bool SetValid(Label Label, bool Valid)
        {
            // Both branches build a new Font with the same face and size, so only the weight and
            // colour differ between the valid and invalid looks.
            if (Valid)
            {
                Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
                Label.ForeColor = System.Drawing.Color.Black;
            }
            else
            {
                Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
                Label.ForeColor = System.Drawing.Color.DarkRed;
            }

            return Valid;
        }

        /// <summary>
        /// Every label is reset first, so a field corrected since the last attempt loses its
        /// highlight.
        /// </summary>
        private bool IsValid()
        {
            SetValid(CompanyNameLabel, true);
            SetValid(FullNamelabel, true);
            SetValid(IDlabel, true);
            SetValid(Phonelabel, true);
            SetValid(Emaillabel, true);

            bool Valid = true;

            int n = 0;
            long phoneNumber = 0;
            // There is no early return, so every failing field is marked, not just the first.
            if (String.IsNullOrEmpty(CompanyNametextBox.Text) || CompanyNametextBox.Text.Length < 3)
                Valid = SetValid(CompanyNameLabel, false);
            if (String.IsNullOrEmpty(FullNametextBox.Text) || FullNametextBox.Text.Length < 5)
                Valid = SetValid(FullNamelabel, false);
            // This is the same ID rule as in IsFinishToFill: 6 to 10 characters that int.TryParse
            // accepts. For example, "12345" fails on length and "12a456" fails on parsing.
            if (String.IsNullOrEmpty(IDtextBox.Text) || IDtextBox.Text.Length < 6 || IDtextBox.Text.Length > 10 || !(int.TryParse(IDtextBox.Text, out n)))
                Valid = SetValid(IDlabel, false);
            // The phone must be 8 to 15 characters and parse as a long. For example, "555-12345"
            // fails because the hyphen makes long.TryParse return false.
            if (String.IsNullOrEmpty(PhonetextBox.Text) || PhonetextBox.Text.Length < 8 || PhonetextBox.Text.Length > 15 || !(long.TryParse(PhonetextBox.Text, out phoneNumber)))
                Valid = SetValid(Phonelabel, false);
            if (!IsValidEmail(EmailtextBox.Text))
                Valid = SetValid(Emaillabel, false);

            return Valid;
        }

        /// <summary>
        /// Rejects anything MailAddress cannot parse, including null and empty strings, which make
        /// its constructor throw.
        /// </summary>
        private static bool IsValidEmail(String email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                // The equality check also rejects input that MailAddress accepts but reshapes,
                // such as a name followed by an address in angle brackets, whose Address property
                // holds only the bracketed part.
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Register functions
        /// <summary>
        /// Returns null when the value is absent. Returns String.Empty when the subkey is missing
        /// or cannot be read.
        /// </summary>
        private static String Read(String fromKey)
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when the subkey does not
                // exist. Calling GetValue on that null throws, and the catch turns it into
                // String.Empty. A value stored as a non-string registry type becomes null through
                // the as cast.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserInformation_KEY))
                    return key.GetValue(fromKey) as String;
            }
            catch
            {
                return String.Empty;
            }
        }

        private static void Write(String fromKey, String value)
        {
            // CreateSubKey opens the subkey writable and creates it on first use. There is no
            // catch here, so a registry failure throws out of the click handler before anything is
            // submitted.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(UserInformation_KEY);
            key.SetValue(fromKey, value);
            key.Close();
        }
        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a two-column grid with labels in column 0 and text boxes in column 1. Company
        /// name sits in row 0, the section heading in row 1, and the other fields in rows 2 to 5.
        /// Text box TabIndex values 1 to 5, then the button at 6, set the tab order. The Click
        /// hookup routes the button to ImportFromFileButton_Click, the only method that saves.
        /// </summary>
        private void InitializeComponent()
        {
            this.NewLicenseTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.CompanyNameLabel = new System.Windows.Forms.Label();
            this.CompanyNametextBox = new System.Windows.Forms.TextBox();
            this.FullNametextBox = new System.Windows.Forms.TextBox();
            this.IDtextBox = new System.Windows.Forms.TextBox();
            this.PhonetextBox = new System.Windows.Forms.TextBox();
            this.EmailtextBox = new System.Windows.Forms.TextBox();
            this.FullNamelabel = new System.Windows.Forms.Label();
            this.IDlabel = new System.Windows.Forms.Label();
            this.Phonelabel = new System.Windows.Forms.Label();
            this.Emaillabel = new System.Windows.Forms.Label();
            this.UserInformationlabel = new System.Windows.Forms.Label();
            this.SaveButton = new System.Windows.Forms.Button();
            this.MsgToActivateLicenselabel = new System.Windows.Forms.Label();
            this.NewLicenseTableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // NewLicenseTableLayoutPanel
            // 
            this.NewLicenseTableLayoutPanel.BackColor = System.Drawing.Color.Transparent;
            this.NewLicenseTableLayoutPanel.ColumnCount = 2;
            this.NewLicenseTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 28.90792F));
            this.NewLicenseTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 71.09208F));
            this.NewLicenseTableLayoutPanel.Controls.Add(this.CompanyNameLabel, 0, 0);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.CompanyNametextBox, 1, 0);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.FullNametextBox, 1, 2);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.IDtextBox, 1, 3);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.PhonetextBox, 1, 4);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.EmailtextBox, 1, 5);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.FullNamelabel, 0, 2);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.IDlabel, 0, 3);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.Phonelabel, 0, 4);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.Emaillabel, 0, 5);
            this.NewLicenseTableLayoutPanel.Controls.Add(this.UserInformationlabel, 0, 1);
            this.NewLicenseTableLayoutPanel.Location = new System.Drawing.Point(17, 81);
            this.NewLicenseTableLayoutPanel.Margin = new System.Windows.Forms.Padding(4);
            this.NewLicenseTableLayoutPanel.Name = "NewLicenseTableLayoutPanel";
            this.NewLicenseTableLayoutPanel.RowCount = 7;
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 63.93443F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 36.06557F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 33F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.NewLicenseTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.NewLicenseTableLayoutPanel.Size = new System.Drawing.Size(581, 283);
            this.NewLicenseTableLayoutPanel.TabIndex = 21;
            // 
            // CompanyNameLabel
            // 
            this.CompanyNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.CompanyNameLabel.Location = new System.Drawing.Point(4, 0);
            this.CompanyNameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CompanyNameLabel.Name = "CompanyNameLabel";
            this.CompanyNameLabel.Size = new System.Drawing.Size(159, 28);
            this.CompanyNameLabel.TabIndex = 1;
            this.CompanyNameLabel.Text = "Company name:";
            this.CompanyNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CompanyNametextBox
            // 
            this.CompanyNametextBox.Location = new System.Drawing.Point(171, 4);
            this.CompanyNametextBox.Margin = new System.Windows.Forms.Padding(4);
            this.CompanyNametextBox.Name = "CompanyNametextBox";
            this.CompanyNametextBox.Size = new System.Drawing.Size(404, 22);
            this.CompanyNametextBox.TabIndex = 1;
            // 
            // FullNametextBox
            // 
            this.FullNametextBox.Location = new System.Drawing.Point(171, 111);
            this.FullNametextBox.Margin = new System.Windows.Forms.Padding(4);
            this.FullNametextBox.Name = "FullNametextBox";
            this.FullNametextBox.Size = new System.Drawing.Size(404, 22);
            this.FullNametextBox.TabIndex = 2;
            // 
            // IDtextBox
            // 
            this.IDtextBox.Location = new System.Drawing.Point(171, 145);
            this.IDtextBox.Margin = new System.Windows.Forms.Padding(4);
            this.IDtextBox.Name = "IDtextBox";
            this.IDtextBox.Size = new System.Drawing.Size(404, 22);
            this.IDtextBox.TabIndex = 3;
            // 
            // PhonetextBox
            // 
            this.PhonetextBox.Location = new System.Drawing.Point(171, 178);
            this.PhonetextBox.Margin = new System.Windows.Forms.Padding(4);
            this.PhonetextBox.Name = "PhonetextBox";
            this.PhonetextBox.Size = new System.Drawing.Size(404, 22);
            this.PhonetextBox.TabIndex = 4;
            // 
            // EmailtextBox
            // 
            this.EmailtextBox.Location = new System.Drawing.Point(171, 214);
            this.EmailtextBox.Margin = new System.Windows.Forms.Padding(4);
            this.EmailtextBox.Name = "EmailtextBox";
            this.EmailtextBox.Size = new System.Drawing.Size(404, 22);
            this.EmailtextBox.TabIndex = 5;
            // 
            // FullNamelabel
            // 
            this.FullNamelabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.FullNamelabel.Location = new System.Drawing.Point(4, 107);
            this.FullNamelabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.FullNamelabel.Name = "FullNamelabel";
            this.FullNamelabel.Size = new System.Drawing.Size(159, 28);
            this.FullNamelabel.TabIndex = 11;
            this.FullNamelabel.Text = "  Full name:";
            this.FullNamelabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // IDlabel
            // 
            this.IDlabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.IDlabel.Location = new System.Drawing.Point(4, 141);
            this.IDlabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.IDlabel.Name = "IDlabel";
            this.IDlabel.Size = new System.Drawing.Size(159, 28);
            this.IDlabel.TabIndex = 12;
            this.IDlabel.Text = "  ID:";
            // 
            // Phonelabel
            // 
            this.Phonelabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.Phonelabel.Location = new System.Drawing.Point(4, 174);
            this.Phonelabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Phonelabel.Name = "Phonelabel";
            this.Phonelabel.Size = new System.Drawing.Size(159, 28);
            this.Phonelabel.TabIndex = 13;
            this.Phonelabel.Text = "  Phone:";
            this.Phonelabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Emaillabel
            // 
            this.Emaillabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.Emaillabel.Location = new System.Drawing.Point(4, 210);
            this.Emaillabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Emaillabel.Name = "Emaillabel";
            this.Emaillabel.Size = new System.Drawing.Size(159, 28);
            this.Emaillabel.TabIndex = 14;
            this.Emaillabel.Text = "  Email:";
            this.Emaillabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // UserInformationlabel
            // 
            this.UserInformationlabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.UserInformationlabel.Location = new System.Drawing.Point(4, 69);
            this.UserInformationlabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.UserInformationlabel.Name = "UserInformationlabel";
            this.UserInformationlabel.Size = new System.Drawing.Size(159, 27);
            this.UserInformationlabel.TabIndex = 10;
            this.UserInformationlabel.Text = "User information";
            this.UserInformationlabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // SaveButton
            // 
            this.SaveButton.BackColor = System.Drawing.Color.Transparent;
            this.SaveButton.FlatAppearance.BorderSize = 0;
            this.SaveButton.ForeColor = System.Drawing.Color.Black;
            this.SaveButton.Location = new System.Drawing.Point(213, 399);
            this.SaveButton.Margin = new System.Windows.Forms.Padding(4);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(200, 30);
            this.SaveButton.TabIndex = 6;
            this.SaveButton.Text = "בקש רישיון";
            this.SaveButton.UseVisualStyleBackColor = false;
            this.SaveButton.Click += new System.EventHandler(this.ImportFromFileButton_Click);
            // 
            // MsgToActivateLicenselabel
            // 
            this.MsgToActivateLicenselabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.MsgToActivateLicenselabel.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.MsgToActivateLicenselabel.Location = new System.Drawing.Point(13, 11);
            this.MsgToActivateLicenselabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.MsgToActivateLicenselabel.Name = "MsgToActivateLicenselabel";
            this.MsgToActivateLicenselabel.Size = new System.Drawing.Size(585, 28);
            this.MsgToActivateLicenselabel.TabIndex = 15;
            this.MsgToActivateLicenselabel.Text = "MsgToActivateLicense";
            this.MsgToActivateLicenselabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // UserInformation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(615, 443);
            this.Controls.Add(this.MsgToActivateLicenselabel);
            this.Controls.Add(this.NewLicenseTableLayoutPanel);
            this.Controls.Add(this.SaveButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "UserInformation";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "User Information";
            this.NewLicenseTableLayoutPanel.ResumeLayout(false);
            this.NewLicenseTableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
