/*
 * Keeps the table of monitored hosts, keyed by HostID, and passes every addition and removal on to
 * a WMIPollingWorker. The worker starts polling as soon as this object is built, and haltPolling
 * stops it. The XMLUtil of this namespace calls hostExists, addHost and deleteHost while it
 * applies a request, and writes ErrorCode, ErrorMsg and RawXML back here.
 */
using System;
using System.Collections;
using System.Management;
using System.Xml;
using System.Net.Sockets;
using WMIBean;

namespace WMINotifications
{
	internal class ManagementActions
	{
		private int errorCode = ErrorUtil.EC_SUCCESS;
		private string errorMsg = null;
		private XmlDocument rawXML = null;
		public string requestResponse = null;
		private Hashtable monitoredHostsTable = new Hashtable();
		/// <summary>
		/// The worker is created and started together with this object, so polling runs before any
		/// host has been added.
		/// </summary>
		private WMIPollingWorker pollingWorker = new WMIPollingWorker();

		public ManagementActions()
		{
			pollingWorker.startMonitoring();
		}

    public void haltPolling()
    {
      pollingWorker.stopMonitoring();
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

		public XmlDocument RawXML
		{
			get { return rawXML; }
			set { rawXML = value; }
		}

		public bool hostExists(WMIHost pHost)
		{
			return monitoredHostsTable.ContainsKey(pHost.HostID);
		}

		public void addHost(WMIHost pHost)
		{
			// Hashtable.Add throws on a null HostID or one already present, and XMLUtil checks
			// hostExists before calling this.
			monitoredHostsTable.Add(pHost.HostID, pHost);
			System.Console.WriteLine("ManagementActions::addHost: host = " + pHost.ToString());
			// keep hold of the host for polling
			pollingWorker.addHost(pHost);
		}

		/// <summary>
		/// An unknown id still returns true; only an exception while stopping or removing the host
		/// gives false.
		/// </summary>
		public bool deleteHost(string pHostID)
		{
			if (monitoredHostsTable.ContainsKey(pHostID))
			{
				System.Console.WriteLine("ManagementActions::deleteHost: key found host = " + pHostID);
				try
				{
					WMIHost _host = (WMIHost)monitoredHostsTable[pHostID];

          if (WMINotifications.debug) System.Console.WriteLine("ManagementActions::deleteHost: _host = " + _host.ToString());

					_host.StopMonitoring();
					monitoredHostsTable.Remove(pHostID);
					// dereference the host for polling
					pollingWorker.removeHost(pHostID);
				}
				catch (Exception e)
				{
          if (WMINotifications.debug) System.Console.WriteLine("Exception Caught on DeleteHost: {0}", e.ToString());
					return false;
				}
			}
			System.Console.WriteLine("ManagementActions::deleteHost: host = " + pHostID);
			return true;
		}

		public Hashtable MonitoredHosts
		{
			get { return monitoredHostsTable; }
			set { monitoredHostsTable = value; }
		}
		
		public string RequestResponse
		{
			get { return requestResponse; }
			set { requestResponse = value; }
		}
	}
}
