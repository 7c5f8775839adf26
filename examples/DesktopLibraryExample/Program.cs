using System;
using System.IO;
using DesktopLibrary;

namespace DesktopLibraryExample
{
    /// <summary>
    /// Signs a PDF through a running SignService:
    ///   DesktopLibraryExample.exe port profile input.pdf output.pdf
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var lib = new DesktopLib("127.0.0.1", args[0]);
            // GetProfilesList may give null, and the empty array keeps the loop from throwing;
            // listError is not read.
            foreach (var profile in lib.GetProfilesList("pdf", out DesktopLib.ERRORS listError) ?? new DesktopLibrary.SignWebService.ProfileData[0])
                Console.WriteLine("profile " + profile.ProfileName + ": " + profile.CertificateDN);
            byte[] signed = lib.SignPDF(File.ReadAllBytes(args[2]), args[1], "", Path.GetFileName(args[2]), out DesktopLib.ERRORS error);
            Console.WriteLine("SignPDF: " + error);
            // The error code is printed first, so a failure still reports why before returning 1.
            if (signed == null)
                return 1;
            File.WriteAllBytes(args[3], signed);
            Console.WriteLine("Wrote " + args[3] + " (" + signed.Length + " bytes)");
            return 0;
        }
    }
}
