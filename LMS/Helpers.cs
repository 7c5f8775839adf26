/*
 * Supplies the clock value the licence checks use, plus small numeric, process and environment
 * helpers. GetTime takes the later of UTC and local time, then moves it forward to NetworkTime or
 * to the creation time of a local licence file when either is later, so a clock set back behind
 * those values is not used. GetLicPath lists the three store kinds in a fixed order, and
 * CalculateBalance turns an old limit and a used amount into the balance carried between licences.
 */
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;

namespace LMS
{
    internal class Helpers
    {

        /// <summary>
        /// Used by GetTime only when it is not DateTime.MaxValue and is later than the local clock.
        /// </summary>
        private static DateTime NetworkTime;

        internal static DateTime GetTime()
        {
            DateTime Now = DateTime.UtcNow;
            // Taking the later of UtcNow and Now means that east of UTC the local time wins: at
            // 10:00 UTC in a UTC+2 zone, Now becomes 12:00.
            if (Now < DateTime.Now)
                Now = DateTime.Now;
            if (NetworkTime != DateTime.MaxValue && NetworkTime > Now)
            {
                return NetworkTime;
            }
            // A licence file created after the current clock reading pulls the result forward to
            // that creation time.
            DateTime LastTime = GetLastUpdateLicFile();
            if (LastTime != DateTime.MaxValue && LastTime > Now)
                return LastTime;
            return Now;
        }

        /// <summary>
        /// Returns DateTime.MaxValue when no file time could be read. For each LocalStorage entry
        /// it finds the .lic file with the latest write time and keeps the earliest creation time
        /// seen across entries. Any exception skips that entry.
        /// </summary>
        private static DateTime GetLastUpdateLicFile()
        {
            DateTime LastTime = DateTime.MaxValue;
            foreach (FileDetails item in GetLicPath())
            {
                try
                {
                    if (item.SaveType == SaveType.LocalStorage)
                    {
                        string[] lst = new LocalStorageLic().GetLicFiles();
                        FileInfo newest = new DirectoryInfo(item.FilePath).GetFiles("*.lic").OrderByDescending(f => f.LastWriteTime).First();
                        if (LastTime == DateTime.MaxValue || LastTime > newest.CreationTime)
                            LastTime = newest.CreationTime;
                    }

                }
                catch
                {

                    continue;
                }
            }
            return LastTime;
        }

        private static DateTime GetNetworkTime()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.microsoft.com");
            string todaysDates = request.GetResponse().Headers["date"];
            // The Date header of the HTTP response is parsed in invariant culture. Because 'GMT'
            // is quoted as a literal, AssumeUniversal is what makes the parsed value count as UTC.
            DateTime ResultTime = DateTime.ParseExact(todaysDates,
                                      "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                      CultureInfo.InvariantCulture.DateTimeFormat,
                                      DateTimeStyles.AssumeUniversal);
            return ResultTime;
        }

        /// <summary>
        /// The order is isolated storage, registry, then local folders. FilePath is left unset on
        /// every entry.
        /// </summary>
        internal static FileDetails[] GetLicPath()
        {
            return new FileDetails[] {
                new FileDetails{
                SaveType = SaveType.IsolatedStorage },

                // Registry
                new FileDetails{SaveType = SaveType.Registry},

                //App Data (case of no isolated was found
                new FileDetails{ SaveType = SaveType.LocalStorage},

            };
        }

        /// <summary>
        /// Parses with the current culture. Null, empty or any text that double.Parse rejects gives
        /// false rather than an exception.
        /// </summary>
        internal static bool IsNumeric(string strNbr)
        {
            try
            {
                double.Parse(strNbr);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns oldval minus MaxValue as text, or null when oldval is not numeric. For example,
        /// MaxValue "100" and oldval "30" give "-70". If double.Parse throws, the same subtraction
        /// is tried with int.Parse, and an exception from there reaches the caller.
        /// </summary>
        internal static string CalculateBalance(string MaxValue, string oldval)
        {
            if (!IsNumeric(oldval))
                return null;
            try
            {
                double licenseValue = double.Parse(MaxValue);
                double uses = double.Parse(oldval);
                double total = -licenseValue + uses;
                return total.ToString() + "";
            }
            catch (Exception)
            {
                int conLicenseValue = int.Parse(MaxValue);
                int uses = int.Parse(oldval);
                int total = -conLicenseValue + uses;
                return total.ToString() + "";
            }
        }

        /// <summary>
        /// Returns true when creating a System.Management class for win32_processor throws, and
        /// false when it succeeds.
        /// </summary>
        internal static bool UseWmicCmd()
        {
            bool useCmdWmic = false;
            try
            {
                //Test "Management" - in some cases will not work.
                new System.Management.ManagementClass("win32_processor");
            }
            catch (Exception)
            {
                useCmdWmic = true;
            }

            return useCmdWmic;
        }

        /// <summary>
        /// A setting from the environment, or its default when it is not set.
        /// </summary>
        internal static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }

        /// <summary>
        /// Builds the process but does not start it, so the caller must call Start and can then
        /// read the redirected standard output. A file name containing "cmd" anywhere, in any case,
        /// gets no window; any other gets a hidden window style.
        /// </summary>
        internal static System.Diagnostics.Process CreateProcess(string fileName, string args)
        {
            //Create Process
            System.Diagnostics.Process newprocess = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo newprocessinfo = new System.Diagnostics.ProcessStartInfo();
            if (fileName.ToLower().Contains("cmd"))
            {
                newprocessinfo.CreateNoWindow = true;
                newprocessinfo.UseShellExecute = false;
            }
            else
                newprocessinfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            //Prepare info to send
            newprocessinfo.FileName = fileName;
            newprocessinfo.Arguments = args;
            newprocess.StartInfo = newprocessinfo;
            //Send and activate
            newprocess.StartInfo.UseShellExecute = false;
            newprocess.StartInfo.RedirectStandardOutput = true;
            return newprocess;

        }

    }
}
