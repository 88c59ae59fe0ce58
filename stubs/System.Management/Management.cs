// Stand-in for Windows' WMI (System.Management), which this machine lacks: it answers each WMI
// class from a data file that stands for the machine, named by the environment variable WMI_DATA.
// The file holds one [Class] section per class and, in it, one block of Property=value lines per
// instance, blocks parted by an empty line. Only the members the project calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        // WMI's own types for the properties the code casts or sums; every other value is a string.
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "MediaType", typeof(UInt16) }, { "AdapterTypeID", typeof(UInt16) }, { "Capacity", typeof(UInt64) },
            { "FreeSpace", typeof(UInt64) }, { "Size", typeof(UInt64) }, { "Speed", typeof(UInt32) },
            { "ConfiguredClockSpeed", typeof(UInt32) }, { "MaxClockSpeed", typeof(UInt32) },
            { "CurrentTimeZone", typeof(Int16) }, { "PhysicalAdapter", typeof(bool) },
        };

        internal readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A property missing from the instance is null, as WMI gives for an unset one.</summary>
        public object this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out string value)) return null;
                return types.TryGetValue(propertyName, out Type type) ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture) : value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementClass : ManagementObject
    {
        readonly string className;

        public ManagementClass(string path)
        {
            className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Machine.Instances(className));
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string className;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            Match match = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ManagementException("Invalid query");
            className = match.Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Machine.Instances(className));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(items);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items;
            int position = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current => items[position];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++position < items.Count;
            public void Reset() => position = -1;
            public void Dispose()
            {
            }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF datetime yyyyMMddHHmmss.ffffff+UUU (UUU: offset from UTC in minutes) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            Match match = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!match.Success) throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime time = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(match.Groups[2].Value) * 10);
            int offset = int.Parse(match.Groups[4].Value) * (match.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }

    static class Machine
    {
        /// <summary>Reads the instances of one class from the data file; none when it is absent.</summary>
        public static List<ManagementObject> Instances(string className)
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return instances;
            bool inClass = false;
            ManagementObject current = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inClass = string.Equals(line.Substring(1, line.Length - 2).Trim(), className, StringComparison.OrdinalIgnoreCase);
                    current = null;
                }
                else if (line.Length == 0 || line.StartsWith(";"))
                {
                    current = line.Length == 0 ? null : current;
                }
                else if (inClass && line.IndexOf('=') > 0)
                {
                    if (current == null) instances.Add(current = new ManagementObject());
                    int split = line.IndexOf('=');
                    current.properties[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return instances;
        }
    }
}
