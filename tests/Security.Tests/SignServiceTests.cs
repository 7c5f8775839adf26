/*
 * Runs SignService.exe under Mono as an xUnit class fixture and drives it through DesktopLib. The
 * tests check PDF and detached signing, profile listing and updates, and the error codes returned
 * for unknown profiles and for Word and Excel signing. The host creates a temporary working
 * folder, saves the profiles there, starts the service with the port and folder, and waits for its
 * first output line. The test class sets the current directory back to that folder before each
 * test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CyraLor;
using DesktopLibrary;
using DesktopLibrary.SignWebService;
using Xunit;

namespace Security.Tests
{
    /// <summary>The SignService replacement, started on a free port in its own working folder.</summary>
    public class SignServiceHost : IDisposable
    {
        /// <summary>
        /// A fresh folder for each host, so profiles saved by other runs never show up in the
        /// lists.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen before the service starts and is passed on its command line.
        /// </summary>
        public readonly int Port = DesktopLibraryTests.FreePort();
        public readonly X509Certificate2 Certificate;
        readonly Process process;

        public SignServiceHost()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            // The profiles refer to the certificate by thumbprint, so it is added to the store as
            // well as kept here.
            Certificate = TestCert.Make("CN=Service Signer").AddToStore();
            Engine.PdfProfile("Pdf", Certificate);
            new DetachedProfileXML { ProfileName = "Plain", ProfileType = "detached", certificate = Certificate.Thumbprint }.Save();
            new OfficeProfileXML { ProfileName = "Office", ProfileType = "word", certificate = Certificate.Thumbprint }.Save();
            // The Word and Excel profiles share the name Office and differ only by ProfileType.
            new OfficeProfileXML { ProfileName = "Office", ProfileType = "excel", certificate = Certificate.Thumbprint, sheetName = "Sheet1" }.Save();
            string exe = Path.Combine(Path.GetDirectoryName(typeof(SignServiceHost).Assembly.Location), "SignService.exe");
            // Standard output is redirected so the constructor can block on the service's first
            // line.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + Folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // it says so once it listens
            process.StandardOutput.ReadLine();
        }

        DesktopLib client;

        // one client for all, as a program keeps one: Mono's net.tcp listener can miss a
        // connection that opens just as it answers another, and that client then waits for ever
        public DesktopLib Client() { return client ?? (client = new DesktopLib("127.0.0.1", Port.ToString())); }

        /// <summary>
        /// Killing the process stops the service; the working folder stays on disk.
        /// </summary>
        public void Dispose() { process.Kill(); }
    }

    [Collection("licence")]
    public class SignServiceTests : IClassFixture<SignServiceHost>
    {
        readonly SignServiceHost host;

        public SignServiceTests(SignServiceHost host)
        {
            this.host = host;
            // xUnit builds this class for every test, so each test starts in the service's folder
            // even if another test changed the current directory.
            Directory.SetCurrentDirectory(host.Folder);
        }

        [Fact]
        public void SignPDF_IsValid_WrongProfileDoesNotExist()
        {
            byte[] signed = host.Client().SignPDF(Engine.Pdf(), "Pdf", "", "a.pdf", out DesktopLib.ERRORS error);
            Assert.Equal(DesktopLib.ERRORS.Success, error);
            Assert.Contains("Signature is Valid", Engine.PdfSig(signed));
            // An unknown profile yields null and ProfileDoesNotExist instead of an exception.
            Assert.Null(host.Client().SignPDF(Engine.Pdf(), "Nope", "", "a.pdf", out error));
            Assert.Equal(DesktopLib.ERRORS.ProfileDoesNotExist, error);
        }

        [Fact]
        public void SignPlain_ThenVerifyPlain_OtherContentFails()
        {
            byte[] content = Encoding.UTF8.GetBytes("plain text to sign");
            byte[] signature = host.Client().SignPlain(content, "Plain", "", "plain.txt", out DesktopLib.ERRORS error);
            Assert.Equal(DesktopLib.ERRORS.Success, error);
            // Verification takes the content as a file path, so the bytes are written to a
            // temporary file first.
            Assert.True(host.Client().VerifyPlain(signature, "Plain", TempFiles.Write(content), out error));
            Assert.False(host.Client().VerifyPlain(signature, "Plain", TempFiles.Write(Encoding.UTF8.GetBytes("other text")), out error));
        }

        [Fact]
        public void Profiles_ListSetDetailsAndRestart()
        {
            DesktopLib client = host.Client();
            ProfileData pdf = Assert.Single(client.GetProfilesList("pdf", out DesktopLib.ERRORS error));
            Assert.Equal("Pdf", pdf.ProfileName);
            Assert.Equal("CN=Service Signer", pdf.CertificateDN);
            Assert.True(pdf.IsConnected);

            client.SetProfileDetails("pdf", "Pdf", new ProfileDetails { base64EncodedImage = Convert.ToBase64String(Engine.Png()), left = 11, top = 22, width = 33, height = 44, page = 1 }, out error);
            Assert.Equal(DesktopLib.ERRORS.Success, error);
            PDFProfileXML saved = PDFProfileXML.GetPDFProfile("Pdf");
            // The sixth value, visible, is expected to be 1 after details are set.
            Assert.Equal(new[] { "11", "22", "33", "44", "1", "1" }, new[] { saved.left, saved.top, saved.width, saved.height, saved.page, saved.visible });
            client.SetProfileDetails("pdf", "Nope", new ProfileDetails(), out error);
            Assert.Equal(DesktopLib.ERRORS.ProfileDoesNotExist, error);

            // A profile saved after the service started is not listed until RestartCTD; after
            // that, both profiles appear in order.
            Engine.PdfProfile("Added", host.Certificate);
            Assert.Single(client.GetProfilesList("pdf", out error));
            client.RestartCTD(out error);
            Assert.Equal(DesktopLib.ERRORS.Success, error);
            Assert.Equal(new[] { "Pdf", "Added" }, client.GetProfilesList("pdf", out error).Select(p => p.ProfileName));
        }

        [Fact]
        public void SignWordAndExcel_ComeBackWithTheServersError()
        {
            // Both office calls fail on the server and come back null with SignignProcessError,
            // which is the result this test expects.
            Assert.Null(host.Client().SignWord(DocSignTests.MakeDocx(), "Office", "", "a.docx", out DesktopLib.ERRORS error));
            Assert.Equal(DesktopLib.ERRORS.SignignProcessError, error);
            Assert.Null(host.Client().SignExcel(DocSignTests.MakeXlsx("Sheet1"), "Office", "", "a.xlsx", out error));
            Assert.Equal(DesktopLib.ERRORS.SignignProcessError, error);
        }
    }
}
