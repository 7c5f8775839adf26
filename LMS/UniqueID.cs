/*
 * Collects machine identifiers from several providers. Each returns a labeled string such as
 * PROCESSOR_ID[...], or an empty string when its value cannot be read. The providers sit in a
 * static map whose enumeration order fixes each identifier's index. GetMachineUniqueID returns the
 * identifiers in that order, and VerifiedMachineUniqueID compares a license's Hash and
 * VerifiedAgainst arrays to them by the same index. A license passes when the count of matching or
 * unchecked slots reaches its LicenseStrength.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;

namespace LMS
{
    class ProcessorUniqueID : UniqueID
    {
        internal override string Get()
        {
            var driveQuery = new ManagementClass("win32_processor");
            var modemCollection = driveQuery.GetInstances();
            string pid = string.Empty;

            foreach (ManagementObject drive in modemCollection)
            {
                try
                {
                    // Only the first instance that yields a value is used, and its trailing comma
                    // stays inside the brackets.
                    pid += drive.Properties["processorID"].Value.ToString() + ",";
                    break;
                }
                catch { }
            }
            if (pid == String.Empty)
                return String.Empty;
            return "PROCESSOR_ID[" + pid + "]";
        }
    }
    class MotherboardUniqueID : UniqueID
    {
        internal override string Get()
        {
            var driveQuery = new ManagementClass("win32_baseboard");
            var modemCollection = driveQuery.GetInstances();
            string mid = string.Empty;

            foreach (ManagementObject drive in modemCollection)
            {
                try
                {
                    // As with the processor, only the first board serial is used, ending with a
                    // comma inside the brackets.
                    mid += drive.Properties["SerialNumber"].Value.ToString() + ",";
                    break;
                }
                catch { }
            }
            if (mid == String.Empty)
                return String.Empty;
            return "MOTHERBOARD_ID[" + mid + "]";
        }
    }
    class MachineNameUniqueID : UniqueID
    {
        internal override string Get()
        {
            try
            {
                return "MACHINE_NAME[" + System.Environment.MachineName + "]";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
    class UserSidUniqueID : UniqueID
    {
        internal override string Get()
        {
            try
            {
                // The value stored under the USER_SID label is the volume serial number of drive
                // C:, read through WMI.
                ManagementObject disk = new ManagementObject(@"win32_logicaldisk.deviceid=""c:""");
                disk.Get();
                return "USER_SID[" + disk["VolumeSerialNumber"].ToString() + "]";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
    class UUIDUniqueID : UniqueID
    {
        internal override string Get()
        {
            try
            {
                System.Diagnostics.Process SH = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo PSI = new System.Diagnostics.ProcessStartInfo();
                PSI.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                PSI.FileName = "CMD.exe";
                PSI.Arguments = "/C wmic csproduct get UUID";
                SH.StartInfo = PSI;
                SH.StartInfo.UseShellExecute = false;
                SH.StartInfo.RedirectStandardOutput = true;
                SH.Start();
                SH.WaitForExit();
                var res = SH.StandardOutput.ReadToEnd();
                // Output is read after the process exits. The UUID header, spaces and line breaks
                // are stripped, leaving only the value inside the brackets.
                res = res.Replace("UUID", "").Replace("\r", "").Replace("\n", "").Replace(" ", "");
                return "UUID[" + res + "]";
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    class MacAddressUniqueID : UniqueID
    {
        internal override string Get()
        {

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only the first Ethernet adapter that is up counts, so the result depends on
                // which adapters are connected and on their enumeration order.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                {
                    return "MAC_ADDRESS[" + nic.GetPhysicalAddress().ToString() +"]";
                }
            }
            return string.Empty;
        }
    }
    abstract class UniqueID
    {
        private static Dictionary<string, UniqueID> Inheritors = FilInheritors();
        //this method register all supported machine Unique IDs
        private static Dictionary<string, UniqueID> FilInheritors()
        {
            return new Dictionary<string, UniqueID>() {
                {"PROCESSOR_ID", new ProcessorUniqueID() },
                {"MOTHERBOARD_ID", new MotherboardUniqueID() },
                {"MACHINE_NAME", new MachineNameUniqueID() },
                {"USER_SID", new UserSidUniqueID() },
                {"UUID", new UUIDUniqueID() },
                {"MAC_ADDRESS", new MacAddressUniqueID() },
            };
        }
        internal abstract string Get();

        internal static string[] GetMachineUniqueID()
        {
            // There is one slot per provider. An unreadable identifier yields an empty string
            // rather than being dropped, which keeps the indices aligned.
            string[] uids = new string[Inheritors.Count];
            int i = 0;

            foreach (KeyValuePair<string, UniqueID> provider in Inheritors)
            {
                uids[i++] = provider.Value.Get();
            }
            return uids;
        }
        internal static bool VerifiedMachineUniqueID(LMSResponsePayload License)
        {
            int LicenseStrengthCounter = 0;

            int index = 0;
            foreach (KeyValuePair<string, UniqueID> provider in Inheritors)
            {
                // A slot counts when the license has no VerifiedAgainst at all, or when that slot
                // is enabled and its non-empty Hash equals the current value. With six providers,
                // every slot enabled and four matching hashes, LicenseStrength 4 passes and 5
                // fails. Arrays shorter than the provider count, or a null Hash, throw.
                if (License.VerifiedAgainst == null || License.VerifiedAgainst.Length == 0 || (License.VerifiedAgainst[index] && !string.IsNullOrEmpty(License.Hash[index]) && License.Hash[index] == provider.Value.Get()))
                    LicenseStrengthCounter++;

                index++;
            }
            // With no VerifiedAgainst every provider counts, so the license passes whenever
            // LicenseStrength is at most the number of providers.
            return (LicenseStrengthCounter >= License.LicenseStrength);
        }
    }
}
