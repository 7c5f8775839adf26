/*
 * Finds CRL distribution point URLs in a certificate and downloads the data at such a URL over
 * HTTP. GetExtensionValue unwraps the extension, and BouncyCastle's CrlDistPoint parses it. Only
 * full-name distribution points with URI general names are used. Each public member reports
 * failure by returning null or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace DocSign
{
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Digests;
    using Org.BouncyCastle.Crypto.Parameters;
    public class CrlClientImp
    {
        /// <summary>
        /// An extension value arrives as DER of an OCTET STRING that wraps the real structure, so
        /// it is read twice: first the octet string, then its contents as the inner object.
        /// </summary>
        private static Asn1Object GetExtensionValue(X509Certificate cert, string oid)
        {
            byte[] bytes = cert.GetExtensionValue(new DerObjectIdentifier(oid)).GetDerEncoded();
            if (bytes == null)
            {
                return null;
            }
            Asn1OctetString octs = (Asn1OctetString)new Asn1InputStream(
                new MemoryStream(bytes)).ReadObject();
            Asn1InputStream discoverObjectInOctString = new Asn1InputStream(new MemoryStream(octs.GetOctets()));
            return discoverObjectInOctString.ReadObject();
        }
        /// <summary>
        /// Returns the first URI from the first full-name distribution point that has one, or null
        /// when there is none or parsing throws.
        /// </summary>
        public static string GetCrlUrl(X509Certificate certificate)
        {
            try
            {
                Asn1Object obj;
                obj = GetExtensionValue(certificate, X509Extensions.CrlDistributionPoints.Id);
                if (obj == null)
                    return null;
                CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
                foreach (DistributionPoint point in dist.GetDistributionPoints())
                {
                    DistributionPointName dpn = point.DistributionPointName;
                    if (DistributionPointName.FullName == dpn.PointType)
                    {
                        foreach (GeneralName gn in ((GeneralNames)dpn.Name).GetNames())
                        {
                            if (GeneralName.UniformResourceIdentifier == gn.TagNo)
                            {
                                return DerIA5String.GetInstance(gn.Name).GetString();
                            }
                        }
                    }
                }
            }
            catch 
            {

            }
            
            return null;
        }

        /// <summary>
        /// Collects every URI in certificate order; because the catch falls through to the return,
        /// an error partway through still returns the URLs gathered before it.
        /// </summary>
        public static List<string> GetCrlUrls(X509Certificate certificate)
        {
            List<string> urlpoints = new List<string>();
            try
            {
                Asn1Object obj;
                obj = GetExtensionValue(certificate, X509Extensions.CrlDistributionPoints.Id);
                if (obj == null)
                    return urlpoints;
                CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
                foreach (DistributionPoint point in dist.GetDistributionPoints())
                {
                    DistributionPointName dpn = point.DistributionPointName;
                    if (DistributionPointName.FullName == dpn.PointType)
                    {
                        foreach (GeneralName gn in ((GeneralNames)dpn.Name).GetNames())
                        {
                            if (GeneralName.UniformResourceIdentifier == gn.TagNo)
                            {
                                DerIA5String uri = DerIA5String.GetInstance(gn.Name);
                                urlpoints.Add(uri.GetString());
                            }
                        }
                    }
                }
            }
            catch 
            {
 
            }
            return urlpoints;
        }

        /// <summary>
        /// A null url means the certificate's first distribution point URL is used. Any failure,
        /// including a non-OK status thrown as IOException, yields null. The method is virtual, so
        /// a subclass can supply CRL bytes another way.
        /// </summary>
        public virtual byte[] GetEncoded(X509Certificate checkCert, String url)
        {
            try
            {
                if (url == null) {
                    if (checkCert == null)
                        return null;
                    url = CrlClientImp.GetCrlUrl(checkCert);
                }
                if (url == null)
                    return null;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException(response.StatusCode.ToString());

                 using var stream = response.GetResponseStream();
                int bufferSize = 1024;
                byte[] buffer = new byte[bufferSize];

                MemoryStream outputStream = new MemoryStream();
                // Reads at most 1024 bytes at a time until Read returns 0; a 2500-byte body takes
                // at least three reads, for example 1024, 1024 and 452.
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;
                    outputStream.Write(buffer, 0, read);
                }

                stream.Close();
                return outputStream.ToArray();
            }
            catch {  }
            return null;
        }
    }
}
