using System.IO;
using System.Reflection;

namespace NorroBex
{
    /// <summary>
    /// Word documents, signed with a "word" profile by the desktop WordSlot.
    /// </summary>
    internal class Word : SignatureType
    {
        public static Result SignWord(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            return SignWithProfile(desktopAssembly, "CyraLor.slots.WordSlot", "word", inputStream, profile, password, filename, ref resBytes);
        }
    }

    /// <summary>
    /// Excel workbooks, signed with an "excel" profile by the desktop ExcelSlot.
    /// </summary>
    internal class Excel : SignatureType
    {
        public static Result SignExcel(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            return SignWithProfile(desktopAssembly, "CyraLor.slots.ExcelSlot", "excel", inputStream, profile, password, filename, ref resBytes);
        }
    }

    /// <summary>
    /// Other Office Open XML packages, signed with a "PocketOffice" profile by the desktop
    /// OpenOfficeSlot.
    /// </summary>
    internal class OpenOffice : SignatureType
    {
        public static Result SignOpenOffice(Assembly desktopAssembly, MemoryStream inputStream, string profile, string password, string filename, ref byte[] resBytes)
        {
            return SignWithProfile(desktopAssembly, "CyraLor.slots.OpenOfficeSlot", "PocketOffice", inputStream, profile, password, filename, ref resBytes);
        }
    }

    /// <summary>
    /// Folder rules of the desktop: while a rule runs, each new file in its input folder is signed
    /// into its output folder.
    /// </summary>
    internal class Folders
    {
        public static void StartFolderSigning(Assembly desktopAssembly, string rule, string password)
        {
            desktopAssembly.GetType("CyraLor.FolderRule").GetMethod("Start").Invoke(null, new object[] { rule, password });
        }

        public static void StopFolderSigning(Assembly desktopAssembly, string rule)
        {
            desktopAssembly.GetType("CyraLor.FolderRule").GetMethod("Stop").Invoke(null, new object[] { rule });
        }
    }
}
