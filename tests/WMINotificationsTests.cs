/*
 * Tests how the notification service manages hosts and relays events. Requests go through
 * XMLUtil.processXML with one ManagementActions per test, and a TcpListener started by the
 * constructor receives each relayed notification. Tests rewrite the repository to stop or start
 * the service or to move its boot time, then wait for the relay with NextEvent. Dispose deletes
 * every monitored host and halts polling before stopping the listener, so nothing keeps relaying
 * into the next test. It copies the keys first because deleting changes MonitoredHosts. Some tests
 * read private fields by reflection, to see whether a watcher was replaced or the polling thread
 * is alive.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using Notifications = WMINotifications;

namespace Tests
{
	/// <summary>
	/// WMINotifications' requests, handled by XMLUtil.processXML with a ManagementActions as the
	/// service does, or by the service itself; the events are read where it relays them, on
	/// 127.0.0.1:4477, while the tests change the repository.
	/// </summary>
	public class WMINotificationsTests : IDisposable
	{
		/// <summary>
		/// {0} is the boot time in CIM form and {1} the service state. The escaped ampersand shows
		/// up again, still escaped, in relayed EXTENDEDINFO.
		/// </summary>
		private const string Repository = @"<WMI>
  <HOST NAME='server1' USER='admin' PASSWORD='secret'>
    <NAMESPACE NAME='root\CIMV2'>
      <Win32_OperatingSystem Name='Windows Server' LastBootUpTime='{0}' />
      <Win32_Service Name='Spooler' DisplayName='Print &amp; Fax' State='{1}' />
    </NAMESPACE>
  </HOST>
</WMI>";

		/// <summary>
		/// {0} is the event id. The EVENTTABLE and CRITERIA_WHERE pair raises the event when the
		/// service stops, and the REVENTTABLE and CRITERIA_RWHERE pair clears it when it runs
		/// again. CYCLETIME becomes the query's WITHIN interval.
		/// </summary>
		private const string Subscription = @"<SUBSCRIPTION>
  <EVENTID>{0}</EVENTID>
  <CYCLETIME>1</CYCLETIME>
  <EVENTTABLE>__InstanceModificationEvent</EVENTTABLE>
  <CRITERIA_WHERE>TargetInstance ISA 'Win32_Service' AND TargetInstance.State = 'Stopped'</CRITERIA_WHERE>
  <REVENTTABLE>__InstanceModificationEvent</REVENTTABLE>
  <CRITERIA_RWHERE>TargetInstance ISA 'Win32_Service' AND TargetInstance.State = 'Running'</CRITERIA_RWHERE>
  <KEYINFO>spooler</KEYINFO>
  <HOSTKEY>HK7</HOSTKEY>
  <SEVERITY>MAJOR</SEVERITY>
</SUBSCRIPTION>";

		/// <summary>
		/// Computed once per class, so every repository rewrite keeps the same boot time and
		/// polling sees no restart unless a test changes it.
		/// </summary>
		private static readonly string BootedAnHourAgo = CimDate(DateTime.Now.AddHours(-1));

		private readonly TestRepository repository = new TestRepository(string.Format(Repository, BootedAnHourAgo, "Running"));
		/// <summary>
		/// Listens on loopback at the fixed port the service relays to, so only one instance of
		/// this class can listen at a time.
		/// </summary>
		private readonly TcpListener relay = new TcpListener(IPAddress.Loopback, 4477);
		private readonly Notifications.ManagementActions actions = new Notifications.ManagementActions();

		public WMINotificationsTests()
		{
			relay.Start();
		}

		public void Dispose()
		{
			foreach (string host in new ArrayList(actions.MonitoredHosts.Keys))
				actions.deleteHost(host);
			actions.haltPolling();
			relay.Stop();
			repository.Dispose();
		}

		private static string CimDate(DateTime time)
		{
			// Local time in CIM form, fourteen digits, six fraction digits and a +000 offset. For
			// example, noon gives a string ending in 120000.000000+000.
			return time.ToString("yyyyMMddHHmmss.ffffff") + "+000";
		}

		private static string Hosts(string command, string subscriptions)
		{
			// One host, server1, with matching credentials and the given SUBSCRIPTION elements,
			// under the given command such as ADDHOSTS or UPDATEHOSTS.
			return "<MANAGEMENT><" + command + "><HOST id='server1'>"
				+ "<CREDS><HOSTID>server1</HOSTID><USER>admin</USER><PASS>secret</PASS></CREDS>"
				+ "<SUBSCRIPTIONS>" + subscriptions + "</SUBSCRIPTIONS></HOST></" + command + "></MANAGEMENT>";
		}

		private void Handle(string request)
		{
			Notifications.XMLUtil.processXML(request, 1, actions);
			// ErrorCode -1 means success, so any rejected request fails the test here.
			Assert.Equal(-1, actions.ErrorCode);
		}

		private void SpoolerState(string state)
		{
			repository.Write(string.Format(Repository, BootedAnHourAgo, state));
		}

		/// <summary>
		/// The next notification relayed to 127.0.0.1:4477, or null when none comes in time.
		/// </summary>
		private string NextEvent(int seconds)
		{
			// Checks Pending every 20 ms until the deadline. Each notification is read to the end
			// of its own connection, so one accepted connection yields exactly one event.
			DateTime deadline = DateTime.Now.AddSeconds(seconds);
			while (!relay.Pending())
			{
				if (DateTime.Now > deadline)
					return null;
				Thread.Sleep(20);
			}
			using (TcpClient client = relay.AcceptTcpClient())
			{
				return new StreamReader(client.GetStream()).ReadToEnd();
			}
		}

		[Fact]
		public void AnAddedHostRelaysItsEventsAndTheirClearing()
		{
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "SPOOLER_DOWN")));
			SpoolerState("Stopped");

			// QUERY is built from EVENTTABLE, CYCLETIME as WITHIN and CRITERIA_WHERE, with quotes
			// escaped. EXTENDEDINFO lists the target instance's properties one per line, and the
			// message ends with a blank line.
			Assert.Equal("<NOTIFICATION>\n<EVENTTYPE>NOTIFICATION</EVENTTYPE>\n<HOSTID>server1</HOSTID>\n<EVENTID>SPOOLER_DOWN</EVENTID>\n"
				+ "<HOSTKEY>HK7</HOSTKEY>\n<SEVERITY>MAJOR</SEVERITY>\n<KEYINFO>spooler</KEYINFO>\n<EVENTTABLE>__InstanceModificationEvent</EVENTTABLE>\n"
				+ "<QUERY>SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA &apos;Win32_Service&apos; AND TargetInstance.State = &apos;Stopped&apos; </QUERY>\n"
				+ "<EXTENDEDINFO>Name=Spooler\nDisplayName=Print &amp; Fax\nState=Stopped\n</EXTENDEDINFO>\n</NOTIFICATION>\n\n", NextEvent(10));
			// A service that stays stopped raises one notification, not one per cycle.
			Assert.Null(NextEvent(2));

			SpoolerState("Running");
			// Running again matches the clearing criteria and sends CLEARING under the same event
			// id.
			string clearing = NextEvent(10);
			Assert.StartsWith("<NOTIFICATION>\n<EVENTTYPE>CLEARING</EVENTTYPE>\n<HOSTID>server1</HOSTID>\n<EVENTID>SPOOLER_DOWN</EVENTID>\n", clearing);
			Assert.Contains("<EXTENDEDINFO>Name=Spooler\nDisplayName=Print &amp; Fax\nState=Running\n</EXTENDEDINFO>", clearing);
		}

		[Fact]
		public void AHostAddedAgainOrUpdatedHasItsSubscriptionsReplaced()
		{
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "FIRST")));
			// Adding server1 again replaces the FIRST subscription, so only SECOND fires.
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "SECOND")));
			SpoolerState("Stopped");
			Assert.Contains("<EVENTID>SECOND</EVENTID>", NextEvent(10));

			// UPDATEHOSTS replaces the subscriptions the same way. The Running change fires
			// THIRD's clearing, and nothing else follows.
			Handle(Hosts("UPDATEHOSTS", string.Format(Subscription, "THIRD")));
			SpoolerState("Running");
			Assert.Contains("<EVENTID>THIRD</EVENTID>", NextEvent(10));
			Assert.Null(NextEvent(2));
			// Re-adding and updating reuse the host's key, so still only one host is monitored.
			Assert.Single(actions.MonitoredHosts);
		}

		[Fact]
		public void ADeletedHostRelaysNoMoreEvents()
		{
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "SPOOLER_DOWN")));
			// Deleting the host stops its subscriptions before the state change, so no event
			// reaches the listener.
			Handle("<MANAGEMENT><DELETEHOSTS><HOST id='server1' /></DELETEHOSTS></MANAGEMENT>");
			SpoolerState("Stopped");

			Assert.Null(NextEvent(3));
			Assert.Empty(actions.MonitoredHosts);
		}

		[Fact]
		public void PollingReadsTheUptimeAndRestartsTheSubscriptionsOfARestartedHost()
		{
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "SPOOLER_DOWN")));
			Notifications.WMIHost host = (Notifications.WMIHost)actions.MonitoredHosts["server1"];
			Notifications.WMIPollingWorker worker = new Notifications.WMIPollingWorker();
			// The boot time is one hour before the class loaded, so the uptime falls between 60
			// and 61 minutes.
			Assert.InRange(worker.GetUptime(host).TotalMinutes, 60, 61);

			// The private watcher is compared by reference to tell whether the subscription was
			// restarted.
			FieldInfo watcherField = typeof(Notifications.WMISubscription).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance);
			Notifications.WMISubscription subscription = (Notifications.WMISubscription)host.Subscriptions["SPOOLER_DOWN"];
			object watcher = watcherField.GetValue(subscription);
			// A 200 ms poll time gives several polls within each one-second sleep.
			worker.PollTime = 200;
			worker.addHost(host);
			worker.startMonitoring();
			try
			{
				Thread.Sleep(1000);
				// Uptime has only grown, so the watcher must be the same object.
				Assert.Same(watcher, watcherField.GetValue(subscription));

				// A boot time five seconds ago makes the uptime drop, which polling treats as a
				// restart: the watcher is replaced and LastUptime holds the new uptime in ticks.
				repository.Write(string.Format(Repository, CimDate(DateTime.Now.AddSeconds(-5)), "Running"));
				Thread.Sleep(1000);
				Assert.NotSame(watcher, watcherField.GetValue(subscription));
				Assert.InRange(new TimeSpan(host.LastUptime).TotalSeconds, 5, 10);
			}
			finally
			{
				worker.stopMonitoring();
			}
			// The restarted subscription still relays events after polling has stopped.
			SpoolerState("Stopped");
			Assert.Contains("<EVENTID>SPOOLER_DOWN</EVENTID>", NextEvent(10));
		}

		[Fact]
		public void ASubscriptionThatCannotConnectKeepsItsErrorAndIsNotRunning()
		{
			// The host is renamed to one missing from the repository, so the subscription cannot
			// connect, yet the host stays in MonitoredHosts.
			Handle(Hosts("ADDHOSTS", string.Format(Subscription, "SPOOLER_DOWN")).Replace("server1", "nowhere"));
			Notifications.WMIHost host = (Notifications.WMIHost)actions.MonitoredHosts["nowhere"];
			Notifications.WMISubscription subscription = (Notifications.WMISubscription)host.Subscriptions["SPOOLER_DOWN"];

			Assert.False(subscription.isMonitoring());
			Assert.Equal("The RPC server is unavailable.", subscription.ErrorMsg);
		}

		[Fact]
		public void PollingGoesOnWhileHostsAreAddedAndRemoved()
		{
			Notifications.WMIPollingWorker worker = new Notifications.WMIPollingWorker();
			// A poll time of 0 makes the polling thread loop without pause, while this thread adds
			// and removes a host for one second; the thread must still be alive afterwards.
			worker.PollTime = 0;
			for (int i = 0; i < 50; i++)
				worker.addHost(new Notifications.WMIHost { HostID = "host" + i });
			worker.startMonitoring();
			try
			{
				for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; )
				{
					worker.addHost(new Notifications.WMIHost { HostID = "extra" });
					worker.removeHost("extra");
				}
				// monitorThread is private, so it is read by reflection.
				Thread monitor = (Thread)typeof(Notifications.WMIPollingWorker).GetField("monitorThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
				Assert.True(monitor.IsAlive);
			}
			finally
			{
				worker.stopMonitoring();
			}
		}

		[Fact]
		public void TheServiceAnswersRequestsAndQuits()
		{
			int port = Programs.FreePort();
			using (Process service = Programs.Start("WMINotifications.exe", "-managementport " + port))
			{
				try
				{
					using (TcpClient client = Programs.Connect(port))
					{
						StreamWriter writer = new StreamWriter(client.GetStream());
						// The request is sent with every tag on its own line and ends with a
						// newline.
						writer.Write(Hosts("ADDHOSTS", string.Format(Subscription, "SPOOLER_DOWN")).Replace("><", ">\n<") + "\n");
						writer.Flush();
						StreamReader reader = new StreamReader(client.GetStream());
						// A successful ADDHOSTS is answered with an empty NOTIFICATION block. The
						// null ReadLine within the 10 s timeout shows the service then closes the
						// connection.
						Assert.Equal("<NOTIFICATION>", reader.ReadLine());
						Assert.Equal("", reader.ReadLine());
						Assert.Equal("</NOTIFICATION>", reader.ReadLine());
						client.ReceiveTimeout = 10000;
						Assert.Null(reader.ReadLine());
					}
					// a client that leaves in the middle of a request
					using (TcpClient client = Programs.Connect(port))
					{
						// An unfinished request followed by a close. The event check after it
						// shows the host added earlier is still relayed.
						client.GetStream().Write(new byte[] { (byte)'<', (byte)'M', (byte)'>', (byte)'\n' }, 0, 4);
					}
					SpoolerState("Stopped");
					Assert.Contains("<EVENTID>SPOOLER_DOWN</EVENTID>", NextEvent(10));
					using (TcpClient client = Programs.Connect(port))
					{
						StreamWriter writer = new StreamWriter(client.GetStream());
						// A closing HOST with no opening tag is malformed and is answered with
						// code 3.
						writer.Write("<MANAGEMENT>\n<ADDHOSTS>\n</HOST>\n</MANAGEMENT>\n");
						writer.Flush();
						client.ReceiveTimeout = 10000;
						StreamReader reader = new StreamReader(client.GetStream());
						Assert.Equal("<NOTIFICATION>", reader.ReadLine());
						Assert.Equal("<ERROR>", reader.ReadLine());
						Assert.Equal("<CODE>3</CODE>", reader.ReadLine());
					}
					using (TcpClient client = Programs.Connect(port))
					{
						StreamWriter writer = new StreamWriter(client.GetStream());
						writer.Write("<MANAGEMENT>\n<QUIT></QUIT>\n</MANAGEMENT>\n");
						writer.Flush();
						// QUIT is echoed, and the process must then exit within ten seconds.
						Assert.Equal("<QUIT></QUIT>", new StreamReader(client.GetStream()).ReadLine());
					}
					Assert.True(service.WaitForExit(10000));
				}
				finally
				{
					if (!service.HasExited)
						service.Kill();
				}
			}
		}

		[Fact]
		public void TheCommandLineGivesHelpOrRunsTheSampleRequest()
		{
			Assert.StartsWith("WMINotifications Help:\n-managementport", Programs.Run("WMINotifications.exe", "-?"));
			// -debug without a port prints the error first and then the help.
			Assert.StartsWith("\nERROR: Listen Port must be specified!\n\nWMINotifications Help:", Programs.Run("WMINotifications.exe", "-debug"));

			using (Process sample = Programs.Start("WMINotifications.exe", "-testxml"))
			{
				try
				{
					string line;
					// -testxml runs a built-in sample request. Lines are read until the one naming
					// the sample host; if output ends first, NotNull fails.
					while ((line = sample.StandardOutput.ReadLine()) != "hostID : 192.168.1.28")
						Assert.NotNull(line);
				}
				finally
				{
					sample.Kill();
				}
			}
		}
	}
}
