/*
 * Signs a byte stream with a detached signature by driving types in a separately loaded assembly
 * through reflection. SignDetached looks up a named "detached" profile and passes its name to the
 * slot. SignDetached_ID instead builds a profile object field by field from a certificate found by
 * common name, and passes that object. Both create a DetachedSlot over the input stream and a
 * fresh output MemoryStream, hand the slot to CryptoFunctions.TrySign, and on success copy the
 * output into resBytes. The two slot constructors are looked up once and cached in static fields
 * shared by every call.
 */
using NorroBex.Classes;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace NorroBex
{
    internal class Detached : SignatureType
    {
        private static Logger logger = LogManager.GetLogger(nameof(Detached));

        /// <summary>
        /// Filled on first use by the overload that takes a profile name. It keeps the constructor
        /// from whichever assembly was passed first, and later calls reuse it without checking the
        /// assembly again.
        /// </summary>
        private static ConstructorInfo m_detachedSlotConstructor = null;

        private static ConstructorInfo m_detachedSlotProfileConstructor = null;

        private static object CreateDetachedSlot(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, string profile)
        {
            if (null == m_detachedSlotConstructor)
            {
                // Picks the first public constructor whose last parameter is a string. If none
                // matches, indexing the empty array throws IndexOutOfRangeException, and
                // SignDetached does not catch it.
                m_detachedSlotConstructor = desktopAssembly.GetType("CyraLor.slots.DetachedSlot").GetConstructors()
                       .Where((ci, b) =>
                       {
                           ParameterInfo[] parameters = ci.GetParameters();
                           return parameters[parameters.Length - 1].ParameterType == typeof(string);
                       })
                       .ToArray()[0];
            }
            // The six arguments must match the chosen constructor's parameter count and order:
            // filename, an empty string, input, output, null, then the profile name. A different
            // count makes Invoke throw TargetParameterCountException.
            return m_detachedSlotConstructor.Invoke(new object[] { filename, string.Empty, inputStream, outputStream, null, profile});
        }

        /// <summary>
        /// This overload is chosen when the last argument is statically typed object.
        /// SignDetached_ID passes profileObj, declared as object, and lands here, while
        /// SignDetached passes the profile name string and lands in the overload above.
        /// </summary>
        private static object CreateDetachedSlot(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, object instance)
        {
            if (null == m_detachedSlotProfileConstructor)
            {
                m_detachedSlotProfileConstructor = desktopAssembly.GetType("CyraLor.slots.DetachedSlot").GetConstructors()
                       .Where((ci, b) =>
                       {
                           ParameterInfo[] parameters = ci.GetParameters();
                           // The profile type exists only in the loaded assembly, so the match
                           // compares the full type name as a string rather than a compile-time
                           // Type.
                           return parameters[parameters.Length - 1].ParameterType.FullName.Equals("CyraLor.DetachedProfileXML");
                       })
                       .ToArray()[0];
            }
            return m_detachedSlotProfileConstructor.Invoke(new object[] { filename, string.Empty, inputStream, outputStream, null, instance });
        }

        /// <summary>
        /// Returns SUCCESS only when TrySign returns ErrorNumbers.Success. resBytes is assigned
        /// only after signing, to the output on success or to null on failure, so on every earlier
        /// return the caller's array stays as passed in.
        /// </summary>
        internal static Result SignDetached(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            if (null == desktopAssembly)
            {
                logger.Error("The library is not initialized.");
                return Result.NOT_INITIALIZED;
            }

            string signatureType = "detached";

            // The profile lookup uses the fixed type "detached". An unknown name returns
            // PROFILE_NOT_DEFINED.
            if (CryptoFunctions.DoesProfileExist(desktopAssembly, profile, signatureType))
            {
                object profileObj = CryptoFunctions.GetProfile(desktopAssembly, profile, signatureType);
                // A null or empty password skips SetPassword entirely. Any exception raised while
                // setting it is logged and mapped to FAILED_TO_SET_PASSWORD.
                if (!string.IsNullOrEmpty(password))
                {
                    try
                    {
                        SetPassword(desktopAssembly, password, profileObj);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        return Result.FAILED_TO_SET_PASSWORD;
                    }
                }

                logger.Debug("Creating detached slot.");
                var outStream = new MemoryStream();
                // The slot gets the profile name, not profileObj, which is used here only for the
                // password. The string argument selects the first CreateDetachedSlot overload.
                object slot = CreateDetachedSlot(desktopAssembly, filename, inputStream, outStream, profile);

                ErrorNumbers retVal = CryptoFunctions.TrySign(desktopAssembly, slot);

                if (ErrorNumbers.Success == retVal)
                {
                    logger.Debug("Signed successfully, filename: " + filename);
                    // ToArray copies the whole stream regardless of its current position, so all
                    // bytes written by the signer are returned.
                    resBytes = outStream.ToArray();
                }
                else
                {
                    logger.Error("Failed to sign, filename: " + filename + ", error: " + retVal);
                    resBytes = null;
                    return Result.FAILED_TO_SIGN;
                }
            }
            else
            {
                logger.Warn("Profile does not exist: " + profile);
                return Result.PROFILE_NOT_DEFINED;
            }

            return Result.SUCCESS;
        }

        internal static Result SignDetached_ID(Assembly desktopAssembly, MemoryStream inputStream,
            string signaturePosition, string idNumber, string digestAlg, string useTsa, string tsaServer, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("Signing detached ID");

            if (null == desktopAssembly)
            {
                logger.Error("The library is not initialized.");
                return Result.NOT_INITIALIZED;
            }
            // This is an exact, case-sensitive match against four values. For example, "Detached"
            // passes, while "detached" or null returns SIGNATURE_POSITION_INVALID before any
            // certificate lookup.
            if (signaturePosition != "Attached" && signaturePosition != "Detached" &&
                signaturePosition != "XML" && signaturePosition != "Code")
            {
                logger.Error("Signature position is invalid: " + signaturePosition);
                return Result.SIGNATURE_POSITION_INVALID;
            }

            X509Certificate2 certificate = GetCertificateByCommonName(desktopAssembly, idNumber);
            if (null == certificate)
            {
                logger.Error("Certificate with commonName: " + idNumber + " is not found");
                return Result.CERTIFICATE_NOT_FOUND;
            }

            string csp = string.Empty;
            try
            {
                // Type.GetField(string) finds only public fields and searches the runtime type of
                // the returned certificate. A missing field, or a null value, leads to a
                // NullReferenceException that is caught below and returned as GENERAL_FAILURE.
                csp = certificate.GetType().GetField("m_cryptographicProviderName").GetValue(certificate).ToString();
                logger.Debug("Certificate CSP: " + csp);
            }
            catch (Exception e)
            {
                logger.Error(e);
                return Result.GENERAL_FAILURE;
            }

            object profileObj = null;
            try
            {
                logger.Debug("Settings profile details");

                // If the type name is not found, profileType is null and the first GetField
                // throws. That, or any missing field name, ends in the catch with GENERAL_FAILURE.
                Type profileType = desktopAssembly.GetType("CyraLor.DetachedProfileXML");
                profileObj = desktopAssembly.CreateInstance("CyraLor.DetachedProfileXML");

                profileType.GetField("certificate").SetValue(profileObj, certificate.Thumbprint);
                profileType.GetField("signaturePosition").SetValue(profileObj, signaturePosition);
                profileType.GetField("csp").SetValue(profileObj, csp);
                profileType.GetField("digestAlgorithm").SetValue(profileObj, digestAlg);
                profileType.GetField("useTsa").SetValue(profileObj, useTsa);
                profileType.GetField("tsaServer").SetValue(profileObj, tsaServer);
                profileType.GetField("toExtract").SetValue(profileObj, "0");
            }
            catch (Exception e)
            {
                logger.Error(e);
                return Result.GENERAL_FAILURE;
            }

            if (!string.IsNullOrEmpty(password))
            {
                logger.Debug("Settings password");
                // Uses the SetPassword overload that takes the CSP name and thumbprint. Unlike in
                // SignDetached, an exception here is not caught and reaches the caller.
                SetPassword(desktopAssembly, password, csp, certificate.Thumbprint);
            }

            logger.Debug("Geting slot!");
            MemoryStream outStream = new MemoryStream();
            // profileObj is declared as object, so this call resolves to the overload whose
            // constructor ends with the profile type.
            object slot = CreateDetachedSlot(desktopAssembly, filename, inputStream, outStream, profileObj);

            ErrorNumbers retVal = CryptoFunctions.TrySign(desktopAssembly, slot);
            if (ErrorNumbers.Success == retVal)
            {
                logger.Debug("Signed successfully!");
                resBytes = outStream.ToArray();
            }
            else
            {
                logger.Error("Failed to sign, filename: " + filename + ", error: " + retVal);
                resBytes = null;
                return Result.FAILED_TO_SIGN;
            }

            return Result.SUCCESS;
        }
    }
}
