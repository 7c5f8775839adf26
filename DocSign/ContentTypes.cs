/*
 * Holds the MIME content types of the signature-origin, XML-signature and certificate parts that
 * an Open Packaging Conventions package uses for digital signatures.
 */
namespace DocSign
{
    static class ContentTypes
    {
        public const string DigitalSignatureOriginPart = @"application/vnd.openxmlformats-package.digital-signature-origin";
        public const string DigitalSignatureXmlSignaturePart = @"application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";
        public const string DigitalSignatureCertificatePart = @"application/vnd.openxmlformats-package.digital-signature-certificate";
    }
}
