// Stand-in for WMI (System.Management), which has no server here: it answers
// "SELECT * FROM <Class>" from the instances in wmi.xml in the working directory.
// Under the root element each instance is an element named after its WMI class, with
// one child element per property; the text true or false reads as a bool, a property
// that is absent reads null. Only the members that DiagWrapper calls are here.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(string scope, string query)
        {
            className = query.Substring(query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public ManagementObjectCollection Get()
        {
            XElement root = XDocument.Load("wmi.xml").Root;
            return new ManagementObjectCollection(root.Elements(className).Select(e => new ManagementObject(e)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            public ManagementObject Current => inner.Current;

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Dispose()
            {
                inner.Dispose();
            }
        }
    }

    public class ManagementObject
    {
        private readonly XElement instance;

        internal ManagementObject(XElement instance)
        {
            this.instance = instance;
        }

        public object this[string propertyName]
        {
            get
            {
                XElement property = instance.Element(propertyName);
                if (property == null)
                {
                    return null;
                }
                bool flag;
                return bool.TryParse(property.Value, out flag) ? (object)flag : property.Value;
            }
        }
    }
}
