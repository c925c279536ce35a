/*
 * Holds one event subscription's settings and runs it as up to two WMI event watchers on a host.
 * The notification watcher is built from EventTable and WhereClause. An optional clearing watcher
 * is built from ReverseEventTable (or EventTable) and ReverseWhereClause. startSubscription builds
 * both WQL queries, connects to the host namespace with the host's credentials, falling back to
 * default ones, tags each watcher's context with the event and host identifiers, and routes
 * arriving events to EventPublisher.HandleEvents. A failure during start is recorded in ErrorCode
 * and ErrorMsg instead of being thrown, and stopSubscription stops and drops both watchers.
 */
using System;
using System.Management;
using WMIBean;

namespace WMINotifications
{
	class WMISubscription
	{
		/// <summary>
		/// Copied from WMINotifications.debug when the subscription is created; later changes to
		/// the static flag are not seen.
		/// </summary>
		private bool DEBUG = WMINotifications.debug;
    private string eventID;
    private string hostKey;
    private string cycleTime;
    private string eventTable;
    private string reverseEventTable;
    private string criteriaName;
    private string criteriaOper;
    private string criteriaValue;
    private string severity;
    private string whereClause;
    private string reverseWhereClause;
    private string keyInfo;
    private string eventNamespace = null;
		/// <summary>
		/// Starts as EC_SUCCESS. Within this class only a failed startSubscription changes it, and
		/// a later successful start does not reset it.
		/// </summary>
		private int errorCode = ErrorUtil.EC_SUCCESS;
		private string errorMsg = null;

    /// <summary>
    /// Both are rebuilt by buildQueries. cimRQuery stays null when there is no reverse where
    /// clause, and that is what decides whether a clearing watcher is created.
    /// </summary>
    private string cimQuery = null;
    private string cimRQuery = null;
    /// <summary>
    /// Set true at the start of startSubscription, before connecting. It is cleared if the start
    /// fails or the subscription is stopped.
    /// </summary>
    private bool activeMonitoring = false;

    private ManagementEventWatcher watcher = null;
    private ManagementEventWatcher rwatcher = null;


		public bool isMonitoring() { return activeMonitoring; }

    public string EventID
    {
      get { return eventID;}
      set { eventID = value;}
    }

    public string HostKey
    {
      get { return hostKey; }
      set { hostKey = value; }
    }

    public string EventTable
    {
      get { return eventTable;}
      set { eventTable = value;}
    }

    public string Severity
    {
      get { return severity; }
      set { severity = value; }
    }

    public string EventNamespace
    {
      get { return eventNamespace; }
      set { eventNamespace = value; }
    }


    public string ReverseEventTable
    {
      get { return reverseEventTable;}
      set { reverseEventTable = value;}
    }


    public string CycleTime
    {
      get { return cycleTime;}
      set { cycleTime = value;}
    }

    public string CriteriaName
    {
      get { return criteriaName;}
      set { criteriaName = value;}
    }

    public string CriteriaOper
    {
      get { return criteriaOper;}
      set { criteriaOper = value;}
    }

    public string CriteriaValue
    {
      get { return criteriaValue;}
      set { criteriaValue = value;}
    }

    public string WhereClause
    {
      get { return whereClause;}
      set { whereClause = value;}
    }

    public string ReverseWhereClause
    {
      get { return reverseWhereClause;}
      set { reverseWhereClause = value;}
    }

    public string KeyInfo
    {
      get { return keyInfo;}
      set { keyInfo = value;}
    }

		public int ErrorCode
		{
			get { return errorCode; }
			set { errorCode = value; }
		}

		public string ErrorMsg
		{
			get { return errorMsg; }
			set { errorMsg = value; }
		}

		public void buildQueries()
		{
			// Example: EventTable CIM_Processer, an empty CycleTime and WhereClause "UsagePerc >
			// 95" give "SELECT * FROM CIM_Processer WITHIN 5 WHERE UsagePerc > 95 ". CycleTime is
			// inserted as text, without checking.
			string _query = "SELECT * FROM " + EventTable;
			string _rquery = "SELECT * FROM " + (ReverseEventTable != null ? ReverseEventTable : EventTable);
			_query = _query + " WITHIN " + (CycleTime != null && CycleTime.Length > 0 ? CycleTime : "5");
			_rquery = _rquery + " WITHIN " + (CycleTime != null && CycleTime.Length > 0 ? CycleTime : "5");
			if (WhereClause != null && WhereClause.Length > 0)
			{
				_query = _query + " WHERE " + WhereClause + " ";
			}
			// A reverse query is built only when there is a reverse where clause; without one,
			// cimRQuery is null even if ReverseEventTable is set.
			if (ReverseWhereClause != null && ReverseWhereClause.Length > 0)
			{
				cimRQuery = _rquery + " WHERE " + ReverseWhereClause + " ";
			}
			else
				cimRQuery = null;
			cimQuery = _query;
		}

    public void stopSubscription()
    {
      if (DEBUG)
			{
				Console.WriteLine("stopSubscription ..." + (watcher != null) + "," + activeMonitoring);
				Console.WriteLine(this.ToString());
			}
      // Both watchers are checked for null, so a repeated call, or a call before any start, only
      // clears activeMonitoring.
      if (watcher != null)
      {
        if (DEBUG) Console.WriteLine("Stopping event ...");
        watcher.Stop();
        watcher = null;
      }
      if (rwatcher != null)
      {
        if (DEBUG) Console.WriteLine("Stopping reverse event ...");
        rwatcher.Stop();
        rwatcher = null;
      }
      activeMonitoring = false;
    }

    public void startSubscription(WMIHost pHost)
    {
      activeMonitoring = true;
			buildQueries();
				// EventNamespace is appended directly after the host name, so it must begin with a
				// backslash, like the default \root\CIMV2.
				string _ns = (EventNamespace != null ? EventNamespace : "\\root\\CIMV2");
      try
      {
        ConnectionOptions connectOptions = new ConnectionOptions();
        connectOptions.Username = pHost.HostUser;
        connectOptions.Password = pHost.HostPassword;
        connectOptions.Authority = "ntlmdomain:" + pHost.HostID;

        if (DEBUG) Console.WriteLine("\\\\" + pHost.HostID + _ns);

        ManagementScope mgmtScope = null;
        try
        {
          // build the connection for the query scope
          mgmtScope = new ManagementScope("\\\\" + pHost.HostID + _ns, connectOptions);
          // No timeout is set on this scope, so Connect uses the default connection timeout.
          mgmtScope.Connect();
        }
        catch (Exception)
        {
          if (DEBUG) Console.WriteLine("trying local creds");
          // The fallback uses the process's own identity. If it also fails, the outer catch
          // records the error.
          mgmtScope = new ManagementScope("\\\\" + pHost.HostID + _ns, new ConnectionOptions());
          mgmtScope.Connect();
        }

        // The context entries go with the watcher's query, so the shared HandleEvents callback
        // receives this subscription's identifiers. EVENTTYPE tells the notification watcher apart
        // from the clearing watcher.
        watcher = new ManagementEventWatcher(mgmtScope, new WqlEventQuery(cimQuery));
				watcher.Options.Context.Add("EVENTTYPE", "NOTIFICATION");
				watcher.Options.Context.Add("HOSTID", pHost.HostID);
				watcher.Options.Context.Add("HOSTKEY", HostKey);
				watcher.Options.Context.Add("EVENTID", EventID);
				watcher.Options.Context.Add("KEYINFO", KeyInfo);
				watcher.Options.Context.Add("SEVERITY", Severity);
				watcher.Options.Context.Add("QUERY", cimQuery);
				watcher.Options.Context.Add("EVENTTABLE", EventTable);
				   watcher.EventArrived += new EventArrivedEventHandler(EventPublisher.HandleEvents);
				   watcher.Start();
				if (DEBUG) Console.WriteLine("Waiting for an event on {0} ...", pHost.HostID);
        if (cimRQuery != null)
        {
          rwatcher = new ManagementEventWatcher(mgmtScope, new WqlEventQuery(cimRQuery));
					rwatcher.Options.Context.Add("EVENTTYPE", "CLEARING");
					rwatcher.Options.Context.Add("HOSTID", pHost.HostID);
					rwatcher.Options.Context.Add("HOSTKEY", HostKey);
					rwatcher.Options.Context.Add("EVENTID", EventID);
					rwatcher.Options.Context.Add("KEYINFO", KeyInfo);
					// Clearing events carry an empty SEVERITY instead of the subscription's
					// Severity.
					rwatcher.Options.Context.Add("SEVERITY", "");
					rwatcher.Options.Context.Add("QUERY", cimRQuery);
					rwatcher.Options.Context.Add("EVENTTABLE", (ReverseEventTable != null ? ReverseEventTable : EventTable));
					rwatcher.EventArrived += new EventArrivedEventHandler(EventPublisher.HandleEvents);
					rwatcher.Start();
					if (DEBUG) Console.WriteLine("Waiting for an clearing event on {0} ...", pHost.HostID);
				}
			}
			catch (Exception e)
			{
				if (DEBUG) Console.WriteLine("Management exception: " + e);
				activeMonitoring = false;
				// Example: a message containing "Access is denied" maps to EC_INVCREDS, which is
				// 1.
				ErrorCode = ErrorUtil.getErrorCode(e);
				ErrorMsg = e.Message;
			}
    }

    public void HandleEvent(object sender, EventArrivedEventArgs e)
    {
      Console.WriteLine("__InstanceCreationEvent event occurred.");
    }

    public override string ToString()
    {
			// Rebuilding first makes the QUERY lines match the current properties; this overwrites
			// cimQuery and cimRQuery as a side effect.
			buildQueries();
      System.Text.StringBuilder _result = new System.Text.StringBuilder();
      _result.Append("eventID : " + eventID + "\n");
      _result.Append("eventTable : " + EventTable + "\n");
      _result.Append("cycleTime : " + cycleTime + "\n");
      _result.Append("criteriaName : " + criteriaName + "\n");
      _result.Append("criteriaOper : " + criteriaOper + "\n");
      _result.Append("criteriaValue : " + criteriaValue + "\n");
      _result.Append("keyInfo : " + keyInfo + "\n");
			_result.Append("QUERY : " + cimQuery + "\n");
			_result.Append("REVERSE QUERY : " + cimRQuery + "\n");
			return _result.ToString();
    }
	}
}
