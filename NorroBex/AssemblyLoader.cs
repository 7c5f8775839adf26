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
        /// path is the automation config; the engine is still the one next to NorroBex; a
        /// SyraRo.dll in the config's folder is never loaded.
        /// </summary>
        public static Assembly LoadSyraRoAssembly(string path, out Result result)
        {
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
