// Stand-in for the SignService that DesktopLibrary is the client of: a console WCF ServiceHost
// (net.tcp, no security) on 127.0.0.1 with the client's own contract, doing the work through the
// SyraRo engine's slots and profiles.xml in its working folder.
//   mono SignService.exe <port> [working folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using CyraLor;
using CyraLor.classes;
using CyraLor.slots;
using DesktopLibrary.SignWebService;

namespace SignServiceStub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SignService : ISignService
    {
        /// <summary>
        /// The profiles as last loaded (at start and by Restart), by type.
        /// </summary>
        private Dictionary<string, string[]> m_profiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public SignService()
        {
            Restart();
        }

        public Response SignPDF(byte[] buffer, string profile, string password, string filename)
        {
            return Sign("pdf", profile, password, buffer, (input, output) => new PdfSlot(filename, filename, input, output, null, profile).TrySign());
        }

        /// <summary>
        /// A detached CMS of the buffer, with the certificate of the "detached" profile.
        /// </summary>
        public Response SignPlain(byte[] buffer, string profile, string password, string filename)
        {
            DetachedProfileXML detached = ProfileXML.GetProfile(profile, "detached") as DetachedProfileXML;
            if (detached != null)
                detached.signaturePosition = "Detached";
            return Sign("detached", profile, password, buffer, (input, output) => new DetachedSlot(filename, filename, input, output, null, detached).TrySign());
        }

        public Response SignWord(byte[] buffer, string profile, string password, string filename)
        {
            return Sign("word", profile, password, buffer, (input, output) => new WordSlot(filename, filename, input, output, null, profile).TrySign());
        }

        public Response SignExcel(byte[] buffer, string profile, string password, string filename)
        {
            return Sign("excel", profile, password, buffer, (input, output) => new ExcelSlot(filename, filename, input, output, null, profile).TrySign());
        }

        /// <summary>
        /// True when buffer, a detached CMS, is a valid signature of the file at filename.
        /// </summary>
        public bool VerifyPlain(byte[] buffer, string profile, string filename)
        {
            string signature = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(signature, buffer);
                return SyraRo.CMS.VerifyDetached(filename, signature).IsValid;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                File.Delete(signature);
            }
        }

        public ProfileData[] GetProfilesList(string type)
        {
            string[] names;
            if (!m_profiles.TryGetValue(type, out names))
                names = m_profiles[type] = ProfileXML.GetProfileNames(type);
            List<ProfileData> list = new List<ProfileData>();
            foreach (string name in names)
            {
                ProfileXML profile = ProfileXML.GetProfile(name, type);
                string thumbprint = profile?.GetType().GetField("certificate")?.GetValue(profile) as string;
                CCertificate certificate = string.IsNullOrEmpty(thumbprint) ? null : CertificateStore.FindByThumbprint(thumbprint);
                list.Add(new ProfileData
                {
                    ProfileName = name,
                    CertificateDN = certificate?.Subject,
                    CspName = profile?.GetType().GetField("csp")?.GetValue(profile) as string ?? certificate?.m_cryptographicProviderName,
                    IsConnected = certificate != null
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sets the image, box and page of a "pdf" profile; the image shows when it has one.
        /// </summary>
        public Response SetProfileData(string type, string profileName, ProfileDetails profileDetails)
        {
            PDFProfileXML profile = ProfileXML.GetProfile(profileName, type) as PDFProfileXML;
            if (profile == null)
                return new Response { ResCode = ErrorNumbers.ProfileDoesNotExist };
            profile.image = profileDetails.base64EncodedImage;
            profile.visible = string.IsNullOrEmpty(profileDetails.base64EncodedImage) ? "0" : "1";
            profile.left = profileDetails.left.ToString();
            profile.top = profileDetails.top.ToString();
            profile.width = profileDetails.width.ToString();
            profile.height = profileDetails.height.ToString();
            profile.page = profileDetails.page.ToString();
            profile.Save();
            return new Response { ResCode = ErrorNumbers.Success };
        }

        /// <summary>
        /// Reloads the profiles from profiles.xml.
        /// </summary>
        public void Restart()
        {
            m_profiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string type in new[] { "pdf", "detached", "word", "excel" })
                m_profiles[type] = ProfileXML.GetProfileNames(type);
        }

        private static Response Sign(string type, string profileName, string password, byte[] buffer, Func<Stream, Stream, NorroBex.ErrorNumbers> sign)
        {
            ProfileXML profile = ProfileXML.GetProfile(profileName, type);
            if (profile == null)
                return new Response { ResCode = ErrorNumbers.ProfileDoesNotExist };
            if (!string.IsNullOrEmpty(password) && !CertificateStore.SetPassword(password, profile))
                return new Response { ResCode = ErrorNumbers.PasswordIncorrect };
            MemoryStream output = new MemoryStream();
            NorroBex.ErrorNumbers result = sign(new MemoryStream(buffer), output);
            return new Response
            {
                ResCode = (ErrorNumbers)(int)result,
                FileData = result == NorroBex.ErrorNumbers.Success ? Convert.ToBase64String(output.ToArray()) : null
            };
        }

        public static void Main(string[] args)
        {
            if (args.Length > 1)
                Directory.SetCurrentDirectory(args[1]);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            ServiceHost host = new ServiceHost(new SignService(), new Uri("net.tcp://127.0.0.1:" + args[0] + "/SignService"));
            host.AddServiceEndpoint(typeof(ISignService), binding, "");
            host.Open();
            Console.WriteLine("SignService listening on net.tcp://127.0.0.1:" + args[0] + "/SignService");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
