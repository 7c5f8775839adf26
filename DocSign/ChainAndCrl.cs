/*
 * Builds certificate chains and keeps downloaded revocation lists. Both are held in static caches
 * that every caller shares. GetCertificateChain climbs from a certificate up through its issuers.
 * It matches each issuer by subject name with AreSubjectsEqual and by key identifier or signature
 * with IsRealParent, searching s_cachedCerts first and then the current user's intermediate and
 * root stores. GetCRLs serves lists from s_cachedCrls and calls RefreshCrlsForCert when an entry
 * is missing, empty or past its next update; that method takes URLs and bytes from CrlClientImp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
namespace DocSign
{
    class ChainAndCrl
    {
        /// <summary>
        /// Issuer certificates found so far, searched before the system stores; GetCertificateChain
        /// appends every store hit to it.
        /// </summary>
        public static List<X509Certificate> s_cachedCerts = new List<X509Certificate>();

        /// <summary>
        /// Revocation lists per certificate; RefreshCrlsForCert puts a new list in a certificate's
        /// slot instead of clearing the old one.
        /// </summary>
        public static Dictionary<X509Certificate, List<X509Crl>> s_cachedCrls = new Dictionary<X509Certificate, List<X509Crl>>();

        public static List<SignatureAttributes> s_cachedSizes = new List<SignatureAttributes>();

        public const int DEFAULT_SIG_SIZE = 15000;
        public const int SIG_MARGIN_SIZE = 1000;
        /// <summary>
        /// Record of a certificate, a hash algorithm name, the Tsa flag and a byte size;
        /// s_cachedSizes holds a list of these.
        /// </summary>
        public class SignatureAttributes
        {
            public bool Tsa { get; set; }

            public X509Certificate2 Cert { get; set; }

            public string HashAlg { get; set; }

            public int Size { get; set; }
        }

        /// <summary>
        /// OIDs of the authority key identifier (read on the child) and subject key identifier
        /// (read on the parent), used as keys into X509Certificate2.Extensions.
        /// </summary>
        private const string AUTHORITY_KEY_ID = "2.5.29.35";

        private const string SUBJECT_KEY_ID = "2.5.29.14";

        /// <summary>
        /// Two names are equal when they carry the same set of attribute OIDs and, for each OID,
        /// the same values as strings in the same order, so the order across attribute types does
        /// not matter: CN=A, O=B matches O=B, CN=A.
        /// </summary>
        private static bool AreSubjectsEqual(Org.BouncyCastle.Asn1.X509.X509Name source, Org.BouncyCastle.Asn1.X509.X509Name dest)
        {
            //get list of attributes in both subjects
            IList sourceOids = source.GetOidList();
            IList destOids = dest.GetOidList();

            //the number of attributes should be the same
            if (sourceOids.Count != destOids.Count) return false;

            //in the first pass, just confirm all the oids are in both
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in sourceOids) if (!destOids.Contains(oid)) return false;
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in destOids) if (!sourceOids.Contains(oid)) return false;

            //in the second pass, check all the values are the same
            foreach (Org.BouncyCastle.Asn1.DerObjectIdentifier oid in sourceOids)
            {
                try
                {
                    IList sourceValues = source.GetValueList(oid);

                    IList destValues = dest.GetValueList(oid);
                    // The OID sets can match while repeats differ: OU,OU,CN against OU,CN,CN
                    // passes both set checks, but OU then gives 2 values against 1 and fails here.
                    if (sourceValues.Count != destValues.Count) return false;
                    for (int i = 0; i < sourceValues.Count; i++)
                    {
                        String sourceValue = sourceValues[i].ToString();
                        String destValue = destValues[i].ToString();
                        if (!sourceValue.Equals(destValue))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading values counts as a mismatch, so no chain link is
                    // made for that pair.
                    Console.WriteLine(e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Matches the child's authority key identifier text against the parent's subject key
        /// identifier text, so two issuers sharing a subject name can be told apart. Without both
        /// extensions, the parent is the one whose key verifies the child's signature.
        /// </summary>
        private static Boolean IsRealParent(X509Certificate child, X509Certificate parent)
        {
            // The DER bytes are loaded into X509Certificate2 so that extensions can be looked up
            // by OID string.
            var cchild = new System.Security.Cryptography.X509Certificates.X509Certificate2(child.GetEncoded());
            var cparent = new System.Security.Cryptography.X509Certificates.X509Certificate2(parent.GetEncoded());
            if (cchild.Extensions[AUTHORITY_KEY_ID] == null || cparent.Extensions[SUBJECT_KEY_ID] == null)
            {
                try
                {
                    // Verify throws when the signature does not check out, which becomes false;
                    // with either key identifier absent, this is the only test.
                    child.Verify(parent.GetPublicKey());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            string childKeyId = cchild.Extensions[AUTHORITY_KEY_ID].Format(false);
            string parentKeyId = cparent.Extensions[SUBJECT_KEY_ID].Format(false);

            // Format(false) gives one-line text, and the parent's key id only has to appear inside
            // the child's text, so extra fields in the authority key identifier do not stop a
            // match.
            if (childKeyId.Contains(parentKeyId)) return true;
            else return false;
        }

        /// <summary>
        /// Returns the chain leaf first, with each entry's issuer after it. A null chain starts a
        /// new list holding xcer; a caller passing a list must already have xcer in it. The walk
        /// ends at a certificate whose subject equals its issuer. Otherwise, when no parent is
        /// found in the cache or in the CurrentUser CertificateAuthority and Root stores, the
        /// partial chain is returned.
        /// </summary>
        public static List<X509Certificate> GetCertificateChain(X509Certificate xcer, List<X509Certificate> chain)
        {
            if (chain == null) {
                chain = new List<X509Certificate>();
                chain.Add(xcer);
            }
            
            // Self-issued: treated as the root, which ends the recursion.
            if (AreSubjectsEqual(xcer.SubjectDN, xcer.IssuerDN)) return chain;

            foreach(X509Certificate cert in s_cachedCerts.AsEnumerable())
            {
                if (AreSubjectsEqual(cert.SubjectDN, xcer.IssuerDN) && IsRealParent(xcer, cert)) {
                    chain.Add(cert);
                    return GetCertificateChain(cert, chain);
                }
            }

            // The intermediate store is searched before Root, so a matching intermediate is taken
            // ahead of a matching root entry.
            StoreName[] stores = new StoreName[2];
            stores[0]= StoreName.CertificateAuthority;
            stores[1] = StoreName.Root;

            foreach (StoreName st in stores)
            {
                X509Store store = new X509Store(st, StoreLocation.CurrentUser);
                store.Open(OpenFlags.MaxAllowed);
                
                if (store.Certificates.Count > 0)
                {
                    foreach(System.Security.Cryptography.X509Certificates.X509Certificate2 cer in store.Certificates)
                    {

                        X509Certificate cert = DotNetUtilities.FromX509Certificate(cer);
                        // Store matches are chosen by subject name and key identifier, as cached
                        // ones are, then cached for later lookups.
                        if (AreSubjectsEqual(cert.SubjectDN, xcer.IssuerDN) && IsRealParent(xcer, cert))
                        {
                            chain.Add(cert);
                            s_cachedCerts.Add(cert);
                            // Closed here before recursing, because the return skips the Close at
                            // the end of the loop.
                            store.Close();
                            return GetCertificateChain(cert, chain);
                        }
                    }
                }

                store.Close();
            }

            return chain;
        }

        public static void RefreshCrlsForCert(X509Certificate xcer)
        {
            // An existing list is replaced, not cleared, so a list that GetCRLs handed out earlier
            // keeps its old contents.
            if (s_cachedCrls.Keys.Contains(xcer))
            {
                s_cachedCrls[xcer] = new List<X509Crl>();
            }
            else
            {
                s_cachedCrls.Add(xcer, new List<X509Crl>());
            }            

            var urls = CrlClientImp.GetCrlUrls(xcer);

            CrlClientImp crlclient = new CrlClientImp();
            X509CrlParser crlparser = new X509CrlParser();
           
            foreach (String url in urls)
            {
                // GetEncoded gives null for a failed download and that URL is skipped, so the list
                // can end up shorter than the URL list, or empty.
                var encodedCrl = crlclient.GetEncoded(xcer, url);

                if (encodedCrl != null)
                {
                    X509Crl crl = crlparser.ReadCrl(encodedCrl);
                    s_cachedCrls[xcer].Add(crl);
                }
            }
        }

        /// <summary>
        /// Returns the cached list for xcer after refreshing it when it is absent or empty, or when
        /// any cached CRL's NextUpdate has passed. Failed downloads leave an empty list because
        /// CrlClientImp swallows them, while other exceptions, such as a parse failure in ReadCrl,
        /// reach the caller.
        /// </summary>
        public static List<X509Crl> GetCRLs(X509Certificate xcer)
        {

            try
            {
                // An empty list, left by a download that failed, is fetched again.
                if (s_cachedCrls.ContainsKey(xcer) && s_cachedCrls[xcer].Count > 0)
                {
                    foreach (X509Crl c in s_cachedCrls[xcer])
                    {
                        // Compared against DateTime.Now in local time; if a NextUpdate was one
                        // hour ago, the whole list is fetched again.
                        if (c.NextUpdate.Value < DateTime.Now)
                        {
                            //retry update CRLS
                            RefreshCrlsForCert(xcer);
                        }
                    }
                }
                else
                {
                    RefreshCrlsForCert(xcer);
                }

                return s_cachedCrls[xcer];
            }
            catch (Exception exc)
            {
                throw exc;
            }
          
        }
    }
}
