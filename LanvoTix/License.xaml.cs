/*
 * Drives the licence dialog. On opening it shows an encrypted request for the user to copy. On OK
 * it activates the pasted response and accepts it only if a licence then reads back with an
 * expiration time later than the local clock. The status line is set on load from the same
 * expiration check.
 */
using Microsoft.Win32;
using MahApps.Metro.Controls;
using NLog;
using System;
using System.Windows;
using System.Windows.Media;



namespace LanvoTix
{
    /// <summary>
    /// Interaction logic for License.xaml
    /// </summary>
    public partial class License
    {


        /// <summary>
        /// One shared LMSLicense used by the static helpers below.
        /// </summary>
        public static LMSLicense LMSLicense = LMSLicense.GetInstance();

        private static ILogger log = LogManager.GetLogger("License");

        public License()
        {
            InitializeComponent();

            string license;
            // The result is not checked; on failure Generate leaves the text empty.
            LMSLicense.Generate(LanvoTix.license.UserInformation.GetClientDetails(), out license);
            txtLicenseRequest.Text = license;
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtLicenseRequest.Text);
        }

        /// <summary>
        /// Handles both Cancel and OK; an empty response closes the dialog as cancelled.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnCancel)
                DialogResult = false;
            else if (sender == btnOK)
            {
                if (string.IsNullOrWhiteSpace(txtLicenseResponse.Text))
                    DialogResult = false;
                else
                {
                    try
                    {
                        //Check if it base64, if not will go to "catch"
                        Convert.FromBase64String(txtLicenseResponse.Text);
                    }
                    catch
                    {
                        MessageBox.Show("רשיון לא תקין");
                        return;
                    }
                    // The result of Activate is ignored, and success is judged by reading the
                    // stored licence back.
                    WriteLicense(txtLicenseResponse.Text);
                    if (!DoesLicenseExists(out DateTime time))
                    {

                        MessageBox.Show("רשיון לא תקין");
                        return;
                    }
                    // Compared with local time, not with Helpers.GetTime.
                    if (time < DateTime.Now)
                    {
                        MessageBox.Show("רשיון לא בתוקף");
                        return;
                    }
                    DialogResult = true;
                }
            }
        }

        public static bool DoesLicenseExists(out DateTime expireDate)
        {
            return LMSLicense.GetExpirationTime(out expireDate) == LMSResult.Success;

        }

        public static void WriteLicense(string text)
        {
            LMSLicense.Activate(text);
        }


        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DoesLicenseExists(out DateTime time) || time < DateTime.Now)
            {
                lblLicenseStatus.Text = "רשיון לא קיים או לא בתוקף";
                lblLicenseStatus.Foreground = Brushes.Red;
                return;
            }

            lblLicenseStatus.Text = $"רשיון פעיל בתוקף עד {time.ToString("dd/MM/yyyy")}";
            lblLicenseStatus.Foreground = Brushes.Green;
        }
    }
}
