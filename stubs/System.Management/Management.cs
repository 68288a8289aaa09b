// Stand-in for System.Management (WMI): Mono's build throws NotImplementedException. It answers the
// WQL queries the program makes, from this machine:
//   Win32_OperatingSystem  Caption (/etc/os-release), OSArchitecture
//   Win32_Processor        ProcessorId (from /etc/machine-id)
//   Win32_SystemDriver     Name, Status, State of the drivers listed in wmi-drivers.txt next to this
//                          DLL (the driver installer stand-in writes that file)
//   Win32_SerialPort       DeviceID, PNPDeviceID, Description (USB interface name) of the serial
//                          devices in /sys/class/tty
// Other classes give an empty collection.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; set; }

        public string Condition { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string DriversFile = "wmi-drivers.txt";

        private readonly SelectQuery query;

        public ManagementObjectSearcher(string queryString)
        {
            Match m = Regex.Match(queryString, @"from\s+(\w+)(?:\s+where\s+(.*))?", RegexOptions.IgnoreCase);
            query = new SelectQuery(m.Groups[1].Value) { Condition = m.Groups[2].Value };
        }

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            IEnumerable<Dictionary<string, object>> rows;
            switch (query.ClassName.ToLowerInvariant())
            {
                case "win32_operatingsystem": rows = OperatingSystem(); break;
                case "win32_processor": rows = Processor(); break;
                case "win32_systemdriver": rows = SystemDrivers(); break;
                case "win32_serialport": rows = SerialPorts(); break;
                default: rows = Enumerable.Empty<Dictionary<string, object>>(); break;
            }

            // Only the first Name = 'value' equality in the condition filters the rows, compared
            // without regard to case. Other WQL operators are not applied, unlike in WMI, and a
            // condition without such a test returns every row.
            Match condition = Regex.Match(query.Condition ?? string.Empty, @"(\w+)\s*=\s*'([^']*)'");
            if (condition.Success)
            {
                rows = rows.Where(r => string.Equals(Convert.ToString(r[condition.Groups[1].Value]), condition.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            }

            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
        }

        public void Dispose()
        {
        }

        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            string caption = File.Exists("/etc/os-release")
                ? File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith("PRETTY_NAME=")).Select(l => l.Substring(12).Trim('"')).FirstOrDefault()
                : null;
            yield return new Dictionary<string, object>
            {
                { "Caption", caption ?? Environment.OSVersion.ToString() },
                { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" }
            };
        }

        private static IEnumerable<Dictionary<string, object>> Processor()
        {
            string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            // Unlike the CPU identifier that WMI reports, ProcessorId here comes from the machine
            // id, or from the host name when that file is missing. It is upper-cased and padded or
            // cut to 16 characters.
            yield return new Dictionary<string, object> { { "ProcessorId", id.ToUpperInvariant().PadRight(16, '0').Substring(0, 16) } };
        }

        private static IEnumerable<Dictionary<string, object>> SystemDrivers()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DriversFile);
            if (!File.Exists(file))
                yield break;

            foreach (string name in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0))
                yield return new Dictionary<string, object> { { "Name", name }, { "Status", "OK" }, { "State", "Running" } };
        }

        private static IEnumerable<Dictionary<string, object>> SerialPorts()
        {
            const string tty = "/sys/class/tty";
            if (!Directory.Exists(tty))
                yield break;

            foreach (string dir in Directory.GetDirectories(tty).OrderBy(d => d))
            {
                string device = Path.Combine(dir, "device");
                if (!Directory.Exists(device))
                    continue;

                string interfaceFile = Path.Combine(device, "interface");
                string description = File.Exists(interfaceFile) ? File.ReadAllText(interfaceFile).Trim() : string.Empty;
                yield return new Dictionary<string, object>
                {
                    { "DeviceID", "/dev/" + Path.GetFileName(dir) },
                    { "PNPDeviceID", new DirectoryInfo(device).FullName },
                    { "Description", description }
                };
            }
        }
    }
}
