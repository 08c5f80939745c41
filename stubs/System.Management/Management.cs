// Stand-in for System.Management (WMI), which Mono does not implement: the classes and members the plug-in calls,
// serving the WMI classes it asks for from this machine – the display's backlight (WmiMonitorBrightness: the levels
// the panel's driver supports and the level set; WmiMonitorBrightnessMethods.WmiSetBrightness sets it) and the
// computer's memory size (Win32_ComputerSystem.TotalPhysicalMemory, from /proc/meminfo).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the path, so every scope sees the classes Wmi serves;
        /// System.Management connects to the namespace the path names.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly IDictionary<string, Func<object>> properties;

        internal ManagementBaseObject(IDictionary<string, Func<object>> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            return properties[propertyName]();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly IDictionary<string, Func<object[], object>> methods;

        internal ManagementObject(IDictionary<string, Func<object>> properties, IDictionary<string, Func<object[], object>> methods = null)
            : base(properties)
        {
            this.methods = methods;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            return methods[methodName](args);
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            // The whole path is taken as the class name, unlike System.Management, which parses it
            // as a WMI path with server and namespace.
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wmi.Instances(className));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wmi.Instances(query.ClassName));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly IList<ManagementObject> instances;

        internal ManagementObjectCollection(IList<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The WMI classes served: one monitor whose driver knows brightness levels, and the computer.</summary>
    internal static class Wmi
    {
        // the panel's backlight: the levels (percent) its driver supports, and the level it is set to
        private static readonly byte[] levels = { 0, 5, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
        /// <summary>
        /// The level lives only in this static field and starts at 80 each run, so setting it
        /// changes no real backlight, unlike WMI.
        /// </summary>
        private static byte brightness = 80;

        internal static IList<ManagementObject> Instances(string className)
        {
            switch (className)
            {
                case "WmiMonitorBrightness":
                    return new[] { new ManagementObject(new Dictionary<string, Func<object>>
                    {
                        { "CurrentBrightness", () => brightness }, { "Level", () => levels.ToArray() },
                    }) };
                case "WmiMonitorBrightnessMethods":
                    return new[] { new ManagementObject(new Dictionary<string, Func<object>>(), new Dictionary<string, Func<object[], object>>
                    {
                        { "WmiSetBrightness", args => brightness = Convert.ToByte(args[1]) },   // (Timeout, Brightness)
                    }) };
                case "Win32_ComputerSystem":
                    return new[] { new ManagementObject(new Dictionary<string, Func<object>> { { "TotalPhysicalMemory", () => TotalPhysicalMemory() } }) };
                default:
                    // An unknown class gives an empty collection here, where WMI reports an
                    // invalid class with a ManagementException.
                    return new ManagementObject[0];
            }
        }

        /// <summary>Bytes, from the kernel's MemTotal (kB).</summary>
        private static ulong TotalPhysicalMemory()
        {
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }
    }
}
