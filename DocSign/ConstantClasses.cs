/*
 * String constants for the XML signature algorithm and namespace URIs used when building
 * signatures.
 */
namespace DocSign
{
    public class Algorithms
    {
        public const string sha1RSAURI    = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";            // RSA-SHA1 PKCS #1v1.5
        public const string sha256RSAURI = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";     // RSA-SHA256 PKCS #1v1.5
        public const string sha512RSAURI = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";     // RSA-SHA512 PKCS #1v1.5

        /// <summary>
        /// Digest method URIs, paired by hash with the signature method URIs above.
        /// </summary>
        public const string SHA1Alg = "http://www.w3.org/2000/09/xmldsig#sha1";
        public const string SHA256Alg = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string SHA512Alg = "http://www.w3.org/2001/04/xmlenc#sha512";
    }

    public class Namespaces
    {
        /// <summary>
        /// The XAdES namespace, the XML-DSig namespace and the Type value for the SignedProperties
        /// reference.
        /// </summary>
        public const string etsiURI           = "http://uri.etsi.org/01903/v1.3.2#";
        public const string xmldsigURI        = "http://www.w3.org/2000/09/xmldsig#";
        public const string signedPropertiesURI = "http://uri.etsi.org/01903#SignedProperties";
    }
}
