using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CyraLor
{
    /// <summary>
    /// A signing profile, kept in profiles.xml in the working folder as
    /// &lt;profile type="pdf" name="Default"&gt; with one element for each public string field.
    /// Each profile type has its own class.
    /// </summary>
    public class ProfileXML
    {
        public const string FileName = "profiles.xml";

        protected static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "pdf", typeof(PDFProfileXML) },
            { "detached", typeof(DetachedProfileXML) },
            { "pdf envelope", typeof(PDFContainerProfileXML) },
            { "word", typeof(OfficeProfileXML) },
            { "excel", typeof(OfficeProfileXML) },
            { "PocketOffice", typeof(OfficeProfileXML) },
            { "folder rule", typeof(FolderRuleXML) },
        };

        /// <summary>
        /// Name and type under which the profile was read, and is saved.
        /// </summary>
        public string ProfileName { get; set; }
        public string ProfileType { get; set; }

        public static string[] GetProfileNames(string type)
        {
            return Elements(Load(), type).Select(e => (string)e.Attribute("name")).ToArray();
        }

        public static bool DoesProfileExist(string name, string type)
        {
            return Find(Load(), name, type) != null;
        }

        /// <summary>
        /// The profile of that name and type, as an instance of the type's class, or null.
        /// </summary>
        public static ProfileXML GetProfile(string name, string type)
        {
            XElement element = Find(Load(), name, type);
            if (element == null || !Types.ContainsKey(type))
                return null;
            ProfileXML profile = (ProfileXML)Activator.CreateInstance(Types[type]);
            profile.ProfileName = name;
            profile.ProfileType = type;
            foreach (FieldInfo field in profile.StringFields())
            {
                XElement value = element.Element(field.Name);
                if (value != null)
                    field.SetValue(profile, value.Value);
            }
            return profile;
        }

        /// <summary>
        /// Writes the profile into profiles.xml, in place of the one of the same name and type.
        /// </summary>
        public void Save()
        {
            XDocument doc = Load();
            Find(doc, ProfileName, ProfileType)?.Remove();
            XElement element = new XElement("profile", new XAttribute("type", ProfileType), new XAttribute("name", ProfileName));
            foreach (FieldInfo field in StringFields())
                element.Add(new XElement(field.Name, field.GetValue(this) as string ?? ""));
            doc.Root.Add(element);
            doc.Save(FileName);
        }

        private IEnumerable<FieldInfo> StringFields()
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(string));
        }

        private static XDocument Load()
        {
            return File.Exists(FileName) ? XDocument.Load(FileName) : new XDocument(new XElement("profiles"));
        }

        private static IEnumerable<XElement> Elements(XDocument doc, string type)
        {
            return doc.Root.Elements("profile").Where(e => string.Equals((string)e.Attribute("type"), type, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement Find(XDocument doc, string name, string type)
        {
            return Elements(doc, type).FirstOrDefault(e => (string)e.Attribute("name") == name);
        }
    }

    /// <summary>
    /// A "pdf" profile: the certificate (thumbprint) and its CSP, the digest, the timestamp
    /// server, and the visible signature: image (a file or base64), box in points from the
    /// page's top left, and page (from 1).
    /// </summary>
    public class PDFProfileXML : ProfileXML
    {
        public string certificate;
        public string csp;
        public string digestAlgorithm = "SHA256";
        public string useTsa = "0";
        public string tsaServer;
        public string visible = "0";
        public string image;
        public string left = "0";
        public string top = "0";
        public string width = "0";
        public string height = "0";
        public string page = "1";
        public string appendable = "1";

        public static PDFProfileXML GetPDFProfile(string name)
        {
            return GetProfile(name, "pdf") as PDFProfileXML;
        }
    }

    /// <summary>
    /// A "detached" profile: the certificate and CSP, the digest and timestamp server, and where
    /// the signature goes: Attached (CMS with the content inside), Detached (CMS beside it), XML
    /// (an enveloped XML signature) or Code (the detached CMS as base64 text).
    /// </summary>
    public class DetachedProfileXML : ProfileXML
    {
        public string certificate;
        public string csp;
        public string signaturePosition = "Detached";
        public string digestAlgorithm = "SHA256";
        public string useTsa = "0";
        public string tsaServer;
        public string toExtract = "0";
    }

    /// <summary>
    /// A "pdf envelope" profile: the name of the "pdf" profile the envelope is signed with.
    /// </summary>
    public class PDFContainerProfileXML : ProfileXML
    {
        public string pdfContainerProfile;
    }

    /// <summary>
    /// A "word", "excel" or "PocketOffice" profile: the certificate, the signature algorithm and
    /// XAdES level (a SIGLEVEL name) of the package signature, its timestamp server, and for Word
    /// and Excel the visible signature line: image, suggested signer, box, handwritten image,
    /// position (BEGINING or END) and, for Excel, the sheet.
    /// </summary>
    public class OfficeProfileXML : ProfileXML
    {
        public string certificate;
        public string csp;
        public string digestAlgorithm = "SHA256";
        public string level = "XMLDsig";
        public string useTsa = "0";
        public string tsaServer;
        public string visible = "0";
        public string image;
        public string suggestedSigner;
        public string handwrittenImage;
        public string position = "END";
        public string sheetName;
        public string left = "0";
        public string top = "0";
        public string width = "0";
        public string height = "0";
    }

    /// <summary>
    /// A "folder rule": while it runs, each new file of inputFolder is signed with the profile of
    /// profileType into outputFolder.
    /// </summary>
    public class FolderRuleXML : ProfileXML
    {
        public string inputFolder;
        public string outputFolder;
        public string profile;
        public string profileType = "pdf";
    }
}
