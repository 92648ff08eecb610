// Stand-in for System.Management (WMI), which Mono does not implement. It stands for the machine's
// device list: a query on Win32_PnpEntity gives one object for each line of the plain text file
// named by the environment variable PNP_ENTITIES, the line being that entity's Name. With no
// variable or no file it lists nothing. Only the members that the library calls.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection found = new ManagementObjectCollection();
            string file = Environment.GetEnvironmentVariable("PNP_ENTITIES");
            if (query.EndsWith(" from Win32_PnpEntity", StringComparison.OrdinalIgnoreCase) && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length > 0) found.objects.Add(new ManagementObject(line.Trim()));
                }
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private string name;

        internal ManagementObject(string name)
        {
            this.name = name;
        }

        // The file holds each entity's Name alone; any other property has no value.
        public object GetPropertyValue(string propertyName)
        {
            return propertyName == "Name" ? name : null;
        }
    }
}
