// Stand-in for the IIS configuration API (Microsoft.Web.Administration), which no machine here has.
// It reads and writes an IIS applicationHost.config in IIS's own layout, at the path that the environment
// variable IIS_APPLICATIONHOST_CONFIG gives. Each member reads or writes the file's own element or attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public class ServerManager
	{
		private readonly string path;
		private readonly XmlDocument document = new XmlDocument();

		public ServerManager()
		{
			// Takes the file from IIS_APPLICATIONHOST_CONFIG and throws when that variable is
			// unset, unlike the IIS API, whose parameterless constructor opens the machine's own
			// applicationHost.config.
			path = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG")
				?? throw new InvalidOperationException("IIS_APPLICATIONHOST_CONFIG names no applicationHost.config");
			document.Load(path);
		}

		private XmlElement ApplicationHost
		{
			get { return new Configuration(document).GetSection("system.applicationHost").Element; }
		}

		public IEnumerable<Site> Sites
		{
			get { return ConfigurationElement.Children(ApplicationHost, "sites/site", e => new Site(e)); }
		}

		public IEnumerable<ApplicationPool> ApplicationPools
		{
			get { return ConfigurationElement.Children(ApplicationHost, "applicationPools/add", e => new ApplicationPool(e)); }
		}

		public Configuration GetApplicationHostConfiguration()
		{
			return new Configuration(document);
		}

		public void CommitChanges()
		{
			document.Save(path);
		}
	}

	public class Configuration
	{
		private readonly XmlDocument document;

		internal Configuration(XmlDocument document)
		{
			this.document = document;
		}

		/// <summary>
		/// Finds the section at a path such as "system.applicationHost/serviceAutoStartProviders",
		/// adding the elements that the file does not hold yet.
		/// </summary>
		public ConfigurationSection GetSection(string sectionPath)
		{
			XmlElement element = document.DocumentElement;
			foreach (string name in sectionPath.Split('/'))
			{
				element = (XmlElement)element.SelectSingleNode(name) ?? (XmlElement)element.AppendChild(document.CreateElement(name));
			}
			return new ConfigurationSection(element);
		}
	}

	public class ConfigurationElement
	{
		internal readonly XmlElement Element;

		internal ConfigurationElement(XmlElement element)
		{
			Element = element;
		}

		internal static List<T> Children<T>(XmlNode parent, string xpath, Func<XmlElement, T> wrap)
		{
			return parent.SelectNodes(xpath).Cast<XmlElement>().Select(wrap).ToList();
		}

		public object this[string attributeName]
		{
			get { return GetAttributeValue(attributeName); }
			set { SetAttributeValue(attributeName, value); }
		}

		public object GetAttributeValue(string attributeName)
		{
			// Returns the attribute's raw text, and an empty string when it is absent, whereas the
			// IIS API returns a value typed by the configuration schema.
			return Element.GetAttribute(attributeName);
		}

		public void SetAttributeValue(string attributeName, object value)
		{
			// The file spells booleans in lower case.
			Element.SetAttribute(attributeName, value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture));
		}
	}

	public class ConfigurationSection : ConfigurationElement
	{
		internal ConfigurationSection(XmlElement element) : base(element)
		{
		}

		public ConfigurationElementCollection GetCollection()
		{
			return new ConfigurationElementCollection(Element);
		}
	}

	public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
	{
		internal ConfigurationElementCollection(XmlElement element) : base(element)
		{
		}

		public ConfigurationElement CreateElement(string elementTagName)
		{
			return new ConfigurationElement(Element.OwnerDocument.CreateElement(elementTagName));
		}

		public void Add(ConfigurationElement element)
		{
			Element.AppendChild(element.Element);
		}

		public IEnumerator<ConfigurationElement> GetEnumerator()
		{
			return Children(Element, "add", e => new ConfigurationElement(e)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Site : ConfigurationElement
	{
		internal Site(XmlElement element) : base(element)
		{
		}

		public string Name
		{
			get { return Element.GetAttribute("name"); }
		}

		public IEnumerable<Application> Applications
		{
			get { return Children(Element, "application", e => new Application(e)); }
		}
	}

	public class Application : ConfigurationElement
	{
		internal Application(XmlElement element) : base(element)
		{
		}

		public string Path
		{
			get { return Element.GetAttribute("path"); }
		}

		public string ApplicationPoolName
		{
			get { return Element.GetAttribute("applicationPool"); }
		}

		public IEnumerable<VirtualDirectory> VirtualDirectories
		{
			get { return Children(Element, "virtualDirectory", e => new VirtualDirectory(e)); }
		}
	}

	public class VirtualDirectory : ConfigurationElement
	{
		internal VirtualDirectory(XmlElement element) : base(element)
		{
		}

		public string PhysicalPath
		{
			get { return Element.GetAttribute("physicalPath"); }
		}
	}

	public class ApplicationPool : ConfigurationElement
	{
		internal ApplicationPool(XmlElement element) : base(element)
		{
		}

		public string Name
		{
			get { return Element.GetAttribute("name"); }
		}

		/// <summary>
		/// Sets the pool's autoStart attribute.
		/// </summary>
		public bool AutoStart
		{
			// Write-only here; the IIS API's AutoStart can also be read.
			set { SetAttributeValue("autoStart", value); }
		}
	}
}
