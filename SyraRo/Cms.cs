/*
 * Checks CMS signatures with BouncyCastle, either detached (the signed data lives in a separate
 * file) or attached (the payload sits inside the signature file), and reports the outcome in a
 * CmsValidationResult. Both verify methods load the signed data and copy its embedded certificates
 * into a list. They then pick each signer's certificate from that list by signer ID, verify the
 * signer, and return at the first failure. The file also defines a signature description that
 * pairs RSA PKCS#1 v1.5 with SHA-256 for System.Security.Cryptography.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Cms;

namespace SyraRo
{
    #region RSAPKCS1SHA256SignatureDescription
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        /// <summary>
        /// Fills the algorithm names that the SignatureDescription base class exposes, so callers
        /// that build objects from those names get an RSA key, a SHA-256 digest and the PKCS#1
        /// formatter and deformatter.
        /// </summary>
        public RSAPKCS1SHA256SignatureDescription()
        {
            this.KeyAlgorithm = typeof(System.Security.Cryptography.RSACryptoServiceProvider).FullName;
            this.DigestAlgorithm = typeof(System.Security.Cryptography.SHA256Managed).FullName;
            this.FormatterAlgorithm = typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter).FullName;
            this.DeformatterAlgorithm = typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // The deformatter is given the hash name "SHA256" so that it checks signatures over
            // SHA-256 digests, matching the digest this description names.
            AsymmetricSignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // As in CreateDeformatter, the formatter needs the hash name set before it can sign,
            // and here it always signs SHA-256 digests.
            AsymmetricSignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
    #endregion

    /// <summary>
    /// Carries a verification outcome: IsValid and Certificate are set on success,
    /// FailureDescription on failure, and Content is set only by VerifyAttached.
    /// </summary>
    public class CmsValidationResult
    {
        public Boolean IsValid { get; set; }
        public X509Certificate Certificate { get; set; }
        public Byte[] Content { get; set; }
        public String FailureDescription { get; set; }

        public CmsValidationResult() { }
    }

    class CMS
    {
        /// <summary>
        /// The file path names the signed data and the signature path names a file holding the CMS
        /// structure without content; errors while reading either file or parsing the signature are
        /// not caught here and reach the caller.
        /// </summary>
        public static CmsValidationResult VerifyDetached(String file, String signature)
        {
            CmsValidationResult result = new CmsValidationResult();

            // The data file is wrapped as processable content, so the signer digests are computed
            // over the file's bytes during verification.
            CmsProcessableFile content = new CmsProcessableFile(new FileInfo(file));

            CmsSignedData signedData = new CmsSignedData(content, File.ReadAllBytes(signature));

            // A null selector matches every certificate, so all certificates carried in the
            // signature are collected.
            ICollection certs = signedData.GetCertificates("COLLECTION").GetMatches(null);

            List<X509Certificate> certificates = new List<X509Certificate>();
            foreach (X509Certificate cert in certs)
            {
                // add cert to List
                certificates.Add(cert);
            }

            SignerInformationStore signers = signedData.GetSignerInfos();
            foreach (SignerInformation signer in signers.GetSigners())
            {
                try
                {       // the signing certificate is the one that the signer's ID names
                    X509Certificate signerCertificate = certificates.Find(signer.SignerID.Match);
                    // Verify answers false for a signature that its certificate's key did not make
                    if (!signer.Verify( signerCertificate ))
                    {
                        throw new CmsException("The signature does not match the signer's certificate.");
                    }
                    // These are set again for each signer that passes, so with several signers
                    // Certificate ends up holding the last signer's certificate.
                    result.IsValid = true;
                    result.Certificate = signerCertificate;
                }
                catch (Exception ex) //Org.BouncyCastle.Cms.CmsException
                {
                    result.FailureDescription = ex.Message;
                    result.IsValid = false;
                    // one signer that fails makes the file invalid
                    return result;
                }
            }

            // If the signature holds no signers the loop never runs, and the result keeps IsValid
            // false with a null FailureDescription.
            return result;
        }

        /// <summary>
        /// verify CMS signature file with included attached payload
        /// WARNING: this method implies that signature file contains only ASN.1 encoded content
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static CmsValidationResult VerifyAttached(String signature)
        {
            // Unlike VerifyDetached, this method catches load and parse errors itself and returns
            // them as a failed result.
            CmsValidationResult result = new CmsValidationResult();

            Console.WriteLine("Starting verification...");

            CmsSignedData signedData = null;
            try
            {
                // The whole file is parsed as one encoded CMS structure that includes its content.
                signedData = new CmsSignedData(File.ReadAllBytes(signature));
            }
            catch (CmsException ex)
            {
                result.IsValid = false;
                result.FailureDescription = ex.Message;
                return result;
            }
            catch (Exception ex) //System.IO.IOException
            {
                result.IsValid = false;
                result.FailureDescription = ex.Message;
                return result;
            }

            // All embedded certificates are gathered and each one is printed to the console as it
            // is added.
            ICollection certs = signedData.GetCertificates("COLLECTION").GetMatches(null);

            List<X509Certificate> certificates = new List<X509Certificate>();

            foreach (X509Certificate cert in certs)
            {
                // add cert to List
                certificates.Add(cert);

                Console.WriteLine("Found certificate in signature: " + cert.ToString());

            }

                                                    SignerInformationStore signers = signedData.GetSignerInfos();
                                                    foreach (SignerInformation signer in signers.GetSigners())
                                                    {
                                                        try
                                                        {       // the signing certificate is the one that the signer's ID names
                                                            X509Certificate signerCertificate = certificates.Find(signer.SignerID.Match);
                                                            // Verify answers false for a signature that its certificate's key did not make
                                                            if (!signer.Verify( signerCertificate ))
                                                            {
                                                                throw new CmsException("The signature does not match the signer's certificate.");
                                                            }
                                                            result.IsValid = true;
                                                            result.Certificate = signerCertificate;

                                                            // The payload is taken from the signed content. The
                                                            // as cast yields null if GetContent does not return
                                                            // a byte array.
                                                            result.Content = signedData.SignedContent.GetContent() as byte[];
                                                        }
                                                        catch (Exception ex) //Org.BouncyCastle.Cms.CmsException
                                                        {
                                                            result.IsValid = false;
                                                            result.FailureDescription = ex.Message;
                                                            // one signer that fails makes the file invalid
                                                            return result;
                                                        }
                                                    }

            // An empty signer set gives IsValid false with no FailureDescription, the same as in
            // VerifyDetached.
            return result;
        }

    }

}
