/*
 * Provides three interchangeable licence stores behind SavingLicense: plain files in a per-user
 * and a machine-wide folder, the user's isolated storage for this assembly, and named values under
 * a registry key in the current user hive. Each uses the inherited LICENSE_FOLDER as its folder or
 * subkey name. Each exposes the same read, write, delete, list and exists operations. The stores
 * differ in how they treat the path argument: files use it whole, isolated storage places it
 * inside LICENSE_FOLDER, and the registry keeps only its file-name part.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace LMS
{
    internal class LocalStorageLic : SavingLicense
    {
        internal override string ReadFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Any exception, such as a locked file or missing permission, yields false.
        /// </summary>
        internal override bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal override void WriteFile(string path, string data)
        {
            // The parent folder is created first, so writing into a fresh location does not throw.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data);
        }

        internal override string[] GetLicFiles()
        {
            //Future proof
            string userDataPath = GetUserDataPath(); //at \AppData\Roaming\TORRELIA\"
            string appDataPath = GetAppDataPath();   //at \ProgramData\TORRELIA\"
            // Returns full paths of .lic files from both folders, and Union drops any path listed
            // twice.
            return Directory.GetFiles(userDataPath, "*.lic").Union(Directory.GetFiles(appDataPath, "*.lic"))
                .ToArray();
        }

        /// <summary>
        /// Checks for a directory at path, not a file.
        /// </summary>
        internal override bool Exists(string path)
        {
            //Future proof
            return Directory.Exists(path);
        }

        internal override SaveType GetSaveType()
        {
            return SaveType.LocalStorage;
        }

        private string GetUserDataPath()
        {
            string AppEnv = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The folder is created on each call if absent, so the later Directory.GetFiles never
            // meets a missing folder.
            Directory.CreateDirectory(Path.Combine(AppEnv, LICENSE_FOLDER));
            return Path.Combine(AppEnv, LICENSE_FOLDER);
        }

        internal string GetAppDataPath()
        {
            //Separated due to admin permissions.
            string CommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); //To be  C:\ProgramData\
            Directory.CreateDirectory(Path.Combine(CommonApplicationData, LICENSE_FOLDER));
            return Path.Combine(CommonApplicationData, LICENSE_FOLDER);
        }
    }

    internal class IsolatedStorageLic : SavingLicense
    {
        /// <summary>
        /// The path is taken relative to LICENSE_FOLDER in the store, and a missing file makes
        /// FileMode.Open throw.
        /// </summary>
        internal override string ReadFile(string path)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                using (var isolatedStream = new IsolatedStorageFileStream(Path.Combine(LICENSE_FOLDER, path), FileMode.Open, storage))
                {
                    using (var stream = new StreamReader(isolatedStream))
                        return stream.ReadToEnd();
                }
            }
        }

        internal override bool DeleteFile(string path)
        {
            try
            {
                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    storage.DeleteFile(Path.Combine(LICENSE_FOLDER, path));
                    return true;
                }
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. If writing inside LICENSE_FOLDER throws, the
        /// data is written to path at the store root instead.
        /// </summary>
        internal override void WriteFile(string path, string data)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                storage.CreateDirectory(LICENSE_FOLDER);
                try
                {
                    using (var isolatedStream = new IsolatedStorageFileStream(Path.Combine(LICENSE_FOLDER, path), FileMode.Create, storage))
                    {
                        var stream = new StreamWriter(isolatedStream);
                        // Written as is, so the text read back matches its .pki hash.
                        stream.Write(data);
                       // The writer is not disposed, so Flush is what moves its buffered text into
                       // the stream before the stream closes.
                       stream.Flush();

                    }
                }
                catch (Exception)
                {

                    using (var isolatedStream = new IsolatedStorageFileStream(path, FileMode.Create, storage))
                    {
                        var stream = new StreamWriter(isolatedStream);
                        stream.Write(data);
                        stream.Flush();

                    }
                }

            }
        }

        internal override string[] GetLicFiles()
        {
            // Returns bare file names, without LICENSE_FOLDER in front.
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                // Matches names ending in "lic" inside LICENSE_FOLDER, with or without a dot.
                return storage.GetFileNames(Path.Combine(LICENSE_FOLDER, "*lic"));
            }
        }

        /// <summary>
        /// The path is first used as a search pattern inside LICENSE_FOLDER. If that throws, its
        /// file-name part is compared against every name in the folder.
        /// </summary>
        internal override bool Exists(string path)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                try
                {
                    return storage.GetFileNames(Path.Combine(LICENSE_FOLDER, path)).Length > 0;
                }
                catch
                {
                    return storage.GetFileNames(LICENSE_FOLDER).Contains(Path.GetFileName(path));
                }
            }
        }

        internal override SaveType GetSaveType()
        {
            return SaveType.IsolatedStorage;
        }
    }

    /// <summary>
    /// Stores each licence as a string value under LICENSE_FOLDER in HKEY_CURRENT_USER, named by
    /// the file-name part of path.
    /// </summary>
    internal class RegistryLic : SavingLicense
    {
        internal override string ReadFile(string path)
        {
            // OpenSubKey returns null when the key is absent, so reading then throws rather than
            // returning null.
            using (var k = Registry.CurrentUser.OpenSubKey(LICENSE_FOLDER))
            {
                return k.GetValue(Path.GetFileName(path)) as string;
            }
        }

        internal override bool DeleteFile(string path)
        {
            try
            {
                // Blanking the value first means its text is gone even if the delete that follows
                // fails. Any exception gives false.
                WriteFile(path, "");
                using (var k = Registry.CurrentUser.OpenSubKey(LICENSE_FOLDER, true))
                {
                    k.DeleteValue(path);
                    return true;
                }


            }
            catch (Exception)
            {

                return false;

            }

        }

        internal override void WriteFile(string path, string data)
        {
            var regKey = Registry.CurrentUser.CreateSubKey(LICENSE_FOLDER);
            regKey.SetValue(Path.GetFileName(path), data);
            regKey.Close();
        }

        internal override string[] GetLicFiles()
        {
            // CreateSubKey opens the key or creates it, so an empty array comes back when nothing
            // was saved.
            return Registry.CurrentUser.CreateSubKey(LICENSE_FOLDER).GetValueNames();
        }

        internal override bool Exists(string path)
        {
            try
            {
                // ReadFile keeps only the file-name part, so combining with LICENSE_FOLDER here
                // does not change which value is read. A missing key or value yields false.
                return ReadFile(Path.Combine(LICENSE_FOLDER, path)) != null;
            }
            catch
            {
                return false;
            }
        }

        internal override SaveType GetSaveType()
        {
            return SaveType.Registry;
        }
    }
}
