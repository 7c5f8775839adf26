// Shared by the stand-ins in stubs/ (SmtpServer, XadesServers): the self-signed certificate each
// makes for itself at start.
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Stubs
{
    static class SelfSigned
    {
        /// <summary>
        /// A new RSA key and a certificate of it for the subject, valid for a year, with the
        /// extended key usage when one is given (critical).
        /// </summary>
        public static X509Certificate Make(string subject, out AsymmetricKeyParameter privateKey, KeyPurposeID purpose = null)
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(new X509Name(subject));
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(pair.Public);
            if (purpose != null)
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(purpose));
            privateKey = pair.Private;
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
        }
    }
}
