/*
 * Stamps an image or ink onto a PDF with settings given per call rather than taken from a stored
 * profile. SignPDFImage copies the caller's values into a new PDFImageProfileXML and wraps it,
 * with the two streams, in a PdfImageSlot. It then runs the slot through CryptoFunctions.TrySign
 * and copies the output stream's bytes to resBytes only on Success. No password is set and no
 * certificate is chosen here.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using NLog;
using System.Reflection;

namespace NorroBex
{
    /// <summary>
    /// A class that is responsible for appending images (or ink) onto pdf files.
    /// </summary>
    class PdfImage
    {
        private static Logger logger = LogManager.GetLogger(typeof(PdfImage).Name);

        /// <summary>
        /// Caches the first public constructor of PdfImageSlot, filled on the first
        /// CreatePDFImageSlot call and reused even when a later call passes another assembly.
        /// </summary>
        private static ConstructorInfo m_slotConstructor = null;

        /// <summary>
        /// Unlike the pdf slots, this constructor receives five arguments: filename twice, the two
        /// streams, and the profile object last, with no null entry.
        /// </summary>
        internal static object CreatePDFImageSlot(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, object profile)
        {
            if (m_slotConstructor == null)
            {
                m_slotConstructor = desktopAssembly.GetType("CyraLor.slots.PdfImageSlot").GetConstructors()[0];
            }

            return m_slotConstructor.Invoke(new object[] { filename, filename, inputStream, outputStream, profile });
        }

        /// <summary>
        /// Sign a pdf with an image (or ink) without a specific profile.
        /// </summary>
        /// <param name="desktopAssembly"></param>
        /// <param name="inputStream"></param>
        /// <param name="filename"></param>
        /// <param name="base64Image"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="page"></param>
        /// <param name="reverseCoordinates"></param>
        /// <param name="isInk"></param>
        /// <param name="resBytes"></param>
        /// <returns></returns>
        internal static Result SignPDFImage(Assembly desktopAssembly, MemoryStream inputStream, string filename, string base64Image, string left, string top, string width, string height, string page, bool reverseCoordinates, bool isInk, ref byte[] resBytes)
        {
            logger.Trace("SignPDFImage");
            if (desktopAssembly == null)
            {
                return Result.NOT_INITIALIZED;
            }

            logger.Debug("Assembly is initialized, creating slot.");

            MemoryStream outputStream = new MemoryStream();

            // Position and page remain strings and pass through unparsed, while reverseCoordinates
            // and isInk are booleans; the slot reads the image from base64Image.
            Type profileType = desktopAssembly.GetType("CyraLor.PDFImageProfileXML");

            object profileInstance = desktopAssembly.CreateInstance("CyraLor.PDFImageProfileXML");
            profileType.GetField("base64Image").SetValue(profileInstance, base64Image);
            profileType.GetField("left").SetValue(profileInstance, left);
            profileType.GetField("top").SetValue(profileInstance, top);
            profileType.GetField("width").SetValue(profileInstance, width);
            profileType.GetField("height").SetValue(profileInstance, height);
            profileType.GetField("page").SetValue(profileInstance, page);
            profileType.GetField("reverseCoordinates").SetValue(profileInstance, reverseCoordinates);
            profileType.GetField("isInk").SetValue(profileInstance, isInk);

            object outputSlot = CreatePDFImageSlot(desktopAssembly, filename, inputStream, outputStream, profileInstance);

            ErrorNumbers signResult = CryptoFunctions.TrySign(desktopAssembly, outputSlot);

            // Any result other than Success becomes FAILED_TO_SIGN with resBytes set to null; a
            // null assembly returns NOT_INITIALIZED before resBytes is touched.
            if (signResult == ErrorNumbers.Success)
            {
                logger.Debug("Signed successfully!");
                resBytes = outputStream.ToArray();
            }
            else
            {
                logger.Error("Failed to sign " + signResult);
                resBytes = null;
                return Result.FAILED_TO_SIGN;
            }

            return Result.SUCCESS;
        }
    }
}
