// Stand-in for WMI (System.Management, a Windows service; Mono's own assembly throws NotImplementedException).
// ManagementEventWatcher does the real work for Win32_LogicalDisk queries: every "WITHIN n" seconds it reads the
// ready drives from DriveInfo.GetDrives() and raises creation, deletion or modification events against the last
// reading. ManagementObjectSearcher has no hardware inventory here: Get() yields no objects.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; private set; }

        public EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; set; }
    }

    public class PropertyData
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> m_Properties = new List<PropertyData>();

        public PropertyData this[string propertyName]
        {
            // A name that isn't there gives null here and through the object's indexer; WMI's
            // property collections throw ManagementException instead.
            get { return m_Properties.FirstOrDefault(p => p.Name == propertyName); }
        }

        public void Add(string propertyName, object value)
        {
            m_Properties.Add(new PropertyData(propertyName, value));
        }

        public IEnumerator GetEnumerator()
        {
            return m_Properties.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        public ManagementPath ClassPath { get; private set; }
        public PropertyDataCollection Properties { get; private set; }

        public ManagementBaseObject(string className)
        {
            ClassPath = new ManagementPath { ClassName = className };
            Properties = new PropertyDataCollection();
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName]?.Value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return Enumerable.Empty<ManagementBaseObject>().GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly bool m_Modifications;
        private readonly int m_IntervalMilliseconds;
        private readonly object m_Lock = new object();
        private Dictionary<string, ManagementBaseObject> m_LastReading;
        private Timer m_Timer;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(string query)
        {
            // Only the modification event class and the WITHIN value are read from the query; the
            // target class and any WHERE clause aren't applied, whereas WMI filters events by
            // them.
            m_Modifications = query.Contains("__InstanceModificationEvent");
            var within = Regex.Match(query, @"WITHIN\s+(\d+)");
            m_IntervalMilliseconds = (within.Success ? int.Parse(within.Groups[1].Value) : 1) * 1000;
        }

        public void Start()
        {
            lock (m_Lock)
            {
                m_LastReading = ReadDrives();
                if (m_Timer == null)
                    m_Timer = new Timer(Poll, null, m_IntervalMilliseconds, m_IntervalMilliseconds);
            }
        }

        public void Stop()
        {
            lock (m_Lock)
            {
                m_Timer?.Dispose();
                m_Timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            var events = new List<ManagementBaseObject>();
            lock (m_Lock)
            {
                if (m_Timer == null)
                    return;

                var reading = ReadDrives();
                foreach (var drive in reading)
                {
                    ManagementBaseObject previous;
                    if (!m_LastReading.TryGetValue(drive.Key, out previous))
                    {
                        if (!m_Modifications)
                            events.Add(CreateEvent("__InstanceCreationEvent", drive.Value));
                    }
                    else if (m_Modifications && (!Equals(previous["VolumeName"], drive.Value["VolumeName"]) || !Equals(previous["FreeSpace"], drive.Value["FreeSpace"])))
                    {
                        // Only VolumeName and FreeSpace are compared, and the event gets no
                        // PreviousInstance property; a WMI modification event fires on any
                        // property change and carries PreviousInstance as well.
                        events.Add(CreateEvent("__InstanceModificationEvent", drive.Value));
                    }
                }

                if (!m_Modifications)
                {
                    foreach (var gone in m_LastReading.Where(d => !reading.ContainsKey(d.Key)))
                        events.Add(CreateEvent("__InstanceDeletionEvent", gone.Value));
                }

                m_LastReading = reading;
            }

            foreach (var newEvent in events)
                EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }

        private static ManagementBaseObject CreateEvent(string className, ManagementBaseObject targetInstance)
        {
            var newEvent = new ManagementBaseObject(className);
            newEvent.Properties.Add("TargetInstance", targetInstance);
            return newEvent;
        }

        private static Dictionary<string, ManagementBaseObject> ReadDrives()
        {
            var reading = new Dictionary<string, ManagementBaseObject>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                        continue;

                    var disk = new ManagementBaseObject("Win32_LogicalDisk");
                    disk.Properties.Add("Name", drive.Name);
                    disk.Properties.Add("VolumeName", drive.VolumeLabel);
                    disk.Properties.Add("DriveType", (int)drive.DriveType);
                    disk.Properties.Add("Size", drive.TotalSize);
                    disk.Properties.Add("FreeSpace", drive.TotalFreeSpace);
                    reading[drive.Name] = disk;
                }
                catch (Exception)
                {
                    // A drive that goes while it is read is left out of this reading.
                }
            }
            return reading;
        }
    }
}
