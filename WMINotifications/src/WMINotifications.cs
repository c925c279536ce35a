/*
 * Runs a console service that reads XML management requests from a loopback TCP listener on a
 * background thread. Each complete request goes to XMLUtil.processXML together with one shared
 * ManagementActions object. The reply is a notification, an error notification, a QUIT element, or
 * a FAILED element if reading or processing throws. Main parses the command line and must start
 * the static listener before starting the service thread, because Service calls AcceptSocket on
 * that field. The static flags connected, quit and debug are read and written by both threads
 * without locking.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Timers;
using System.Threading;
using System.Reflection;
using WMIBean;




namespace WMINotifications {
	/// <summary>
	/// Console service: accepts XML management requests on a loopback TCP port, answers each, and
	/// relays events as XML notifications. All state is static and shared between Main and the
	/// service thread.
	/// </summary>
	class WMINotifications {
	
		/// <summary>
		/// Keys passed to the Arguments indexer in Main; a non-null lookup is taken to mean the
		/// option was given.
		/// </summary>
		private const string DEBUGTAG = "debug";
		private const string MANAGEMENT_PORT = "managementport";
		private const string NOTIFICATION_PORT = "notifyport";
		private const string VERSION = "version";
		private const string HELP = "?";
		
		/// <summary>
		/// Set from -managementport; also used as the instance label in console output.
		/// </summary>
		public static int listenPort=0;
		public static int notifyPort=0;
		
		/// <summary>
		/// Read by writeDebug and errorToClient. WMIPollingWorker and WMISubscription copy it into
		/// their own field when they are constructed, so it must be set before those objects are
		/// created.
		/// </summary>
		public static bool debug = false;
		/// <summary>
		/// Shared flag: set when a client is accepted, cleared after one request is answered, which
		/// ends the read loop for that connection.
		/// </summary>
		public static bool connected = false;
		/// <summary>
		/// Checked at the top of each accept loop and after each processed request. Because
		/// AcceptSocket blocks, a set flag ends the loop only once the current connection has been
		/// handled and closed.
		/// </summary>
		public static bool quit = false;
	    /// <summary>
	    /// The service thread is created in Main only after listener.Start, so Service always finds
	    /// a bound listener.
	    /// </summary>
	    private static Thread service;
	    private static TcpListener listener;

	
		/// <summary>
		/// Each reply is a single WriteLine, and Service sets AutoFlush on the writer, so each
		/// reply reaches the socket immediately. The FAILED text is inserted without escaping.
		/// </summary>
		public static void receivedOk(StreamWriter sw){
			sw.WriteLine("<OK></OK>");
		}
		
		public static void receivedFailed(StreamWriter sw,string pMessage){
			sw.WriteLine("<FAILED>"+pMessage+"</FAILED>");
		}
		
		/// <summary>
		/// Writes nothing unless debug is on. The timestamp uses DateTime's default format for the
		/// current culture.
		/// </summary>
		public static void writeDebug(string pMessage){
			if(debug) Console.WriteLine("WMINotifications [" + DateTime.Now.ToString() + "]: " + pMessage);
		}
		
		public static void hangupClientResponse(StreamWriter sw){
			sw.WriteLine("<QUIT></QUIT>");
		}
		
		/// <summary>
		/// Sends a notification with an empty body.
		/// </summary>
		public static void respondToClient(StreamWriter sw){
			sw.WriteLine(XMLUtil.buildNotification(""));
		}

		/// <summary>
		/// ErrorCode -1 means success; any other value is reported through errorToClient with the
		/// action's message.
		/// </summary>
		public static void respondToClient(StreamWriter sw,ManagementActions pMgmtActions){
			if(pMgmtActions.ErrorCode == ErrorUtil.EC_SUCCESS){
				sw.WriteLine(XMLUtil.buildNotification(pMgmtActions.RequestResponse));
			} else {
				errorToClient(sw, pMgmtActions, pMgmtActions.ErrorCode,pMgmtActions.ErrorMsg);
			}
		}
		
		/// <summary>
		/// Builds the error notification line by line; written to the client only while connected,
		/// otherwise printed only in debug mode, else dropped.
		/// </summary>
		public static void errorToClient(StreamWriter sw,ManagementActions pMgmtActions,int pErrorCode, string pMessage){
			
			// CODE and MESSAGE carry their values between the opening and closing buildTag on the
			// same line; every other tag is followed by a newline.
			StringBuilder _error = new StringBuilder();
			_error.Append(XMLUtil.buildTag("NOTIFICATION") + "\n");
			_error.Append(XMLUtil.buildTag("ERROR") + "\n");
			_error.Append(XMLUtil.buildTag("CODE"));
			_error.Append(pErrorCode.ToString());
			_error.Append(XMLUtil.buildTag("CODE", true) + "\n");
			_error.Append(XMLUtil.buildTag("MESSAGE"));
			// The message is appended without escaping, so markup characters in it reach the
			// client as written.
			_error.Append(pMessage);
			_error.Append(XMLUtil.buildTag("MESSAGE", true) + "\n");
			_error.Append(XMLUtil.buildTag("ERROR", true) + "\n");
			_error.Append(XMLUtil.buildTag("NOTIFICATION", true) + "\n");
			// Within Service, connected is still true when respondToClient runs, so errors from a
			// request reach that client. At any other time the text goes only to the debug
			// console.
			if(connected)
				sw.WriteLine(_error.ToString());
			else if(debug)
				Console.WriteLine(_error.ToString());
		}
		
		
  		/// <summary>
  		/// Accept loop on the service thread. Each connection carries one request; after the
  		/// response the loop returns to AcceptSocket and blocks for the next client.
  		/// </summary>
  		public static void Service()
      {
			// One ManagementActions object serves every connection for the life of the thread, so
			// whatever state it holds carries over from one request to the next.
			ManagementActions _mgmtActions = new ManagementActions();
			byte[] Buffer = new byte[256];
			Console.WriteLine("Instance {0} :: Service() - Enter", listenPort);
			while(!quit){
	  			// Only one client is handled at a time. Other clients wait in the listener's
	  			// backlog until this connection is closed.
	  			Socket _ns = listener.AcceptSocket();
	            connected = true;
		        Console.WriteLine(string.Format("Instance {0} :: Service() - Connected",listenPort));
		        Stream _stream = new NetworkStream(_ns);
				StreamReader _sr = new StreamReader(_stream);
		        StreamWriter _sw = new StreamWriter(_stream);
				try{
					// The request buffer and line counter are per connection. A client that
					// disconnects before its closing tag leaves its partial request unprocessed
					// and unanswered.
					StringBuilder _clientRequest = new StringBuilder();
					String _tmp=null;
					// Without AutoFlush, a reply could stay in the writer's buffer and be lost
					// when the socket is closed below.
					_sw.AutoFlush = true;
					String _startTag = null;
					int _iCount = 0;
					// Lines are trimmed and concatenated with no separator, so the request
					// reaching processXML has its line breaks removed.
					while(connected){						
						// ReadLine blocks until a line terminator or end of stream arrives, so a
						// client must send a newline after its closing tag to get a reply while it
						// keeps the connection open.
						_tmp = _sr.ReadLine();
						// ReadLine returns null at end of stream: the client has gone, which
						// ends the read loop.
						if(_tmp == null) connected = false;
						else {
							_tmp = _tmp.Trim();
							writeDebug("_tmp = " + _tmp);
							_clientRequest.Append(_tmp);
							// Stripping '<', '>' and '/' makes an opening and a closing tag
							// compare equal, e.g. "<MANAGEMENT>" and "</MANAGEMENT>" both become
							// "MANAGEMENT".
							_tmp = _tmp.Replace("<","");
							_tmp = _tmp.Replace(">","");
							_tmp = _tmp.Replace("/","");
							// The first line of a request fixes the tag that ends it.
							if(_iCount == 0){
								_startTag = _tmp;
								writeDebug("STARTTAG = " + _startTag);
							}
							writeDebug(string.Format("st = {0}, count = {1} _tmp = {2}",_startTag,_iCount,_tmp));
							// Requires at least one line after the start tag, so a single line is
							// never taken as both the start and the end of a request.
							if((_iCount > 0) && (_tmp.Equals(_startTag))){
								writeDebug("Processing MATCH: " + _clientRequest.ToString());
								// Example: the lines "<MANAGEMENT>", "<ADDHOSTS>", ...,
								// "</MANAGEMENT>" set startTag to MANAGEMENT. The last line strips
								// to MANAGEMENT with a count above 0, so
								// "<MANAGEMENT><ADDHOSTS>...</MANAGEMENT>" is processed. A whole
								// request sent on one line strips to a string that no later line
								// repeats, so it is never processed. The literal 1 is the same as
								// in Main's testxml mode.
								XMLUtil.processXML(_clientRequest.ToString(),1,_mgmtActions);
								writeDebug("Responding: ");
								// When quit is set, the client gets QUIT and the actions' polling
								// is halted instead of a normal response. The outer loop then ends
								// after this connection closes.
								if(quit){
									hangupClientResponse(_sw);
									_mgmtActions.haltPolling();
								} else {
									respondToClient(_sw,_mgmtActions);
								}
								_clientRequest = new StringBuilder();
								_iCount = 0;
								// Ends the read loop, so a connection serves exactly one request.
								connected = false;
							} else {
							    _iCount++;
							}
						}
					}
				} catch (Exception e){
						// Any failure while reading or processing is answered with a FAILED
						// element carrying only the exception message, where the client can
						// still be written to.
						try{
							receivedFailed(_sw,e.Message);		
						} catch (IOException){
						}
					  	// The full exception, including its stack trace, goes only to debug
					  	// output. The client received only the message.
					  	writeDebug(string.Format("Instance {0} :: Service() - Exception Caught {1}",listenPort,e));
				}
				// The connection has served its request, or failed: close it.
				_ns.Close();
			}
		}			
  		
  		/// <summary>
  		/// Prints the optional error line, the option list and the runtime version. It is used both
  		/// for -? and when no mode option is given.
  		/// </summary>
  		private static void printHelp(string errorCode){
  			if(errorCode != null){
	  				Console.WriteLine("\nERROR: {0}\n",errorCode);
  			}
  			Console.WriteLine("WMINotifications Help:");
  			Console.WriteLine("-managementport Management Listener Port [example: -port 5524]");
  			Console.WriteLine("-notifyport Port to send notifications to [example: -port 5525]");
  			Console.WriteLine("-debug DEBUG output");
  			Console.WriteLine("-? Help\n");
  			// Reports the version of the assembly that defines System.Int32, i.e. the runtime's
  			// core library.
  			Type theClass = Type.GetType("System.Int32");
		    Assembly asm = Assembly.GetAssembly(theClass);
		    AssemblyName myAsmName = asm.GetName();
		    Version theVersion = myAsmName.Version;

		    Console.WriteLine("\n.NET Runtime Version: " + theVersion.ToString());

  		}
  		
  	    /// <summary>
  	    /// Only the first matching mode runs: help, then management port, then notify port, then
  	    /// the XML self-test.
  	    /// </summary>
  	    static void Main( string[] args )
        {
    		// Exactly one of the branches below runs. The help branch is taken whenever -? is
    		// present, even if ports are also given.
    		Arguments _commandLine = new Arguments(args);
    		try{
	    		// Look for specific arguments values		
	    		if(_commandLine[HELP] != null){
	    			printHelp(null);
	    		}else {
		    		if (_commandLine[MANAGEMENT_PORT] != null){
		    			// A non-numeric port throws here; the catch below prints it.
		    			listenPort = int.Parse(_commandLine[MANAGEMENT_PORT]);
			    		// -debug is read only together with a port, so it has no effect in the
			    		// other modes.
			    		if (_commandLine[DEBUGTAG] != null) {
						    debug = true;
		    			}
			    		// Binds to loopback only, so only local clients can send requests.
			    		IPAddress _ipaddress = IPAddress.Parse("127.0.0.1");
			    		listener = new TcpListener(_ipaddress,listenPort);
			    		// Start binds the port. If the port is in use, the exception reaches the
			    		// catch below and the service thread is never created.
			    		listener.Start();
			    		ThreadStart _tStart = new ThreadStart(Service);
			    		service = new Thread(_tStart);
			    		// Main returns right after this call. The process keeps running because a
			    		// new Thread is a foreground thread by default.
			    		service.Start();
			    		Console.WriteLine("WMINotifications Started: Listening on Port: {0}",listenPort);
			    	} else if (_commandLine[NOTIFICATION_PORT] != null){
		    			// This mode only records the port and the debug flag. No thread or
		    			// listener is started, so the process ends when Main returns.
		    			notifyPort = int.Parse(_commandLine[NOTIFICATION_PORT]);
			    		if (_commandLine[DEBUGTAG] != null) {
						    debug = true;
		    			}
			    	} else {
			    		if (_commandLine["testxml"] != null) {
			    			ManagementActions _mAction = new ManagementActions();
						    // Runs the sample request from getTextXML through processXML with a
						    // fresh ManagementActions object, with no socket or client involved.
						    XMLUtil.processXML(getTextXML(),1,_mAction);
						    // Keeps the process alive after the self-test so event callbacks can
						    // still arrive.
						    while(true){
						    	Thread.Sleep(1000);
						    }
		    			}
			    		// Reached only when neither a port nor testxml was given, because the
			    		// testxml loop above never exits.
			    		printHelp("Listen Port must be specified!");
			    	}
	    		}
    		} catch(Exception e){
    			// Only the message is printed, for example the FormatException text for a
    			// non-numeric port. A startup failure ends Main without a stack trace.
    			Console.WriteLine(e.Message);
    		}
    	}
  		
  		/// <summary>
  		/// Fixed sample request for the testxml mode: two hosts, each with two subscriptions, under
  		/// MANAGEMENT/ADDHOSTS.
  		/// </summary>
  		private static string getTextXML()
  		{
		    // Every line ends with \n, so this text keeps its line breaks. A request assembled by
		    // Service is instead made of trimmed lines joined with no separator.
		    StringBuilder _request = new StringBuilder();
            _request.Append("<MANAGEMENT>\n");
            _request.Append("<ADDHOSTS>\n");
            _request.Append("<HOST id=\"192.168.1.102\">\n");
              _request.Append("<CREDS>\n");
                _request.Append("<HOSTID>192.168.1.102</HOSTID>\n");
                _request.Append("<USER>testuser</USER>\n");
                _request.Append("<PASS>PASSWORD_PLACEHOLDER</PASS>\n");
                _request.Append("<DOMAIN>Exampledom</DOMAIN>\n");
              _request.Append("</CREDS>\n");
              _request.Append("<SUBSCRIPTIONS>\n");
                _request.Append("<SUBSCRIPTION>\n");
                  _request.Append("<EVENTID>UNIQUEID</EVENTID>\n");
                  _request.Append("<CYCLETIME>5</CYCLETIME>\n");
                  _request.Append("<EVENTTABLE>CIM_Processer</EVENTTABLE>\n");
                  _request.Append("<CRITERIA_NAME>UsagePerc</CRITERIA_NAME>\n");
                  // The operator value is a bare '>' inside the element text.
                  _request.Append("<CRITERIA_OPER>></CRITERIA_OPER>\n");
                  _request.Append("<CRITERIA_VALUE>95</CRITERIA_VALUE>\n");
                  _request.Append("<KEYINFO>OWOID2.453.54</KEYINFO>\n");
                _request.Append("</SUBSCRIPTION>\n");
                _request.Append("<SUBSCRIPTION>\n");
                  _request.Append("<EVENTID>UNIQUEID2</EVENTID>\n");
                  _request.Append("<CYCLETIME>10</CYCLETIME>\n");
                  _request.Append("<EVENTTABLE>CIM_LogicialDisk</EVENTTABLE>\n");
                  _request.Append("<CRITERIA_NAME>AvailableSpace</CRITERIA_NAME>\n");
                  _request.Append("<CRITERIA_OPER>></CRITERIA_OPER>\n");
                  _request.Append("<CRITERIA_VALUE>80</CRITERIA_VALUE>\n");
                  _request.Append("<KEYINFO>OWOID2.423.5434.32</KEYINFO>\n");
                _request.Append("</SUBSCRIPTION>\n");
              _request.Append("</SUBSCRIPTIONS>\n");
            _request.Append("</HOST>\n");
            // The second host repeats the first host's two subscriptions, so EVENTIDs UNIQUEID and
            // UNIQUEID2 each occur once per host.
            _request.Append("<HOST id=\"192.168.1.28\">\n");
              _request.Append("<CREDS>\n");
                _request.Append("<HOSTID>192.168.1.28</HOSTID>\n");
                _request.Append("<USER>Administrator</USER>\n");
                _request.Append("<PASS>PASSWORD_PLACEHOLDER</PASS>\n");
                _request.Append("<DOMAIN>EXAMPLEDOM</DOMAIN>\n");
              _request.Append("</CREDS>\n");
              _request.Append("<SUBSCRIPTIONS>\n");
                _request.Append("<SUBSCRIPTION>\n");
                  _request.Append("<EVENTID>UNIQUEID</EVENTID>\n");
    	            _request.Append("<CYCLETIME>5</CYCLETIME>\n");
	                _request.Append("<EVENTTABLE>CIM_Processer</EVENTTABLE>\n");
	                _request.Append("<CRITERIA_NAME>UsagePerc</CRITERIA_NAME>\n");
	                _request.Append("<CRITERIA_OPER>></CRITERIA_OPER>\n");
    	            _request.Append("<CRITERIA_VALUE>95</CRITERIA_VALUE>\n");
    	            _request.Append("<KEYINFO>OWOID2.453.54</KEYINFO>\n");
                _request.Append("</SUBSCRIPTION>\n");
                _request.Append("<SUBSCRIPTION>\n");
                  _request.Append("<EVENTID>UNIQUEID2</EVENTID>\n");
                  _request.Append("<CYCLETIME>10</CYCLETIME>\n");
                  _request.Append("<EVENTTABLE>CIM_LogicialDisk</EVENTTABLE>\n");
                  _request.Append("<CRITERIA_NAME>AvailableSpace</CRITERIA_NAME>\n");
                  _request.Append("<CRITERIA_OPER>></CRITERIA_OPER>\n");
                  _request.Append("<CRITERIA_VALUE>80</CRITERIA_VALUE>\n");
                  _request.Append("<KEYINFO>OWOID2.423.5434.32</KEYINFO>\n");
                _request.Append("</SUBSCRIPTION>\n");
              _request.Append("</SUBSCRIPTIONS>\n");
            _request.Append("</HOST>\n");
            _request.Append("</ADDHOSTS>\n");
          _request.Append("</MANAGEMENT>\n");
          
          return _request.ToString();
  		}
		
	}
}
