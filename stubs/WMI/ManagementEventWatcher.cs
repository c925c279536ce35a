// Stand-in for System.Management's event watching (see WMI.csproj and Repository.cs): a watcher
// reads its namespace's instances when it starts, then again every WITHIN seconds on a thread of
// its own, and raises an __InstanceCreationEvent, __InstanceDeletionEvent or
// __InstanceModificationEvent for each instance that appeared, went or changed in between, where
// the query's WHERE holds for it.
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace System.Management
{
	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	public class EventArrivedEventArgs : EventArgs
	{
		internal EventArrivedEventArgs(ManagementBaseObject newEvent)
		{
			NewEvent = newEvent;
		}

		public ManagementBaseObject NewEvent { get; private set; }
	}

	public class ManagementNamedValueCollection
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public void Add(string name, object value)
		{
			values[name] = value;
		}

		public object this[string name]
		{
			get
			{
				object value;
				values.TryGetValue(name, out value);
				return value;
			}
		}
	}

	public class EventWatcherOptions
	{
		private readonly ManagementNamedValueCollection context = new ManagementNamedValueCollection();

		public ManagementNamedValueCollection Context
		{
			get { return context; }
		}
	}

	public class WqlEventQuery : ManagementQuery
	{
		public WqlEventQuery(string query)
		{
			QueryString = query;
		}
	}

	public class ManagementEventWatcher
	{
		private const string OperationEvent = "__InstanceOperationEvent";
		private static readonly string[] EventClasses = { "__InstanceCreationEvent", "__InstanceDeletionEvent", "__InstanceModificationEvent", OperationEvent };

		private readonly ManagementScope scope;
		private readonly WqlEventQuery query;
		private readonly EventWatcherOptions options = new EventWatcherOptions();
		private readonly ManualResetEvent stopped = new ManualResetEvent(false);
		private Thread thread;

		public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public EventWatcherOptions Options
		{
			get { return options; }
		}

		public event EventArrivedEventHandler EventArrived;

		public void Start()
		{
			Wql wql = new Wql(query.QueryString);
			if (Array.FindIndex(EventClasses, name => string.Equals(name, wql.ClassName, StringComparison.OrdinalIgnoreCase)) < 0)
				throw new ManagementException("Invalid class ");
			Dictionary<string, XmlElement> instances = Instances();
			stopped.Reset();
			thread = new Thread(() => Watch(wql, instances));
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Ends the watching; no event is raised once it returns.
		/// </summary>
		public void Stop()
		{
			stopped.Set();
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			thread = null;
		}

		/// <summary>
		/// The namespace's instances by their class and first property.
		/// </summary>
		private Dictionary<string, XmlElement> Instances()
		{
			Dictionary<string, XmlElement> instances = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
			foreach (XmlElement instance in Repository.Elements(scope.Namespace(Repository.Load())))
				instances[Repository.Read(instance).Path] = instance;
			return instances;
		}

		private void Watch(Wql wql, Dictionary<string, XmlElement> before)
		{
			while (!stopped.WaitOne(wql.Within * 1000))
			{
				Dictionary<string, XmlElement> after;
				try
				{
					after = Instances();
				}
				catch (Exception)
				{
					// The host or the file can't be read now (it may be being written): read again
					// at the next turn.
					continue;
				}
				foreach (KeyValuePair<string, XmlElement> instance in after)
				{
					XmlElement previous;
					if (!before.TryGetValue(instance.Key, out previous))
						Raise(wql, "__InstanceCreationEvent", instance.Value, null);
					else if (previous.OuterXml != instance.Value.OuterXml)
						Raise(wql, "__InstanceModificationEvent", instance.Value, previous);
				}
				foreach (KeyValuePair<string, XmlElement> instance in before)
				{
					if (!after.ContainsKey(instance.Key))
						Raise(wql, "__InstanceDeletionEvent", instance.Value, null);
				}
				before = after;
			}
		}

		private void Raise(Wql wql, string eventClass, XmlElement target, XmlElement previous)
		{
			if (!string.Equals(wql.ClassName, eventClass, StringComparison.OrdinalIgnoreCase) && !string.Equals(wql.ClassName, OperationEvent, StringComparison.OrdinalIgnoreCase))
				return;
			ManagementBaseObject newEvent = new ManagementBaseObject(eventClass);
			newEvent["TargetInstance"] = Repository.Read(target);
			if (previous != null)
				newEvent["PreviousInstance"] = Repository.Read(previous);
			EventArrivedEventHandler handler = EventArrived;
			if (handler != null && wql.Holds(newEvent) && !stopped.WaitOne(0))
				handler(this, new EventArrivedEventArgs(newEvent));
		}
	}
}
