/*
 * Builds CMS signed data with BouncyCastle and checks CMS.VerifyDetached and CMS.VerifyAttached.
 * Both verifiers must accept a correct signature and report the signer's certificate or the
 * enclosed content, and must reject altered content, non-CMS input and a message in which any one
 * signer fails. Cms builds messages whose signing key and named certificate may differ, and
 * TestCert.SignCms covers the ordinary case. Every input is written to a temporary file first
 * because both verifiers take paths.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;
using SyraRo;
using Xunit;

namespace Security.Tests
{
    public class CmsTests
    {
        static readonly byte[] Content = Encoding.UTF8.GetBytes("signed content");
        static readonly TestCert Cert = TestCert.Make("CN=Cms Test");
        /// <summary>
        /// Always added after the signers' certificates, so a verifier that returned the last or an
        /// arbitrary certificate would return this one and fail the equality checks.
        /// </summary>
        static readonly TestCert Other = TestCert.Make("CN=Cms Test Issuing Authority");
        /// <summary>
        /// Named in a signer whose key is Cert's, giving a signature that cannot verify against
        /// this certificate.
        /// </summary>
        static readonly TestCert Named = TestCert.Make("CN=A");

        /// <summary>
        /// Each signer signs with the first key under the second's certificate; the CMS carries the
        /// signers' certificates, then Other's.
        /// </summary>
        static byte[] Cms(bool attached, params (TestCert Key, TestCert Named)[] signers)
        {
            var gen = new CmsSignedDataGenerator();
            var certificates = new ArrayList();
            foreach (var signer in signers)
            {
                // The signer identifier comes from the certificate passed here, not from the key,
                // so (Cert, Named) points at Named's issuer and serial but is signed with Cert's
                // key.
                gen.AddSigner(signer.Key.PrivateKey, signer.Named.Certificate, CmsSignedGenerator.DigestSha256);
                certificates.Add(signer.Named.Certificate);
            }
            certificates.Add(Other.Certificate);
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(certificates)));
            // With attached false the content is left out of the encoding, so the verifier must be
            // given the same bytes again.
            return gen.Generate(new CmsProcessableByteArray(Content), attached).GetEncoded();
        }

        [Fact]
        public void Verify_TakesTheCertificateTheSignerNames_AndFailsWhenAnySignerFails()
        {
            string file = TempFiles.Write(Content);
            var detached = CMS.VerifyDetached(file, TempFiles.Write(Cms(false, (Cert, Cert))));
            Assert.True(detached.IsValid);
            Assert.Equal(Cert.Certificate, detached.Certificate);
            var attached = CMS.VerifyAttached(TempFiles.Write(Cms(true, (Cert, Cert))));
            Assert.True(attached.IsValid);
            Assert.Equal(Cert.Certificate, attached.Certificate);

            // a signer whose key is not that of the certificate it names, listed before a valid one
            byte[] twoSigners = Cms(false, (Cert, Named), (Cert, Cert));
            // Confirms the mismatched signer comes first, so the failures below show that a valid
            // second signer does not rescue the message.
            Assert.Equal("CN=A", ((SignerInformation)new CmsSignedData(new CmsProcessableByteArray(Content), twoSigners).GetSignerInfos().GetSigners().Cast<object>().First()).SignerID.Issuer.ToString());
            Assert.False(CMS.VerifyDetached(file, TempFiles.Write(twoSigners)).IsValid);
            Assert.False(CMS.VerifyAttached(TempFiles.Write(Cms(true, (Cert, Named), (Cert, Cert)))).IsValid);
        }

        [Fact]
        public void VerifyDetached_ValidThenTamperedThenNoCms()
        {
            string sig = TempFiles.Write(Cert.SignCms(Content, false), ".p7s");
            string file = TempFiles.Write(Content);
            var vr = CMS.VerifyDetached(file, sig);
            Assert.True(vr.IsValid);
            Assert.Equal(Cert.Certificate, vr.Certificate);

            // Same signature, changed file: the result carries a failure description rather than
            // throwing.
            File.WriteAllText(file, "other content");
            vr = CMS.VerifyDetached(file, sig);
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);

            // The content file passed as the signature is not CMS at all, and the detached
            // verifier throws.
            Assert.ThrowsAny<System.Exception>(() => CMS.VerifyDetached(file, file));
        }

        [Fact]
        public void VerifyAttached_ValidThenTamperedThenNoCms()
        {
            byte[] signedData = Cert.SignCms(Content, true);
            var vr = CMS.VerifyAttached(TempFiles.Write(signedData));
            Assert.True(vr.IsValid);
            Assert.Equal(Content, vr.Content);

            int at = IndexOf(signedData, Content);
            // Flipping the low bit of the first embedded content byte changes the digest.
            signedData[at] ^= 1;
            vr = CMS.VerifyAttached(TempFiles.Write(signedData));
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);

            // Bytes that are not CMS: unlike the detached call above, the attached verifier
            // reports failure with a description.
            vr = CMS.VerifyAttached(TempFiles.Write(Content));
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);
        }

        /// <summary>
        /// Returns the first offset where part occurs in data, or -1; part {2,3} in {1,2,3} gives
        /// 1, and an empty part matches at 0.
        /// </summary>
        static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j]) j++;
                if (j == part.Length) return i;
            }
            return -1;
        }
    }
}
