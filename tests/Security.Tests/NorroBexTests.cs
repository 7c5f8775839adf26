using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CyraLor;
using NorroBex;
using NorroBex.Classes;
using PdfSharp.Pdf;
using Xunit;

namespace Security.Tests
{
    /// <summary>The engine as NorroBex loads it, a working folder, and PDFs to sign.</summary>
    public static class Engine
    {
        public static Assembly Load()
        {
            Assembly assembly = AssemblyLoader.LoadSyraRoAssembly(out Result result);
            Assert.Equal(Result.SUCCESS, result);
            return assembly;
        }

        /// <summary>A new working folder, made current as InitFrom makes the config's folder.</summary>
        public static string WorkFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        public static PDFProfileXML PdfProfile(string name, X509Certificate2 certificate)
        {
            var profile = new PDFProfileXML { ProfileName = name, ProfileType = "pdf", certificate = certificate.Thumbprint, visible = "1", left = "50", top = "60", width = "120", height = "40", page = "1", image = Convert.ToBase64String(Png()) };
            profile.Save();
            return profile;
        }

        public static byte[] Png()
        {
            using (var bitmap = new System.Drawing.Bitmap(40, 20))
            using (var ms = new MemoryStream())
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                    g.Clear(System.Drawing.Color.SteelBlue);
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static byte[] Pdf(int pages = 1)
        {
            var document = new PdfDocument();
            for (int i = 0; i < pages; i++)
                document.AddPage();
            var ms = new MemoryStream();
            document.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>The CMS in the PDF's last signature.</summary>
        public static Org.BouncyCastle.Cms.CmsSignedData PdfCms(byte[] pdf)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            int start = text.IndexOf('<', text.LastIndexOf("/Contents", StringComparison.Ordinal)) + 1;
            string hex = text.Substring(start, text.IndexOf('>', start) - start);
            byte[] der = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            return new Org.BouncyCastle.Cms.CmsSignedData(new Org.BouncyCastle.Asn1.Asn1InputStream(der).ReadObject().GetEncoded());
        }

        /// <summary>What pdfsig (poppler) says of the PDF's signatures.</summary>
        public static string PdfSig(byte[] pdf)
        {
            string path = TempFiles.Write(pdf, ".pdf");
            var process = Process.Start(new ProcessStartInfo("pdfsig", path) { RedirectStandardOutput = true, UseShellExecute = false });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    [Collection("licence")]
    public class NorroBexPdfTests
    {
        [Fact]
        public void SignPDF_ByProfile_GivesAValidSignature_MissingProfileIsNotDefined()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            X509Certificate2 certificate = TestCert.Make("CN=Pdf Signer").AddToStore();
            Engine.PdfProfile("Default", certificate);

            byte[] signed = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Default", "", "a.pdf", ref signed));
            string report = Engine.PdfSig(signed);
            Assert.Contains("Signature is Valid", report);
            Assert.Contains("Pdf Signer", report);

            byte[] none = null;
            Assert.Equal(Result.PROFILE_NOT_DEFINED, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Missing", "", "a.pdf", ref none));
            Assert.Null(none);
        }

        [Fact]
        public void SignPDF_WithTsa_EmbedsTheTimestamp()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            var tsa = new XadesStub.TsaServer(DesktopLibraryTests.FreePort());
            tsa.Start();
            try
            {
                PDFProfileXML profile = Engine.PdfProfile("Stamped", TestCert.Make("CN=Stamped Signer").AddToStore());
                profile.useTsa = "1";
                profile.tsaServer = tsa.Url;
                profile.Save();
                byte[] signed = null;
                Assert.Equal(Result.SUCCESS, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Stamped", null, "a.pdf", ref signed));
                Assert.Contains("Signature is Valid", Engine.PdfSig(signed));
                var signer = Engine.PdfCms(signed).GetSignerInfos().GetSigners().Cast<Org.BouncyCastle.Cms.SignerInformation>().Single();
                var token = signer.UnsignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
                new Org.BouncyCastle.Tsp.TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(token.AttrValues[0].GetEncoded())).Validate(tsa.Certificate);
            }
            finally
            {
                tsa.Stop();
            }
        }

        [Fact]
        public void SignPDFEx_ByCommonNameAndThumbprint_UnknownIsNotFound()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            X509Certificate2 certificate = TestCert.Make("CN=Adhoc Signer").AddToStore();
            string image = Convert.ToBase64String(Engine.Png());

            byte[] signed = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDFEx_ID(engine, Engine.Pdf(2).ToStream(), image, "10", "10", "100", "50", "Adhoc Signer", "2", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
            Assert.Contains("Signature is Valid", Engine.PdfSig(signed));
            signed = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDFEx_Thumbprint(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", certificate.Thumbprint, "1", "0", "SHA1", "0", "", "", "a.pdf", ref signed));
            Assert.Contains("Signature is Valid", Engine.PdfSig(signed));

            Assert.Equal(Result.CERTIFICATE_NOT_FOUND, PDF.SignPDFEx_ID(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", "Nobody", "1", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
            Assert.Equal(Result.CERTIFICATE_NOT_FOUND, PDF.SignPDFEx_Thumbprint(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", "00FF", "1", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
        }
    }
}
