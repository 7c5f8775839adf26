/*
 * Produces CMS or XML signatures of any input stream for detached profiles. Either constructor
 * only stores the streams together with a profile name or a profile object, and a name is resolved
 * when TrySign runs. TrySign finds the certificate, reads the whole input and builds the CMS
 * signer shared with PdfSlot. The profile's signaturePosition then chooses the form of the result,
 * with XML documents going through SignXml instead. The result is written to the output only when
 * signing succeeds.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using CyraLor.classes;
using DocSign;
using NorroBex;

namespace CyraLor.slots
{
    /// <summary>
    /// Signs the input by a "detached" profile, given by name or as a DetachedProfileXML, into
    /// the output as its signaturePosition says.
    /// </summary>
    public class DetachedSlot
    {
        private readonly Stream m_input;
        private readonly Stream m_output;
        /// <summary>
        /// Only one of the name and the profile object is set, by whichever constructor ran; a
        /// profile object wins over a name.
        /// </summary>
        private readonly string m_profileName;
        private readonly DetachedProfileXML m_profile;

        public DetachedSlot(string filename, string displayName, Stream input, Stream output, object owner, string profile)
        {
            m_input = input;
            m_output = output;
            m_profileName = profile;
        }

        public DetachedSlot(string filename, string displayName, Stream input, Stream output, object owner, DetachedProfileXML profile)
        {
            m_input = input;
            m_output = output;
            m_profile = profile;
        }

        public ErrorNumbers TrySign()
        {
            DetachedProfileXML profile = m_profile ?? ProfileXML.GetProfile(m_profileName, "detached") as DetachedProfileXML;
            if (profile == null)
                return ErrorNumbers.ProfileDoesNotExist;
            X509Certificate2 certificate = CertificateStore.FindInStore(profile.certificate);
            if (certificate == null)
                return ErrorNumbers.CertificateNotFound;
            MemoryStream content = new MemoryStream();
            // The input is rewound and copied whole, so it must be seekable, and earlier reads do
            // not shorten what gets signed.
            m_input.Position = 0;
            m_input.CopyTo(content);
            // A time stamp server is used only when useTsa is the string 1; any other value signs
            // without one.
            string tsa = profile.useTsa == "1" ? profile.tsaServer : null;
            PdfSlot.CmsSigner signer = new PdfSlot.CmsSigner(certificate, profile.digestAlgorithm, tsa);
            byte[] result;
            try
            {
                // Attached calls Sign with false as the second argument, and Detached uses the
                // one-argument call. Code base64-encodes the Detached result as ASCII text, and
                // XML hands the bytes to SignXml. Any other value returns SigningProcessError with
                // nothing written.
                switch (profile.signaturePosition)
                {
                    case "Attached":
                        result = signer.Sign(content.ToArray(), false);
                        break;
                    case "Detached":
                        result = signer.Sign(content.ToArray());
                        break;
                    case "Code":
                        result = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.Sign(content.ToArray())));
                        break;
                    case "XML":
                        result = SignXml(content.ToArray(), certificate, tsa);
                        break;
                    default:
                        return ErrorNumbers.SigningProcessError;
                }
            }
            catch (XmlException)
            {
                // Loading input that is not well-formed XML in the XML case throws XmlException.
                // Every other failure becomes FailedToGenerateSig.
                return ErrorNumbers.FileIsCorrupt;
            }
            catch (Exception)
            {
                return ErrorNumbers.FailedToGenerateSig;
            }
            // The output is only written to from its current position; it is neither rewound nor
            // flushed here.
            m_output.Write(result, 0, result.Length);
            return ErrorNumbers.Success;
        }

        /// <summary>
        /// The XML document with its enveloped signature: DocSign signs it and re-signs the
        /// signature with the certificate, both RSA-SHA1.
        /// </summary>
        private static byte[] SignXml(byte[] xml, X509Certificate2 certificate, string tsa)
        {
            // PreserveWhitespace keeps OuterXml, which is what gets signed, identical to the
            // document that is later saved with the signature appended.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(new MemoryStream(xml));
            DocSign.DocSign docSign = new DocSign.DocSign();
            string signature = docSign.SignXML(document.OuterXml, certificate, SIGLEVEL.XMLDsig, Algorithms.sha1RSAURI, tsa);
            XmlDocument resigned = new XmlDocument { PreserveWhitespace = true };
            // The string returned by SignXML is re-signed from a UTF-8 stream and loaded as a
            // document of its own.
            resigned.Load(docSign.ResignXML(certificate, new MemoryStream(Encoding.UTF8.GetBytes(signature))));
            // ImportNode copies the signature into the original document, because a node can only
            // be appended within its own document. The signature becomes the last child of the
            // root element, which makes it enveloped.
            document.DocumentElement.AppendChild(document.ImportNode(resigned.DocumentElement, true));
            MemoryStream output = new MemoryStream();
            document.Save(output);
            return output.ToArray();
        }
    }
}
