// Stand-in for System.Management (WMI), which Mono leaves unimplemented. Only the classes and
// members that LMS calls, answering from this machine's own facts: /proc/cpuinfo for the
// processor, /sys/class/dmi/id for the board, statvfs of the root file system for the volume.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values) { this.values = values; }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out object value))
                    throw new ManagementException("Not found: " + propertyName);
                return new PropertyData { Value = value };
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        readonly string path;
        Dictionary<string, object> values;

        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }

        /// <summary>A path of the form class.key="value", e.g. win32_logicaldisk.deviceid="c:".</summary>
        public ManagementObject(string path) { this.path = path; }

        /// <summary>Binds the object to its path. Every logical disk is the root file system here.</summary>
        public void Get()
        {
            if (!path.StartsWith("win32_logicaldisk.", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class: " + path);
            var buffer = new ulong[16];
            if (statvfs("/", buffer) != 0)
                throw new ManagementException("statvfs failed");
            values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                // f_fsid, the ninth field of struct statvfs
                { "VolumeSerialNumber", buffer[8].ToString("X8") }
            };
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(values); } }

        public object this[string propertyName] { get { return Properties[propertyName].Value; } }

        [DllImport("libc", SetLastError = true)]
        static extern int statvfs(string path, [Out] ulong[] buffer);
    }

    /// <summary>
    /// Unlike the ManagementObjectCollection of System.Management, this one is not IDisposable.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementClass
    {
        readonly string className;

        /// <summary>
        /// An unknown class throws here, at construction. The real ManagementClass stores the path
        /// and fails only when first bound, for example by GetInstances.
        /// </summary>
        public ManagementClass(string path)
        {
            className = path.ToLowerInvariant();
            if (className != "win32_processor" && className != "win32_baseboard")
                throw new ManagementException("Invalid class: " + path);
        }

        public ManagementObjectCollection GetInstances()
        {
            var found = new List<ManagementObject>();
            if (className == "win32_processor")
            {
                foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, string> cpu = block.Split('\n').Where(l => l.Contains(':'))
                        .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                        .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim());
                    string Field(string name) => cpu.TryGetValue(name, out string v) ? v : "";
                    found.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "ProcessorId", string.Join("-", Field("vendor_id"), Field("cpu family"), Field("model"), Field("stepping"), Field("microcode")) },
                        { "SerialNumber", null }
                    }));
                }
            }
            else
            {
                found.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "SerialNumber", ReadDmi("board_serial") ?? ReadDmi("product_uuid") }
                }));
            }
            return new ManagementObjectCollection(found);
        }

        static string ReadDmi(string name)
        {
            try
            {
                string value = File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();
                return value.Length == 0 ? null : value;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
