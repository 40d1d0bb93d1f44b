// Stand-in for WMI (System.Management; Mono's throws NotImplementedException for every query). The
// instances come from the XML file that the environment variable WMI_DATA_FILE names: one element a
// instance, named after its class, its properties as attributes, e.g.
//   <wmi><Win32_ServerFeature ID="2" Name="Web Server (IIS)" /><Win32_OperatingSystem Caption="..." Version="..." /></wmi>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            ClassName = path;
        }

        public string ClassName { get; }
    }

    public class ManagementClass
    {
        private readonly ManagementPath path;

        public ManagementClass(ManagementPath path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.Of(path.ClassName);
        }
    }

    /// <summary>Answers "SELECT ... FROM Class" with every instance of that class.</summary>
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }
            return ManagementObjectCollection.Of(match.Groups[1].Value);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        private ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        internal static ManagementObjectCollection Of(string className)
        {
            string file = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            if (string.IsNullOrEmpty(file))
            {
                throw new InvalidOperationException("WMI_DATA_FILE does not name a WMI data file");
            }
            return new ManagementObjectCollection(XDocument.Load(file).Root.Elements()
                .Where(element => string.Equals(element.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
                .Select(element => new ManagementObject(element)).ToList());
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly XElement element;

        internal ManagementObject(XElement element)
        {
            this.element = element;
        }

        /// <summary>Null for a property the instance doesn't have.</summary>
        public object GetPropertyValue(string propertyName)
        {
            return (string)element.Attribute(propertyName);
        }
    }
}
