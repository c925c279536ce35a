// Stand-in for the WMI service (see WMI.csproj): its repository is one XML file, named by the
// environment variable WMI_REPOSITORY, else wmi-repository.xml beside the running program. HOST
// elements (NAME, optional USER and PASSWORD) hold NAMESPACE elements (NAME) that hold the
// instances: an element named after the class with its properties as attributes; a property
// written as child elements is an array, one child per item, or, where a child holds an
// element, an embedded object. An instance is known by its class and its first property.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace System.Management
{
	internal static class Repository
	{
		internal static readonly object Sync = new object();

		internal static string FileName
		{
			get
			{
				string name = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
				return string.IsNullOrEmpty(name) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-repository.xml") : name;
			}
		}

		/// <summary>
		/// Reads the file anew, so that separate processes see each other's changes. The file
		/// stays open to writers, so that no write is refused; one caught half written fails to parse.
		/// </summary>
		internal static XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			lock (Sync)
			{
				using (FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					doc.Load(stream);
			}
			return doc;
		}

		internal static void Save(XmlDocument doc)
		{
			lock (Sync)
			{
				doc.Save(FileName);
			}
		}

		internal static IEnumerable<XmlElement> Elements(XmlNode parent)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node is XmlElement)
					yield return (XmlElement)node;
			}
		}

		/// <summary>
		/// The instance's class and first property, as WMI writes a relative path:
		/// Win32_Service.Name="Spooler".
		/// </summary>
		internal static string PathOf(string className, PropertyData key)
		{
			return key == null ? className : className + "." + key.Name + "=\"" + key.Value + "\"";
		}

		internal static XmlElement Find(XmlElement ns, string path)
		{
			foreach (XmlElement instance in Elements(ns))
			{
				if (string.Equals(Read(instance).Path, path, StringComparison.OrdinalIgnoreCase))
					return instance;
			}
			return null;
		}

		internal static ManagementBaseObject Read(XmlElement element)
		{
			ManagementBaseObject obj = new ManagementBaseObject(element.Name);
			Fill(obj, element);
			return obj;
		}

		internal static void Fill(ManagementBaseObject obj, XmlElement element)
		{
			foreach (XmlAttribute attribute in element.Attributes)
				obj[attribute.Name] = attribute.Value;
			foreach (XmlElement child in Elements(element))
			{
				if (obj.Properties[child.Name] != null)
					continue;
				List<object> items = new List<object>();
				foreach (XmlElement item in Elements(element))
				{
					if (item.Name == child.Name)
						items.Add(item.FirstChild is XmlElement ? Read((XmlElement)item.FirstChild) : (object)item.InnerText);
				}
				if (items.Count == 1 && items[0] is ManagementBaseObject)
					obj[child.Name] = items[0];
				else if (items.TrueForAll(item => item is string))
					obj[child.Name] = items.ConvertAll(item => (string)item).ToArray();
				else
					obj[child.Name] = items.ToArray();
			}
		}

		internal static XmlElement ToElement(XmlDocument doc, ManagementBaseObject obj)
		{
			XmlElement element = doc.CreateElement(obj.ToString());
			foreach (PropertyData property in obj.Properties)
				Write(element, property);
			return element;
		}

		/// <summary>
		/// Writes one property over what the element held under its name; an attribute keeps its
		/// place, so the instance keeps its first property.
		/// </summary>
		internal static void Write(XmlElement element, PropertyData property)
		{
			foreach (XmlElement old in new List<XmlElement>(Elements(element)))
			{
				if (old.Name == property.Name)
					element.RemoveChild(old);
			}
			if (property.Value is ManagementBaseObject || property.Value is Array)
			{
				element.RemoveAttribute(property.Name);
				IEnumerable<object> items = property.Value is Array ? ((Array)property.Value).Cast<object>() : new object[] { property.Value };
				foreach (object item in items)
				{
					XmlElement child = element.OwnerDocument.CreateElement(property.Name);
					if (item is ManagementBaseObject)
						child.AppendChild(ToElement(element.OwnerDocument, (ManagementBaseObject)item));
					else
						child.InnerText = Convert.ToString(item, CultureInfo.InvariantCulture);
					element.AppendChild(child);
				}
			}
			else if (property.Value == null)
				element.RemoveAttribute(property.Name);
			else
				element.SetAttribute(property.Name, Convert.ToString(property.Value, CultureInfo.InvariantCulture));
		}
	}
}
