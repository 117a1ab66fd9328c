// Stand-in for System.Management (WMI), a Windows service that no machine here has. Only the
// members DetectDrive uses. A WMI class is a folder <root>/<class name>, where <root> is the
// environment variable WMI_STANDIN_ROOT, or the wmi folder in the temporary folder; each entry
// of it is one instance, named by its DeviceID. Creating an entry plugs a device, removing it
// unplugs it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public string QueryString;

        public WqlEventQuery(string queryString) { QueryString = queryString; }
    }

    public class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ManagementBaseObject
    {
        public List<PropertyData> Properties = new List<PropertyData>();

        public object this[string name]
        {
            get { return Properties.First(p => p.Name == name).Value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        public event EventArrivedEventHandler EventArrived;

        private WqlEventQuery query;
        private Timer timer;

        public ManagementEventWatcher(WqlEventQuery query) { this.query = query; }

        /// <summary>
        /// Reads the event class, the WITHIN interval and the ISA class from the query, then looks
        /// at the class's folder at that interval.
        /// </summary>
        public void Start()
        {
            Match m = Regex.Match(query.QueryString, @"FROM\s+(\w+)\s+WITHIN\s+(\d+).*ISA\s+'([^']+)'", RegexOptions.IgnoreCase);
            bool creation = m.Groups[1].Value == "__InstanceCreationEvent";
            string root = Environment.GetEnvironmentVariable("WMI_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "wmi");
            string folder = Path.Combine(root, m.Groups[3].Value);
            HashSet<string> seen = instances(folder);
            int interval = int.Parse(m.Groups[2].Value) * 1000;
            timer = new Timer(state =>
            {
                HashSet<string> now = instances(folder);
                IEnumerable<string> changed = creation ? now.Except(seen) : seen.Except(now);
                seen = now;
                foreach (string deviceId in changed.ToList()) raise(deviceId);
            }, null, interval, interval);
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
        }

        private static HashSet<string> instances(string folder)
        {
            if (!Directory.Exists(folder)) return new HashSet<string>();
            return new HashSet<string>(Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        }

        private void raise(string deviceId)
        {
            ManagementBaseObject target = new ManagementBaseObject();
            target.Properties.Add(new PropertyData { Name = "DeviceID", Value = deviceId });
            ManagementBaseObject newEvent = new ManagementBaseObject();
            newEvent.Properties.Add(new PropertyData { Name = "TargetInstance", Value = target });
            EventArrivedEventHandler handler = EventArrived;
            if (handler != null) handler(this, new EventArrivedEventArgs { NewEvent = newEvent });
        }
    }
}
