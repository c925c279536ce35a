// Stand-in for System.Management's queries (see WMI.csproj and Repository.cs): each Get reads the
// repository file anew and returns the instances of its namespace that the WQL query selects.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace System.Management
{
	public abstract class ManagementQuery
	{
		public string QueryString { get; set; }
	}

	public class ObjectQuery : ManagementQuery
	{
		public ObjectQuery()
		{
		}

		public ObjectQuery(string query)
		{
			QueryString = query;
		}
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery()
		{
		}

		public SelectQuery(string query) : base(query)
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public int Count
		{
			get { return objects.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObjectSearcher
	{
		private readonly ManagementScope scope;
		private readonly ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			XmlElement ns = scope.Namespace(Repository.Load());
			Wql wql = new Wql(query.QueryString);
			List<ManagementObject> found = new List<ManagementObject>();
			foreach (XmlElement instance in Repository.Elements(ns))
			{
				// Matching is by exact class name only, unlike real WMI, which also returns
				// instances of subclasses; instances stored under a derived class name are skipped
				// in this stub.
				if (!string.Equals(instance.Name, wql.ClassName, StringComparison.OrdinalIgnoreCase))
					continue;
				ManagementObject obj = new ManagementObject(instance.Name, scope, null);
				Repository.Fill(obj, instance);
				if (!wql.Holds(obj))
					continue;
				obj.path = obj.Path;
				if (wql.Selected != null)
				{
					ManagementObject all = obj;
					obj = new ManagementObject(instance.Name, scope, all.path);
					foreach (PropertyData property in all.Properties)
					{
						if (wql.Selected.Exists(name => string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase)))
							obj[property.Name] = property.Value;
					}
				}
				found.Add(obj);
			}
			return new ManagementObjectCollection(found);
		}

		public void Dispose()
		{
		}
	}
}
