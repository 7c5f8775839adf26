/*
 * Describes RSA PKCS#1 v1.5 signing with SHA-512 and with SHA-256 as SignatureDescription types,
 * which CryptoConfig.AddAlgorithm can map an XML signature method URI to. Each one sets the key,
 * digest, formatter and deformatter type names and builds formatters fixed to its own hash.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Cryptography
{
    public sealed class RSAPKCS1SHA512SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA512SignatureDescription()
        {
            // Type names let CryptoConfig create the key, digest and formatter objects by name.
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA512Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        /// <summary>
        /// Used when verifying; the hash name set here must match the DigestAlgorithm from the
        /// constructor, or the digest and the signature would disagree.
        /// </summary>
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA512");
            return item;
        }

        /// <summary>
        /// Used when signing, so the key must hold the RSA private key.
        /// </summary>
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA512");
            return item;
        }
    }
    /// <summary>
    /// Same as the SHA-512 description, but with SHA256Managed and the SHA256 hash name.
    /// </summary>
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
}
