using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CyraLor.slots;
using SyraRo;

namespace LanvoTix
{
    /// <summary>
    /// The .sgn files: an attached CMS of the file, made with the chosen certificate, and checked
    /// by the engine's CMS verification.
    /// </summary>
    public static class Signature
    {
        public static bool SignPDF(string path, X509Certificate2 certificate, string outPath, out string errText)
        {
            try
            {
                File.WriteAllBytes(outPath, new PdfSlot.CmsSigner(certificate, "SHA256", null).Sign(File.ReadAllBytes(path), false));
                errText = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                errText = e.Message;
                return false;
            }
        }

        public static bool Verify(string path, out string errText)
        {
            CmsValidationResult result = CMS.VerifyAttached(path);
            errText = result.FailureDescription;
            return result.IsValid;
        }
    }
}
