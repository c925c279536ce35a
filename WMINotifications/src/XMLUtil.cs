/*
 * Applies a notification-service request to a ManagementActions. processXML clears the error code,
 * loads the text, keeps the document as RawXML and passes the root to processChildren.
 * processChildren acts on each ADDHOSTS, UPDATEHOSTS, DELETEHOSTS or QUIT child in document order.
 * A host is built from its CREDS and SUBSCRIPTIONS children into a WMIHost holding
 * WMISubscriptions, registered with ManagementActions and then started; an update deletes the host
 * and adds it anew. Elements are matched by name one level at a time, and unknown names are
 * skipped.
 */
using System;
using System.Collections;
using System.Xml;
using System.Net.Sockets;
using System.Management;
using WMINotifications.Properties;
using WMIBean;

namespace WMINotifications
{
	class XMLUtil
	{
		/// <summary>
		/// The flag is copied once during type initialisation, so a later change to
		/// WMINotifications.debug has no effect here.
		/// </summary>
		private static bool DEBUG = WMINotifications.debug;
			public const int ADDHOSTS = 1;
			public const int UPDATEHOSTS = 2;
			public const int DELETEHOSTS = 3;
			public const int QUIT = 5;
			// xml tags - taking to UPPER CASE since the string we receive may have any case
			// control nodes
			public const string NODE_CONTROL_ADDHOSTS = "ADDHOSTS";
			public const string NODE_CONTROL_UPDATEHOSTS = "UPDATEHOSTS";
			public const string NODE_CONTROL_DELETEHOSTS = "DELETEHOSTS";
			public const string NODE_CONTROL_QUIT = "QUIT";
			// host nodes
			public const string NODE_CREDS = "CREDS";
			public const string NODE_CREDS_HOSTID = "HOSTID";
			public const string NODE_CREDS_USER = "USER";
			public const string NODE_CREDS_PASS = "PASS";
			public const string NODE_CREDS_DOMAIN = "DOMAIN";
			public const string NODE_CREDS_SCOPEPATH = "SCOPEPATH";
			// host nodes
			public const string NODE_HOST = "HOST";
			// subscrition nodes
			public const string NODE_SUBSCRIPTIONS = "SUBSCRIPTIONS";
			public const string NODE_SUBSCRIPTION = "SUBSCRIPTION";
			public const string NODE_SUBSCRIPTION_EVENTID = "EVENTID";
			public const string NODE_SUBSCRIPTION_EVENTNAMESPACE = "EVENTNAMESPACE";
			public const string NODE_SUBSCRIPTION_CYCLETIME = "CYCLETIME";
			public const string NODE_SUBSCRIPTION_EVENTTABLE = "EVENTTABLE";
			public const string NODE_SUBSCRIPTION_REVENTTABLE = "REVENTTABLE";
			public const string NODE_SUBSCRIPTION_KEYINFO = "KEYINFO";
			public const string NODE_SUBSCRIPTION_HOSTKEY = "HOSTKEY";
			public const string NODE_SUBSCRIPTION_SEVERITY = "SEVERITY";
			public const string NODE_CRITERIA_WHERE = "CRITERIA_WHERE";
			public const string NODE_CRITERIA_RWHERE = "CRITERIA_RWHERE";
			// processing results
			public const string NODE_SUCCESS = "SUCCESS";
			public const string NODE_ERROR = "ERROR";
			public const string NODE_ERROR_CODE = "CODE";
			public const string NODE_ERROR_MESSAGE = "MESSAGE";
			public const string NODE_ERROR_QUERY = "QUERY";
			public const string NODE_NOTIFICATION = "NOTIFICATION";

		public static string buildTag(string pTag)
		{
			return buildTag(pTag, false);
		}

		public static string buildTag(string pTag, bool pClosed)
		{
			return "<" + (pClosed ? "/" + pTag: pTag) + ">";
		}

		public static string buildNotification(string pNotification)
		{
			// Unlike buildTag, this writes the element name out literally, and no newline follows
			// the closing tag.
			return "<NOTIFICATION>\n" + pNotification + "\n</NOTIFICATION>";
		}

		public static void processXML(string pXML, int pRetry, ManagementActions mgmtActions)
		{
			XmlDocument _doc = new XmlDocument();

      // Cleared first so that an error code from an earlier request does not carry over.
      mgmtActions.ErrorCode = ErrorUtil.EC_SUCCESS;
			try
			{
				_doc.LoadXml(pXML);
			}
			catch (XmlException e)
			{
        mgmtActions.ErrorCode = ErrorUtil.EC_INVDOC;
				mgmtActions.ErrorMsg = e.Message;
        // The stack trace of the parse error goes to the console, and RawXML keeps the document of
        // the previous request.
        Console.WriteLine(e.StackTrace);
        return;
      }
			mgmtActions.RawXML = _doc;

			XmlNode _rootNode = _doc.DocumentElement;
			processChildren(_rootNode, mgmtActions);
		}

		public static void processChildren(XmlNode pRootNode, ManagementActions pMgmtActions)
		{
			System.Collections.IEnumerator myEnum = pRootNode.GetEnumerator();

			while ( myEnum.MoveNext())
			{
				XmlNode _node=(XmlNode)myEnum.Current;
				if (DEBUG) Console.WriteLine("processChildren: {0}", _node.Name);
				// Only direct children of the root are matched, and unknown names are skipped.
				switch(_node.Name)
				{
					case XMLUtil.NODE_CONTROL_ADDHOSTS :
						WMIHost _newHost;
						IEnumerator _hosts = _node.ChildNodes.GetEnumerator();
						while (_hosts.MoveNext())
						{
							_newHost = new WMIHost();
							// Whether the host exists is judged by the HOSTID text inside CREDS,
							// not by the id attribute that updateHost uses.
							addHost((XmlNode)_hosts.Current, _newHost);
							// see if the host exists
							if (!pMgmtActions.hostExists(_newHost))
							{
								// just add it - adding will kick off monitoring
								pMgmtActions.addHost(_newHost);
								// The host is registered with ManagementActions, and through it
								// with the poller, before its monitoring starts.
								_newHost.StartMonitoring();
							}
							else
							{
								// call updateHost
								updateHost((XmlNode)_hosts.Current, pMgmtActions);
							}
						}		// end while node has host elements
						break;
					case XMLUtil.NODE_CONTROL_UPDATEHOSTS :
						IEnumerator _uhosts = _node.ChildNodes.GetEnumerator();
						while (_uhosts.MoveNext())
						{
							updateHost((XmlNode)_uhosts.Current, pMgmtActions);
						}		// end while node has host elements
						break;
					case XMLUtil.NODE_CONTROL_DELETEHOSTS :
						IEnumerator _dhosts = _node.ChildNodes.GetEnumerator();
						while (_dhosts.MoveNext())
						{
							deleteHost((XmlNode)_dhosts.Current, pMgmtActions);
						}		// end while node has host elements
						break;
					case XMLUtil.NODE_CONTROL_QUIT :
						// Setting the flag does not end this loop, so later siblings in the same
						// document are still applied.
						WMINotifications.quit = true;
						break;
				}
			}
		}

		private static void addHost(XmlNode pHostNode, WMIHost pHost)
		{
			if (DEBUG) Console.WriteLine("addHost enter: {0} / {1}", pHostNode.Name, pHostNode.Attributes.GetNamedItem("id").Value);
			IEnumerator _hNode = pHostNode.GetEnumerator();
			while (_hNode.MoveNext())
			{
				XmlNode _n = (XmlNode)_hNode.Current;
				switch(_n.Name)
				{
					case XMLUtil.NODE_CREDS :
						addCreds(_n, pHost);
						break;
					case XMLUtil.NODE_SUBSCRIPTIONS :
						// Each child of SUBSCRIPTIONS becomes a new WMISubscription, added to the
						// host in document order.
						IEnumerator _subscr = _n.ChildNodes.GetEnumerator();
						while (_subscr.MoveNext())
						{
							// add the subscription to the host
							WMISubscription _s = new WMISubscription();
							addSubscription((XmlNode)_subscr.Current, _s);
							pHost.addSubscription(_s);
						}		// end while node has subscrition elements
						break;
				}
			}
		}

		private static void updateHost(XmlNode pHostNode, ManagementActions pMgmtActions)
		{
			if (DEBUG) Console.WriteLine("updateHost enter: {0} / {1}", pHostNode.Name, pHostNode.Attributes.GetNamedItem("id").Value);
			// Every HOST element handled here or by deleteHost needs an id attribute, because
			// GetNamedItem returns null for a missing one and reading Value then throws.
			string _id = pHostNode.Attributes.GetNamedItem("id").Value;
			// delete the host
			if (pMgmtActions.deleteHost(_id))
			{
				// add the host - note that because we deleted, we wont get a true on the "hostExists" so we definitely
				// go to the add part of addHosts
				WMIHost _newHost = new WMIHost();
				addHost(pHostNode, _newHost);
				pMgmtActions.addHost(_newHost);
				_newHost.StartMonitoring();
			}
		}

		private static void deleteHost(XmlNode pHostNode, ManagementActions pMgmtActions)
		{
			if (DEBUG) Console.WriteLine("deleteHost enter: {0} / {1}", pHostNode.Name, pHostNode.Attributes.GetNamedItem("id").Value);
			string _id = pHostNode.Attributes.GetNamedItem("id").Value;
			pMgmtActions.deleteHost(_id);
		}

		private static void addCreds(XmlNode pCredsNode, WMIHost pHost)
		{
			IEnumerator _creds = pCredsNode.GetEnumerator();
			while (_creds.MoveNext())
			{
				XmlNode _n = (XmlNode)_creds.Current;
				switch(_n.Name)
				{
					case NODE_CREDS_HOSTID:
						pHost.HostID = _n.InnerText;
						break;
					case NODE_CREDS_USER:
						pHost.HostUser = _n.InnerText;
						break;
					case NODE_CREDS_PASS:
						pHost.HostPassword = _n.InnerText;
						break;
					case NODE_CREDS_DOMAIN:
						pHost.HostDomain = _n.InnerText;
						break;
				}
			}
		}

		/// <summary>
		/// Every value, CycleTime and Severity included, is kept as the element's text with no
		/// parsing here, and a later duplicate overwrites an earlier one.
		/// </summary>
		private static void addSubscription(XmlNode pSubscrNode, WMISubscription pSubscription)
		{
			IEnumerator _subscr = pSubscrNode.GetEnumerator();
			while (_subscr.MoveNext())
			{
				XmlNode _n = (XmlNode)_subscr.Current;
				switch(_n.Name)
				{
					case NODE_SUBSCRIPTION_EVENTID:
						pSubscription.EventID = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_HOSTKEY:
						pSubscription.HostKey = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_EVENTNAMESPACE:
						pSubscription.EventNamespace = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_CYCLETIME:
						pSubscription.CycleTime = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_EVENTTABLE:
						pSubscription.EventTable = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_REVENTTABLE:
						pSubscription.ReverseEventTable = _n.InnerText;
						break;
					case NODE_CRITERIA_WHERE:
						pSubscription.WhereClause = _n.InnerText;
						break;
					case NODE_CRITERIA_RWHERE:
						pSubscription.ReverseWhereClause = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_KEYINFO:
						pSubscription.KeyInfo = _n.InnerText;
						break;
					case NODE_SUBSCRIPTION_SEVERITY:
						pSubscription.Severity = _n.InnerText;
						break;
				}
			}
		}
	}
}
