/*
 * Defines one plug-in class marked with Hook that implements the image, signing-failure and
 * mail-failure interfaces, and a Main that runs it. Main uses reflection to find every Hook-marked
 * type in its own assembly, creates each with its parameterless constructor and calls the hooks
 * once. GetCustomImage returns a new white bitmap twice as wide as the input, with the input drawn
 * at its left edge, so Main's 40x20 input prints as 40x20 -> 80x20. The failure hooks only print a
 * line.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using GarteTo;

namespace GarteToExample
{
    /// <summary>A plug-in that implements the three hooks.</summary>
    [Hook]
    public class ExampleHook : ICustomImage, IErrorSign, IFailedMail
    {
        public Image GetCustomImage(Image customImage, X509Certificate2 certificate)
        {
            // The returned bitmap is new and owned by the caller, who must dispose it, as Main
            // does with using.
            var image = new Bitmap(customImage.Width * 2, customImage.Height);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                g.DrawImage(customImage, 0, 0);
            }
            return image;
        }

        public void FailedToSign(String filename, DateTime operationTime, String details)
        {
            // The "s" format writes the time as yyyy-MM-ddTHH:mm:ss.
            Console.WriteLine("FailedToSign: " + filename + " at " + operationTime.ToString("s") + ": " + details);
        }

        public void FailedToSendMail(String filename, DateTime operationTime, String details)
        {
            Console.WriteLine("FailedToSendMail: " + filename + " at " + operationTime.ToString("s") + ": " + details);
        }

        public void Mismatch(String filename, DateTime operationTime, String details)
        {
            Console.WriteLine("Mismatch: " + filename + " at " + operationTime.ToString("s") + ": " + details);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            foreach (Type type in typeof(Program).Assembly.GetTypes())
            {
                if (!Attribute.IsDefined(type, typeof(HookAttribute)))
                    continue;
                // The casts below throw InvalidCastException for a Hook type that lacks any of the
                // three interfaces, and CreateInstance throws without a parameterless constructor.
                object hook = Activator.CreateInstance(type);
                using (var input = new Bitmap(40, 20))
                using (Image result = ((ICustomImage)hook).GetCustomImage(input, null))
                    Console.WriteLine("GetCustomImage: " + input.Width + "x" + input.Height + " -> " + result.Width + "x" + result.Height);
                ((IErrorSign)hook).FailedToSign("a.pdf", DateTime.Now, "certificate not found");
                ((IFailedMail)hook).FailedToSendMail("a.pdf", DateTime.Now, "no SMTP server");
            }
        }
    }
}
