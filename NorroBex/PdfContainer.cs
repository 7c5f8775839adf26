/*
 * Signs a PDF container, or envelope, using a stored profile of type "pdf envelope" that names a
 * stored "pdf" profile. A given password is applied to that inner pdf profile. The slot, however,
 * is built with the envelope profile's name and signs inputStream into a fresh output stream. Only
 * Success yields bytes; every other sign result becomes FAILED_TO_SIGN with resBytes set to null.
 */
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using NLog;
using System.Security.AccessControl;

namespace NorroBex
{
    /// <summary>
    /// A class that is responsible for signing a pdf container (envelope)
    /// </summary>
    class PdfContainer
    {
        private static Logger logger = LogManager.GetLogger(typeof(PdfContainer).Name);

        /// <summary>
        /// Caches the first public constructor of PdfContainerSlot. It is looked up on the first
        /// call and reused, even when a later call passes a different assembly.
        /// </summary>
        private static ConstructorInfo m_slotConstructor = null;

        /// <summary>
        /// The argument order follows that constructor: filename twice, the input and output
        /// streams, a null, then the profile name.
        /// </summary>
        internal static object CreatePDFContainerSlot(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, string profile)
        {
            if(m_slotConstructor == null)
            {
                m_slotConstructor = desktopAssembly.GetType("CyraLor.slots.PdfContainerSlot").GetConstructors()[0];
            }

            return m_slotConstructor.Invoke(new object[] { filename, filename, inputStream, outputStream, null, profile});
        }

        /// <summary>
        /// Sign a pdf container with the pdf envelope profile.
        /// </summary>
        /// <param name="desktopAssembly"></param>
        /// <param name="inputStream"></param>
        /// <param name="profile"></param>
        /// <param name="password"></param>
        /// <param name="filename"></param>
        /// <param name="resBytes"></param>
        /// <returns></returns>
        internal static Result SignPDFContainer(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("SignPDFContainer.");
            if (desktopAssembly == null)
            {
                return Result.NOT_INITIALIZED;
            }

            logger.Debug("Assembly is initialized.");

            string profileType = "pdf envelope";

            if (CryptoFunctions.DoesProfileExist(desktopAssembly, profile, profileType))
            {
                object profileInstance = CryptoFunctions.GetProfile(desktopAssembly, profile, profileType);
                
                // The envelope profile's pdfContainerProfile field holds the name of the pdf
                // profile to load next. It is read as a string, so a value of any other type
                // becomes null.
                string pdfProfile = desktopAssembly.GetType("CyraLor.PDFContainerProfileXML").GetField("pdfContainerProfile").GetValue(profileInstance) as string;

                object pdfProfileInstance = CryptoFunctions.GetProfile(desktopAssembly, pdfProfile, "pdf");

                if(!string.IsNullOrEmpty(password))
                {
                    // Must run before the slot is created and signed, so the signing step sees the
                    // password set on the certificate of the pdf profile.
                    try
                    {
                        SignatureType.SetPassword(desktopAssembly, password, pdfProfileInstance);
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(ex);
                        return Result.FAILED_TO_SET_PASSWORD;
                    }
                }

                MemoryStream outputStream = new MemoryStream();

                logger.Debug("Creating signing slot.");

                // The slot receives the envelope profile name, not the inner pdf profile.
                object outputSlot = CreatePDFContainerSlot(desktopAssembly, filename, inputStream, outputStream, profile);

                ErrorNumbers signResult = CryptoFunctions.TrySign(desktopAssembly, outputSlot);

                if (signResult == ErrorNumbers.Success)
                {
                    logger.Debug("Signed successfully.");
                    // resBytes is set to the signed bytes here, or to null on sign failure; the
                    // earlier returns leave it as the caller passed it.
                    resBytes = outputStream.ToArray();
                }
                else
                {
                    logger.Error("Failed to sign " + signResult);
                    resBytes = null;
                    return Result.FAILED_TO_SIGN;
                }
            }
            else
            {
                logger.Error("Profile not defined.");
                return Result.PROFILE_NOT_DEFINED;
            }

            return Result.SUCCESS;
        }
    }
}
