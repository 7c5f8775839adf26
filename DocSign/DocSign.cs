/*
 * Signs Office Open XML packages, XPS documents and standalone XML, with optional visible
 * Word/Excel signature lines and XAdES data up to XAdES-X-L. For packages, SignFile opens the
 * stream and calls SignPackage. SignPackage gathers every part reachable from the root
 * officeDocument relationships through AddSignableItems and signs with the key from
 * GetTempCertificate. AddXadesInformation then rewrites the signature part, recomputing the
 * signature and adding timestamp and validation elements by level. The returned SignatureState
 * holds the open package and the signature part URI; GetHashToResign exposes that part, and
 * ResignXML or ResignXML_XPS replace its SignatureValue using another certificate's private key.
 * The fields m_bVisibleSignature, m_bFirstSignature and m_imageLocation are set by the public
 * methods and read during signing, so they carry state from each entry point into SignPackage.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Reflection;
using Ionic.Zip;
using Ionic.Zlib;
using Org.BouncyCastle.Security;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows;
using System.Text.RegularExpressions;
namespace DocSign
{
    /// <summary>
    /// Instances carry per-call signing settings in fields, so the settings written by one public
    /// call stay in place for the next call on the same object.
    /// </summary>
    public class DocSign
    {
        #region ATTRIBUTES
        /// <summary>
        /// Relationship type used from the package root to find the main document part that package
        /// signing starts from.
        /// </summary>
        private static readonly string RT_OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        /// <summary>
        /// Id given to the Office DataObject, so the reference "#idOfficeObject" built in
        /// SignPackage resolves to it.
        /// </summary>
        private const string OfficeObjectID = "idOfficeObject";
        /// <summary>
        /// Every signature made here gets this same Id; it is passed to the package signature
        /// manager and into the OfficeObject template.
        /// </summary>
        private const string SignatureID = "idPackageSignature";
        /// <summary>
        /// When true, SignWord and SignExcel add a signature line and SignPackage adds the Office
        /// object; SignOpenXML sets it to false and nothing sets it back.
        /// </summary>
        public bool m_bVisibleSignature;

        /// <summary>
        /// Default image path read by CreateOfficeObject; SignWord and SignExcel overwrite it, and
        /// a missing or empty path yields an empty image.
        /// </summary>
        private string m_imageLocation = @"C:\Development\GarneLia\1.jpg";
        /// <summary>
        /// Set from AddSignatureLine's result and reset to true after each Word or Excel signing;
        /// the Office object is added only when this and m_bVisibleSignature are both true.
        /// </summary>
        public  bool m_bFirstSignature = true;
        #endregion
        #region CONSTRUCTORS
        /// <summary>
        /// Leaves m_bVisibleSignature false, so package signatures carry no Office object unless
        /// the field is set later.
        /// </summary>
        public DocSign()
        {
           
        }
        /// <summary>
        /// Sets whether Word and Excel signing add a visible signature line and the Office object.
        /// </summary>
        public DocSign(bool visible)
        {
            m_bVisibleSignature = visible;
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Returns true only on the NT platform for versions 5.2 and later: 6.x returns at the
        /// first check, 5.2 passes the second, and 5.1 or any non-NT platform returns false.
        /// </summary>
        private static bool IsWin2003OrHigher()
        {
            OperatingSystem osversion = Environment.OSVersion;

            if (osversion.Platform != PlatformID.Win32NT)
                return false;

            if (osversion.Version.Major >= 6)
                return true;

            if (osversion.Version.Major >= 5 &&
                 osversion.Version.Minor >= 2)
                return true;
            return false;
        }
        /// <summary>
        /// Loads the PFX embedded in resources as exportable. On .NET Framework it then re-imports
        /// the private key into an Enhanced RSA and AES provider container that reuses the original
        /// container name, so later PrivateKey reads return a provider able to sign with SHA-256
        /// and SHA-512.
        /// </summary>
        private X509Certificate2 GetTempCertificate()
        {
            X509Certificate2 xcer = new X509Certificate2(global::DocSign.Properties.Resources.TempCert, "1234", X509KeyStorageFlags.Exportable);
            // Under Mono the key loaded from the PFX already signs RSA-SHA256, while its CSP
            // container cannot be reopened and the PrivateKey setter is not supported.
            if (Type.GetType("Mono.Runtime") != null)
                return xcer;
            // The container name is read before export so the new provider object reopens the same
            // container through UseExistingKey.
            string containerName = ((RSACryptoServiceProvider)xcer.PrivateKey).CspKeyContainerInfo.KeyContainerName;
            byte[] keyBlob;
            try
            {
                // Export succeeds only because the PFX was loaded with
                // X509KeyStorageFlags.Exportable; on failure the message goes to the console and
                // an ApplicationException is thrown.
                keyBlob = ((RSACryptoServiceProvider)xcer.PrivateKey).ExportCspBlob(true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new ApplicationException("Private key fails to export");
            }
            // Provider type 24 is paired with the RSA and AES provider names chosen below; systems
            // older than 5.2 get the "(Prototype)" name.
            CspParameters cspParameters = new CspParameters(24);
            if (IsWin2003OrHigher())
                cspParameters.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            else
                cspParameters.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)";
            // KeyNumber 1 selects the exchange key slot (AT_KEYEXCHANGE) in the container.
            cspParameters.KeyNumber = 1;
            cspParameters.KeyContainerName = containerName;
            cspParameters.Flags = CspProviderFlags.UseExistingKey;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters);
            // The exported blob includes the private key; assigning the new provider back to the
            // certificate makes every later PrivateKey read return it.
            rsa.ImportCspBlob(keyBlob);
            xcer.PrivateKey = rsa;
            return xcer;
        }
        /// <summary>
        /// Maps a signature method URI to its digest URI, for example rsa-sha512 gives the xmlenc
        /// sha512 URI. Any other value, including null or rsa-sha1, falls back to SHA-1.
        /// SignPackage repeats the same mapping inline.
        /// </summary>
        private string GetHashAlgorithm(string sigAlgorithmURI)
        {
            string hashAlgorithm = SignedXml.XmlDsigSHA1Url;
            switch (sigAlgorithmURI)
            {
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256": { hashAlgorithm = EncryptedXml.XmlEncSHA256Url; break; }
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512": { hashAlgorithm = EncryptedXml.XmlEncSHA512Url; break; }
            }
            return hashAlgorithm;
        }
        /// <summary>
        /// The hash name (SHA1, SHA256 or SHA512) of the SignedInfo's SignatureMethod.
        /// </summary>
        private static string GetHashName(XmlNode signedInfo, XmlNamespaceManager manager)
        {
            // A missing SignatureMethod gives null through the ?. operator, which matches no case
            // and falls through to SHA1.
            switch (signedInfo.SelectSingleNode("ns:SignatureMethod/@Algorithm", manager)?.Value)
            {
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256": return "SHA256";
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512": return "SHA512";
            }
            return "SHA1";
        }
        /// <summary>
        /// Walks the relationship graph depth-first. Every visited relationship adds a selector by
        /// Id, but each part URI is added only once, and the Contains check also stops cycles.
        /// External targets contribute only their relationship selector. Example: root
        /// officeDocument adds /word/document.xml, and each relationship of that part, such as the
        /// one to styles, is then walked the same way.
        /// </summary>
        private void AddSignableItems(PackageRelationship relationship,
                               List<Uri> partsToSign,
                               List<PackageRelationshipSelector> relationshipsToSign)
        {
            PackageRelationshipSelector sourceSelector = new PackageRelationshipSelector(
                                                                            relationship.SourceUri,
                                                                            PackageRelationshipSelectorType.Id,
                                                                            relationship.Id);

            // Add the relationship part to the list of references to sign.
            relationshipsToSign.Add(sourceSelector);

            // If the relationship points to another part, 
            // recursively include it and its relationships.
            if (relationship.TargetMode == TargetMode.Internal)
            {
                // ResolvePartUri joins the source and relative target, for example source "/" and
                // target "word/document.xml" give "/word/document.xml"; GetPart throws if that
                // part is absent.
                PackagePart part = relationship.Package.GetPart(
                                        PackUriHelper.ResolvePartUri(
                                            relationship.SourceUri,
                                            relationship.TargetUri));

                // Add the part to the list of references to sign.
                if (!partsToSign.Contains(part.Uri))
                {
                    partsToSign.Add(part.Uri);

                    // Recursively iterate over relationships of the part... 
                    foreach (PackageRelationship partRel in part.GetRelationships())
                    {
                        AddSignableItems(partRel, partsToSign, relationshipsToSign);
                    }
                }
            }


        }
        /// <summary>
        /// Fills the OfficeObject resource template with {0} signature Id, {1} digest URI, {2}
        /// setupID and {3} the Base64 image. It parses the result and wraps it in a DataObject
        /// whose Id matches the "#idOfficeObject" reference. The template must still be well-formed
        /// XML after string.Format, and any literal braces in it must be doubled.
        /// </summary>
        private System.Security.Cryptography.Xml.DataObject CreateOfficeObject(string signatureID, string manifestHashAlgorithm, string setupID)
        {

            // No image file leaves the signature image empty.
            string imageBase64 = !String.IsNullOrEmpty(m_imageLocation) && File.Exists(m_imageLocation) ? Convert.ToBase64String(File.ReadAllBytes(m_imageLocation)) : string.Empty;
            XmlDocument doc = new XmlDocument();
            string officeObjectXml = string.Format(global::DocSign.Properties.Resources.OfficeObject, signatureID, manifestHashAlgorithm, setupID, imageBase64);
            doc.LoadXml(officeObjectXml);
            System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject();
            dataObject.LoadXml(doc.DocumentElement);
            dataObject.Id = DocSign.OfficeObjectID;
            return dataObject;

        }
        /// <summary>
        /// Writes each stream to the file path given by its key, then zips the whole tmpPath
        /// directory into memory. Each stream is read from its current position in a single Read
        /// call, so it should already be rewound.
        /// </summary>
        private Stream SetHashResigned(Dictionary<string, Stream> signedHashes, string tmpPath)
        {
            foreach (string item in signedHashes.Keys)
            {
                FileStream destStream = new FileStream(item, FileMode.OpenOrCreate);
                byte[] buffer = new byte[signedHashes[item].Length];
                signedHashes[item].Read(buffer, 0, buffer.Length);

                destStream.Write(buffer, 0, buffer.Length);
                // FileMode.OpenOrCreate does not truncate, so SetLength removes any tail left over
                // when an existing file was longer than the new content.
                destStream.SetLength(buffer.Length);
                destStream.Close();
            }

            // The returned stream is not rewound here; it is left where ZipFile.Save stopped
            // writing.
            MemoryStream outStream = new MemoryStream();
            using (ZipFile destZip = new ZipFile())
            {
                destZip.CompressionLevel = CompressionLevel.Level6;
                destZip.AddDirectory(tmpPath);
                destZip.Save(outStream);
            }

            return outStream;
        }
        /// <summary>
        /// Opens the stream as a read-write package, so it must be seekable and writable and hold a
        /// valid package. The package is left open in the returned state; its changes reach the
        /// stream only when the caller flushes or closes it.
        /// </summary>
        private SignatureState SignFile(Stream stream, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl, string setupID)
        {
            SignatureState state = new SignatureState();
            Uri signaturePartUri = null;

            Package package = Package.Open(stream, FileMode.Open, FileAccess.ReadWrite);

            signaturePartUri = SignPackage(package, certificate, sigLevel, sigAlgorithmURI, tsaUrl, setupID);

            state.SignatureUri = signaturePartUri;
            state.WorkingPackage = package;
            return state;
        }
        /// <summary>
        /// Reparses the signature XML and, for XAdES-EPES and above, swaps the
        /// "#idSignedPropertiesObject" reference for a "#idSignedProperties" reference with C14N.
        /// It re-signs with the temporary key and adds unsigned XAdES elements level by level. It
        /// then overwrites the stream with only the Signature element as UTF-8. The level checks
        /// rely on SIGLEVEL values rising with each level.
        /// </summary>
        private void AddXadesInformation(Stream sigStream, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl)
        {
            XmlDocument xdoc = new XmlDocument() { PreserveWhitespace = false };
            xdoc.Load(sigStream);

            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            XmlNode signedInfoNode = xdoc.SelectSingleNode("//ns:Signature/ns:SignedInfo", ns);

            X509Certificate2 xcer = GetTempCertificate();
            ExtendedSignedXml signedXml = new ExtendedSignedXml(xdoc);
            XmlElement xmlDigitalSignature = xdoc.SelectSingleNode("//ns:Signature", ns) as XmlElement;
            signedXml.SignedInfo.LoadXml(signedInfoNode as XmlElement);
            signedXml.LoadXml(xmlDigitalSignature);
            string hashAlgorithm = GetHashAlgorithm(sigAlgorithmURI);

            // Only the first reference whose Uri exactly matches is removed, because the loop
            // breaks right after the removal.
            if (sigLevel >= SIGLEVEL.XADES_EPES)
            {
                for (int i = 0; i < signedXml.SignedInfo.References.Count; i++)
                {
                    System.Security.Cryptography.Xml.Reference reference = signedXml.SignedInfo.References[i] as System.Security.Cryptography.Xml.Reference;
                    if (reference.Uri == "#idSignedPropertiesObject")
                    {
                        signedXml.SignedInfo.References.Remove(reference);
                        break;
                    }
                }

                System.Security.Cryptography.Xml.Reference signedPropertiesRef = new System.Security.Cryptography.Xml.Reference("#idSignedProperties");
                signedPropertiesRef.Type = "http://uri.etsi.org/01903#SignedProperties";
                signedPropertiesRef.DigestMethod = hashAlgorithm;
                signedPropertiesRef.AddTransform(new XmlDsigC14NTransform());
                signedXml.SignedInfo.AddReference(signedPropertiesRef);
            }

            // The key comes from the temporary certificate; the certificate argument only supplies
            // data to the XAdES helpers.
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)xcer.PrivateKey;
            signedXml.SigningKey = key;
            signedXml.SignedInfo.SignatureMethod = sigAlgorithmURI;
            // ComputeSignature recomputes every reference digest against xdoc and signs the edited
            // SignedInfo, replacing the SignatureValue the package manager wrote.
            signedXml.ComputeSignature();

            XmlDocument xmlFinal = new XmlDocument();
            xmlFinal.PreserveWhitespace = false;
            // GetXml returns only the Signature element, so from here on the document root is
            // Signature and anything else that was in the stream is dropped.
            xmlFinal.LoadXml(signedXml.GetXml().OuterXml);

            // The levels nest. For example, XAdES_X gets a timestamp, complete certificate and CRL
            // refs and SigAndRefs, but not CertificateAndCrlValues, which needs XAdES_X_L.
            if (sigLevel >= SIGLEVEL.XADES_T)
            {
                Xades.AddTimestamp(tsaUrl, xmlFinal);
                if (sigLevel >= SIGLEVEL.XADES_C)
                {
                    Xades.AddCompleteCertificateRefs(xmlFinal, certificate, hashAlgorithm);
                    Xades.AddCompleteCrlRefs(xmlFinal, certificate, hashAlgorithm);
                    if (sigLevel >= SIGLEVEL.XAdES_X)
                    {
                        Xades.AddSigAndRefsElement(xmlFinal, certificate, hashAlgorithm, tsaUrl);
                        if (sigLevel >= SIGLEVEL.XAdES_X_L)
                            Xades.AddCertificateAndCrlValues(xmlFinal, certificate, hashAlgorithm);
                    }
                }
            }

            XmlDeclaration decl = xmlFinal.CreateXmlDeclaration("1.0", "utf-8", "yes");
            XmlElement root = xmlFinal.DocumentElement;
            xmlFinal.InsertBefore(decl, root);

            // Truncating before writing keeps a shorter result from ending with bytes of the old
            // XML.
            sigStream.Seek(0, SeekOrigin.Begin);
            sigStream.SetLength(0);

            // Passing false gives UTF-8 without a BOM; OuterXml includes the declaration inserted
            // above, with standalone="yes".
            UTF8Encoding encoding = new UTF8Encoding(false);
            byte[] output = encoding.GetBytes(xmlFinal.OuterXml);
            sigStream.Write(output, 0, output.Length);
        }
        /// <summary>
        /// Collects the signable parts and relationships, embeds the certificate in the signature
        /// part, and picks the digest from the signature URI. It signs with the temporary
        /// certificate in one of four shapes, depending on whether the visible Office object is
        /// added and whether the level is XAdES-EPES or above. Every shape except the plain,
        /// non-visible one below EPES is then rewritten by AddXadesInformation. Returns the
        /// signature part URI.
        /// </summary>
        private Uri SignPackage(Package package, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl, string setupID)
        {
            List<Uri> partsToSign = new List<Uri>();
            List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();
            // Identify XML parts in the package and add them for signing.
            foreach (PackageRelationship relationship in package.GetRelationshipsByType(RT_OfficeDocument))
            {
                AddSignableItems(relationship, partsToSign, relationshipsToSign);
            }

            // Sign the package. 
            PackageDigitalSignatureManager signatureManager = new PackageDigitalSignatureManager(package);
            // With InSignaturePart the certificate goes inside the signature XML rather than into
            // a separate certificate part.
            signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;


            string signatureID = DocSign.SignatureID;
            string hashAlgorithm = SignedXml.XmlDsigSHA1Url;
            switch (sigAlgorithmURI)
            {
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256": { hashAlgorithm = EncryptedXml.XmlEncSHA256Url; break; }
                case "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512": { hashAlgorithm = EncryptedXml.XmlEncSHA512Url; break; }
            }


            Uri signatureUri = null;
            System.Security.Cryptography.Xml.DataObject officeObject = null;
            System.Security.Cryptography.Xml.Reference signatureObjRef = null;
            // This digest applies to the part and relationship references the manager creates.
            signatureManager.HashAlgorithm = hashAlgorithm;

            X509Certificate2 xcer = GetTempCertificate();

            // m_bFirstSignature is false when AddSignatureLine reported false, and then the
            // signature takes the non-visible shape.
            if (m_bVisibleSignature && m_bFirstSignature)
            {
                officeObject = CreateOfficeObject(signatureID, hashAlgorithm, setupID);
                signatureObjRef = new System.Security.Cryptography.Xml.Reference("#" + DocSign.OfficeObjectID);
                PackageDigitalSignature signature = null;
                if (sigLevel >= SIGLEVEL.XADES_EPES)
                {
                    signature = signatureManager.Sign(partsToSign, xcer, relationshipsToSign, signatureID,
                        new System.Security.Cryptography.Xml.DataObject[] { officeObject, Xades.CreateQualifiedPropertiesObject(certificate, hashAlgorithm) },
                        new System.Security.Cryptography.Xml.Reference[] { signatureObjRef, Xades.CreateQualifiedPropertiesReference() });
                }
                else
                {
                    signature = signatureManager.Sign(partsToSign, xcer, relationshipsToSign, signatureID,
                        new System.Security.Cryptography.Xml.DataObject[] { officeObject },
                        new System.Security.Cryptography.Xml.Reference[] { signatureObjRef });
                }
                signatureUri = signature.SignaturePart.Uri;
                // The package was opened read-write, so the signature part stream can be rewritten
                // in place; disposing it ends the write.
                using (Stream sigStream = signature.SignaturePart.GetStream())
                    AddXadesInformation(sigStream, certificate, sigLevel, sigAlgorithmURI, tsaUrl);
            }
            else
            {
                PackageDigitalSignature signature = null;
                if (sigLevel >= SIGLEVEL.XADES_EPES)
                {
                    signature = signatureManager.Sign(partsToSign, xcer, relationshipsToSign, signatureID,
                    new System.Security.Cryptography.Xml.DataObject[] { Xades.CreateQualifiedPropertiesObject(certificate, hashAlgorithm) },
                    new System.Security.Cryptography.Xml.Reference[] { Xades.CreateQualifiedPropertiesReference() });
                    signatureUri = signature.SignaturePart.Uri;
                    using (Stream sigStream = signature.SignaturePart.GetStream())
                        AddXadesInformation(sigStream, certificate, sigLevel, sigAlgorithmURI, tsaUrl);
                }

                else
                {
                    // Below EPES without the Office object, the SignatureValue stays exactly as
                    // the package signature manager wrote it.
                    signature = signatureManager.Sign(partsToSign, xcer, relationshipsToSign, signatureID);
                    signatureUri = signature.SignaturePart.Uri;
                }
            }
            return signatureUri;
        }
        #endregion
        #region PUBLIC METHODS

        /// <summary>
        /// Canonicalizes SignedInfo with inclusive C14N and hashes it with the hash named by its
        /// SignatureMethod, then signs that hash with xcer's RSA private key. It writes the result
        /// into SignatureValue, and KeyInfo's modulus, exponent, KeyName and X509Certificate get
        /// xcer's values where present. Whitespace between tags is removed from the output. Returns
        /// null when the document root is not a Signature element containing SignedInfo.
        /// </summary>
        public MemoryStream ResignXML(X509Certificate2 xcer, Stream inStream)
        {
            XmlDocument createdDoc = new XmlDocument();
            createdDoc.Load(inStream);

            XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
            manager.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");

            XmlNode xmlSignedInfoNode = createdDoc.SelectSingleNode("/ns:Signature/ns:SignedInfo", manager);

            if (xmlSignedInfoNode != null)
            {
                XmlDocument signedInfoDoc = new XmlDocument();
                signedInfoDoc.LoadXml(xmlSignedInfoNode.OuterXml);

                XmlDsigC14NTransform c14nDoc = new XmlDsigC14NTransform();
                c14nDoc.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                c14nDoc.LoadInput(signedInfoDoc);

                // The new value uses the hash of the SignedInfo's own SignatureMethod.
                string hashName = GetHashName(xmlSignedInfoNode, manager);
                // For example, an rsa-sha256 SignatureMethod gives "SHA256"; HashAlgorithm.Create
                // resolves that name and MapNameToOID gives the OID that SignHash needs.
                HashAlgorithm hash = HashAlgorithm.Create(hashName);

                byte[] hashed = c14nDoc.GetDigestedOutput(hash);
                // The as-cast yields null for a key that is not an RSACryptoServiceProvider, and
                // the call then throws NullReferenceException.
                byte[] newHashedSignature = (xcer.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider).SignHash(hashed, CryptoConfig.MapNameToOID(hashName));
                if (newHashedSignature != null)
                {
                    XmlNode signatureNode = createdDoc.SelectSingleNode("/ns:Signature/ns:SignatureValue", manager);
                    XmlNode keyInfoNode = createdDoc.SelectSingleNode("/ns:Signature/ns:KeyInfo", manager);

                    if (signatureNode != null)
                    {
                        DotNetUtilities.FromX509Certificate(xcer);
                        if (keyInfoNode!=null)
                        {
                            XmlNode modulus = keyInfoNode.SelectSingleNode("ns:KeyValue/ns:RSAKeyValue/ns:Modulus", manager);
                            XmlNode exponent = keyInfoNode.SelectSingleNode("ns:KeyValue/ns:RSAKeyValue/ns:Exponent", manager);
                            if (modulus!=null)
                            {
                                // Only public parameters are exported; the modulus bytes are
                                // written in Base64 exactly as RSAParameters holds them.
                                RSAParameters parameters = (xcer.PublicKey.Key as RSACryptoServiceProvider).ExportParameters(false);
                                modulus.InnerText = Convert.ToBase64String(parameters.Modulus);
                            }
                            if (exponent!=null)
                            {
                                RSAParameters parameters2 = (xcer.PublicKey.Key as RSACryptoServiceProvider).ExportParameters(false);
                                exponent.InnerText = Convert.ToBase64String(parameters2.Exponent);
                            }
                            XmlNode keyNameNode=keyInfoNode.SelectSingleNode("ns:KeyName",manager);
                            if (keyNameNode!=null)
                            {
                                // KeyName receives the certificate's subject distinguished name
                                // string.
                                keyNameNode.InnerText = xcer.Subject;
                            }

                            XmlNode certificateNode = keyInfoNode.SelectSingleNode("ns:X509Data/ns:X509Certificate", manager);
                            if (certificateNode!=null)
                            {
                                certificateNode.InnerText = Convert.ToBase64String(xcer.RawData);
                            }
                        }

                        signatureNode.InnerText = Convert.ToBase64String(newHashedSignature);
                        // The transform is reloaded with the whole document, so the output below
                        // is all of it. When no SignatureValue node exists, the transform still
                        // holds only SignedInfo and only that is returned.
                        c14nDoc.LoadInput(createdDoc);
                        

                    }
                    MemoryStream msout = (MemoryStream)c14nDoc.GetOutput();
                    XmlDocument resignedDoc = new XmlDocument();
                    resignedDoc.Load(msout);

                    MemoryStream outStream = new MemoryStream();
                    resignedDoc.Save(outStream);

                    outStream.Seek(0, SeekOrigin.Begin);
                    byte[] bytes = new byte[outStream.Length];
                    outStream.Read(bytes, 0, bytes.Length);

                    String xmlText = System.Text.Encoding.UTF8.GetString(bytes,0,bytes.Length);
                    Regex spacesBetweenTags = new Regex(@">(\s+)<");
                    // The count argument, Length - 1, is larger than the number of possible
                    // matches, since each match spans at least three characters, so every run
                    // collapses, for example ">\n  <" to "><".
                    xmlText = spacesBetweenTags.Replace(xmlText, "><", xmlText.Length - 1);

                    bytes = System.Text.Encoding.UTF8.GetBytes(xmlText);
                    outStream = new MemoryStream();
                    outStream.Write(bytes, 0, bytes.Length);
                    outStream.Flush();

                    outStream.Seek(0, SeekOrigin.Begin);
                    return outStream;
                }
            }
            return null;
        }
        /// <summary>
        /// Re-signs SignedInfo the same way as ResignXML but changes only SignatureValue, leaving
        /// KeyInfo as it was. The output is the document's OuterXml as UTF-8 without a BOM, with
        /// whitespace between tags removed and without whole-document canonicalization. Returns
        /// null when the root has no /Signature/SignedInfo.
        /// </summary>
        public MemoryStream ResignXML_XPS(X509Certificate2 xcer, Stream inStream)
        {
            XmlDocument createdDoc = new XmlDocument();
            createdDoc.Load(inStream);

            UTF8Encoding encoding = new UTF8Encoding(false);

            XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
            manager.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");

            XmlNode xmlSignedInfoNode = createdDoc.SelectSingleNode("/ns:Signature/ns:SignedInfo", manager);

            if (xmlSignedInfoNode != null)
            {
                string hashName = GetHashName(xmlSignedInfoNode, manager);
                HashAlgorithm hash = HashAlgorithm.Create(hashName);
                byte[] outputBytes = encoding.GetBytes(xmlSignedInfoNode.OuterXml);
                XmlDocument newDoc = new XmlDocument();
                newDoc.LoadXml(xmlSignedInfoNode.OuterXml);
                XmlDsigC14NTransform transform = new XmlDsigC14NTransform()
                {
                    Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"
                };
                transform.LoadInput(newDoc);

                // The digest is taken over the canonical form of a standalone copy of SignedInfo,
                // as in ResignXML.
                byte[] hashed = transform.GetDigestedOutput(hash);
                byte[] newHashedSignature = (xcer.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider).SignHash(hashed, CryptoConfig.MapNameToOID(hashName));
                if (newHashedSignature != null)
                {
                    XmlNode signatureNode = createdDoc.SelectSingleNode("/ns:Signature/ns:SignatureValue", manager);
                    if (signatureNode != null)
                    {
                        DotNetUtilities.FromX509Certificate(xcer);

                        signatureNode.InnerText = Convert.ToBase64String(newHashedSignature);

                    }
                    // OuterXml keeps any XML declaration the input document had.
                    outputBytes = encoding.GetBytes(createdDoc.OuterXml);

                    String xmlText = encoding.GetString(outputBytes, 0, outputBytes.Length);
                    Regex spacesBetweenTags = new Regex(@">(\s+)<");
                    xmlText = spacesBetweenTags.Replace(xmlText, "><", xmlText.Length - 1);

                    outputBytes = encoding.GetBytes(xmlText);

                    MemoryStream ms = new MemoryStream();
                    ms.Write(outputBytes, 0, outputBytes.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a stream over the signature part named in the SignatureState. The package must
        /// still be open, and the caller owns the returned stream.
        /// </summary>
        public Stream GetHashToResign(Package signedPackage, Uri signatureUri)
        {

            PackagePart signaturePart = signedPackage.GetPart(signatureUri);
            return signaturePart.GetStream();

        }
        /// <summary>
        /// Generates a setupID, adds a visible signature line (and a handwritten image for the
        /// first signature) by editing the stream directly, then signs the package.
        /// m_bFirstSignature is restored to true afterwards so the next call starts fresh.
        /// </summary>
        public SignatureState SignWord(Stream stream, X509Certificate2 certificate, string imageLocation, string suggestedSigner, int left, int top, int width, int height, string handwrittenImage, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl, WordClass.SIG_POS sigPosition)
        {
            bool signatureImage = (!String.IsNullOrEmpty(imageLocation) && File.Exists(imageLocation));
            // Format "B" gives a braced GUID such as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}; the
            // same value goes to WordClass and to the OfficeObject template, linking the signature
            // line to the signature.
            string setupID = System.Guid.NewGuid().ToString("B");

            WordClass wordClass = new WordClass(suggestedSigner, left, top, width, height, signatureImage, setupID);
            // Stored for CreateOfficeObject; a null or missing path leaves the Office object's
            // image empty.
            m_imageLocation = imageLocation;
            if (m_bVisibleSignature)
            {
                // The signature line is written into the stream before SignFile opens it as a
                // package, so the line is covered by the signature.
                m_bFirstSignature=wordClass.AddSignatureLine(stream, sigPosition);

                if (m_bFirstSignature && !String.IsNullOrEmpty(handwrittenImage) && File.Exists(handwrittenImage))
                {
                    wordClass.AddHandwrittenImage(stream, handwrittenImage,sigPosition);
                }
            }
            SignatureState oSignatureState = SignFile(stream, certificate, sigLevel, sigAlgorithmURI, tsaUrl, setupID);
            m_bFirstSignature = true;
            return oSignatureState;
            
        }
        /// <summary>
        /// Same flow as SignWord for a worksheet named by sheetName, without a handwritten image;
        /// the image path is stored even when it does not exist.
        /// </summary>
        public SignatureState SignExcel(Stream stream,X509Certificate2 certificate, string imageLocation, string suggestedSigner, string sheetName, int left, int top, int width, int height, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl)
        {
            string setupID = System.Guid.NewGuid().ToString("B");
            ExcelClass excelClass = new ExcelClass(sheetName, suggestedSigner, left, top, width, height, setupID);
            m_imageLocation = imageLocation;
            if (m_bVisibleSignature)
            {
                m_bFirstSignature=excelClass.AddSignatureLine(stream);
            }
            SignatureState oSignatureState = SignFile(stream, certificate, sigLevel, sigAlgorithmURI, tsaUrl, setupID); 
            m_bFirstSignature = true;
            return oSignatureState;
            
        }
        /// <summary>
        /// Builds an enveloped signature over the whole document (reference Uri "") with exclusive
        /// C14N for SignedInfo, and a KeyInfo holding the temporary certificate's RSA key value and
        /// X509 data. In both branches the returned string is only the Signature element, not the
        /// signed document. At XAdES-EPES and above that element is first rewritten by
        /// AddXadesInformation.
        /// </summary>
        public string SignXML(string xml, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);

            string hashAlgorithm = GetHashAlgorithm(sigAlgorithmURI);

            ExtendedSignedXml signedXml = new ExtendedSignedXml(xmlDocument);
            System.Security.Cryptography.Xml.Reference signatureRef = new System.Security.Cryptography.Xml.Reference();
            signatureRef.Uri = "";
            System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform transform = new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform();
            signatureRef.AddTransform(transform);
            signedXml.AddReference(signatureRef);
            // Exclusive C14N applies to SignedInfo; the document reference itself uses only the
            // enveloped-signature transform added above.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;


            if (sigLevel >= SIGLEVEL.XADES_EPES)
            {
                signedXml.AddObject(Xades.CreateQualifiedPropertiesObject(certificate, hashAlgorithm));
                signedXml.AddReference(Xades.CreateQualifiedPropertiesReference());
            }

            X509Certificate2 xcer = GetTempCertificate();

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new RSAKeyValue((RSA)xcer.PublicKey.Key));
            keyInfo.AddClause(new KeyInfoX509Data(xcer));
            signedXml.KeyInfo = keyInfo;
            signedXml.SigningKey = xcer.PrivateKey;
            signedXml.SignedInfo.SignatureMethod = sigAlgorithmURI;

            signedXml.ComputeSignature();

            if (sigLevel >= SIGLEVEL.XADES_EPES)
            {
                

                MemoryStream stream = new MemoryStream();
                UTF8Encoding utf8 = new UTF8Encoding(false);
                // Appending through InnerXml reparses the root's content with the Signature as its
                // last child, so AddXadesInformation can find it with "//ns:Signature" and resolve
                // references against the whole document.
                xmlDocument.DocumentElement.InnerXml+=signedXml.GetXml().OuterXml;
                byte[] output = utf8.GetBytes(xmlDocument.DocumentElement.OuterXml);
                stream.Write(output, 0, output.Length);
                stream.Seek(0, SeekOrigin.Begin);
                AddXadesInformation(stream, certificate, sigLevel, sigAlgorithmURI, tsaUrl);
                XmlDocument signedDocument = new XmlDocument();
                // After AddXadesInformation the stream holds the declaration plus the Signature
                // element alone, so DocumentElement here is the Signature.
                signedDocument.LoadXml(utf8.GetString(stream.ToArray()));
                return signedDocument.DocumentElement.OuterXml;

            }
            return signedXml.GetXml().OuterXml;
    
        }
        /// <summary>
        /// Sets m_bVisibleSignature to false for this and all later calls on the instance and
        /// passes an empty setupID, so no signature line or Office object is added.
        /// </summary>
        public SignatureState SignOpenXML(Stream stream, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI,string tsaUrl)
        {
            m_bVisibleSignature = false;
            
            SignatureState oSignatureState = SignFile(stream, certificate, sigLevel,sigAlgorithmURI,tsaUrl, string.Empty); 
            return oSignatureState;
        }
        /// <summary>
        /// Adds a signature definition with a new spot Id to the first FixedDocument and signs the
        /// XPS package with the temporary certificate. It then replaces that certificate's part and
        /// relationship with ones for the given certificate. The package is left open in the
        /// returned state, so a caller can re-sign the signature part with ResignXML_XPS.
        /// </summary>
        public SignatureState SignXPS(Stream stream, X509Certificate2 certificate, SIGLEVEL sigLevel, string sigAlgorithmURI, string tsaUrl, string intent, string location, XpsRestrictions restrictions)
        {
            Guid spotID = Guid.NewGuid();
            Package package = Package.Open(stream, FileMode.Open, FileAccess.ReadWrite);

            XpsDocument xpsDocument = new XpsDocument(package, CompressionOption.Maximum);


            // Create the information for the new signature in the FixedDocument
            XpsSignatureDefinition newSigDef = new XpsSignatureDefinition();

            // Set the information
            newSigDef.SpotId = spotID;

            newSigDef.Intent = intent;

            // An empty string leaves the requested signer unnamed in the definition.
            newSigDef.RequestedSigner = "";

            // SignBy uses local time at the moment of signing.
            newSigDef.SignBy = DateTime.Now;
            newSigDef.SigningLocale = location;

            // Add the information to the first FixedDocument
            IXpsFixedDocumentReader fixedDocument = xpsDocument.FixedDocumentSequenceReader.FixedDocuments[0];

            // Calling AddSignatureDefinition puts the information in 
            // the SignatureDefinitions collection of the FixedDocument.
            fixedDocument.AddSignatureDefinition(newSigDef);

            // Effectively adds the information
            // to the content of the FixedDocument
            fixedDocument.CommitSignatureDefinition();

            X509Certificate2 xcer = GetTempCertificate();


            XpsDigSigPartAlteringRestrictions digSigRestrictions=XpsDigSigPartAlteringRestrictions.None;
            // Any XpsRestrictions value not listed keeps the initial None.
            switch (restrictions)
            {
                case XpsRestrictions.Annotations: { digSigRestrictions = XpsDigSigPartAlteringRestrictions.Annotations; break; }
                case XpsRestrictions.CoreMetadata: { digSigRestrictions = XpsDigSigPartAlteringRestrictions.CoreMetadata; break; }
                case XpsRestrictions.None: { digSigRestrictions = XpsDigSigPartAlteringRestrictions.None; break; }
                case XpsRestrictions.SignatureOrigin: { digSigRestrictions = XpsDigSigPartAlteringRestrictions.SignatureOrigin; break; }
            }

            // Sign the Packager
            XpsDigitalSignature xpsSignature = xpsDocument.SignDigitally(
                xcer,
                true,
                digSigRestrictions,
                spotID,
                true);

            // The underlying PackageDigitalSignature is read through the non-public
            // "PackageSignature" property; GetProperty returns null if no such property exists.
            PackageDigitalSignature packageSignature = xpsSignature.GetType().GetProperty("PackageSignature", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(xpsSignature, null) as PackageDigitalSignature;

            // Certificate part names follow
            // /package/services/digital-signature/certificate/<serial>.cer, so the temporary part
            // can be found from its serial number.
            Uri tempCertificateUri = PackUriHelper.CreatePartUri(new Uri("/package/services/digital-signature/certificate/" + xcer.SerialNumber + ".cer", UriKind.Relative));

            Uri certificateUri = PackUriHelper.CreatePartUri(new Uri("/package/services/digital-signature/certificate/" + certificate.SerialNumber + ".cer", UriKind.Relative));
            List<string> relsIDToDelete = new List<string>();
            // Ids are collected first because deleting relationships while enumerating them would
            // change the collection being walked.
            foreach (var item in packageSignature.SignaturePart.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate"))
            {
                relsIDToDelete.Add(item.Id);
            }
            foreach (string relID in relsIDToDelete)
            {
                packageSignature.SignaturePart.DeleteRelationship(relID);
            }
            package.DeletePart(tempCertificateUri);
            
            // Creates the certificate part with the digital-signature certificate content type and
            // writes the certificate's DER bytes into it.
            PackagePart digitalSigCertPart = package.CreatePart(certificateUri, "application/vnd.openxmlformats-package.digital-signature-certificate");
            Stream certificateStream = digitalSigCertPart.GetStream(FileMode.Create, FileAccess.ReadWrite);
            certificateStream.Write(certificate.RawData, 0, certificate.RawData.Length);
            certificateStream.Flush();
            certificateStream.Close();
            // This relationship from the signature part to the new certificate part replaces the
            // ones deleted above.
            packageSignature.SignaturePart.CreateRelationship(certificateUri, TargetMode.Internal, "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/certificate");

            // The package stays open; its changes reach the stream only when the caller flushes or
            // closes WorkingPackage.
            SignatureState oSignatureState = new SignatureState()
            {
                SignatureUri = packageSignature.SignaturePart.Uri,
                WorkingPackage = package
            };
            
            return oSignatureState;
        }
        #endregion
    }
    
}
