/*
 * Handles PDF signing, preview and placement of a signature image, ink signing and free-text
 * comments. All of this works through reflection on a separately loaded desktop assembly: types
 * are looked up by name and constructed, and their fields, properties and methods are set or
 * called by string. The signing methods share one pattern. They build or load a profile, apply a
 * password if one is given, wrap the input stream and a fresh output MemoryStream in a slot
 * object, ask it to sign, and copy the output into resBytes only on success. The interactive
 * methods write the PDF to a temporary .pdf file, show the assembly's preview form, and read the
 * chosen rectangle and page back from its properties.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Security.Principal;
using NLog;

namespace NorroBex
{
    /// <summary>
    /// Holds only static members, so the logger and the constructor caches below are shared by
    /// every call in the process.
    /// </summary>
    internal class PDF : SignatureType
    {
        private static Logger logger = LogManager.GetLogger(typeof(PDF).Name);

        /// <summary>
        /// Caches the first public constructor of the PdfSlot type. CreatePDFSlot fills it on its
        /// first call and reuses it afterwards, so a later call that passes a different
        /// desktopAssembly still gets the constructor from the first one.
        /// </summary>
        private static ConstructorInfo m_pdfSlotConstructor = null;
        /// <summary>
        /// Caches the PdfSlotEx constructor in the same way, filled on the first CreatePDFSlotEx
        /// call and then reused.
        /// </summary>
        private static ConstructorInfo m_pdfSlotExConstructor = null;

        /// <summary>
        /// Builds a slot that reads the document from inputStream and writes the signed result into
        /// outputStream, naming the profile by string. The six-element argument array must match
        /// the first constructor's parameters position by position: filename appears twice and the
        /// fifth argument is always null.
        /// </summary>
        private static object CreatePDFSlot(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, string profile)
        {
            if (m_pdfSlotConstructor == null)
            {
                m_pdfSlotConstructor = desktopAssembly.GetType("CyraLor.slots.PdfSlot").GetConstructors()[0];
            }

            return m_pdfSlotConstructor.Invoke(new object[] { filename, filename, inputStream, outputStream, null, profile });
        }

        /// <summary>
        /// Works like CreatePDFSlot, but the slot receives an already populated profile object
        /// instead of a profile name, which lets SignPDFEx sign with settings built in memory.
        /// </summary>
        private static object CreatePDFSlotEx(Assembly desktopAssembly, string filename, MemoryStream inputStream, MemoryStream outputStream, object profileInstance)
        {
            if (m_pdfSlotExConstructor == null)
            {
                m_pdfSlotExConstructor = desktopAssembly.GetType("CyraLor.slots.PdfSlotEx").GetConstructors()[0];
            }

            return m_pdfSlotExConstructor.Invoke(new object[] { filename, filename, inputStream, outputStream, null, profileInstance });
        }

        /// <summary>
        /// Builds a new PdfCommentSlot on every call through its first constructor, with an empty
        /// argument array; unlike the slot constructors above, it caches nothing.
        /// </summary>
        private static object CreatePDFCommentSlot(Assembly desktopAssembly)
        {
            return desktopAssembly.GetType("CyraLor.slots.PdfCommentSlot").GetConstructors()[0].Invoke(new object[0]);
        }

        /// <summary>
        /// Signs with a stored profile of type "pdf". The profile object is loaded only so that the
        /// password can be applied to it; the slot itself receives the profile name. On success
        /// resBytes gets the signed bytes, and on the sign failure branches it is set to null. It
        /// is left as the caller passed it when the assembly is missing, the profile is missing or
        /// the password cannot be set.
        /// </summary>
        public static Result SignPDF(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("SignPDF");
            if (desktopAssembly == null)
            {
                logger.Error("The library is not initialized.");
                return Result.NOT_INITIALIZED;
            }

            logger.Debug("Checking if profile: " + profile + " exists");

            // Checks that the profile exists, then fetches it; a null from GetProfile also returns
            // PROFILE_NOT_DEFINED, so both checks lead to the same result.
            if (CryptoFunctions.DoesProfileExist(desktopAssembly, profile, "pdf"))
            {
                string profileType = "pdf";
                object profileInstance = CryptoFunctions.GetProfile(desktopAssembly, profile, profileType);

                if (profileInstance == null)
                {
                    logger.Error("Could not find profile: " + profile);
                    return Result.PROFILE_NOT_DEFINED;
                }

                // A null or empty password skips SetPassword. Any exception from SetPassword is
                // logged and returned as FAILED_TO_SET_PASSWORD before a slot is created.
                if (!String.IsNullOrEmpty(password))
                {
                    try
                    {
                        logger.Debug("Setting password for profile: " + profile);
                        SignatureType.SetPassword(desktopAssembly, password, profileInstance);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        return Result.FAILED_TO_SET_PASSWORD;
                    }
                }

                logger.Debug("Geting slot!");

                // Creates a new buffer on each call. The slot writes the signed document into it
                // and ToArray copies the bytes out for resBytes.
                MemoryStream outputStream = new MemoryStream();

                object outputSlot = CreatePDFSlot(desktopAssembly, filename, inputStream, outputStream, profile);

                // Tells apart Success, PopupCanceled (returned as ACTION_CANCELED) and
                // DeviceIsDisconnected; every other ErrorNumbers value falls through to the
                // generic failure branch.
                ErrorNumbers signResult = CryptoFunctions.TrySign(desktopAssembly, outputSlot);

                if (signResult == ErrorNumbers.Success)
                {
                    logger.Debug("Signed successfully, filename: " + filename);
                    resBytes = outputStream.ToArray();
                }
                else if(signResult == ErrorNumbers.PopupCanceled)
                {
                    resBytes = null;
                    logger.Warn("Signing canceled by user: " + filename);
                    return Result.ACTION_CANCELED;
                }
                else if(signResult == ErrorNumbers.DeviceIsDisconnected)
                {
                    // A disconnected device still returns FAILED_TO_SIGN rather than a result of
                    // its own; the extra log lines record the Windows account and the process name
                    // the signing ran under.
                    logger.Error("Device is disconnected: " + filename);
                    logger.Error("Current username: " + WindowsIdentity.GetCurrent().Name);
                    Process process = Process.GetCurrentProcess();
                    logger.Error("Current process: " + process.ProcessName);
                    resBytes = null;
                    return Result.FAILED_TO_SIGN;
                }
                else
                {
                    logger.Error(String.Format("Failed to sign, filename: {0}, error: {1}", filename, signResult));
                    resBytes = null;
                    return Result.FAILED_TO_SIGN;
                }
            }
            else
            {
                logger.Error("Profile does not exist: " + profile);
                return Result.PROFILE_NOT_DEFINED;
            }

            // Reached only after the Success branch, because every other branch has already
            // returned.
            return Result.SUCCESS;
        }

        /// <summary>
        /// Picks the certificate by common name, using idNumber as the name to search for. The
        /// certificate's thumbprint and provider name are then handed to SignPDFEx, so every later
        /// step is shared with SignPDFEx_Thumbprint.
        /// </summary>
        public static Result SignPDFEx_ID(Assembly desktopAssembly, MemoryStream inputStream, string base64Image, string left, string top, string width, string height, string idNumber, string page, string visible, string digestAlg, string useTsa, string tsaServer, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("SignPDFEx_ID, digest: " + digestAlg);
            X509Certificate2 cert = SignatureType.GetCertificateByCommonName(desktopAssembly, idNumber);
            if (cert == null)
            {
                logger.Error("Could not find certificate with commonName: " + idNumber);
                return Result.CERTIFICATE_NOT_FOUND;
            }

            // Reads the provider name by reflection from a field with this name on the
            // certificate's runtime type. Type.GetField without binding flags finds only public
            // fields, and if it returns null, or the value is null, the chained call throws, which
            // this method does not catch.
            string providerName = cert.GetType().GetField("m_cryptographicProviderName").GetValue(cert).ToString();
            logger.Debug("Getting CSP provider: " + providerName);
            return SignPDFEx(desktopAssembly, inputStream, base64Image, left, top, width, height, cert.Thumbprint, providerName, page, visible, digestAlg, useTsa, tsaServer, password, filename, ref resBytes);
        }

        /// <summary>
        /// Follows the same path as SignPDFEx_ID, but looks the certificate up by thumbprint;
        /// SignPDFEx receives cert.Thumbprint, not the caller's string.
        /// </summary>
        public static Result SignPDFEx_Thumbprint(Assembly desktopAssembly, MemoryStream inputStream, string base64Image, string left, string top, string width, string height, string thumbprint, string page, string visible, string digestAlg, string useTsa, string tsaServer, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("SignPDFEx_Thumbprint");
            X509Certificate2 cert = SignatureType.GetCertificateByThumbprint(desktopAssembly, thumbprint);
            if (cert == null)
            {
                logger.Error("Could not find certificate with thumbprint: " + thumbprint);
                return Result.CERTIFICATE_NOT_FOUND;
            }

            string providerName = cert.GetType().GetField("m_cryptographicProviderName").GetValue(cert).ToString();
            return SignPDFEx(desktopAssembly, inputStream, base64Image, left, top, width, height, cert.Thumbprint, providerName, page, visible, digestAlg, useTsa, tsaServer, password, filename, ref resBytes);
        }

        /// <summary>
        /// Signs with settings given directly rather than through a stored profile. Every position
        /// and option string is copied unparsed into a new PDFProfileXML object, so its format is
        /// whatever the slot expects. The certificate parameter carries the thumbprint and csp
        /// carries the provider name. Unlike SignPDF, the password is applied through the csp and
        /// certificate pair rather than through a profile object.
        /// </summary>
        public static Result SignPDFEx(Assembly desktopAssembly, MemoryStream inputStream, string base64Image, string left, string top, string width, string height, string certificate, string csp, string page, string visible, string digestAlg, string useTsa, string tsaServer, string password, string filename, ref byte[] resBytes)
        {
            logger.Trace("Signing...");
            if (desktopAssembly == null)
            {
                return Result.NOT_INITIALIZED;
            }

            logger.Debug("Assembly is initialized!");

            Type profileType = desktopAssembly.GetType("CyraLor.PDFProfileXML");
            object profileInstance = desktopAssembly.CreateInstance("CyraLor.PDFProfileXML");
            profileType.GetField("image").SetValue(profileInstance, base64Image);
            profileType.GetField("left").SetValue(profileInstance, left);
            profileType.GetField("top").SetValue(profileInstance, top);
            profileType.GetField("width").SetValue(profileInstance, width);
            profileType.GetField("height").SetValue(profileInstance, height);
            profileType.GetField("certificate").SetValue(profileInstance, certificate);
            profileType.GetField("csp").SetValue(profileInstance, csp);
            profileType.GetField("page").SetValue(profileInstance, page);
            profileType.GetField("visible").SetValue(profileInstance, visible);
            profileType.GetField("digestAlgorithm").SetValue(profileInstance, digestAlg);
            profileType.GetField("useTsa").SetValue(profileInstance, useTsa);
            profileType.GetField("tsaServer").SetValue(profileInstance, tsaServer);
            // Set to the string "1" on every call; callers have no parameter that changes it.
            profileType.GetField("appendable").SetValue(profileInstance, "1");

            if (!String.IsNullOrEmpty(password))
            {
                try
                {
                    SignatureType.SetPassword(desktopAssembly, password, csp, certificate);
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to set PIN", ex);
                    return Result.FAILED_TO_SET_PASSWORD;
                }
            }

            logger.Debug("Geting slot!");

            MemoryStream outputStream = new MemoryStream();

            // Passes the populated profile object straight to the slot, so nothing is stored as a
            // named profile.
            object outputSlot = CreatePDFSlotEx(desktopAssembly, filename, inputStream, outputStream, profileInstance);

            ErrorNumbers signResult = CryptoFunctions.TrySign(desktopAssembly, outputSlot);

            if (signResult == ErrorNumbers.Success)
            {
                logger.Debug("Signed successfully, filename: " + filename);
                resBytes = outputStream.ToArray();
            }
            else if (signResult == ErrorNumbers.DeviceIsDisconnected)
            {
                logger.Error("Failed to sign, device is disconnected, filename: " + filename);
                return Result.DEVICE_IS_NOT_CONNECTED;
            }
            else
            {
                logger.Error("Failed to sign, filename" + filename + ", error: " + signResult.ToString());
                resBytes = null;
                return Result.FAILED_TO_SIGN;
            }

            return Result.SUCCESS;
        }

        /// <summary>
        /// Lets the user move a stored profile's signature image on the real document and saves the
        /// new position back into that profile; nothing is signed here. Any exception ends in
        /// GENERAL_FAILURE through the outer catch, including one from a null desktopAssembly, a
        /// missing type or member, or a number that cannot be parsed.
        /// </summary>
        public static Result PreviewPDF(Assembly desktopAssembly, byte[] pdfBytes, string profile)
        {
            logger.Trace("PreviewPDF, profile: " + profile);
            try
            {
                Type profileType = desktopAssembly.GetType("CyraLor.ProfileXML");
                Type pdfProfileType = desktopAssembly.GetType("CyraLor.PDFProfileXML");
                Type formType = desktopAssembly.GetType("CyraLor.PreviewForm2");
                
                // Binds DoesProfileExist as a static method of the profile type; CreateDelegate
                // throws if its signature does not match Func<string, string, bool>.
                Func<string, string, bool> doesProfileExist = (Func<string, string, bool>)Delegate.CreateDelegate(typeof(Func<string, string, bool>), profileType, "DoesProfileExist");
                if (!doesProfileExist(profile, "pdf"))
                {
                    logger.Error("Profile does not exist: " + profile);
                    return Result.PROFILE_NOT_DEFINED;
                }

                logger.Debug("Profile exists: " + profile);
                MethodInfo getPdfProfileMethod = pdfProfileType.GetMethod("GetPDFProfile");
                
                logger.Debug("Getting profile: " + profile + ", pdf");

                // Invokes GetPDFProfile as a static method, with a null target and only the
                // profile name as argument.
                object pdfProfile = getPdfProfileMethod.Invoke(null, new object[] { profile });

                logger.Debug("Getting profile object");

                if (pdfProfile == null)
                {
                    logger.Error("Profile does not exist: " + profile);
                    return Result.PROFILE_NOT_DEFINED;
                }

                logger.Debug("Loading profile definition: " + profile);

                // The stored position and page are strings parsed with Int32.Parse, so a null
                // value throws ArgumentNullException and an empty or non-numeric one throws
                // FormatException, both caught below. For example, a stored left of "120" becomes
                // 120 for SetPosition.
                int left = Int32.Parse(pdfProfileType.GetField("left").GetValue(pdfProfile) as String);
                int top = Int32.Parse(pdfProfileType.GetField("top").GetValue(pdfProfile) as String);
                int width = Int32.Parse(pdfProfileType.GetField("width").GetValue(pdfProfile) as String);
                int height = Int32.Parse(pdfProfileType.GetField("height").GetValue(pdfProfile) as String);
                // The image path stays text and is later assigned to the form's ImageLocation.
                string imagePath = pdfProfileType.GetField("image").GetValue(pdfProfile) as string;
                int page = Int32.Parse(pdfProfileType.GetField("page").GetValue(pdfProfile) as string);

                logger.Debug("Image: " + imagePath);

                object formInstance = Activator.CreateInstance(formType);

                // Binds each member to this one form instance; the delegate types must match the
                // form's method signatures exactly, or CreateDelegate throws.
                SetPositionDelegate setPosition = (SetPositionDelegate)Delegate.CreateDelegate(typeof(SetPositionDelegate), formInstance , "SetPosition");
                Func<string, bool> loadFile = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), formInstance, "LoadFile");
                Action hideLoadBtn = (Action)Delegate.CreateDelegate(typeof(Action), formInstance, "HideLoadButton");
                Func<DialogResult> showDialog = (Func<DialogResult>)Delegate.CreateDelegate(typeof(Func<DialogResult>), formInstance, "ShowDialog");

                // The form loads the document from a path, so the bytes go into a temporary .pdf
                // that is disposed when the block exits, including on each early return.
                using (CTempFile tempFile = new CTempFile(".pdf"))
                {
                    if (!tempFile.SetContent(pdfBytes))
                    {
                        return Result.IO_ERROR;
                    }

                    formType.GetField("CurrentProfile").SetValue(formInstance, profile);
                    logger.Debug("Loading file");
                    loadFile(tempFile.FilePath);
                    logger.Trace("Setting image position");
                    // A false result from SetPosition counts as cancellation and returns
                    // ACTION_CANCELED before any dialog is shown.
                    if (!setPosition(left, top, width, height, page))
                    {
                        logger.Trace("Preview operation has been canceled.");
                        return Result.ACTION_CANCELED;
                    }
                    hideLoadBtn();
                    formType.GetProperty("ImageLocation").SetValue(formInstance, imagePath, null);
                    
                    // Any dialog result other than OK returns ACTION_CANCELED, and the profile is
                    // not saved.
                    if (showDialog() != DialogResult.OK)
                    {
                        logger.Warn("Action canceled");
                        return Result.ACTION_CANCELED;
                    }

                    logger.Debug("User clicked OK");

                    // Stores the form's final rectangle and page back as strings through ToString,
                    // matching the string fields parsed above. For example, a PictureLeft of 85 is
                    // saved as "85". Only these five fields change before Save.
                    pdfProfileType.GetField("left").SetValue(pdfProfile, formType.GetProperty("PictureLeft").GetValue(formInstance, null).ToString());
                    pdfProfileType.GetField("top").SetValue(pdfProfile, formType.GetProperty("PictureTop").GetValue(formInstance, null).ToString());
                    pdfProfileType.GetField("width").SetValue(pdfProfile, formType.GetProperty("PictureWidth").GetValue(formInstance, null).ToString());
                    pdfProfileType.GetField("height").SetValue(pdfProfile, formType.GetProperty("PictureHeight").GetValue(formInstance, null).ToString());
                    pdfProfileType.GetField("page").SetValue(pdfProfile, formType.GetProperty("PdfPage").GetValue(formInstance, null).ToString());

                    logger.Debug("Saving");

                    // Calls Save on the profile object with no arguments; this is the only place
                    // in the method that writes the profile.
                    pdfProfileType.GetMethod("Save").Invoke(pdfProfile, new object[] { });
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex);
                return Result.GENERAL_FAILURE;
            }

            return Result.SUCCESS;
        }

        /// <summary>
        /// Draws a handwritten ink signature into the given rectangle and page and returns the
        /// updated PDF in resBytes. Ink is captured first; then a PdfImageSlot is built around it
        /// and asked to sign directly rather than through CryptoFunctions.TrySign. Exceptions are
        /// logged and return FAILED_TO_SIGN, the same result as a failed sign, and resBytes changes
        /// only on success.
        /// </summary>
        public static Result SignInk_AtPosition(Assembly desktopAssembly, byte[] pdfBytes, Color penColor, int left, int top, int width, int height, int page, ref byte[] resBytes)
        {
            logger.Trace("SignInk_AtPosition");
            try
            {
                Type imageSlotType = desktopAssembly.GetType("CyraLor.slots.PdfImageSlot");
                Type imageProfileType = desktopAssembly.GetType("CyraLor.PDFImageProfileXML");

                using (CTempFile tempFile = new CTempFile(".pdf"))
                {
                    if (!tempFile.SetContent(pdfBytes))
                    {
                        return Result.IO_ERROR;
                    }

                    logger.Trace("acquireInk");
                    // Binds AcquireInk as a static method of the slot type taking four floats, so
                    // the int arguments widen implicitly. Its float[][] result becomes the
                    // profile's inkPoints, and a null result returns GENERAL_FAILURE.
                    float[][] inkPoints = ((Func<float, float, float, float, float[][]>)Delegate.CreateDelegate(typeof(Func<float, float, float, float, float[][]>), imageSlotType, "AcquireInk"))(left, top, height, width);

                    if (inkPoints == null)
                    {
                        return Result.GENERAL_FAILURE;
                    }

                    MemoryStream outputStream = new MemoryStream();
                    MemoryStream inputStream = new MemoryStream();
                    // Fills the input stream from the temporary file and rewinds it to position 0.
                    // Without the rewind, the slot would start reading at the end of the stream.
                    byte[] inputBytes = File.ReadAllBytes(tempFile.FilePath);
                    inputStream.Write(inputBytes, 0, inputBytes.Length);
                    inputStream.Position = 0;

                    object imageProfile = Activator.CreateInstance(imageProfileType);

                    // Sets ink mode, the captured points, the page as text, reverseCoordinates
                    // false and the pen color. No position fields are set, so left, top, width and
                    // height affect the result only through AcquireInk.
                    imageProfileType.GetField("isInk").SetValue(imageProfile, true);
                    imageProfileType.GetField("inkPoints").SetValue(imageProfile, inkPoints);
                    imageProfileType.GetField("page").SetValue(imageProfile, page.ToString());
                    imageProfileType.GetField("reverseCoordinates").SetValue(imageProfile, false);
                    imageProfileType.GetField("penColor").SetValue(imageProfile, penColor);

                    // Activator chooses the constructor that matches these five arguments: the
                    // temporary path, a null, the two streams and the profile.
                    object inkSlot = Activator.CreateInstance(imageSlotType, tempFile.FilePath, null, inputStream, outputStream, imageProfile);

                    // Calls TrySign on the slot instance itself; any result other than Success
                    // returns FAILED_TO_SIGN.
                    if (((Func<ErrorNumbers>)Delegate.CreateDelegate(typeof(Func<ErrorNumbers>), inkSlot, "TrySign"))() != ErrorNumbers.Success)
                    {
                        return Result.FAILED_TO_SIGN;
                    }

                    resBytes = outputStream.ToArray();
                }

                return Result.SUCCESS;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return Result.FAILED_TO_SIGN;
        }

        /// <summary>
        /// Adds a free-text comment through the slot's AddFreeText method and returns the new PDF
        /// bytes in resBytes. There is no try/catch here, so reflection errors reach the caller,
        /// and exceptions thrown inside AddFreeText arrive wrapped in TargetInvocationException.
        /// </summary>
        public static Result AddFreeText(Assembly desktopAssembly, byte[] pdfBytes, Color penColor, int left, int top, int width, int height, int page, string text, int textSize, bool isLocked, out byte[] resBytes)
        {
            object commentSlot = CreatePDFCommentSlot(desktopAssembly);

            // The trailing null fills the method's last parameter. When that parameter is out or
            // ref, MethodInfo.Invoke writes the produced value back into this array element.
            object[] commentArgs = new object[] { pdfBytes, penColor, left, top, width, height, page, text, textSize, isLocked, null };

            bool addCommentResult = (bool)commentSlot.GetType().GetMethod("AddFreeText").Invoke(commentSlot, commentArgs);

            if (addCommentResult)
            {
                // Reads the output from the array, where Invoke stored it; the as byte[] cast
                // gives null if the element holds anything else.
                resBytes = commentArgs[commentArgs.Length - 1] as byte[];
                return Result.SUCCESS;
            }
            else
            {
                resBytes = null;
                return Result.GENERAL_FAILURE;
            }
        }

        /// <summary>
        /// Must match the form's SetPosition signature for Delegate.CreateDelegate. PreviewPDF uses
        /// its bool result, while SignInk ignores it.
        /// </summary>
        private delegate bool SetPositionDelegate(int left, int top, int width, int height, int page);

        /// <summary>
        /// Shows the document in the preview form in scribble mode and lets the user place the box.
        /// On OK, the chosen rectangle and page go to SignInk_AtPosition together with the original
        /// pdfBytes. Exceptions are logged and return FAILED_TO_SIGN.
        /// </summary>
        public static Result SignInk(Assembly desktopAssembly, byte[] pdfBytes, Color penColor, ref byte[] resBytes)
        {
            logger.Trace("SignInk");
            try
            {
                Type formType = desktopAssembly.GetType("CyraLor.PreviewForm2");

                object formInstance = Activator.CreateInstance(formType);

                SetPositionDelegate setPosition = (SetPositionDelegate)Delegate.CreateDelegate(typeof(SetPositionDelegate), formInstance, "SetPosition");
                Action setScribbleImage = (Action)Delegate.CreateDelegate(typeof(Action), formInstance, "SetScribbleImage");
                Func<string, bool> loadFile = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), formInstance, "LoadFile");
                Func<DialogResult> showDialog = (Func<DialogResult>)Delegate.CreateDelegate(typeof(Func<DialogResult>), formInstance, "ShowDialog");
                Action hideLoadBtn = (Action)Delegate.CreateDelegate(typeof(Action), formInstance, "HideLoadButton");

                using (CTempFile tempFile = new CTempFile(".pdf"))
                {
                    if (!tempFile.SetContent(pdfBytes))
                    {
                        return Result.IO_ERROR;
                    }

                    if (!loadFile(tempFile.FilePath))
                    {
                        return Result.GENERAL_FAILURE;
                    }

                    // Starts the box at left 0 and top 0, 100 by 100, on page 1, then switches the
                    // form into scribble mode; the user moves the box in the dialog.
                    setPosition(0, 0, 100, 100, 1);
                    setScribbleImage();
                    hideLoadBtn();

                    if (showDialog() != DialogResult.OK)
                    {
                        return Result.ACTION_CANCELED;
                    }
                    else
                    {
                        // The form's properties are unboxed with (int) casts, so they must hold
                        // int values; otherwise an InvalidCastException ends in FAILED_TO_SIGN.
                        // SignInk_AtPosition writes its own temporary copy from pdfBytes rather
                        // than using this form's file.
                        return SignInk_AtPosition(desktopAssembly, pdfBytes, penColor, (int)formType.GetProperty("PictureLeft").GetValue(formInstance, null), (int)formType.GetProperty("PictureTop").GetValue(formInstance, null), (int)formType.GetProperty("PictureWidth").GetValue(formInstance, null), (int)formType.GetProperty("PictureHeight").GetValue(formInstance, null), (int)formType.GetProperty("PdfPage").GetValue(formInstance, null), ref resBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return Result.FAILED_TO_SIGN;
        }
    }
}
