using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace NorroBex
{
    /// <summary>
    /// The base of the signing entry points: certificate lookup and PIN setting, reached in the
    /// desktop assembly's CyraLor.classes.CertificateStore by reflection.
    /// </summary>
    internal class SignatureType
    {
        private static Logger logger = LogManager.GetLogger(nameof(SignatureType));

        /// <summary>
        /// Signs inputStream with a saved profile of profileType through the desktop slot
        /// slotTypeName, constructed as (name, name, input, output, null, profile name). resBytes
        /// is set on SUCCESS and cleared on FAILED_TO_SIGN.
        /// </summary>
        protected static Result SignWithProfile(Assembly desktopAssembly, string slotTypeName, string profileType, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            if (desktopAssembly == null)
            {
                logger.Error("The library is not initialized.");
                return Result.NOT_INITIALIZED;
            }
            if (!CryptoFunctions.DoesProfileExist(desktopAssembly, profile, profileType))
            {
                logger.Error("Profile does not exist: " + profile);
                return Result.PROFILE_NOT_DEFINED;
            }
            if (!string.IsNullOrEmpty(password))
            {
                try
                {
                    SetPassword(desktopAssembly, password, CryptoFunctions.GetProfile(desktopAssembly, profile, profileType));
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    return Result.FAILED_TO_SET_PASSWORD;
                }
            }
            MemoryStream outputStream = new MemoryStream();
            object slot = desktopAssembly.GetType(slotTypeName).GetConstructors()[0].Invoke(new object[] { filename, filename, inputStream, outputStream, null, profile });
            ErrorNumbers signResult = CryptoFunctions.TrySign(desktopAssembly, slot);
            if (signResult != ErrorNumbers.Success)
            {
                logger.Error("Failed to sign, filename: " + filename + ", error: " + signResult);
                resBytes = null;
                return Result.FAILED_TO_SIGN;
            }
            resBytes = outputStream.ToArray();
            return Result.SUCCESS;
        }

        private static MethodInfo StoreMethod(Assembly desktopAssembly, string name, params Type[] parameterTypes)
        {
            Type store = desktopAssembly.GetType("CyraLor.classes.CertificateStore");
            return parameterTypes.Length == 0 ? store.GetMethod(name) : store.GetMethod(name, parameterTypes);
        }

        /// <summary>
        /// Sets the password of the certificate a saved profile names. Throws when it cannot be
        /// set, so callers report FAILED_TO_SET_PASSWORD.
        /// </summary>
        public static void SetPassword(Assembly desktopAssembly, string password, object profile)
        {
            Type profileType = profile.GetType();
            string csp = profileType.GetField("csp").GetValue(profile) as string;
            string thumbprint = profileType.GetField("certificate").GetValue(profile) as string;
            if (!SetPassword(desktopAssembly, password, csp, thumbprint))
            {
                throw new Exception("Failed to set the password of certificate " + thumbprint);
            }
        }

        /// <summary>
        /// Sets the password (PIN) of the key of the certificate with this thumbprint, in the
        /// given CSP. False when the certificate is missing or the CSP refuses it.
        /// </summary>
        public static bool SetPassword(Assembly desktopAssembly, string password, string csp, string thumbprint)
        {
            return (bool)StoreMethod(desktopAssembly, "SetPassword", typeof(string), typeof(string), typeof(string)).Invoke(null, new object[] { password, csp, thumbprint });
        }

        /// <summary>
        /// The current user's certificate with this common name and a private key, or null.
        /// </summary>
        public static X509Certificate2 GetCertificateByCommonName(Assembly desktopAssembly, string commonName)
        {
            return StoreMethod(desktopAssembly, "FindByCommonName").Invoke(null, new object[] { commonName }) as X509Certificate2;
        }

        public static X509Certificate2 GetCertificateByThumbprint(Assembly desktopAssembly, string thumbprint)
        {
            return StoreMethod(desktopAssembly, "FindByThumbprint").Invoke(null, new object[] { thumbprint }) as X509Certificate2;
        }
    }
}
