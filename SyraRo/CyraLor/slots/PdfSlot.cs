using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyraLor.classes;
using NorroBex;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace CyraLor.slots
{
    /// <summary>
    /// Signs the input PDF into the output with a "pdf" profile named in the constructor: the
    /// profile's certificate from the current user's store, its digest, its visible image and box
    /// on its page, and a timestamp from its TSA when useTsa is "1".
    /// </summary>
    public class PdfSlot
    {
        protected readonly Stream m_input;
        protected readonly Stream m_output;
        private readonly string m_profileName;

        /// <summary>
        /// owner is the window that prompts would belong to; none are shown here.
        /// </summary>
        public PdfSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile)
        {
            m_input = input;
            m_output = output;
            m_profileName = profile;
        }

        protected virtual PDFProfileXML GetProfile()
        {
            return PDFProfileXML.GetPDFProfile(m_profileName);
        }

        public ErrorNumbers TrySign()
        {
            PDFProfileXML profile = GetProfile();
            if (profile == null)
                return ErrorNumbers.ProfileDoesNotExist;
            return Sign(m_input, m_output, profile);
        }

        /// <summary>
        /// Signs input into output with the profile's settings.
        /// </summary>
        public static ErrorNumbers Sign(Stream input, Stream output, PDFProfileXML profile)
        {
            X509Certificate2 certificate = CertificateStore.FindInStore(profile.certificate);
            if (certificate == null)
                return ErrorNumbers.CertificateNotFound;
            byte[] image = null;
            bool visible = profile.visible == "1";
            if (visible && !string.IsNullOrEmpty(profile.image))
            {
                try
                {
                    image = File.Exists(profile.image) ? File.ReadAllBytes(profile.image) : Convert.FromBase64String(profile.image);
                }
                catch (FormatException)
                {
                    return ErrorNumbers.ImageNotOK;
                }
            }
            // an incremental update keeps the signatures the document already holds: it reads the
            // document for import, which keeps its object numbers
            bool append = profile.appendable != "0";
            PdfDocument document = Open(input, append ? PdfDocumentOpenMode.Import : PdfDocumentOpenMode.Modify);
            if (document == null)
                return ErrorNumbers.FileIsCorrupt;
            try
            {
                int pageIndex = Math.Min(Math.Max(ParseInt(profile.page, 1), 1), document.PageCount) - 1;
                double pageHeight = document.Pages[pageIndex].Height.Point;
                double width = ParseInt(profile.width, 0), height = ParseInt(profile.height, 0);
                XRect box = visible ? new XRect(ParseInt(profile.left, 0), pageHeight - ParseInt(profile.top, 0) - height, width, height) : new XRect(0, 0, 0, 0);
                string tsa = profile.useTsa == "1" ? profile.tsaServer : null;
                CmsSigner signer = new CmsSigner(certificate, profile.digestAlgorithm, tsa);
                if (append)
                {
                    MemoryStream original = new MemoryStream();
                    input.Position = 0;
                    input.CopyTo(original);
                    PdfUpdate.Sign(original.ToArray(), document, pageIndex, box, new ImageAppearance(image), signer, output);
                    return ErrorNumbers.Success;
                }
                DigitalSignatureOptions options = new DigitalSignatureOptions
                {
                    AppName = "SyraRo",
                    PageIndex = pageIndex,
                    Rectangle = box,
                    AppearanceHandler = new ImageAppearance(image)
                };
                DigitalSignatureHandler.ForDocument(document, signer, options);
                document.Save(output, false);
                return ErrorNumbers.Success;
            }
            catch (CryptographicException e)
            {
                return ErrorNumbers.FailedToGenerateSig;
            }
            catch (Exception e)
            {
                return ErrorNumbers.SigningProcessError;
            }
        }

        /// <summary>
        /// The PDF of the stream, from its start, open for changes unless another mode is given;
        /// null when it is no PDF.
        /// </summary>
        public static PdfDocument Open(Stream input, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
        {
            try
            {
                input.Position = 0;
                return PdfReader.Open(input, mode);
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected static int ParseInt(string value, int defaultValue)
        {
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// Draws the signature image, if any, into the signature's box: the appearance is a form of
        /// its own whose box starts at 0, 0.
        /// </summary>
        private class ImageAppearance : IAnnotationAppearanceHandler
        {
            private readonly byte[] m_image;

            public ImageAppearance(byte[] image)
            {
                m_image = image;
            }

            public void DrawAppearance(XGraphics gfx, XRect rect)
            {
                if (m_image != null)
                    gfx.DrawImage(XImage.FromStream(new MemoryStream(m_image)), 0, 0, rect.Width, rect.Height);
            }
        }

        /// <summary>
        /// Makes the PDF's detached CMS: SignedCms with the certificate's key, and the
        /// authority's timestamp of the signature as an unsigned attribute when a TSA is given.
        /// </summary>
        public class CmsSigner : IDigitalSigner
        {
            private readonly X509Certificate2 m_certificate;
            private readonly string m_digestAlgorithm;
            private readonly string m_tsaUrl;

            public CmsSigner(X509Certificate2 certificate, string digestAlgorithm, string tsaUrl)
            {
                m_certificate = certificate;
                m_digestAlgorithm = string.IsNullOrEmpty(digestAlgorithm) ? "SHA256" : digestAlgorithm;
                m_tsaUrl = string.IsNullOrEmpty(tsaUrl) ? null : tsaUrl;
            }

            public string CertificateName
            {
                get { return m_certificate.GetNameInfo(X509NameType.SimpleName, false); }
            }

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(Sign(new byte[1]).Length + 1024);
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                // One read of the whole length: the stream PDFsharp hands over reads its signed
                // ranges only that way, and does not support CopyTo under Mono.
                byte[] content = new byte[stream.Length];
                int read = 0;
                while (read < content.Length)
                {
                    int count = stream.Read(content, read, content.Length - read);
                    if (count <= 0)
                        break;
                    read += count;
                }
                return Task.FromResult(Sign(content));
            }

            /// <summary>
            /// The CMS of content, which it holds inside unless detached.
            /// </summary>
            public byte[] Sign(byte[] content, bool detached = true)
            {
                SignedCms cms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(content), detached);
                System.Security.Cryptography.Pkcs.CmsSigner signer = new System.Security.Cryptography.Pkcs.CmsSigner(m_certificate)
                {
                    DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID(m_digestAlgorithm) ?? CryptoConfig.MapNameToOID("SHA256")),
                    IncludeOption = X509IncludeOption.EndCertOnly
                };
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
                cms.ComputeSignature(signer, true);
                byte[] signature = cms.Encode();
                return m_tsaUrl == null ? signature : AddTimestamp(signature, m_tsaUrl);
            }

            /// <summary>
            /// Adds the authority's timestamp of the signature value (id-aa-signatureTimeStampToken).
            /// </summary>
            public static byte[] AddTimestamp(byte[] signature, string tsaUrl)
            {
                CmsSignedData signed = new CmsSignedData(signature);
                SignerInformation signer = null;
                foreach (SignerInformation s in signed.GetSignerInfos().GetSigners())
                    signer = s;
                byte[] imprint = SHA1.Create().ComputeHash(signer.GetSignature());
                byte[] token = DocSign.Timestamp.GetResponse(imprint, tsaUrl).TimeStampToken.GetEncoded();
                Asn1EncodableVector attributes = new Asn1EncodableVector();
                attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
                signer = SignerInformation.ReplaceUnsignedAttributes(signer, new Org.BouncyCastle.Asn1.Cms.AttributeTable(attributes));
                return CmsSignedData.ReplaceSigners(signed, new SignerInformationStore(new[] { signer })).GetEncoded();
            }
        }
    }

    /// <summary>
    /// A PdfSlot whose profile is given as a PDFProfileXML rather than by name.
    /// </summary>
    public class PdfSlotEx : PdfSlot
    {
        private readonly PDFProfileXML m_profile;

        public PdfSlotEx(string filename, string displayName, Stream input, Stream output, object owner, PDFProfileXML profile)
            : base(filename, displayName, input, output, owner, null)
        {
            m_profile = profile;
        }

        protected override PDFProfileXML GetProfile()
        {
            return m_profile;
        }
    }
}
