/*
 * Exercises the LanvoTix side of the program: the file list view model, signing a PDF into a .sgn
 * file and verifying it, the licence request and activation of LanvoTix.LMSLicense, and the
 * user-information form from loading to submission. LmsState.Reset runs in both the constructor
 * and Dispose, so each test starts and ends with no stored or cached licence. The form test seeds
 * a registry key and points mail at a local SMTP stub through environment variables, then undoes
 * both in its finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanvoTix;
using LanvoTix.Commands;
using LanvoTix.ViewModels;
using LMS;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another; every class in "licence" touches
    /// the same licence stores, registry keys and environment variables, so they must not overlap.
    /// </summary>
    [Collection("licence")]
    public class LanvoTixTests : IDisposable
    {
        public LanvoTixTests() { LmsState.Reset(); }
        public void Dispose() { LmsState.Reset(); }

        [Fact]
        public void FileViewModel_AddsByExtension_DeleteRemovesTheSelected()
        {
            var model = new FileViewModel();
            // Nine paths go in but only seven entries come out, typed 1 to 7 in insertion order:
            // the .exe and the extensionless path are skipped, while the upper-case .PDF is kept.
            foreach (string file in new[] { "/d/a.PDF", "/d/b.docx", "/d/c.xls", "/d/d.pptx", "/d/e.jpg", "/d/f.txt", "/d/g.sgn", "/d/h.exe", "/d/noext" })
                model.Add(file);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, model.Files.Select(f => f.FileType));
            // Name keeps only the last path segment.
            Assert.Equal("a.PDF", model.Files[0].Name);

            // With nothing selected the delete command cannot execute; selecting any item enables
            // it.
            Assert.False(model.FileItemDeleteCmd.CanExecute(null));
            model.Files[1].IsSelected = true;
            model.Files[3].IsSelected = true;
            Assert.True(model.FileItemDeleteCmd.CanExecute(null));
            // Execute removes every selected entry, here b.docx at index 1 and d.pptx at index 3,
            // and keeps the other five in their order.
            model.FileItemDeleteCmd.Execute(null);
            Assert.Equal(new[] { "a.PDF", "c.xls", "e.jpg", "f.txt", "g.sgn" }, model.Files.Select(f => f.Name));
        }

        [Fact]
        public void Signature_SignThenVerify_ChangedFileFails()
        {
            var certificate = TestCert.Make("CN=Sgn Signer").ToX509Certificate2();
            string pdf = TempFiles.Write(Engine.Pdf(), ".pdf");
            // SignPDF writes the signed result to the path in its third argument and leaves the
            // error string empty on success; Verify then reads that file back.
            Assert.True(Signature.SignPDF(pdf, certificate, pdf + ".sgn", out string error));
            Assert.Equal(string.Empty, error);
            Assert.True(Signature.Verify(pdf + ".sgn", out error));

            byte[] sgn = File.ReadAllBytes(pdf + ".sgn");
            // Locates the first "%PDF" marker in the .sgn bytes and flips the low bit of the byte
            // five positions after it, so the PDF data no longer matches its signature; First
            // throws if no marker exists.
            int at = Enumerable.Range(0, sgn.Length - 4).First(i => sgn[i] == '%' && sgn[i + 1] == 'P' && sgn[i + 2] == 'D' && sgn[i + 3] == 'F');
            sgn[at + 5] ^= 1;
            File.WriteAllBytes(pdf + ".sgn", sgn);
            Assert.False(Signature.Verify(pdf + ".sgn", out error));
            Assert.False(string.IsNullOrEmpty(error));
            // A missing input file gives false and an error message rather than an exception.
            Assert.False(Signature.SignPDF(pdf + ".missing", certificate, pdf + ".x.sgn", out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void LMSLicense_RequestDecrypts_ActivationIsRefused()
        {
            var lms = LanvoTix.LMSLicense.GetInstance();
            var client = new Client { Name = "Office User", Company = "Firm", Email = "u@firm.example", Id = "1234567", Phone = "0501234567" };
            Assert.Equal(LMSResult.Success, lms.Generate(client, out string request));
            // The request is encrypted with the product id, so decrypting with that id and parsing
            // the JSON recovers the client's name and the product id.
            var back = LmsState.FromJson<LMSRequest>(Encryptor.Decrypt(request, LanvoTix.LMSLicense._productId));
            Assert.Equal("Office User", back.Name);
            Assert.Equal(LanvoTix.LMSLicense._productId, back.ProdoctID);

            var response = new UsageInformation { CreationTime = DateTime.UtcNow, ExpirationTime = DateTime.UtcNow.AddYears(1), Hash = back.Hash, Signature = Convert.ToBase64String(new byte[256]) };
            // A response whose signature is 256 zero bytes is refused with Invalid_License, while
            // text that cannot be decrypted at all gives General_Error.
            Assert.Equal(LMSResult.Invalid_License, lms.Activate(Encryptor.Encrypt(Json.Serialize(response), LanvoTix.LMSLicense._productId)));
            Assert.Equal(LMSResult.General_Error, lms.Activate("%%%"));
        }

        /// <summary>
        /// Reads a private instance field of a form by name through reflection; a wrong name makes
        /// GetField return null so GetValue throws, and a wrong type fails the cast.
        /// </summary>
        static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void UserInformation_LoadsValidatesSavesAndSubmits()
        {
            // CreateSubKey opens the key if it already exists; the seeded company and email are
            // values the form's validation rejects, while the other fields pass.
            var details = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("TorreliaUserInformation");
            details.SetValue("CompanyName", "Ac");
            details.SetValue("FullName", "Dana Levi");
            details.SetValue("ID", "12345678");
            details.SetValue("Phone", "0501234567");
            details.SetValue("Email", "not an email");
            details.Close();

            var server = new SmtpStub.SmtpServer(0);
            server.Start();
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // The submission is expected to take its SMTP host and port from these variables, so
            // the request reaches the stub, which was built with port 0 and reports its own Port.
            Environment.SetEnvironmentVariable("LMS_SMTP_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("LMS_SMTP_PORT", server.Port.ToString());
            try
            {
                var form = new LanvoTix.license.UserInformation();
                form.Show();
                Assert.Equal("Ac", Field<TextBox>(form, "CompanyNametextBox").Text);
                Assert.Equal("Dana Levi", Field<TextBox>(form, "FullNametextBox").Text);

                // With invalid fields, Save only marks their labels dark red and leaves valid ones
                // black; nothing is recorded as finished and no mail is sent.
                Field<Button>(form, "SaveButton").PerformClick();
                Assert.Equal(Color.DarkRed, Field<Label>(form, "CompanyNameLabel").ForeColor);
                Assert.Equal(Color.DarkRed, Field<Label>(form, "Emaillabel").ForeColor);
                Assert.Equal(Color.Black, Field<Label>(form, "FullNamelabel").ForeColor);
                Assert.False(LanvoTix.license.UserInformation.IsFinishToFill());
                Assert.Empty(server.Received);

                // The padded company name is read back trimmed after the successful save.
                Field<TextBox>(form, "CompanyNametextBox").Text = " Acme Ltd ";
                Field<TextBox>(form, "EmailtextBox").Text = "dana@acme.example";
                // the result message box is closed as soon as it opens
                string shown = null;
                // A Windows Forms timer ticks on the UI thread, and the result window's modal loop
                // keeps that thread pumping messages while PerformClick blocks, so the tick can
                // close the window and let the click return.
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                closer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot because closing a form removes it from
                    // Application.OpenForms during the loop; every visible form other than the
                    // main one has its controls' text kept in shown.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                        if (open != form && open.Visible)
                        {
                            shown = string.Join(" ", open.Controls.Cast<Control>().Select(c => c.Text));
                            open.Close();
                        }
                };
                closer.Start();
                Field<Button>(form, "SaveButton").PerformClick();
                closer.Stop();
                Assert.NotNull(shown);

                // A successful save marks the details finished, stores the trimmed company, sends
                // exactly one mail carrying the full name, and disposes the form.
                Assert.True(LanvoTix.license.UserInformation.IsFinishToFill());
                Assert.Equal("Acme Ltd", LanvoTix.license.UserInformation.GetClientDetails().Company);
                var mail = Assert.Single(server.Received);
                Assert.Contains("Dana Levi", mail.Data);
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // Cleanup runs even on failure: the stub stops, both variables are cleared, and
                // the seeded key is removed without an error if it is already gone.
                server.Stop();
                Environment.SetEnvironmentVariable("LMS_SMTP_HOST", null);
                Environment.SetEnvironmentVariable("LMS_SMTP_PORT", null);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("TorreliaUserInformation", false);
            }
        }
    }
}
