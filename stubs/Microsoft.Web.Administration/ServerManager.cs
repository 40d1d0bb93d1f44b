// Stand-in for IIS's configuration API (Microsoft.Web.Administration, not served here). It reads and
// writes the applicationHost.config file that the environment variable IIS_APPLICATION_HOST_CONFIG
// names (sites, applications with their virtual directories, application pools) and each
// application's web.config in its root virtual directory's physical path. IIS itself is not rebuilt:
// Recycle only reports the pool's state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager
    {
        private readonly string path;
        private readonly XDocument document;
        internal readonly List<Configuration> webConfigurations = new List<Configuration>();

        public ServerManager()
        {
            path = Environment.GetEnvironmentVariable("IIS_APPLICATION_HOST_CONFIG");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("IIS_APPLICATION_HOST_CONFIG does not name an applicationHost.config file");
            }
            document = XDocument.Load(path);
        }

        private XElement host => document.Root.Element("system.applicationHost");

        public IEnumerable<Site> Sites => host.Element("sites").Elements("site").Select(site => new Site(this, site)).ToList();

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(host.Element("applicationPools"));

        public void CommitChanges()
        {
            document.Save(path);
            foreach (var configuration in webConfigurations)
            {
                configuration.Save();
            }
        }
    }

    public class Site
    {
        private readonly ServerManager manager;
        private readonly XElement element;

        internal Site(ServerManager manager, XElement element)
        {
            this.manager = manager;
            this.element = element;
        }

        public IEnumerable<Application> Applications => element.Elements("application").Select(application => new Application(manager, application)).ToList();
    }

    public class Application
    {
        private readonly ServerManager manager;
        private readonly XElement element;

        internal Application(ServerManager manager, XElement element)
        {
            this.manager = manager;
            this.element = element;
        }

        public string Path => (string)element.Attribute("path");

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(element);

        /// <summary>The web.config in the physical path of the application's root virtual directory.</summary>
        public Configuration GetWebConfiguration()
        {
            var configuration = new Configuration(System.IO.Path.Combine(VirtualDirectories["/"].PhysicalPath, "web.config"));
            manager.webConfigurations.Add(configuration);
            return configuration;
        }
    }

    public class VirtualDirectoryCollection
    {
        private readonly XElement application;

        internal VirtualDirectoryCollection(XElement application)
        {
            this.application = application;
        }

        /// <summary>A name without a leading slash is taken as the path below the application's root.</summary>
        public VirtualDirectory this[string name]
        {
            get
            {
                var element = application.Elements("virtualDirectory").FirstOrDefault(directory => string.Equals((string)directory.Attribute("path"), normalise(name), StringComparison.OrdinalIgnoreCase));
                return element == null ? null : new VirtualDirectory(element);
            }
        }

        public VirtualDirectory Add(string name, string physicalPath)
        {
            var element = new XElement("virtualDirectory", new XAttribute("path", normalise(name)), new XAttribute("physicalPath", physicalPath));
            application.Add(element);
            return new VirtualDirectory(element);
        }

        public void Remove(VirtualDirectory directory)
        {
            directory.element.Remove();
        }

        private static string normalise(string name)
        {
            return name.StartsWith("/") ? name : "/" + name;
        }
    }

    public class VirtualDirectory
    {
        internal readonly XElement element;

        internal VirtualDirectory(XElement element)
        {
            this.element = element;
        }

        public string PhysicalPath
        {
            get => (string)element.Attribute("physicalPath");
            set => element.SetAttributeValue("physicalPath", value);
        }
    }

    public class ApplicationPoolCollection
    {
        private readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            this.pools = pools;
        }

        public ApplicationPool this[string name]
        {
            get
            {
                var element = pools?.Elements("add").FirstOrDefault(pool => (string)pool.Attribute("name") == name);
                return element == null ? null : new ApplicationPool();
            }
        }
    }

    public class ApplicationPool
    {
        public ObjectState Recycle()
        {
            return ObjectState.Started;
        }
    }

    /// <summary>One configuration file; a missing file starts as an empty configuration.</summary>
    public class Configuration
    {
        private readonly string path;
        private readonly XDocument document;

        internal Configuration(string path)
        {
            this.path = path;
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
        }

        /// <summary>The element at the slash-separated path below configuration, made if missing.</summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            var element = document.Root;
            foreach (var name in sectionPath.Split('/'))
            {
                var child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return new ConfigurationSection(element);
        }

        internal void Save()
        {
            document.Save(path);
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement element;

        internal ConfigurationElement(XElement element)
        {
            this.element = element;
        }

        public object this[string attributeName]
        {
            get => GetAttributeValue(attributeName);
            set => element.SetAttributeValue(attributeName, value);
        }

        public object GetAttributeValue(string attributeName)
        {
            return (string)element.Attribute(attributeName);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(element);
        }
    }

    /// <summary>The section's "add" entries.</summary>
    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly XElement section;

        internal ConfigurationElementCollection(XElement section)
        {
            this.section = section;
        }

        public ConfigurationElement CreateElement(string elementName)
        {
            return new ConfigurationElement(new XElement(elementName));
        }

        public void Add(ConfigurationElement element)
        {
            section.Add(element.element);
        }

        public void Remove(ConfigurationElement element)
        {
            element.element.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return section.Elements("add").Select(element => new ConfigurationElement(element)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
