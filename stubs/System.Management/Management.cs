// Stand-in for System.Management (WMI), built in place of the framework's assembly off Windows,
// where Mono throws NotImplementedException from every System.Management constructor.
// Only the members that SolriTor calls. This host has no WMI objects: every query returns none,
// and no WMI method can be invoked.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// An unknown property gives null in this stub, unlike System.Management, which throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                properties[propertyName] = value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            throw new NotSupportedException("no WMI on this host: " + methodName);
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            throw new NotSupportedException("no WMI on this host: " + methodName);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
        }

        /// <summary>
        /// Returns an empty collection whatever the path, where System.Management returns the
        /// class's WMI instances.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return new ManagementObject[0].GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }
}
