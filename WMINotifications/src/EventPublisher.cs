/*
 * Forwards each WMI event to a listener on this machine as one XML notification. HandleEvents is
 * the handler a ManagementEventWatcher calls. It opens a new TCP connection to port 4477 on the
 * loopback address for every event, writes the text built by buildEventXML as one line, and closes
 * the connection. Connection and write errors are printed with their stack trace and then dropped,
 * so a missing listener loses the event without stopping the watcher.
 */
using System;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Timers;
using System.Collections;


namespace WMINotifications
{
	internal class EventPublisher
	{
		public EventPublisher()
		{
		}
		
		
		public static void HandleEvents(Object sender, EventArrivedEventArgs e)   
		{
		    // The cast is outside the try, so a sender that is not a ManagementEventWatcher throws
		    // InvalidCastException to the caller.
		    ManagementEventWatcher _watcher = (ManagementEventWatcher)sender;  
			TcpClient _tcpClient = new TcpClient();
		    try {
				_tcpClient.Connect("127.0.0.1",4477);
				NetworkStream _clientStream = _tcpClient.GetStream();
				StreamWriter _writer = new StreamWriter(_clientStream);
				_writer.WriteLine(buildEventXML(_watcher,e));
				_writer.Flush();
				// Closing the StreamWriter also closes the network stream under it.
				_writer.Close();
		    } catch (Exception err){
		        Console.WriteLine("Error:\n" + err.StackTrace);
		    } finally {
				// Runs even when Connect fails, so no client is left open after a failed delivery.
				_tcpClient.Close();
		    }
		}	
		
		/// <summary>
		/// Notification fields come from the watcher's context values. QUERY and EXTENDEDINFO are
		/// escaped, since a query or a property value can contain '&lt;' or '&gt;'.
		/// </summary>
		private static string buildEventXML(ManagementEventWatcher pWatcher ,EventArrivedEventArgs e)
		{
		    StringBuilder _eventXML = new StringBuilder();
		    _eventXML.Append("<NOTIFICATION>\n");
		    _eventXML.Append("<EVENTTYPE>"+pWatcher.Options.Context["EVENTTYPE"]+"</EVENTTYPE>\n");
		    _eventXML.Append("<HOSTID>"+pWatcher.Options.Context["HOSTID"]+"</HOSTID>\n");
		    _eventXML.Append("<EVENTID>"+pWatcher.Options.Context["EVENTID"]+"</EVENTID>\n");
		    _eventXML.Append("<HOSTKEY>"+pWatcher.Options.Context["HOSTKEY"]+"</HOSTKEY>\n");
		    _eventXML.Append("<SEVERITY>"+pWatcher.Options.Context["SEVERITY"]+"</SEVERITY>\n");
		    _eventXML.Append("<KEYINFO>"+pWatcher.Options.Context["KEYINFO"]+"</KEYINFO>\n");
		    _eventXML.Append("<EVENTTABLE>"+pWatcher.Options.Context["EVENTTABLE"]+"</EVENTTABLE>\n");
		    // Appending "" turns a missing context value into an empty string before escaping.
		    _eventXML.Append("<QUERY>"+SecurityElement.Escape(pWatcher.Options.Context["QUERY"]+"")+"</QUERY>\n");
		    String _eventInfo = "";
		    try{
			    PropertyData _pdData;
			    // Only events that carry an embedded TargetInstance object get extended info. If
			    // the lookup or the loop throws, the catch below keeps whatever lines were
			    // gathered so far, possibly none.
			    if ((_pdData = e.NewEvent.Properties["TargetInstance"]) != null)
			    {
			         ManagementBaseObject _possBaseObject = _pdData.Value as ManagementBaseObject;
     			 	 IEnumerator _prop = _possBaseObject.Properties.GetEnumerator();
				     while (_prop.MoveNext()){
				            PropertyData _pd = (PropertyData)_prop.Current;
				            // Each property becomes one "Name=Value" line; a property with a null
				            // value gives "Name=".
				            _eventInfo+=_pd.Name+"="+_pd.Value+"\n";
				     }
			    }
		    } catch (Exception){
		    }
		    _eventXML.Append("<EXTENDEDINFO>"+SecurityElement.Escape(_eventInfo)+"</EXTENDEDINFO>\n");
		    _eventXML.Append("</NOTIFICATION>\n");
		    return _eventXML.ToString();
		}
	}
}
