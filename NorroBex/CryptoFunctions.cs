using System;
using System.Reflection;

namespace NorroBex
{
    /// <summary>
    /// Profile lookup and slot signing in the desktop assembly, by reflection.
    /// </summary>
    internal class CryptoFunctions
    {
        public static bool DoesProfileExist(Assembly desktopAssembly, string profile, string profileType)
        {
            Type type = desktopAssembly.GetType("CyraLor.ProfileXML");
            return ((Func<string, string, bool>)Delegate.CreateDelegate(typeof(Func<string, string, bool>), type, "DoesProfileExist"))(profile, profileType);
        }

        /// <summary>
        /// The saved profile of that name and type (a PDFProfileXML for "pdf", and so on), or null.
        /// </summary>
        public static object GetProfile(Assembly desktopAssembly, string profile, string profileType)
        {
            return desktopAssembly.GetType("CyraLor.ProfileXML").GetMethod("GetProfile").Invoke(null, new object[] { profile, profileType });
        }

        /// <summary>
        /// Runs the slot's TrySign, which signs its input into its output.
        /// </summary>
        public static ErrorNumbers TrySign(Assembly desktopAssembly, object slot)
        {
            return ((Func<ErrorNumbers>)Delegate.CreateDelegate(typeof(Func<ErrorNumbers>), slot, "TrySign"))();
        }
    }
}
