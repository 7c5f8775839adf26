/*
 * Stores and loads the encrypted license through several storage back ends kept in a static map
 * keyed by SaveType. The last license loaded or saved is held in a shared static field.
 * GetInstance loads once by trying each back end's Read until one returns. SaveToAll writes to the
 * back end the license came from, or else to the first back end that succeeds. Each saved file
 * gets a companion .pki file in local application data holding a SHA-256 hex digest of the
 * encrypted text, which Read compares before accepting a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
namespace LMS
{
    abstract class SavingLicense
    {
        /// <summary>
        /// The map is also the lock object guarding CurrentLicense, and the order in which it
        /// enumerates is the order in which back ends are tried.
        /// </summary>
        private static Dictionary<SaveType, SavingLicense> Inheritors = FilInheritors();

        //this method register all supported platforms,
        //so the licensing mechanism when open the license it will try all a sequence of locations to find the license until it finds one
        private static Dictionary<SaveType, SavingLicense> FilInheritors()
        {
            return new Dictionary<SaveType, SavingLicense>() {
                { SaveType.IsolatedStorage,new IsolatedStorageLic() },
                { SaveType.Registry,new RegistryLic() },
                { SaveType.LocalStorage,new LocalStorageLic() },
            };
        }
        /// <summary>
        /// This relative folder is joined with the file name by ChooseNameForLicense and placed
        /// under the application data path for .pki files.
        /// </summary>
        internal string LICENSE_FOLDER = "Torrelia";

        private static UsageInformation CurrentLicense;
        internal abstract string ReadFile(string path);
        internal abstract bool DeleteFile(string path);
        internal abstract void WriteFile(string path, string data);
        internal abstract string[] GetLicFiles();
        internal abstract bool Exists(string path);
        internal abstract SaveType GetSaveType();

        internal static UsageInformation GetInstance(DateTime timeNow)
        {
            // The outer test skips locking once a license is loaded, and the inner test stops two
            // threads from both reading. If nothing is found, CurrentLicense stays null and every
            // later call tries all back ends again.
            if (CurrentLicense == null)
            {

                lock (Inheritors)
                {
                    if (CurrentLicense == null)
                    {
                        CurrentLicense = ReadFormAll(timeNow);
                        return CurrentLicense;
                    }
                }
            }
            return CurrentLicense;
        }
        /// <summary>
        /// A missing license and a deactivated one both report License_Not_Found. A license
        /// expiring exactly at timeNow is still valid.
        /// </summary>
        internal static LMSResult IsValid(UsageInformation License, DateTime timeNow)
        {
            if (License == null || License.IsDeactivated)
                return LMSResult.License_Not_Found;

            if (License.ExpirationTime < timeNow)
                return LMSResult.Expired;

            return LMSResult.Success;
        }


        internal static LMSResult SaveToAll(UsageInformation data)
        {
            lock (Inheritors)
            {
                // The cache is updated before writing, so it holds data even when every save
                // fails.
                CurrentLicense = data;

                if (data.File != null)
                {
                    try
                    {
                        // A license that came from a back end is written back only there. A
                        // SaveType missing from the map throws here, which also yields
                        // General_Error.
                        Inheritors[data.File.SaveType].Save(data);
                        return LMSResult.Success;
                    }
                    catch
                    {
                        return LMSResult.General_Error;
                    }
                }
                else
                {
                    // Without a source, back ends are tried in order and the first that saves
                    // without throwing wins. General_Error is returned only if all of them fail.
                    foreach (KeyValuePair<LMS.SaveType, SavingLicense> saver in Inheritors)
                    {
                        try
                        {
                            saver.Value.Save(data);
                            return LMSResult.Success;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return LMSResult.General_Error;
        }
        internal string ChooseNameForLicense()
        {
            // Names run license.lic, license2.lic, license3.lic and so on. The first name that
            // does not exist in this back end is used, so an existing file is not overwritten.
            int i = 2;
            string LicenseName = "license.lic";

            while (Exists(Path.Combine(LICENSE_FOLDER, LicenseName)))
            {
                LicenseName = $"license{i}.lic";
                i++;
            }
            return Path.Combine(LICENSE_FOLDER, LicenseName);
        }
        private static UsageInformation ReadFormAll(DateTime timeNow)
        {
            //try all options to read lic file
            foreach (KeyValuePair<LMS.SaveType, SavingLicense> saver in Inheritors)
            {
                try
                {
                    // Read throws when a back end has no readable file, and the loop then moves to
                    // the next. The first back end that returns anything wins, even with a license
                    // that failed Read's checks.
                    return saver.Value.Read(timeNow);
                }
                catch { }
            }

            return null;
        }
        internal UsageInformation Read(DateTime timeNow)
        {
            // Holds the last file that decrypted and parsed but failed a check. It is returned
            // only if no file passes every check.
            UsageInformation licenseToRetrun = null;

            //try to deserialize all files until file is found
            foreach (string filePath in GetLicFiles())
            {
                try
                {
                    string licenseData1 = ReadFile(filePath);
                    string licenseData = Encryptor.Decrypt(licenseData1, LM.SecretKey);

                    UsageInformation license = Json.Deserialize(licenseData, timeNow);

                    //if not deactivated and is not expired, this is what it need to be returned
                    if (!license.IsDeactivated && license.ExpirationTime >= timeNow && license.UpdateTime <= timeNow && UniqueID.VerifiedMachineUniqueID(license))
                    {
                        // Local files must also have a last write time within one minute of the
                        // stored UpdateTime. A file written at 10:00:30 with UpdateTime 10:00:00
                        // passes, while one written at 10:02 is only kept as a fallback.
                        if (GetSaveType() == SaveType.LocalStorage)
                        {
                            DateTime lastWriteTime = File.GetLastWriteTime(filePath);
                            if (Math.Abs(lastWriteTime.Subtract(license.UpdateTime).TotalMinutes) > 1)
                            {
                                licenseToRetrun = license;
                                continue;
                            }
                        }

                        // The .pki digest is compared with the encrypted text as read, not with
                        // the decrypted JSON.
                        if (CheckAuthenticationFile(filePath, licenseData1))
                        {
                            // Only a fully accepted license gets File set, so SaveToAll later
                            // writes back to this same file and back end.
                            license.File = new FileDetails() { FilePath = filePath, SaveType = GetSaveType() };
                            return license;
                        }
                    }

                    licenseToRetrun = license;
                }
                catch (Exception) { }
            }
            if (licenseToRetrun == null)
            {
                // Thrown so that ReadFormAll moves on to the next back end.
                throw new Exception("LMSResult.License_Not_Found");
            }

            return licenseToRetrun;

        }
        internal void Save(UsageInformation data)
        {
            string filePath;
            if (data.File == null)
                filePath = ChooseNameForLicense();
            else
                filePath = data.File.FilePath;

            // File is cleared before serializing and stays null afterwards. UpdateTime takes local
            // time, which Read later compares with a local file's write time.
            data.File = null;
            data.UpdateTime = DateTime.Now;

            var LicToSave = Json.Serialize(data);

            var licEncrypted = Encryptor.Encrypt(LicToSave, LM.SecretKey);

            WriteFile(filePath, licEncrypted);
            // The digest covers the same encrypted string that was written, which is what
            // CheckAuthenticationFile compares on read.
            SaveAuthenticationFile(filePath, licEncrypted);
        }

        private void SaveAuthenticationFile(string path, string data)
        {
            var LocalStorage = new LocalStorageLic();

            // The .pki file always goes to local storage under the application data path,
            // whichever back end holds the license. It is named after the license file, for
            // example license2.lic.pki.
            LocalStorage.WriteFile(LocalStorage.GetAppDataPath() + "\\" + LICENSE_FOLDER + "\\" + Path.GetFileName(path) + ".pki", Sha256(data));
        }

        private bool CheckAuthenticationFile(string path, string data)
        {
            try
            {
                var LocalStorage = new LocalStorageLic();

                // Any failure, including a missing .pki file, counts as a mismatch.
                return LocalStorage.ReadFile(LocalStorage.GetAppDataPath() + "\\" + LICENSE_FOLDER + "\\" + Path.GetFileName(path) + ".pki") == Sha256(data);
            }
            catch
            {
                return false;
            }
        }

        private string Sha256(string strData)
        {
            // ASCII encoding turns any non-ASCII character into '?' before hashing.
            var message = Encoding.ASCII.GetBytes(strData);
            var shaM = new SHA256Managed();
            var hashValue = "";
            foreach (var x in shaM.ComputeHash(message))
            {
                // Each byte becomes two lowercase hex digits, giving a 64-character string.
                hashValue += String.Format("{0:x2}", x);
            }
            return hashValue;
        }
    }
}
