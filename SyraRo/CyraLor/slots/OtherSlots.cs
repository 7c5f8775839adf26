/*
 * Slot classes that turn a profile name and an input stream into a signed output. PdfContainerSlot
 * follows the envelope profile to the pdf profile it names and hands the streams to PdfSlot.Sign.
 * OfficeSlot holds the shared Office flow: it resolves the profile of the subclass's ProfileType,
 * finds the certificate, maps the level and digest settings, and copies the input. It then lets
 * the subclass make the DocSign call, replaces the signature part with its re-signed form and
 * writes the whole package out. The three subclasses differ only in profile type and in which
 * DocSign method they call with which profile fields.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CyraLor.classes;
using DocSign;
using NorroBex;

namespace CyraLor.slots
{
    /// <summary>
    /// Signs the input PDF with the "pdf" profile that the "pdf envelope" profile names.
    /// </summary>
    public class PdfContainerSlot
    {
        private readonly Stream m_input;
        private readonly Stream m_output;
        private readonly string m_profileName;

        public PdfContainerSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile)
        {
            m_input = input;
            m_output = output;
            m_profileName = profile;
        }

        public ErrorNumbers TrySign()
        {
            PDFContainerProfileXML envelope = ProfileXML.GetProfile(m_profileName, "pdf envelope") as PDFContainerProfileXML;
            // There are two lookups, and a missing envelope or a missing pdf profile under the
            // name in pdfContainerProfile both give ProfileDoesNotExist.
            PDFProfileXML profile = envelope == null ? null : PDFProfileXML.GetPDFProfile(envelope.pdfContainerProfile);
            if (profile == null)
                return ErrorNumbers.ProfileDoesNotExist;
            // Certificate lookup and the signing itself are left to PdfSlot.Sign, and its result
            // is returned as is.
            return PdfSlot.Sign(m_input, m_output, profile);
        }
    }

    /// <summary>
    /// Signs an Office Open XML package through DocSign with an OfficeProfileXML of the slot's
    /// profile type: DocSign signs it with its temporary key, and the package signature is then
    /// re-signed with the profile's certificate.
    /// </summary>
    public abstract class OfficeSlot
    {
        private readonly Stream m_input;
        private readonly Stream m_output;
        private readonly string m_profileName;

        protected OfficeSlot(Stream input, Stream output, string profile)
        {
            m_input = input;
            m_output = output;
            m_profileName = profile;
        }

        /// <summary>
        /// The profile type this slot reads; it equals the key FolderRule uses for the class.
        /// </summary>
        protected abstract string ProfileType { get; }

        /// <summary>
        /// Makes the format's DocSign call on the copied package and returns the state that the
        /// re-signing step needs.
        /// </summary>
        protected abstract SignatureState Sign(DocSign.DocSign docSign, Stream package, X509Certificate2 certificate, OfficeProfileXML profile, SIGLEVEL level, string algorithm, string tsa);

        public ErrorNumbers TrySign()
        {
            OfficeProfileXML profile = ProfileXML.GetProfile(m_profileName, ProfileType) as OfficeProfileXML;
            if (profile == null)
                return ErrorNumbers.ProfileDoesNotExist;
            X509Certificate2 certificate = CertificateStore.FindInStore(profile.certificate);
            if (certificate == null)
                return ErrorNumbers.CertificateNotFound;
            SIGLEVEL level;
            // The level is matched to SIGLEVEL ignoring case, and an empty or unknown value falls
            // back to XMLDsig.
            if (!Enum.TryParse(profile.level, true, out level))
                level = SIGLEVEL.XMLDsig;
            // SHA512 and SHA1 are matched ignoring case; anything else, such as SHA384 or an empty
            // value, gives RSA-SHA256.
            string algorithm = string.Equals(profile.digestAlgorithm, "SHA512", StringComparison.OrdinalIgnoreCase) ? Algorithms.sha512RSAURI
                : string.Equals(profile.digestAlgorithm, "SHA1", StringComparison.OrdinalIgnoreCase) ? Algorithms.sha1RSAURI : Algorithms.sha256RSAURI;
            MemoryStream package = new MemoryStream();
            // The input is rewound and copied whole, so it must be seekable. All signing works on
            // this copy.
            m_input.Position = 0;
            m_input.CopyTo(package);
            try
            {
                // The visible setting is on only when it is the string 1.
                DocSign.DocSign docSign = new DocSign.DocSign(profile.visible == "1");
                SignatureState state = Sign(docSign, package, certificate, profile, level, algorithm, profile.useTsa == "1" ? profile.tsaServer : null);
                // The signature part is fetched from the working package and then replaced in
                // place by its re-signed form.
                Stream signature = docSign.GetHashToResign(state.WorkingPackage, state.SignatureUri);
                MemoryStream resigned = docSign.ResignXML(certificate, signature);
                // The stream is truncated before writing, so a re-signed text shorter than the
                // original leaves no tail of old bytes; if 4000 bytes were replaced by 3900, the
                // last 100 would otherwise remain.
                signature.Seek(0, SeekOrigin.Begin);
                signature.SetLength(0);
                resigned.WriteTo(signature);
                // Closing the working package is the last step inside the try. A failure anywhere
                // before it returns SigningProcessError, and the output gets nothing.
                state.WorkingPackage.Close();
            }
            catch (Exception)
            {
                return ErrorNumbers.SigningProcessError;
            }
            package.WriteTo(m_output);
            return ErrorNumbers.Success;
        }

        protected static int ParseInt(string value)
        {
            // Numbers that cannot be parsed become 0, so "12.5" or an empty field puts that edge
            // or size at 0.
            return int.TryParse(value, out int result) ? result : 0;
        }
    }

    public class WordSlot : OfficeSlot
    {
        public WordSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile) : base(input, output, profile)
        {
        }

        protected override string ProfileType { get { return "word"; } }

        protected override SignatureState Sign(DocSign.DocSign docSign, Stream package, X509Certificate2 certificate, OfficeProfileXML profile, SIGLEVEL level, string algorithm, string tsa)
        {
            // Only the exact string BEGINING puts the signature at the beginning; any other value,
            // lower case included, means END.
            WordClass.SIG_POS position = profile.position == "BEGINING" ? WordClass.SIG_POS.BEGINING : WordClass.SIG_POS.END;
            return docSign.SignWord(package, certificate, profile.image, profile.suggestedSigner, ParseInt(profile.left), ParseInt(profile.top), ParseInt(profile.width), ParseInt(profile.height), profile.handwrittenImage, level, algorithm, tsa, position);
        }
    }

    public class ExcelSlot : OfficeSlot
    {
        public ExcelSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile) : base(input, output, profile)
        {
        }

        protected override string ProfileType { get { return "excel"; } }

        protected override SignatureState Sign(DocSign.DocSign docSign, Stream package, X509Certificate2 certificate, OfficeProfileXML profile, SIGLEVEL level, string algorithm, string tsa)
        {
            // Excel also passes the sheet name that holds the box, but unlike Word it passes no
            // handwritten image and no position.
            return docSign.SignExcel(package, certificate, profile.image, profile.suggestedSigner, profile.sheetName, ParseInt(profile.left), ParseInt(profile.top), ParseInt(profile.width), ParseInt(profile.height), level, algorithm, tsa);
        }
    }

    public class OpenOfficeSlot : OfficeSlot
    {
        public OpenOfficeSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile) : base(input, output, profile)
        {
        }

        protected override string ProfileType { get { return "PocketOffice"; } }

        protected override SignatureState Sign(DocSign.DocSign docSign, Stream package, X509Certificate2 certificate, OfficeProfileXML profile, SIGLEVEL level, string algorithm, string tsa)
        {
            // Only the level, algorithm and time stamp server reach DocSign; the profile's image
            // and box fields are not used for this type.
            return docSign.SignOpenXML(package, certificate, level, algorithm, tsa);
        }
    }
}
