/*
 * Polls each registered host's uptime over WMI on a background thread to detect reboots and
 * restart that host's subscriptions. addHost and removeHost change a shared Hashtable under its
 * SyncRoot lock, and each polling pass walks a clone taken under the same lock. startMonitoring
 * must run before stopMonitoring, which uses the thread that startMonitoring created. On each
 * pass, a host's new uptime is compared with the value stored on the host; a smaller value means
 * the host restarted, so its monitoring is stopped and started again.
 */
using System;
using System.Collections;
using System.Threading;
using System.Management;

namespace WMINotifications
{
  class WMIPollingWorker
  {
    // members
    private bool DEBUG = WMINotifications.debug;
    /// <summary>
    /// Keyed by HostID. Hashtable.Add throws ArgumentException for a duplicate key, so a host must
    /// be removed before the same id can be added again.
    /// </summary>
    private Hashtable hostTable = new Hashtable();
    private bool monitorHosts = false;
    private Thread monitorThread = null;
    /// <summary>
    /// Pause between polling passes, in milliseconds: 60000 is one minute. It is read at each
    /// sleep, so a new PollTime takes effect after the current sleep ends.
    /// </summary>
    int sleepTime = 60000;

    public WMIPollingWorker()
    {
    }

    public int PollTime
    {
      get { return sleepTime; }
      set { sleepTime = value; }
    }

    public void addHost(WMIHost pHost)
    {
      lock (hostTable.SyncRoot)
      {
        hostTable.Add(pHost.HostID, pHost);
      }
    }

    public void removeHost(string pHostID)
    {
      lock (hostTable.SyncRoot)
      {
        // Removing an id that is not present does nothing. A host removed during a pass is still
        // polled until that pass ends, because the loop walks a clone.
        hostTable.Remove(pHostID);
      }
    }

    public void stopMonitoring()
    {
      // cause the thread to exit
      monitorHosts = false;
      monitorThread.Abort();	// force
    }

    public void startMonitoring()
    {
      ThreadStart job = new ThreadStart(MonitorTargets);
      monitorThread = new Thread(job);
      monitorHosts = true;
      monitorThread.Start();
    }

    private void MonitorTargets()
    {
      if (DEBUG) Console.WriteLine("MonitorTargets started!");
      if (DEBUG) Console.WriteLine("Hosts = " + hostTable.Count);
      // forever loop
      while (monitorHosts)
      {
        // a copy taken under the lock, so hosts added or removed meanwhile don't break the walk
        Hashtable _nt;
        lock (hostTable.SyncRoot) { _nt = (Hashtable)hostTable.Clone(); }
        IDictionaryEnumerator myEnumerator = _nt.GetEnumerator();

        while (myEnumerator.MoveNext())
        {
          // Hashtable.Clone is shallow, so _node is the same WMIHost instance held in hostTable,
          // and the LastUptime and ErrorCount changes below persist.
          WMIHost _node = (WMIHost)myEnumerator.Value;

          try
          {
            // An unreachable host throws here, leaving its LastUptime and subscriptions unchanged
            // for this pass. A zero uptime, returned when no boot time could be read, keeps
            // LastUptime at 0, so the next pass treats the host as a first reading again.
            TimeSpan _runtime = GetUptime(_node);
            // if starting up remember
            if (_node.LastUptime == 0)
            {
              // store the value
              _node.LastUptime = _runtime.Ticks;
              if (DEBUG) Console.WriteLine(_node.HostID + ": UPTIME = " + _runtime.Ticks);
            }
            else
            {
              // Example: a stored value of 5,000,000,000 ticks (500 s) followed by a new reading
              // of 1,000,000,000 ticks (100 s) means the boot time moved later, so the
              // subscriptions are restarted.
              if (DEBUG) Console.WriteLine(_node.HostID + ": UPTIME = " + _runtime.Ticks + " / LAST(" + _node.LastUptime + ")");
              // if uptime is less than the last time then machine must
              // have restarted
              if (_runtime.Ticks < _node.LastUptime)
              {
                if (DEBUG) Console.WriteLine( _node.HostID + ":UPTIME CHANGE:::::" +
                    " RESTARTING SUBSCRIPTIONS" );
                _node.StopMonitoring(false);	// dont lose the creds
                _node.StartMonitoring();
                _node.LastUptime = _runtime.Ticks;
                // reset the error count
                _node.ErrorCount = 0;
              }
              _node.LastUptime = _runtime.Ticks;
            }
          }
          catch (Exception e)
          {
            // count exceptions
            _node.addErrorCount();
            // This loop only increases the count; it resets the count to 0 only when it detects a
            // restart.
            if (DEBUG) Console.WriteLine(_node.HostID + ":MONITORING ERROR COUNT = " + _node.ErrorCount +
                ", MSG = " + e.Message);
          }
				
        }
        if (DEBUG)  Console.WriteLine("MonitorTargets() SLEEPING....");
        Thread.Sleep(sleepTime);		// sleep for a while
      }		// end while run_monitor
    }

    /// <summary>
    /// Connects to root\CIMV2 on the host, reads Win32_OperatingSystem.LastBootUpTime and returns
    /// the local current time minus that boot time. If no instance is returned or the date does not
    /// parse, the result is a zero TimeSpan.
    /// </summary>
    public TimeSpan GetUptime(WMIHost pHost)
    {
      TimeSpan uptime = new TimeSpan();
      ConnectionOptions connectOptions = new ConnectionOptions();
      connectOptions.Username = pHost.HostUser;
      connectOptions.Password = pHost.HostPassword;
      // The ntlmdomain: authority names the host itself as the NTLM domain for these credentials.
      connectOptions.Authority = "ntlmdomain:" + pHost.HostID;

      ManagementScope mgmtScope = null;
      try
      {
        // build the connection for the query scope
        mgmtScope = new ManagementScope(
            "\\\\" + pHost.HostID + "\\root\\CIMV2", connectOptions);
        mgmtScope.Options.Timeout = new TimeSpan(0,0,0,3); // seconds
        mgmtScope.Connect();
      }
      catch (Exception)
      {
        if (DEBUG) Console.WriteLine("trying local creds");
        // The fallback uses default ConnectionOptions, that is, the process's own identity. If
        // this Connect also fails, the exception leaves GetUptime and MonitorTargets counts it as
        // an error.
        mgmtScope = new ManagementScope(
            "\\\\" + pHost.HostID + "\\root\\CIMV2", new ConnectionOptions());
        mgmtScope.Options.Timeout = new TimeSpan(0,0,0,2); // seconds
        mgmtScope.Connect();
      }

      // Getting a Single Instance of a Class
      // build the path for the class we need to get
      ManagementPath mgmtPath = new ManagementPath("Win32_OperatingSystem");
      // build the options for the command to get
      ObjectGetOptions mgmtOptions = new ObjectGetOptions();
      mgmtOptions.Timeout = new TimeSpan(0,0,0,2); // seconds
      // build the class object using the constructor
      ManagementClass mgmtClass = new ManagementClass(mgmtScope, mgmtPath, mgmtOptions);

      // run the query
      ManagementObjectCollection mgmtObjects = mgmtClass.GetInstances();
      // we need to process the results, but we should have no more than 1
      foreach (ManagementObject mgmtObject in mgmtObjects)
      {
        // The boot time is parsed as a local DateTime and compared with DateTime.Now. The parser
        // does not read the offset suffix of the CIM string.
        DateTime _start = ParseCIMDateTime(mgmtObject["LastBootUpTime"].ToString());
        if (_start != DateTime.MinValue)
        {
          uptime = DateTime.Now - _start;
        }
        mgmtObject.Dispose();
      }
      mgmtObjects.Dispose();
      mgmtClass.Dispose();

      return uptime;
    }

    /// <summary>
    /// Convert a datetime string to a C# DateTime object
    /// </summary>
    private static DateTime ParseCIMDateTime(string wmiDate)
    {
      // Keeps everything up to three digits after the dot, an 18-character prefix laid out as
      // yyyyMMddHHmmss.fff. The three fraction digits become milliseconds, and the remaining
      // digits and offset are dropped. A string with no dot, or a prefix of another length, gives
      // DateTime.MinValue. Non-digit characters make Convert.ToInt32 throw, and fewer than three
      // characters after the dot make Substring throw.
      DateTime mgmtDate = DateTime.MinValue;
      if (wmiDate != null && wmiDate.IndexOf('.') != -1)
      {
        string tmpDate = wmiDate.Substring(0, wmiDate.IndexOf('.') + 4);
        if (tmpDate.Length == 18)
        {
          int year = Convert.ToInt32(tmpDate.Substring(0, 4));
          int month = Convert.ToInt32(tmpDate.Substring(4, 2));
          int day = Convert.ToInt32(tmpDate.Substring(6, 2));
          int hours = Convert.ToInt32(tmpDate.Substring(8, 2));
          int min = Convert.ToInt32(tmpDate.Substring(10, 2));
          int sec = Convert.ToInt32(tmpDate.Substring(12, 2));
          int frac = Convert.ToInt32(tmpDate.Substring(15, 3));
          mgmtDate = new DateTime(year, month, day, hours, min, sec, frac);
        }
      }
      return mgmtDate;
    }
  }
}
