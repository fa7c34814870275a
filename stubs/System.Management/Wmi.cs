// Stand-in for System.Management (WMI), which Linux lacks: only the members that ExternalMixerUSB calls.
// The machine's USB devices are the folders under the directory that USB_DEVICES names (by default
// /sys/bus/usb/devices); a folder with idVendor and idProduct files is one device, its serial file, else
// the folder's name, its serial. Win32_USBControllerDevice lists them, and a started ManagementEventWatcher
// lists them again every WithinInterval and raises EventArrived for each device added or removed.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Lists USB devices from a directory of device folders and wraps them in WMI-shaped objects:
    /// ListDependents builds one Win32_PnPEntity path per folder, GetInstances puts each path in a
    /// Dependent property, and ManagementEventWatcher polls that list on a background thread and
    /// raises one TargetInstance event per path that appeared or vanished.
    /// </summary>
    public class PropertyData
    {
        public PropertyData(string name, object value, string origin)
        {
            Name = name;
            Value = value;
            Origin = origin;
        }

        public string Name { get; }
        public object Value { get; }
        public string Origin { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> m_Properties = new List<PropertyData>();

        internal void Add(PropertyData property)
        {
            m_Properties.Add(property);
        }

        public PropertyData this[string name]
        {
            get { return m_Properties.First(p => p.Name == name); }
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return m_Properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementClass
    {
        private readonly string m_Path;

        public ManagementClass(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// One object per USB device for Win32_USBControllerDevice, whose Dependent is the device's WMI path.
        /// </summary>
        public IEnumerable<ManagementObject> GetInstances()
        {
            // Any class other than Win32_USBControllerDevice gives no instances in this stub,
            // whereas WMI would list that class's objects.
            if (m_Path != "Win32_USBControllerDevice")
            {
                return Enumerable.Empty<ManagementObject>();
            }
            return ListDependents().Select(UsbControllerDevice);
        }

        internal static ManagementObject UsbControllerDevice(string dependent)
        {
            ManagementObject device = new ManagementObject();
            device.Properties.Add(new PropertyData("Dependent", dependent, "CIM_DeviceConnection"));
            return device;
        }

        internal static List<string> ListDependents()
        {
            List<string> dependents = new List<string>();
            string root = Environment.GetEnvironmentVariable("USB_DEVICES");
            if (String.IsNullOrEmpty(root))
            {
                root = "/sys/bus/usb/devices";
            }
            if (!Directory.Exists(root))
            {
                return dependents;
            }
            foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
            {
                string vendor = ReadText(folder, "idVendor");
                string product = ReadText(folder, "idProduct");
                if (vendor == null || product == null)
                {
                    continue;
                }
                string serial = ReadText(folder, "serial") ?? Path.GetFileName(folder);
                dependents.Add(String.Format("\\\\{0}\\root\\cimv2:Win32_PnPEntity.DeviceID=\"USB\\\\VID_{1}&PID_{2}\\\\{3}\"",
                    Environment.MachineName, vendor.ToUpperInvariant(), product.ToUpperInvariant(), serial));
            }
            return dependents;
        }

        private static string ReadText(string folder, string name)
        {
            try
            {
                return File.ReadAllText(Path.Combine(folder, name)).Trim();
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub; WMI binds the scope to the namespace the path names.
        /// </summary>
        public ManagementScope(string path)
        {
        }

        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class ManagementOperationObserver
    {
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery m_Query;
        private Thread m_Thread;
        private ManualResetEventSlim m_Stop;

        /// <summary>
        /// This stub ignores the scope and uses only the query's WithinInterval. Poll raises an
        /// event for every device added or removed, whereas WMI delivers only the events that match
        /// the query's EventClassName and Condition.
        /// </summary>
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            m_Query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            Stop();
            List<string> known = ManagementClass.ListDependents();
            ManualResetEventSlim stop = new ManualResetEventSlim(false);
            m_Stop = stop;
            m_Thread = new Thread(() => Poll(known, stop));
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public void Stop()
        {
            if (m_Stop == null)
            {
                return;
            }
            m_Stop.Set();
            if (Thread.CurrentThread != m_Thread)
            {
                m_Thread.Join();
            }
            m_Stop = null;
            m_Thread = null;
        }

        private void Poll(List<string> known, ManualResetEventSlim stop)
        {
            while (!stop.Wait(m_Query.WithinInterval))
            {
                List<string> now = ManagementClass.ListDependents();
                foreach (string dependent in now.Except(known).Concat(known.Except(now)))
                {
                    ManagementBaseObject newEvent = new ManagementBaseObject();
                    newEvent.Properties.Add(new PropertyData("TargetInstance", ManagementClass.UsbControllerDevice(dependent), "__InstanceOperationEvent"));
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                    if (stop.IsSet)
                    {
                        return;
                    }
                }
                known = now;
            }
        }
    }
}
