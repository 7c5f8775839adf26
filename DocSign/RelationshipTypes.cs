/*
 * Holds the Open Packaging Conventions relationship-type URIs for the digital-signature,
 * signature-origin and certificate relationships, which the package relationships use to link
 * those parts together.
 */
namespace DocSign
{
    static class RelationshipTypes
    {
        public const string DigitalSignature = @"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        public const string DigitalSignatureOrigin = @"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        public const string DigitalSignatureCertificate = @"http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate";
    }
}
