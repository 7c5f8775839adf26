/*
 * Drives the NorroBex signing engine and the CyraLor Signer, licence class and command-line tool
 * through real PDFs, certificates and external tools. Engine loads the engine assembly, creates
 * and enters a fresh working folder, and saves PDF profiles with a fixed stamp box and a solid
 * blue image. It also builds blank PDFs with PdfSharp and inspects results with BouncyCastle's CMS
 * parser or poppler's pdfsig. The PDF tests sign by profile, by common name or by thumbprint, sign
 * again over earlier signatures and add a timestamp from a TSA stub, then check the signatures and
 * the rendered stamp pixels. SignerTests cover initialisation, profiles, licence refusal and
 * counting, XML helpers, detached CMS verification and card details, and BriraTroTests run the
 * tool under mono and read its exit codes.
 */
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
        /// <summary>
        /// Loads the engine assembly the way NorroBex does and fails the test unless the loader
        /// reports SUCCESS.
        /// </summary>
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
            // The current directory is process-wide, so every later relative path in the test
            // resolves inside this folder.
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        public static PDFProfileXML PdfProfile(string name, X509Certificate2 certificate)
        {
            // The stamp box starts 50 across and 60 down from the page's top left, is 120 by 40
            // and sits on page 1, and the certificate is named by thumbprint; Save writes the
            // profile so later calls can find it by name.
            var profile = new PDFProfileXML { ProfileName = name, ProfileType = "pdf", certificate = certificate.Thumbprint, visible = "1", left = "50", top = "60", width = "120", height = "40", page = "1", image = Convert.ToBase64String(Png()) };
            profile.Save();
            return profile;
        }

        public static byte[] Png()
        {
            using (var bitmap = new System.Drawing.Bitmap(40, 20))
            using (var ms = new MemoryStream())
            {
                // The Graphics object is disposed before Save so the fill is complete in the
                // bitmap.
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
            // false keeps the MemoryStream open after saving, so ToArray can still read it.
            document.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>The CMS in the PDF's last signature.</summary>
        public static Org.BouncyCastle.Cms.CmsSignedData PdfCms(byte[] pdf)
        {
            // ISO-8859-1 maps each byte to one character, so string positions equal byte offsets;
            // the newest signature's hex lies between the first '<' after the last "/Contents" and
            // the next '>'.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            int start = text.IndexOf('<', text.LastIndexOf("/Contents", StringComparison.Ordinal)) + 1;
            string hex = text.Substring(start, text.IndexOf('>', start) - start);
            byte[] der = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            // Reading one ASN.1 object and re-encoding it keeps only that object's bytes and drops
            // anything the hex string holds after it.
            return new Org.BouncyCastle.Cms.CmsSignedData(new Org.BouncyCastle.Asn1.Asn1InputStream(der).ReadObject().GetEncoded());
        }

        /// <summary>What pdfsig (poppler) says of the PDF's signatures.</summary>
        public static string PdfSig(byte[] pdf)
        {
            string path = TempFiles.Write(pdf, ".pdf");
            var process = Process.Start(new ProcessStartInfo("pdfsig", path) { RedirectStandardOutput = true, UseShellExecute = false });
            // Standard output is read to its end before WaitForExit, so a full pipe cannot leave
            // the child blocked.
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
            // the image fills its box: 50, 60 from the page's top left, 120 by 40
            using (var page = PdfStampTests.Render(signed))
            {
                // The stamp spans x 50 to 170 and y 60 to 100, so (110, 80) lies inside the blue
                // image and (110, 50) lies above it.
                Assert.True(PdfStampTests.IsBlue(page.GetPixel(110, 80)));
                Assert.False(PdfStampTests.IsBlue(page.GetPixel(110, 50)));
            }

            byte[] none = null;
            // An unknown profile name gives PROFILE_NOT_DEFINED and leaves the ref output null.
            Assert.Equal(Result.PROFILE_NOT_DEFINED, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "Missing", "", "a.pdf", ref none));
            Assert.Null(none);
        }

        [Fact]
        public void SignPDF_AgainByProfileAndById_KeepsEachEarlierSignature()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            Engine.PdfProfile("First", TestCert.Make("CN=First Signer").AddToStore());
            PDFProfileXML second = Engine.PdfProfile("Second", TestCert.Make("CN=Second Signer").AddToStore());
            // The second profile's box is moved down to y 200 so its stamp does not cover the
            // first one.
            second.top = "200";
            second.Save();

            byte[] once = null, twice = null, thrice = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDF(engine, Engine.Pdf().ToStream(), "First", "", "a.pdf", ref once));
            Assert.Equal(Result.SUCCESS, PDF.SignPDF(engine, once.ToStream(), "Second", "", "a.pdf", ref twice));
            Assert.Equal(Result.SUCCESS, PDF.SignPDFEx_ID(engine, twice.ToStream(), Convert.ToBase64String(Engine.Png()), "300", "400", "100", "50", "First Signer", "1", "1", "SHA256", "0", "", "", "a.pdf", ref thrice));
            // each signing appends: the earlier revisions stay byte for byte
            Assert.Equal(once, twice.Take(once.Length));
            Assert.Equal(twice, thrice.Take(twice.Length));
            string report = Engine.PdfSig(thrice);
            // pdfsig must count three valid signatures, and the sorted signer names show the first
            // certificate twice, once used by profile and once by common name.
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(report, "Signature is Valid").Count);
            Assert.Equal(new[] { "CN=First Signer", "CN=First Signer", "CN=Second Signer" }, SignerTests.InitFrom().GetPDFSigners(thrice).OrderBy(s => s));
            using (var page = PdfStampTests.Render(thrice))
                Assert.True(new[] { page.GetPixel(110, 80), page.GetPixel(110, 220), page.GetPixel(350, 420) }.All(PdfStampTests.IsBlue));
        }

        [Fact]
        public void SignPDF_WithTsa_EmbedsTheTimestamp()
        {
            Assembly engine = Engine.Load();
            Engine.WorkFolder();
            // The TSA stub listens on a free port and is stopped in finally even if signing fails.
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
                // The newest signature's CMS has a single signer, whose unsigned attributes must
                // carry a signature timestamp token; Validate throws, failing the test, unless the
                // token checks out against the stub's certificate.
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
            // The common-name call signs a two-page PDF with SHA256 and the thumbprint call signs
            // a one-page PDF with SHA1; pdfsig must accept both signatures.
            Assert.Equal(Result.SUCCESS, PDF.SignPDFEx_ID(engine, Engine.Pdf(2).ToStream(), image, "10", "10", "100", "50", "Adhoc Signer", "2", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
            Assert.Contains("Signature is Valid", Engine.PdfSig(signed));
            signed = null;
            Assert.Equal(Result.SUCCESS, PDF.SignPDFEx_Thumbprint(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", certificate.Thumbprint, "1", "0", "SHA1", "0", "", "", "a.pdf", ref signed));
            Assert.Contains("Signature is Valid", Engine.PdfSig(signed));

            // A common name or a thumbprint that matches no stored certificate gives
            // CERTIFICATE_NOT_FOUND.
            Assert.Equal(Result.CERTIFICATE_NOT_FOUND, PDF.SignPDFEx_ID(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", "Nobody", "1", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
            Assert.Equal(Result.CERTIFICATE_NOT_FOUND, PDF.SignPDFEx_Thumbprint(engine, Engine.Pdf().ToStream(), image, "10", "10", "100", "50", "00FF", "1", "1", "SHA256", "0", "", "", "a.pdf", ref signed));
        }
    }
}

namespace Security.Tests
{
    [Collection("licence")]
    public class SignerTests : IDisposable
    {
        public SignerTests() { LmsState.Reset(); }
        public void Dispose() { LmsState.Reset(); }

        /// <summary>
        /// Creates a fresh folder, initialises a Signer from a config path inside it and checks
        /// that InitFrom made that folder current; the PDF tests use this too, to read signer
        /// names.
        /// </summary>
        public static Signer InitFrom()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var signer = new Signer();
            Assert.Equal(Result.SUCCESS, signer.InitFrom(Path.Combine(folder, "automation.config")));
            Assert.Equal(folder, Directory.GetCurrentDirectory());
            return signer;
        }

        [Fact]
        public void Init_Version_Profiles_AndTheLicenceRefusesWithoutALicence()
        {
            Assert.Equal(Result.SUCCESS, new Signer().Init());
            // a SyraRo.dll in the config's folder is not the one loaded
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SyraRo.dll"), "not an assembly");
            Assert.Equal(Result.SUCCESS, new Signer().InitFrom(Path.Combine(folder, "automation.config")));
            Signer signer = InitFrom();
            // The reported version is that of the assembly holding CLicense.
            Assert.Equal(typeof(CyraLor.CLicense).Assembly.GetName().Version.ToString(), signer.GetVersion());
            // A fresh folder has no profiles; once two are saved, both are listed in the order
            // shown.
            Assert.Equal(Result.SUCCESS, signer.GetProfiles("PDF", out string[] none));
            Assert.Empty(none);
            Engine.PdfProfile("First", TestCert.Make("CN=Profile Owner").ToX509Certificate2());
            Engine.PdfProfile("Second", TestCert.Make("CN=Profile Owner").ToX509Certificate2());
            Assert.Equal(Result.SUCCESS, signer.GetProfiles("pdf", out string[] names));
            Assert.Equal(new[] { "First", "Second" }, names);

            // Without a licence every licensed entry point refuses: methods with a result code
            // return INSUFFICIENT_LICENSE and no output, and the others throw a plain Exception
            // whose message is that code's name.
            Assert.Equal(Result.INSUFFICIENT_LICENSE, signer.CheckAutomationLicense());
            Assert.Equal(Result.INSUFFICIENT_LICENSE, signer.SignPDF(Engine.Pdf(), "First", "", "a.pdf", out byte[] result));
            Assert.Null(result);
            var refused = Assert.Throws<Exception>(() => signer.AddIDNumberToIkul(Convert.ToBase64String(Encoding.UTF8.GetBytes("<a><IKUL>x</IKUL></a>")), "1"));
            Assert.Equal(Result.INSUFFICIENT_LICENSE.ToString(), refused.Message);
            Assert.Equal(Result.INSUFFICIENT_LICENSE.ToString(), Assert.Throws<Exception>(() => signer.SelectCertificateID()).Message);
        }

        [Fact]
        public void RequestString_DecryptsToThisMachine_SetLicenseIsRefused()
        {
            Signer signer = InitFrom();
            // The request names the current OS user and carries this machine's hash.
            string request = signer.GetRequestString();
            var back = LmsState.FromJson<LMS.LMSRequest>(LMS.Encryptor.Decrypt(request, LMS.LMSLicense._prodoctId));
            Assert.Equal(Environment.UserName, back.Name);
            Assert.Equal(LMS.UniqueID.GetMachineUniqueID(), back.Hash);

            var response = new LMS.UsageInformation { CreationTime = DateTime.UtcNow, ExpirationTime = DateTime.UtcNow.AddYears(1), LicenseTypeName = "AUTOMATION", Hash = back.Hash, Signature = Convert.ToBase64String(new byte[256]) };
            // SetLicense with an unsigned response stores nothing, so both the library and the
            // automation check still see no licence.
            signer.SetLicense(LMS.Encryptor.Encrypt(LMS.Json.Serialize(response), LMS.LMSLicense._prodoctId));
            Assert.Equal(LMS.LMSResult.License_Not_Found, LMS.LMSLicense.GetInstance().Validate());
            Assert.Equal(Result.INSUFFICIENT_LICENSE, signer.CheckAutomationLicense());
        }

        [Fact]
        public void CLicense_EvaluationIsATrial_SigningNeedsCountLeft_TypeFromTheName()
        {
            var lms = LMS.LMSLicense.GetInstance();
            CLicense license = CLicense.Instance();
            Assert.False(license.IsEvaluation());
            Assert.False(license.CanSign());

            // The licence allows a single signature, with a period of one month.
            var properties = new System.Collections.Generic.Dictionary<string, LMS.LicenseParameters> { { CLicense.SignaturesProperty, new LMS.LicenseParameters { Value = "1", ResetsEvery = "1m" } } };
            lms.CreateLicense(false, "AUTOMATION", DateTime.UtcNow.AddDays(1), properties);
            Assert.False(license.IsEvaluation());
            Assert.Equal(Signer.LicenseType.AUTOMATION, license.GetLicenseType());
            Assert.True(license.CanSign());
            // After Update, CanSign is polled until it turns false, because the use may be counted
            // only after Update returns.
            license.Update();
            for (int i = 0; i < 100 && license.CanSign(); i++)
                System.Threading.Thread.Sleep(50);
            Assert.False(license.CanSign());

            // the stored counter's period (a month) moved back past its end: a new period starts
            var stored = LMS.SavingLicense.GetInstance(DateTime.Now);
            stored.LicensePropertyUses[CLicense.SignaturesProperty].StartTime = DateTime.Now.AddMonths(-2);
            LMS.SavingLicense.SaveToAll(stored);
            Assert.True(license.CanSign());
            license.Update();
            for (int i = 0; i < 100 && license.CanSign(); i++)
                System.Threading.Thread.Sleep(50);
            Assert.False(license.CanSign());
            Assert.Equal(LMS.LMSResult.Success, lms.GetProperty(CLicense.SignaturesProperty, out LMS.Property used));
            Assert.Equal("1", used.CurrentValue);

            LmsState.Reset();
            lms.CreateLicense(true, "Trial", DateTime.UtcNow.AddDays(1), properties);
            Assert.True(license.IsEvaluation());
            Assert.Equal(Signer.LicenseType.EVALUATION, license.GetLicenseType());
            // An unexpired trial counts as evaluation; an expired one does not, and its type is
            // EXPIRED.
            LmsState.Reset();
            lms.CreateLicense(true, "Trial", DateTime.UtcNow.AddDays(-1), properties);
            Assert.False(license.IsEvaluation());
            Assert.Equal(Signer.LicenseType.EXPIRED, license.GetLicenseType());
        }

        [Fact]
        public void AddSigningTime_AppendsTheSigningTime()
        {
            string result = new Signer().AddSigningTime(Convert.ToBase64String(Encoding.UTF8.GetBytes("<doc><Signature/></doc>")), "2026-12-14T10:00:00Z");
            var doc = new System.Xml.XmlDocument();
            // The result is base64 of XML that may start with a byte-order mark, so the mark is
            // trimmed before parsing; the new element is the root's last child and holds the given
            // time text.
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(result)).TrimStart('\uFEFF'));
            var time = doc.DocumentElement.LastChild;
            Assert.Equal("SignedSignatureProperties", time.LocalName);
            Assert.Equal("2026-12-14T10:00:00Z", time.InnerText);
            // Input that is not XML gives an empty string rather than an exception.
            Assert.Equal(string.Empty, new Signer().AddSigningTime(Convert.ToBase64String(Encoding.UTF8.GetBytes("not xml")), "x"));
        }

        [Fact]
        public void DetachedVerify_ValidThenTampered()
        {
            TestCert cert = TestCert.Make("CN=Detached Signer");
            cert.AddToStore(trusted: true);
            byte[] content = Encoding.UTF8.GetBytes("detached content");
            // The signature is checked against content passed separately, and because the
            // certificate is trusted, both the signature and the signer come out valid.
            byte[] signature = cert.SignCms(content, false);
            var signer = new Signer();
            Assert.Equal(Result.SUCCESS, signer.DetachedVerify(content, signature, true, out bool valid, out bool signerValid, out string subject));
            Assert.True(valid);
            Assert.True(signerValid);
            Assert.Equal("CN=Detached Signer", subject);

            // Different content makes both flags false, yet the call itself still succeeds; bytes
            // that are not a signature at all give GENERAL_FAILURE.
            Assert.Equal(Result.SUCCESS, signer.DetachedVerify(Encoding.UTF8.GetBytes("other content"), signature, true, out valid, out signerValid, out subject));
            Assert.False(valid);
            Assert.False(signerValid);
            Assert.Equal(Result.GENERAL_FAILURE, signer.DetachedVerify(content, content, true, out valid, out signerValid, out subject));

            // a signer this machine does not trust: the signature is valid, the signer is not
            byte[] untrusted = TestCert.Make("CN=Untrusted Signer").SignCms(content, false);
            Assert.Equal(Result.SUCCESS, signer.DetachedVerify(content, untrusted, true, out valid, out signerValid, out subject));
            Assert.True(valid);
            Assert.False(signerValid);
            Assert.Equal("CN=Untrusted Signer", subject);
        }

        [Fact]
        public void GetCardInfo_ReadsNamesFromTheCertificate()
        {
            TestCert.Make("CN=Card Holder, 2.5.4.42=Dana, 2.5.4.4=Levi, SERIALNUMBER=0123456789").AddToStore(trusted: true);
            Signer signer = InitFrom();
            // The lookup is by common name: FirstName and LastName come from the given name and
            // surname, IdNumber repeats the common name, and an unknown name gives null.
            string info = signer.GetCardInfo("Card Holder", null);
            var doc = System.Xml.Linq.XDocument.Parse(info.TrimStart('\uFEFF'));
            Assert.Equal("Dana", (string)doc.Root.Element("FirstName"));
            Assert.Equal("Levi", (string)doc.Root.Element("LastName"));
            Assert.Equal("Card Holder", (string)doc.Root.Element("IdNumber"));
            Assert.Null(signer.GetCardInfo("Nobody Here", null));
        }
    }

    public class BriraTroTests
    {
        /// <summary>
        /// Runs BriraTro.exe under mono in the given folder, quoting each argument, and returns the
        /// exit code along with all of standard output.
        /// </summary>
        static int Run(string folder, out string output, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "BriraTro.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = folder };
            var process = Process.Start(start);
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void Usage_MissingEngine_AndTheLicence()
        {
            string bin = Path.GetDirectoryName(typeof(BriraTroTests).Assembly.Location);
            // /? prints the usage line and exits with 1; a real run without a licence exits with 3
            // and writes no output file.
            Assert.Equal(1, Run(bin, out string usage, "/?"));
            Assert.Contains("BriraTro /inp <filename> /out <filename> /profile <outname>", usage);

            string pdf = TempFiles.Write(Engine.Pdf(), ".pdf");
            Assert.Equal(3, Run(bin, out string licence, "/inp", pdf, "/out", pdf + ".signed.pdf", "/profile", "P"));
            Assert.Contains("only with the automation version", licence);
            Assert.False(File.Exists(pdf + ".signed.pdf"));

            string alone = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(alone);
            // A folder holding only the tool, NorroBex.dll and NLog.dll makes the run exit with 2,
            // reporting that the signing library failed to load.
            foreach (string file in new[] { "BriraTro.exe", "NorroBex.dll", "NLog.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(alone, file));
            Assert.Equal(2, Run(alone, out string missing, "/inp", pdf, "/out", pdf + ".signed.pdf", "/profile", "P"));
            Assert.Contains("Failed to load signing library", missing);
        }
    }
}
