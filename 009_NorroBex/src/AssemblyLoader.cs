using System;
using System.IO;
using System.Reflection;

namespace NorroBex
{
    /// <summary>
    /// Loads the desktop engine, SyraRo.dll, which lies next to NorroBex.
    /// </summary>
    internal static class AssemblyLoader
    {
        private const string SyraRoFile = "SyraRo.dll";

        public static Assembly LoadSyraRoAssembly(out Result result)
        {
            return Load(Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location), out result);
        }

        /// <summary>
        /// path is the automation config; a SyraRo.dll in its folder is taken before the one next
        /// to NorroBex.
        /// </summary>
        public static Assembly LoadSyraRoAssembly(string path, out Result result)
        {
            string folder = new FileInfo(path).DirectoryName;
            if (File.Exists(Path.Combine(folder, SyraRoFile)))
            {
                return Load(folder, out result);
            }
            return LoadSyraRoAssembly(out result);
        }

        private static Assembly Load(string folder, out Result result)
        {
            string file = Path.Combine(folder, SyraRoFile);
            if (!File.Exists(file))
            {
                result = Result.NOT_INITIALIZED;
                return null;
            }
            result = Result.SUCCESS;
            return Assembly.LoadFrom(file);
        }
    }
}
