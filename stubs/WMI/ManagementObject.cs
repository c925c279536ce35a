// Stand-in for System.Management's objects (see WMI.csproj and Repository.cs): an instance is its
// class name and its properties in file order; Put and Delete write the repository file back.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace System.Management
{
	public class PropertyData
	{
		internal PropertyData(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public object Value { get; internal set; }

		public bool IsArray
		{
			get { return Value is Array; }
		}
	}

	public class PropertyDataCollection : IEnumerable
	{
		private readonly List<PropertyData> properties = new List<PropertyData>();

		/// <summary>
		/// The property of that name, or null where the object has none.
		/// </summary>
		public PropertyData this[string propertyName]
		{
			get { return properties.Find(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)); }
		}

		internal void Set(string propertyName, object value)
		{
			PropertyData property = this[propertyName];
			if (property == null)
				properties.Add(new PropertyData(propertyName, value));
			else
				property.Value = value;
		}

		internal PropertyData First
		{
			get { return properties.Count > 0 ? properties[0] : null; }
		}

		public IEnumerator GetEnumerator()
		{
			return properties.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		private readonly string className;
		private readonly PropertyDataCollection properties = new PropertyDataCollection();

		internal ManagementBaseObject(string className)
		{
			this.className = className;
		}

		public PropertyDataCollection Properties
		{
			get { return properties; }
		}

		public object this[string propertyName]
		{
			get
			{
				PropertyData property = properties[propertyName];
				return property == null ? null : property.Value;
			}
			set { properties.Set(propertyName, value); }
		}

		internal string Path
		{
			get { return Repository.PathOf(className, properties.First); }
		}

		/// <summary>
		/// The class name.
		/// </summary>
		public override string ToString()
		{
			return className;
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementScope scope;
		// Where the instance stands in the repository; null for one not yet put there.
		internal string path;

		internal ManagementObject(string className, ManagementScope scope, string path) : base(className)
		{
			this.scope = scope;
			this.path = path;
		}

		/// <summary>
		/// UpdateOnly changes an instance that is there; UpdateOrCreate adds it when missing.
		/// </summary>
		public void Put(PutOptions options)
		{
			lock (Repository.Sync)
			{
				XmlDocument doc = Repository.Load();
				XmlElement ns = scope.Namespace(doc);
				XmlElement instance = Repository.Find(ns, path ?? Path);
				if (instance == null)
				{
					if (options.Type == PutType.UpdateOnly)
						throw new ManagementException("Not found ");
					instance = (XmlElement)ns.AppendChild(doc.CreateElement(ToString()));
				}
				foreach (PropertyData property in Properties)
					Repository.Write(instance, property);
				Repository.Save(doc);
				path = Path;
			}
		}

		public void Delete()
		{
			lock (Repository.Sync)
			{
				XmlDocument doc = Repository.Load();
				XmlElement instance = Repository.Find(scope.Namespace(doc), path ?? Path);
				if (instance == null)
					throw new ManagementException("Not found ");
				instance.ParentNode.RemoveChild(instance);
				Repository.Save(doc);
			}
		}

		/// <summary>
		/// Runs nothing: shutting down, copying or terminating is the host's own work. It prints
		/// what it was asked to do and returns 0, as a method that succeeded.
		/// </summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			Console.WriteLine("WMI stand-in: \\\\{0}\\{1} {2} {3}({4})", scope.Host, scope.NamespacePath, path ?? Path, methodName, string.Join(", ", args));
			return 0u;
		}

		public void Dispose()
		{
		}
	}

	public class ManagementClass : ManagementObject
	{
		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.Path, scope, null)
		{
		}

		/// <summary>
		/// A class for instances that are only embedded in others, with no scope.
		/// </summary>
		public ManagementClass(string scope, string path, ObjectGetOptions options) : base(path, null, null)
		{
		}

		public ManagementObject CreateInstance()
		{
			return new ManagementObject(ToString(), scope, null);
		}

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectSearcher(scope, new SelectQuery("SELECT * FROM " + ToString())).Get();
		}
	}
}
