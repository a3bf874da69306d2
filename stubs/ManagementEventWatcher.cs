// Stand-in for System.Management's WMI event watcher: there is no WMI here, and Mono's
// ManagementEventWatcher.Start throws NotImplementedException. ManagementEventWatcher.Raise
// lets a caller play Windows' part: it hands an event of a WMI class to every started watcher
// of that class.
using System.Collections.Generic;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName)
        {
            EventClassName = eventClassName;
        }

        public string EventClassName { get; private set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public class ManagementEventWatcher
    {
        private static readonly List<ManagementEventWatcher> _started = new List<ManagementEventWatcher>();

        private readonly WqlEventQuery _query;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (_started)
                _started.Add(this);
        }

        public void Stop()
        {
            lock (_started)
                _started.Remove(this);
        }

        public static void Raise(string eventClassName, IDictionary<string, object> properties)
        {
            ManagementBaseObject newEvent = new ManagementBaseObject();
            foreach (KeyValuePair<string, object> property in properties)
                newEvent.Properties[property.Key] = new PropertyData { Value = property.Value };

            List<ManagementEventWatcher> watchers;
            lock (_started)
                watchers = _started.FindAll(w => w._query.EventClassName == eventClassName);
            foreach (ManagementEventWatcher watcher in watchers)
            {
                // Handlers run on the caller's thread before Raise returns, unlike
                // System.Management's watcher, which delivers EventArrived on a thread of its own.
                // Here, the handlers have finished by the time Raise returns.
                EventArrivedEventHandler handler = watcher.EventArrived;
                if (handler != null)
                    handler(watcher, new EventArrivedEventArgs { NewEvent = newEvent });
            }
        }
    }
}
