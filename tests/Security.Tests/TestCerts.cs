using System;
using System.Collections;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace Security.Tests
{
    /// <summary>Test certificates made on the fly, and CMS signatures with them.</summary>
    public class TestCert
    {
        public X509Certificate Certificate;
        public AsymmetricKeyParameter PrivateKey;

        static readonly System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2> Imported = new System.Collections.Generic.List<System.Security.Cryptography.X509Certificates.X509Certificate2>();

        /// <summary>Self-signed, or issued by issuer when one is given.</summary>
        public static TestCert Make(string subject, string crlUrl = null, TestCert issuer = null)
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair;
            // Mono's store never lists a key with its certificate when one of its private values
            // starts with a zero byte: make such a key again
            do
                pair = keys.GenerateKeyPair();
            while (!IsFullLength((RsaPrivateCrtKeyParameters)pair.Private));
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(issuer?.Certificate.SubjectDN ?? new X509Name(subject));
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(pair.Public);
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.CrlSign | KeyUsage.KeyCertSign));
            if (crlUrl != null)
            {
                var name = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crlUrl));
                gen.AddExtension(X509Extensions.CrlDistributionPoints, false,
                    new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(name), null, null) }));
            }
            var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuer?.PrivateKey ?? pair.Private, random));
            return new TestCert { Certificate = cert, PrivateKey = pair.Private };
        }

        static bool IsFullLength(RsaPrivateCrtKeyParameters key)
        {
            return key.Exponent.BitLength > 2040 && Array.TrueForAll(new[] { key.P, key.Q, key.DP, key.DQ, key.QInv }, value => value.BitLength > 1016);
        }

        /// <summary>PKCS#12 with the legacy encryption that Mono reads.</summary>
        public byte[] ToPfx(string password)
        {
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(PrivateKey), new[] { new X509CertificateEntry(Certificate) });
            using (var ms = new MemoryStream())
            {
                store.Save(ms, password.ToCharArray(), new SecureRandom());
                return Pkcs12Utilities.ConvertToDefiniteLength(ms.ToArray(), password.ToCharArray());
            }
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 ToX509Certificate2(string password = "test")
        {
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(ToPfx(password), password,
                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
        }

        /// <summary>An empty CRL issued and signed by this certificate.</summary>
        public byte[] MakeCrl()
        {
            var gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(Certificate.SubjectDN);
            gen.SetThisUpdate(DateTime.UtcNow.AddMinutes(-5));
            gen.SetNextUpdate(DateTime.UtcNow.AddDays(7));
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", PrivateKey, new SecureRandom())).GetEncoded();
        }

        /// <summary>
        /// Puts the certificate with its key (first, so the store loads it with the key) into the current user's personal store (HOME is a
        /// temporary folder in test runs), and into the trusted roots when asked.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 AddToStore(bool trusted = false)
        {
            // not PersistKeySet: the key pair below is the only persisted copy of the key
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ToPfx("test"), "test", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            // kept alive: once collected, Mono's key of an imported PFX may remove the key pair
            // of the same name
            Imported.Add(certificate);
            PersistKey(certificate);
            foreach (var name in trusted ? new[] { System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreName.Root } : new[] { System.Security.Cryptography.X509Certificates.StoreName.My })
            {
                var store = new System.Security.Cryptography.X509Certificates.X509Store(name, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                // the trusted roots get the certificate alone, without its key
                store.Add(name == System.Security.Cryptography.X509Certificates.StoreName.Root ? new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.RawData) : certificate);
                store.Close();
            }
            if (trusted)
            {
                // X509Certificate2.Verify builds its chain with Mono's BoringSSL provider, whose
                // trusted roots are a hashed folder of PEM files
                string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
                string file = TempFiles.Write(Encoding.ASCII.GetBytes(pem), ".pem");
                var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", "x509 -subject_hash -noout -in " + file) { RedirectStandardOutput = true, UseShellExecute = false });
                string hash = openssl.StandardOutput.ReadToEnd().Trim();
                openssl.WaitForExit();
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "new-certs", "Trust");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, hash + ".0"), pem);
            }
            return certificate;
        }

        /// <summary>
        /// Mono finds a store certificate's key in the key pair named by the hash of its
        /// to-be-signed part (SHA-256 here, the signature's digest).
        /// </summary>
        void PersistKey(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            var container = new System.Security.Cryptography.CspParameters { KeyContainerName = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(Certificate.GetTbsCertificate())).Replace("-", "") };
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(container))
            {
                rsa.ImportParameters(((System.Security.Cryptography.RSA)certificate.PrivateKey).ExportParameters(true));
                rsa.PersistKeyInCsp = true;
            }
        }

        public byte[] SignCms(byte[] content, bool attached)
        {
            var gen = new CmsSignedDataGenerator();
            gen.AddSigner(PrivateKey, Certificate, CmsSignedGenerator.DigestSha256);
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { Certificate })));
            return gen.Generate(new CmsProcessableByteArray(content), attached).GetEncoded();
        }
    }

    public static class TempFiles
    {
        public static string Write(byte[] data, string ext = ".bin")
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
