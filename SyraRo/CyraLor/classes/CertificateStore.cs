using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyraLor.classes
{
    /// <summary>
    /// A certificate of the store together with the name of the CSP that holds its key.
    /// </summary>
    public class CCertificate : X509Certificate2
    {
        public string m_cryptographicProviderName;

        public CCertificate(X509Certificate2 certificate) : base(certificate)
        {
            RSACryptoServiceProvider key = certificate.PrivateKey as RSACryptoServiceProvider;
            m_cryptographicProviderName = key?.CspKeyContainerInfo.ProviderName ?? string.Empty;
        }
    }

    /// <summary>
    /// The signing certificates of the current user: those of the personal store with a private
    /// key.
    /// </summary>
    public static class CertificateStore
    {
        public static X509Certificate2 Find(Func<X509Certificate2, bool> match)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && match(c));
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The certificate with this thumbprint (any case, spaces ignored), or null.
        /// </summary>
        public static X509Certificate2 FindInStore(string thumbprint)
        {
            string wanted = (thumbprint ?? string.Empty).Replace(" ", string.Empty);
            return Find(c => string.Equals(c.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase));
        }

        public static CCertificate FindByThumbprint(string thumbprint)
        {
            X509Certificate2 certificate = FindInStore(thumbprint);
            return certificate == null ? null : new CCertificate(certificate);
        }

        public static CCertificate FindByCommonName(string commonName)
        {
            X509Certificate2 certificate = Find(c => c.GetNameInfo(X509NameType.SimpleName, false) == commonName);
            return certificate == null ? null : new CCertificate(certificate);
        }

        /// <summary>
        /// Gives the password to the CSP of the certificate a profile names (its certificate and
        /// csp fields).
        /// </summary>
        public static bool SetPassword(string password, ProfileXML profile)
        {
            Type type = profile?.GetType();
            return SetPassword(password, type?.GetField("csp")?.GetValue(profile) as string, type?.GetField("certificate")?.GetValue(profile) as string);
        }

        /// <summary>
        /// Gives the CSP the password (PIN) of the certificate's key, so signing does not ask for
        /// it. False when the certificate is missing or the CSP refuses the password.
        /// </summary>
        public static bool SetPassword(string password, string csp, string thumbprint)
        {
            try
            {
                X509Certificate2 certificate = FindInStore(thumbprint);
                RSACryptoServiceProvider key = certificate?.PrivateKey as RSACryptoServiceProvider;
                if (key == null)
                    return false;
                SecureString pin = new SecureString();
                foreach (char c in password)
                    pin.AppendChar(c);
                CspParameters parameters = new CspParameters(key.CspKeyContainerInfo.ProviderType, string.IsNullOrEmpty(csp) ? key.CspKeyContainerInfo.ProviderName : csp, key.CspKeyContainerInfo.KeyContainerName)
                {
                    KeyPassword = pin,
                    Flags = CspProviderFlags.UseExistingKey
                };
                using (new RSACryptoServiceProvider(parameters))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
