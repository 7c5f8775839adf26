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

            AsymmetricSignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
    #endregion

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
        public static CmsValidationResult VerifyDetached(String file, String signature)
        {
            CmsValidationResult vr = new CmsValidationResult();

            CmsProcessableFile msg = new CmsProcessableFile(new FileInfo(file));

            CmsSignedData sd = new CmsSignedData(msg, File.ReadAllBytes(signature));

            ICollection certs = sd.GetCertificates("COLLECTION").GetMatches(null);

            List<X509Certificate> certificates = new List<X509Certificate>();
            foreach (X509Certificate cert in certs)
            {
                // add cert to List
                certificates.Add(cert);
            }

            SignerInformationStore signers = sd.GetSignerInfos();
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
                    vr.IsValid = true;
                    vr.Certificate = signerCertificate;
                }
                catch (Exception ex) //Org.BouncyCastle.Cms.CmsException
                {
                    vr.FailureDescription = ex.Message;
                    vr.IsValid = false;
                    // one signer that fails makes the file invalid
                    return vr;
                }
            }

            return vr;
        }

        /// <summary>
        /// verify CMS signature file with included attached payload
        /// WARNING: this method implies that signarture file contains only ASN.1 encoded content
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static CmsValidationResult VerifyAttached(String signature)
        {
            CmsValidationResult vr = new CmsValidationResult();

            Console.WriteLine("Starting verification...");

            CmsSignedData sd = null;
            try
            {
                sd = new CmsSignedData(File.ReadAllBytes(signature));
            }
            catch (CmsException ex)
            {
                vr.IsValid = false;
                vr.FailureDescription = ex.Message;
                return vr;
            }
            catch (Exception ex) //System.IO.IOException
            {
                vr.IsValid = false;
                vr.FailureDescription = ex.Message;
                return vr;
            }

            ICollection certs = sd.GetCertificates("COLLECTION").GetMatches(null);

            List<X509Certificate> certificates = new List<X509Certificate>();

            foreach (X509Certificate cert in certs)
            {
                // add cert to List
                certificates.Add(cert);

                Console.WriteLine("Found certificate in signature: " + cert.ToString());

            }

                                                    SignerInformationStore signers = sd.GetSignerInfos();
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
                                                            vr.IsValid = true;
                                                            vr.Certificate = signerCertificate;

                                                            vr.Content = sd.SignedContent.GetContent() as byte[];
                                                        }
                                                        catch (Exception ex) //Org.BouncyCastle.Cms.CmsException
                                                        {
                                                            vr.IsValid = false;
                                                            vr.FailureDescription = ex.Message;
                                                            // one signer that fails makes the file invalid
                                                            return vr;
                                                        }
                                                    }

            return vr;
        }

    }

}
