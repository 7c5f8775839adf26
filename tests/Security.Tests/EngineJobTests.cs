/*
 * Drives the signing engine through detached, PDF-envelope, folder-watch and password paths.
 * Engine.Load returns the engine assembly, Engine.WorkFolder runs before any profile is saved, and
 * each call then looks up the saved profile XML objects by name. Calls return a Result code and
 * fill a byte array passed by ref. The tests check that array with Signer, SyraRo.CMS,
 * DocSignTests.Verifies or the text report of Engine.PdfSig. Tests in the shared licence
 * collection never run in parallel with one another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using CyraLor;
using NorroBex;
using NorroBex.Classes;
using Xunit;

namespace Security.Tests
{
    [Collection("licence")]
    public class EngineJobTests
    {
        /// <summary>
        /// Saves a detached profile that names the certificate by thumbprint; position selects the
        /// output form checked in the test.
        /// </summary>
        static DetachedProfileXML Detached(string name, X509Certificate2 certificate, string position)
        {
            var profile = new DetachedProfileXML { ProfileName = name, ProfileType = "detached", certificate = certificate.Thumbprint, signaturePosition = position };
            profile.Save();
            return profile;
        }

        [Fact]
        public void SignDetached_ByProfileEachPosition_AndById()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            // AddToStore returns the installed certificate, so profiles can name it by thumbprint
            // and SignDetached_ID by its subject name.
            X509Certificate2 certificate = TestCert.Make("CN=Detached Profile").AddToStore();
            byte[] content = Encoding.UTF8.GetBytes("<order><id>5</id></order>");
            var signer = new Signer();
            byte[] result = null;

            Detached("D", certificate, "Detached");
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached(engine, content.ToStream(), "D", "", "o.xml", ref result));
            // the signature itself is checked: the certificate is not among the trusted roots
            signer.DetachedVerify(content, result, true, out bool valid, out _, out _);
            Assert.True(valid);

            Detached("C", certificate, "Code");
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached(engine, content.ToStream(), "C", "", "o.xml", ref result));
            // The Code position returns the signature base64-encoded as ASCII text, so it is
            // decoded before checking.
            signer.DetachedVerify(content, Convert.FromBase64String(Encoding.ASCII.GetString(result)), true, out valid, out _, out _);
            Assert.True(valid);

            Detached("A", certificate, "Attached");
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached(engine, content.ToStream(), "A", "", "o.xml", ref result));
            // The Attached position returns CMS with the content inside, and the recovered content
            // must equal the input.
            var attached = SyraRo.CMS.VerifyAttached(TempFiles.Write(result));
            Assert.True(attached.IsValid);
            Assert.Equal(content, attached.Content);

            Detached("X", certificate, "XML");
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached(engine, content.ToStream(), "X", "", "o.xml", ref result));
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(result));
            Assert.True(DocSignTests.Verifies(doc, certificate));

            Assert.Equal(Result.PROFILE_NOT_DEFINED, NorroBex.Detached.SignDetached(engine, content.ToStream(), "Missing", "", "o.xml", ref result));

            // SignDetached_ID takes position, certificate name and digest directly instead of a
            // saved profile.
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached_ID(engine, content.ToStream(), "Detached", "Detached Profile", "SHA256", "0", "", "", "o.xml", ref result));
            signer.DetachedVerify(content, result, true, out valid, out _, out _);
            Assert.True(valid);
            // Lowercase detached is rejected, so position names are matched case-sensitively.
            Assert.Equal(Result.SIGNATURE_POSITION_INVALID, NorroBex.Detached.SignDetached_ID(engine, content.ToStream(), "detached", "Detached Profile", "SHA256", "0", "", "", "o.xml", ref result));
            Assert.Equal(Result.CERTIFICATE_NOT_FOUND, NorroBex.Detached.SignDetached_ID(engine, content.ToStream(), "Detached", "Nobody", "SHA256", "0", "", "", "o.xml", ref result));
        }

        [Fact]
        public void SignPDFContainer_SignsWithTheNamedPdfProfile_NoPdfProfileFails()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            // Envelope refers to the real PDF profile Inner, and Empty refers to a profile that
            // was never saved.
            Engine.PdfProfile("Inner", TestCert.Make("CN=Envelope Signer").AddToStore());
            new PDFContainerProfileXML { ProfileName = "Envelope", ProfileType = "pdf envelope", pdfContainerProfile = "Inner" }.Save();
            new PDFContainerProfileXML { ProfileName = "Empty", ProfileType = "pdf envelope", pdfContainerProfile = "Nothing" }.Save();

            byte[] signed = null;
            Assert.Equal(Result.SUCCESS, PdfContainer.SignPDFContainer(engine, Engine.Pdf().ToStream(), "Envelope", "", "e.pdf", ref signed));
            string report = Engine.PdfSig(signed);
            Assert.Contains("Signature is Valid", report);
            Assert.Contains("Envelope Signer", report);
            // An envelope whose inner profile is missing fails to sign and sets signed to null,
            // while a missing envelope gives PROFILE_NOT_DEFINED.
            Assert.Equal(Result.FAILED_TO_SIGN, PdfContainer.SignPDFContainer(engine, Engine.Pdf().ToStream(), "Empty", "", "e.pdf", ref signed));
            Assert.Null(signed);
            Assert.Equal(Result.PROFILE_NOT_DEFINED, PdfContainer.SignPDFContainer(engine, Engine.Pdf().ToStream(), "Missing", "", "e.pdf", ref signed));
        }

        [Fact]
        public void FolderRule_SignsNewFilesUntilStopped()
        {
            Assembly engine = Engine.Load();
            string work = Engine.WorkFolder();
            string input = Directory.CreateDirectory(Path.Combine(work, "in")).FullName;
            string output = Directory.CreateDirectory(Path.Combine(work, "out")).FullName;
            Engine.PdfProfile("Folder", TestCert.Make("CN=Folder Signer").AddToStore());
            new FolderRuleXML { ProfileName = "Rule", ProfileType = "folder rule", inputFolder = input, outputFolder = output, profile = "Folder", profileType = "pdf" }.Save();

            // Starts watching input for the rule; the finally block stops it even if the test
            // fails.
            Folders.StartFolderSigning(engine, "Rule", "");
            try
            {
                // written in two parts, as another program may write it
                byte[] pdf = Engine.Pdf();
                using (var file = new FileStream(Path.Combine(input, "one.pdf"), FileMode.Create))
                {
                    file.Write(pdf, 0, pdf.Length / 2);
                    file.Flush();
                    Thread.Sleep(500);
                    file.Write(pdf, pdf.Length / 2, pdf.Length - pdf.Length / 2);
                }
                string signed = Path.Combine(output, "one.pdf"), report = "";
                // Polls up to 200 times at 100 ms, about 20 seconds, until the output reports a
                // valid signature; an incomplete output file may be read first.
                for (int i = 0; i < 200 && !report.Contains("Signature is Valid"); i++)
                {
                    Thread.Sleep(100);
                    if (File.Exists(signed))
                        report = Engine.PdfSig(File.ReadAllBytes(signed));
                }
                Assert.Contains("Signature is Valid", report);
            }
            finally
            {
                Folders.StopFolderSigning(engine, "Rule");
            }
            // After stopping, a new file must stay unsigned; the two-second wait gives a running
            // watcher time to act.
            File.WriteAllBytes(Path.Combine(input, "two.pdf"), Engine.Pdf());
            Thread.Sleep(2000);
            Assert.False(File.Exists(Path.Combine(output, "two.pdf")));
        }
    
        [Fact]
        public void Passwords_ReachTheStoreAndAnswer_MissingInputFolderIsAnError()
        {
            Assembly engine = Engine.Load();
            string work = Engine.WorkFolder();
            X509Certificate2 certificate = TestCert.Make("CN=Pin Holder").AddToStore();
            Engine.PdfProfile("Pin", certificate);
            Detached("PinDetached", certificate, "Detached");
            new PDFContainerProfileXML { ProfileName = "PinEnvelope", ProfileType = "pdf envelope", pdfContainerProfile = "Pin" }.Save();
            byte[] content = Encoding.UTF8.GetBytes("content"), result = null;

            // Mono's key container takes no PIN: each path asks the store and answers
            Assert.False(CyraLor.classes.CertificateStore.SetPassword("1234", "", certificate.Thumbprint));
            Assert.Equal(Result.FAILED_TO_SET_PASSWORD, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Pin", "1234", "a.pdf", ref result));
            Assert.Equal(Result.FAILED_TO_SET_PASSWORD, NorroBex.Detached.SignDetached(engine, content.ToStream(), "PinDetached", "1234", "o.txt", ref result));
            Assert.Equal(Result.FAILED_TO_SET_PASSWORD, PdfContainer.SignPDFContainer(engine, Engine.Pdf().ToStream(), "PinEnvelope", "1234", "e.pdf", ref result));
            // The same PIN through SignDetached_ID still returns SUCCESS.
            Assert.Equal(Result.SUCCESS, NorroBex.Detached.SignDetached_ID(engine, content.ToStream(), "Detached", "Pin Holder", "SHA256", "0", "", "1234", "o.txt", ref result));
            Assert.Null(SignerTests.InitFrom().GetCardInfo("Pin Holder", "1234"));

            // The input folder is never created, so starting this rule returns
            // SigningProcessError.
            new FolderRuleXML { ProfileName = "NoInput", ProfileType = "folder rule", inputFolder = Path.Combine(work, "missing"), outputFolder = work, profile = "Pin", profileType = "pdf" }.Save();
            Assert.Equal(ErrorNumbers.SigningProcessError, FolderRule.Start("NoInput", ""));
        }
    }
}
