/*
 * Builds the XAdES parts of an XML signature, first in memory and then inside the signed
 * XmlDocument. Before signing, CreateQualifiedPropertiesObject builds the signed properties
 * (signing time, signing-certificate digest, implied policy) with an empty UnsignedProperties, and
 * CreateQualifiedPropertiesReference makes the Reference that covers that object. After signing,
 * the Add methods grow the unsigned part: a signature timestamp, references to the chain and CRLs,
 * a timestamp over those elements, then the encoded certificates and CRLs. The methods share no
 * state and pass everything through the document, so their order matters: AddTimestamp creates the
 * UnsignedSignatureProperties that every later step looks up.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Collections;
using System.Collections.Generic;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Tsp;

namespace DocSign
{
    /// <summary>
    /// All members are static and keep no fields; each method works only on the XmlDocument or
    /// certificate it is given.
    /// </summary>
    class Xades
    {
        /// <summary>
        /// Precondition: xdoc already holds a SignatureValue and an UnsignedProperties, for
        /// instance from CreateQualifiedPropertiesObject, or SelectSingleNode returns null and the
        /// method throws. Each call appends a new UnsignedSignatureProperties. The later Add
        /// methods use only the first one they find.
        /// </summary>
        public static void AddTimestamp(string url, XmlDocument xdoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            XmlNode signatureValue = xdoc.SelectSingleNode("//ns:SignatureValue", nsmgr);
            // The hash covers the SignatureValue element canonicalized (C14N) where it stands, with
            // the namespaces in scope there, as a verifier rebuilds it.
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            // Selecting from signatureValue limits the node set to that subtree. The namespace::
            // axis adds the declarations inherited from ancestors, so the output matches a
            // canonicalization of the element where it stands.
            c14n.LoadInput(signatureValue.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*|descendant-or-self::*/namespace::*"));
            // The digest is always SHA-1, because this method takes no algorithm argument. The
            // DER-encoded response returned here is what gets stored below.
            TimeStampResponse tsr = Timestamp.GetResponse(c14n.GetDigestedOutput(SHA1.Create()), url);
            XmlNode unsignedProperties = xdoc.SelectSingleNode("//xd:UnsignedProperties", nsmgr);
            XmlElement unsignedSignatureProperties = xdoc.CreateElement("xd", "UnsignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");
            unsignedProperties.AppendChild(unsignedSignatureProperties);
            XmlElement signatureTimeStamp = xdoc.CreateElement("xd", "SignatureTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
            // The CanonicalizationMethod names inclusive C14N, which is the algorithm of the
            // XmlDsigC14NTransform used for the digest above. A verifier needs it to rebuild the
            // same bytes.
            XmlElement cmSignatureTimeStamp = xdoc.CreateElement("CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
            signatureTimeStamp.AppendChild(cmSignatureTimeStamp);
            cmSignatureTimeStamp.SetAttribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            XmlElement encapsulatedTimeStamp = xdoc.CreateElement("xd", "EncapsulatedTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
            // Base64 text contains no markup characters, so assigning it through InnerXml yields a
            // single text node.
            encapsulatedTimeStamp.InnerXml = Convert.ToBase64String(tsr.GetEncoded());
            signatureTimeStamp.AppendChild(encapsulatedTimeStamp);
            unsignedSignatureProperties.AppendChild(signatureTimeStamp);
        }

        /// <summary>
        /// Appends CompleteCertificateRefs/CertRefs to the first UnsignedSignatureProperties, so
        /// AddTimestamp must run first. It adds one Cert entry per certificate in the chain built
        /// from xcer, in the order the chain lists them. Each entry holds a digest of the
        /// certificate's DER bytes and its issuer and serial. An empty chain leaves CertRefs empty.
        /// </summary>
        public static void AddCompleteCertificateRefs(XmlDocument xdoc, X509Certificate2 xcer, string hashAlgURI)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            XmlNode unsignedSignatureProperties = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", nsmgr);
            XmlElement completeCertificateRefs = xdoc.CreateElement("xd", "CompleteCertificateRefs", "http://uri.etsi.org/01903/v1.3.2#");
            unsignedSignatureProperties.AppendChild(completeCertificateRefs);
            XmlElement cerRefs = xdoc.CreateElement("xd", "CertRefs", "http://uri.etsi.org/01903/v1.3.2#");
            completeCertificateRefs.AppendChild(cerRefs);
            // The chain is built from the BouncyCastle form of xcer. Each entry is converted back
            // to X509Certificate2 below to get RawData, Issuer and the serial string.
            IList chain = ChainAndCrl.GetCertificateChain(DotNetUtilities.FromX509Certificate(xcer), null);
            foreach (Org.BouncyCastle.X509.X509Certificate bcer in chain)
            {
                XmlElement cerRef = xdoc.CreateElement("xd", "Cert", "http://uri.etsi.org/01903/v1.3.2#");
                cerRefs.AppendChild(cerRef);
                XmlElement certDigest = xdoc.CreateElement("xd", "CertDigest", "http://uri.etsi.org/01903/v1.3.2#");
                cerRef.AppendChild(certDigest);
                XmlElement digestMethod = xdoc.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                certDigest.AppendChild(digestMethod);
                digestMethod.SetAttribute("Algorithm", hashAlgURI); 
                XmlElement digestValue = xdoc.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                certDigest.AppendChild(digestValue);
                X509Certificate2 cert = new X509Certificate2(DotNetUtilities.ToX509Certificate(bcer));
                // Only these three URIs produce a digest. With any other URI the DigestMethod
                // still names that URI, but DigestValue stays empty.
                switch(hashAlgURI)
                {
                    case "http://www.w3.org/2000/09/xmldsig#sha1":
                        digestValue.InnerXml = Convert.ToBase64String(SHA1.Create().ComputeHash(cert.RawData));
                        break;
                    case "http://www.w3.org/2001/04/xmlenc#sha256":
                        digestValue.InnerXml = Convert.ToBase64String(SHA256.Create().ComputeHash(cert.RawData));
                        break;
                    case "http://www.w3.org/2001/04/xmlenc#sha512":
                        digestValue.InnerXml = Convert.ToBase64String(SHA512.Create().ComputeHash(cert.RawData));
                        break;
                }
                XmlElement issuerSerial = xdoc.CreateElement("xd", "IssuerSerial", "http://uri.etsi.org/01903/v1.3.2#");
                cerRef.AppendChild(issuerSerial);
                XmlElement x509IssuerName = xdoc.CreateElement("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
                issuerSerial.AppendChild(x509IssuerName);
                // cert.Issuer is the .NET text form of the issuer distinguished name.
                x509IssuerName.InnerText = cert.Issuer;
                // GetSerialNumberString returns hexadecimal. Passing it through AddIssuerSerial
                // and reading it back gives the decimal form that X509SerialNumber holds, so hex
                // 0A is written as 10.
                KeyInfoX509Data keyInfoData = new KeyInfoX509Data(cert); 
                keyInfoData.AddIssuerSerial(cert.Issuer, cert.GetSerialNumberString()); 
                XmlElement x509SerialNumber = xdoc.CreateElement("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
                issuerSerial.AppendChild(x509SerialNumber);
                x509SerialNumber.InnerXml = ((X509IssuerSerial)keyInfoData.IssuerSerials[0]).SerialNumber;
            }
        }

        /// <summary>
        /// Adds CompleteRevocationRefs/CRLRefs after the existing children of the first
        /// UnsignedSignatureProperties. It writes one CRLRef per CRL returned for xcer, each with a
        /// digest of the DER-encoded CRL, the issuer DN and the ThisUpdate time. The digest choice
        /// follows the same three-URI switch as the certificate refs. An empty CRL list leaves
        /// CRLRefs empty.
        /// </summary>
        public static void AddCompleteCrlRefs(XmlDocument xdoc, X509Certificate2 xcer, string hashAlgURI)
        {
            List<X509Crl> crls = ChainAndCrl.GetCRLs(DotNetUtilities.FromX509Certificate(xcer));
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            XmlNode unsignedSignatureProperties = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", nsmgr);
            XmlElement completeRevocationRefs = xdoc.CreateElement("xd", "CompleteRevocationRefs", "http://uri.etsi.org/01903/v1.3.2#");
            unsignedSignatureProperties.AppendChild(completeRevocationRefs);
            XmlElement crlRefs = xdoc.CreateElement("xd", "CRLRefs", "http://uri.etsi.org/01903/v1.3.2#");
            completeRevocationRefs.AppendChild(crlRefs);
            foreach (X509Crl crl in crls)
            {
                XmlElement crlRef = xdoc.CreateElement("xd", "CRLRef", "http://uri.etsi.org/01903/v1.3.2#");
                crlRefs.AppendChild(crlRef);
                XmlElement digestAlgAndValue = xdoc.CreateElement("xd", "DigestAlgAndValue", "http://uri.etsi.org/01903/v1.3.2#");
                crlRef.AppendChild(digestAlgAndValue);
                XmlElement digestMethod = xdoc.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
                digestAlgAndValue.AppendChild(digestMethod);
                digestMethod.SetAttribute("Algorithm", hashAlgURI);
                XmlElement digestValue = xdoc.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
                digestAlgAndValue.AppendChild(digestValue);
                switch (hashAlgURI)
                {
                    case "http://www.w3.org/2000/09/xmldsig#sha1":
                        digestValue.InnerXml = Convert.ToBase64String(SHA1.Create().ComputeHash(crl.GetEncoded()));
                        break;
                    case "http://www.w3.org/2001/04/xmlenc#sha256":
                        digestValue.InnerXml = Convert.ToBase64String(SHA256.Create().ComputeHash(crl.GetEncoded()));
                        break;
                    case "http://www.w3.org/2001/04/xmlenc#sha512":
                        digestValue.InnerXml = Convert.ToBase64String(SHA512.Create().ComputeHash(crl.GetEncoded()));
                        break;
                }
                XmlElement crlIdentifier = xdoc.CreateElement("xd", "CRLIdentifier", "http://uri.etsi.org/01903/v1.3.2#");
                crlRef.AppendChild(crlIdentifier);
                XmlElement issuer = xdoc.CreateElement("xd", "Issuer", "http://uri.etsi.org/01903/v1.3.2#");
                crlIdentifier.AppendChild(issuer);
                issuer.InnerText = crl.IssuerDN.ToString();
                XmlElement issueTime = xdoc.CreateElement("xd", "IssueTime", "http://uri.etsi.org/01903/v1.3.2#");
                crlIdentifier.AppendChild(issueTime);
                // Uppercase Z is not a .NET format specifier, so it is written literally.
                // ThisUpdate is not converted here, so the value is a true UTC time only if
                // ThisUpdate already holds UTC.
                issueTime.InnerXml = crl.ThisUpdate.ToString("yyyy-MM-dd'T'HH:mm:ssZ");
            }
        }

        /// <summary>
        /// Rebuilds four elements as standalone canonical XML strings: SignatureValue,
        /// SignatureTimeStamp, CompleteCertificateRefs and CompleteRevocationRefs. It joins them,
        /// timestamps their hash, and appends SigAndRefsTimeStamp to the first
        /// UnsignedSignatureProperties. It must therefore run after AddTimestamp and both refs
        /// methods. Any of the four elements that is missing adds an empty string instead of
        /// failing.
        /// </summary>
        public static void AddSigAndRefsElement(XmlDocument xdoc, X509Certificate2 xcer, string hashAlgURI, string tsaUrl)
        {
            string originalData = string.Empty;
            string sigXmlString = string.Empty;
            string sigTimeStampXmlString = string.Empty;
            string certRefsXmlString = string.Empty;
            string crlRefsXmlString = string.Empty;
            XmlDocument tmpdoc = new XmlDocument();
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            List<string> nsAttrs = new List<string>();
            // Collects the prefixed namespace declarations on the root element, and only there.
            // Each fragment re-declares them, so its apex carries the root's declarations as it
            // would when canonicalized in place.
            for (int i = 0; i < xdoc.DocumentElement.Attributes.Count; i++ )
            {
                // The default xmlns is skipped because each fragment writes its own default
                // namespace.
                if (xdoc.DocumentElement.Attributes[i].Name.Equals("xmlns"))
                    continue;
                // Every other attribute whose name contains "xmlns" is kept as a ready-made `
                // name="value"` string. If the root also declares xd, the fragments below carry
                // xmlns:xd twice and LoadXml throws.
                if (xdoc.DocumentElement.Attributes[i].Name.Contains("xmlns"))
                {
                    nsAttrs.Add(" " + xdoc.DocumentElement.Attributes[i].Name + "=\"" + xdoc.DocumentElement.Attributes[i].Value + "\"");
                }
            }
            nsAttrs.Sort();

            // SignatureValue element
            XmlElement element = (XmlElement)xdoc.GetElementsByTagName("SignatureValue", "http://www.w3.org/2000/09/xmldsig#").Item(0);
            if (null != element)
            {
                string xmlString = "<SignatureValue xmlns=\"http://www.w3.org/2000/09/xmldsig#\"";
                for (int i = 0; i < nsAttrs.Count; i++ )
                {
                    xmlString += nsAttrs[i];
                }
                // Only the text of the first child is kept, so SignatureValue must have a text
                // child. Attributes on the original element are not reproduced.
                xmlString = xmlString + ">" + element.ChildNodes[0].Value + "</SignatureValue>";
                // tmpdoc and transform are reused for each element. LoadXml and LoadInput replace
                // their previous content, so each block reads only its own output.
                tmpdoc.LoadXml(xmlString);
                transform.LoadInput(tmpdoc);
                using (StreamReader sr = new StreamReader((Stream)transform.GetOutput()))
                {
                    sigXmlString = sr.ReadToEnd();
                }
            }

            // SignatureTimeStamp element
            element = (XmlElement)xdoc.GetElementsByTagName("SignatureTimeStamp", "http://uri.etsi.org/01903/v1.3.2#").Item(0);
            if (null != element)
            {
                // The element as it stands: xd prefix, the Signature's default namespace in scope.
                string xmlString = "<xd:SignatureTimeStamp xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (int i = 0; i < nsAttrs.Count; i++)
                {
                    xmlString += nsAttrs[i];
                }
                // All its children are copied: the CanonicalizationMethod and the
                // EncapsulatedTimeStamp written by AddTimestamp.
                xmlString = xmlString + ">" + element.InnerXml + "</xd:SignatureTimeStamp>";
                tmpdoc.LoadXml(xmlString);
                transform.LoadInput(tmpdoc);
                using (StreamReader sr = new StreamReader((Stream)transform.GetOutput()))
                {
                    sigTimeStampXmlString = sr.ReadToEnd();
                }
            }

            // CompleteCertRefs element
            element = (XmlElement)xdoc.GetElementsByTagName("CompleteCertificateRefs", "http://uri.etsi.org/01903/v1.3.2#").Item(0);
            if (null != element)
            {
                string xmlString = "<xd:CompleteCertificateRefs xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (int i = 0; i < nsAttrs.Count; i++)
                {
                    xmlString += nsAttrs[i];
                }
                // Only the first child is copied, which is the CertRefs element that
                // AddCompleteCertificateRefs writes as the only child.
                xmlString = xmlString + ">" + element.ChildNodes[0].OuterXml + "</xd:CompleteCertificateRefs>";
                tmpdoc.LoadXml(xmlString);
                transform.LoadInput(tmpdoc);
                using (StreamReader sr = new StreamReader((Stream)transform.GetOutput()))
                {
                    certRefsXmlString = sr.ReadToEnd();
                }
            }

            // CompleteCrlRefs element
            element = (XmlElement)xdoc.GetElementsByTagName("CompleteRevocationRefs", "http://uri.etsi.org/01903/v1.3.2#").Item(0);
            if (null != element)
            {
                string xmlString = "<xd:CompleteRevocationRefs xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (int i = 0; i < nsAttrs.Count; i++)
                {
                    xmlString += nsAttrs[i];
                }
                // The whole inner XML is copied here, as for SignatureTimeStamp.
                xmlString = xmlString + ">" + element.InnerXml + "</xd:CompleteRevocationRefs>";
                tmpdoc.LoadXml(xmlString);
                transform.LoadInput(tmpdoc);
                using (StreamReader sr = new StreamReader((Stream)transform.GetOutput()))
                {
                    crlRefsXmlString = sr.ReadToEnd();
                }
            }

            // The order here (SignatureValue, SignatureTimeStamp, CertificateRefs, RevocationRefs)
            // fixes the hashed bytes. A verifier has to concatenate in the same order.
            originalData = sigXmlString + sigTimeStampXmlString + certRefsXmlString + crlRefsXmlString;
            UTF8Encoding encoding = new UTF8Encoding(false);
            // The UTF-8 bytes of the canonical text are hashed with SHA-1 whatever hashAlgURI says.
            TimeStampResponse tsr = Timestamp.GetResponse(SHA1.Create().ComputeHash(encoding.GetBytes(originalData)), tsaUrl);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            XmlNode unsignedProperties = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", nsmgr);
            XmlElement sigAndRefTimeStamp = xdoc.CreateElement("xd", "SigAndRefsTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
            // Appended after the refs, so it becomes the last child of the first
            // UnsignedSignatureProperties at this point.
            unsignedProperties.AppendChild(sigAndRefTimeStamp);
            XmlElement canonicalizationMethod = xdoc.CreateElement("CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
            sigAndRefTimeStamp.AppendChild(canonicalizationMethod);
            canonicalizationMethod.SetAttribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            XmlElement encapsulatedTimeStamp = xdoc.CreateElement("xd", "EncapsulatedTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
            sigAndRefTimeStamp.AppendChild(encapsulatedTimeStamp);
            encapsulatedTimeStamp.InnerXml = Convert.ToBase64String(tsr.GetEncoded());
        }

        /// <summary>
        /// Fetches the chain and CRLs again instead of reading the refs. It inserts
        /// CertificateValues directly after CompleteCertificateRefs and RevocationValues directly
        /// after CompleteRevocationRefs.
        /// </summary>
        public static void AddCertificateAndCrlValues(XmlDocument xdoc, X509Certificate2 xcer, string hashAlgURI)
        {
            IList chain = ChainAndCrl.GetCertificateChain(DotNetUtilities.FromX509Certificate(xcer), null);
            List<X509Crl> crls = ChainAndCrl.GetCRLs(DotNetUtilities.FromX509Certificate(xcer));
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ns", "http://www.w3.org/2000/09/xmldsig#");
            nsmgr.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            XmlNode unsignedSignatureProperties = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", nsmgr);
            XmlNode completeCertRefs = xdoc.SelectSingleNode("//xd:CompleteCertificateRefs", nsmgr);
            XmlElement certValues = xdoc.CreateElement("xd", "CertificateValues", "http://uri.etsi.org/01903/v1.3.2#");
            // InsertAfter with a null reference node inserts at the start of the child list. If a
            // refs element is missing, its values element goes first instead of failing.
            unsignedSignatureProperties.InsertAfter(certValues, completeCertRefs);
            foreach (Org.BouncyCastle.X509.X509Certificate bcer in chain)
            {
                XmlElement encodedCert = xdoc.CreateElement("xd", "EncapsulatedX509Certificate", "http://uri.etsi.org/01903/v1.3.2#");
                certValues.AppendChild(encodedCert);
                // Each certificate is stored as the Base64 of its DER encoding, in the same order
                // as in CertRefs.
                encodedCert.InnerXml = Convert.ToBase64String(bcer.GetEncoded());
            }
            XmlNode completeRevocationRefs = xdoc.SelectSingleNode("//xd:CompleteRevocationRefs", nsmgr);
            XmlElement revocationValues = xdoc.CreateElement("xd", "RevocationValues", "http://uri.etsi.org/01903/v1.3.2#");
            unsignedSignatureProperties.InsertAfter(revocationValues, completeRevocationRefs);
            XmlElement crlValues = xdoc.CreateElement("xd", "CRLValues", "http://uri.etsi.org/01903/v1.3.2#");
            revocationValues.AppendChild(crlValues);
            foreach (X509Crl crl in crls)
            {
                XmlElement encodedCrl = xdoc.CreateElement("xd", "EncapsulatedCRLValue", "http://uri.etsi.org/01903/v1.3.2#");
                crlValues.AppendChild(encodedCrl);
                // Each CRL is stored as the Base64 of its DER encoding, in the same order used for
                // CRLRefs.
                encodedCrl.InnerXml = Convert.ToBase64String(crl.GetEncoded());
            }
        }

        /// <summary>
        /// The URI fragment must equal the Id given to the DataObject in
        /// CreateQualifiedPropertiesObject, so the digest covers that whole Object. The Type marks
        /// it as the XAdES signed-properties reference, and the content is canonicalized with
        /// inclusive C14N before digesting.
        /// </summary>
        public static Reference CreateQualifiedPropertiesReference()
        {
            Reference reference = new Reference("#idSignedPropertiesObject");
            reference.Type = "http://uri.etsi.org/01903#SignedProperties";
            reference.AddTransform(new XmlDsigC14NTransform());
            return reference;
        }

        /// <summary>
        /// Builds QualifyingProperties in a standalone document and wraps it in a DataObject to add
        /// to the signature before it is computed. Target only resolves if the Signature element
        /// has Id idPackageSignature. The empty UnsignedProperties created here is the node that
        /// AddTimestamp later finds and fills.
        /// </summary>
        public static DataObject CreateQualifiedPropertiesObject(X509Certificate2 xcer, string hashAlgURI)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement qualifyingProperties = doc.CreateElement("xd", "QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#");
            qualifyingProperties.SetAttribute("Target", "#idPackageSignature");
            XmlElement signedProperties = doc.CreateElement("xd", "SignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
            signedProperties.SetAttribute("Id", "idSignedProperties");
            XmlElement signedSignatureProperties = doc.CreateElement("xd", "SignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement signingTime = doc.CreateElement("xd", "SigningTime", "http://uri.etsi.org/01903/v1.3.2#");
            // UTC time, marked with a literal 'Z'.
            signingTime.InnerXml = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ssZ");
            signedSignatureProperties.AppendChild(signingTime);
            XmlElement signingCertificate = doc.CreateElement("xd", "SigningCertificate", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement cert = doc.CreateElement("xd", "Cert", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement certDigest = doc.CreateElement("xd", "CertDigest", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement digestMethod = doc.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            digestMethod.SetAttribute("Algorithm", hashAlgURI);
            XmlElement digestValue = doc.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // Same three-URI switch as in the refs. With any other URI, DigestValue stays empty.
            switch (hashAlgURI)
            {
                case "http://www.w3.org/2000/09/xmldsig#sha1":
                    digestValue.InnerXml = Convert.ToBase64String(SHA1.Create().ComputeHash(xcer.RawData));
                    break;
                case "http://www.w3.org/2001/04/xmlenc#sha256":
                    digestValue.InnerXml = Convert.ToBase64String(SHA256.Create().ComputeHash(xcer.RawData));
                    break;
                case "http://www.w3.org/2001/04/xmlenc#sha512":
                    digestValue.InnerXml = Convert.ToBase64String(SHA512.Create().ComputeHash(xcer.RawData));
                    break;
            }
            certDigest.AppendChild(digestMethod);
            certDigest.AppendChild(digestValue);
            cert.AppendChild(certDigest);
            XmlElement issuerSerial = doc.CreateElement("xd", "IssuerSerial", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement x509IssuerName = doc.CreateElement("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            x509IssuerName.InnerText = xcer.Issuer;
            issuerSerial.AppendChild(x509IssuerName);
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(xcer);
            keyInfoData.AddIssuerSerial(xcer.Issuer, xcer.GetSerialNumberString());
            XmlElement x509SerialNumber = doc.CreateElement("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // As in AddCompleteCertificateRefs, the hexadecimal serial comes back in decimal form.
            x509SerialNumber.InnerXml = ((X509IssuerSerial)keyInfoData.IssuerSerials[0]).SerialNumber; 
            issuerSerial.AppendChild(x509SerialNumber);
            cert.AppendChild(issuerSerial);
            signingCertificate.AppendChild(cert);
            signedSignatureProperties.AppendChild(signingCertificate);
            XmlElement signaturePolicyIdentifier = doc.CreateElement("xd", "SignaturePolicyIdentifier", "http://uri.etsi.org/01903/v1.3.2#");
            XmlElement signaturePolicyImplied = doc.CreateElement("xd", "SignaturePolicyImplied", "http://uri.etsi.org/01903/v1.3.2#");
            signaturePolicyIdentifier.AppendChild(signaturePolicyImplied);
            signedSignatureProperties.AppendChild(signaturePolicyIdentifier);
            signedProperties.AppendChild(signedSignatureProperties);
            qualifyingProperties.AppendChild(signedProperties);
            XmlElement unsignedProperties = doc.CreateElement("xd", "UnsignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
            qualifyingProperties.AppendChild(unsignedProperties);
            // The wrapper element's own name does not carry over. DataObject.LoadXml takes its
            // children as the object's content.
            XmlElement objectElement = doc.CreateElement("Object");
            objectElement.AppendChild(qualifyingProperties);
            DataObject data = new DataObject();
            data.LoadXml(objectElement);
            // Set after LoadXml, which reads Id from the wrapper (it has none). This value must
            // stay equal to the fragment in CreateQualifiedPropertiesReference.
            data.Id = "idSignedPropertiesObject";
            return data;
        }
    }
}
