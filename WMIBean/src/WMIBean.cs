/*
 * Runs a TCP server on the loopback address that takes XML requests, passes each whole request to
 * XMLUtil.processXML, and writes back either the XML answer or an XML error document in ASCII.
 * Main reads the command-line switches into static fields. The constructor then starts a listener
 * thread, which starts one thread per accepted client. Each client thread buffers reads until
 * isWholeRequest accepts the text, then processes it. It loops until the client closes, a read
 * fails, processXML returns null, or processing throws. listenPort must be set before the
 * constructor runs, because the constructor binds to it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WMIBean
{
	class wmibean
	{
		private TcpListener tcpListener;
		private Thread listenThread;
		
		public static int listenPort = 0;
		public static int timeoutVal = 0;
		/// <summary>
		/// Passed to processXML with every request; no switch in Main changes it.
		/// </summary>
		public static int retryVal = 1;
		public static bool debug = false;

		/// <summary>
		/// Each client thread sets this to true when it starts; nothing in this class clears it.
		/// </summary>
		public static bool connected = false;

		public static DateTime TimeStamp = new DateTime();

		private const string DEBUGTAG = "debug";
		private const string PORT = "port";
		private const string TIMEOUT = "timeout";
		private const string RETRY = "retry";
		private const string VERSION = "version";
		private const string HELP = "?";

		public static bool quit = false;

		private const string QUIT_XML = "<QUIT></QUIT>";
		private const string LNFEED = "\n";

		public static void hangupClientResponse(NetworkStream sw)
		{
			// Sent when processXML returns null, just before the connection is closed.
			clientWrite(sw, QUIT_XML);
		}

		public static void clientWrite(NetworkStream clientStream, string pMessage)
		{
			// ASCIIEncoding replaces any non-ASCII character with '?', so replies carry only ASCII
			// text.
			System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
			byte[] buffer = encoder.GetBytes(pMessage);

			clientStream.Write(buffer, 0, buffer.Length);
			clientStream.Flush();
		}

		public static void respondToClient(NetworkStream sw, WMIClass pWMIClass)
		{
            // On success, buildResponse wraps RequestResponse in the response envelope. Otherwise
            // the error document carries the class's own code and message.
            if (pWMIClass.ErrorCode == ErrorUtil.EC_SUCCESS)
			{
				clientWrite(sw, XMLUtil.buildResponse(pWMIClass.RequestResponse));
				return;
			}
			else
			{
				errorToClient(sw, pWMIClass, pWMIClass.ErrorCode, pWMIClass.ErrorMsg);
				return;
			}
		}

		public static void errorToClient(NetworkStream sw, WMIClass pWMIClass, int pErrorCode, string pMessage)
		{
			System.Text.StringBuilder errorData = new System.Text.StringBuilder();
			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_RESPONSE) + LNFEED);

			// The layout nests as response, then command, then error with its code and message.
			// With a null class the command layer is left out, which is how the exception path in
			// HandleClientComm calls it.
			if(pWMIClass != null)
			{
				errorData.Append(XMLUtil.buildTag(WMIService.getCommandString(pWMIClass)) + LNFEED);
			}

			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR) + LNFEED);
			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR_CODE));
			errorData.Append(pErrorCode.ToString());
			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR_CODE, true) + LNFEED);

			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR_MESSAGE));
			// Escaping stops a message containing characters such as < or & from breaking the XML
			// document.
			errorData.Append(System.Security.SecurityElement.Escape(pMessage));
			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR_MESSAGE, true) + LNFEED);

			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_ERROR, true) + LNFEED);

			if(pWMIClass != null)
			{
				errorData.Append(XMLUtil.buildTag(WMIService.getCommandString(pWMIClass), true) + LNFEED);
			}

			errorData.Append(XMLUtil.buildTag(XMLUtil.NODE_RESPONSE, true) + LNFEED);

			clientWrite(sw, errorData.ToString());
		}

		public wmibean()
		{
			// Binding to loopback means only clients on the same machine can connect.
			tcpListener = new TcpListener(IPAddress.Loopback, listenPort);
			listenThread=new Thread(new ThreadStart(ListenForClients));
			// New threads are foreground by default, so the process keeps running after Main
			// returns.
			listenThread.Start();
			Console.WriteLine("WMIBean Started: Listening on Port: {0} with a timeout of {1}", listenPort, timeoutVal);
		}
		
		private static void Main(string[] args)
		{
			Arguments argv = new Arguments(args);

            try {
			
			if(argv[HELP] != null)
			{
				printHelp(null);
			}
			else if(argv[VERSION] != null)
			{
				printVersion();
			}
			else
			{
				if(argv[PORT] != null)
				{
					// Int32.Parse throws on a non-numeric value. The catch below prints it, and no
					// server is started.
					listenPort = Int32.Parse(argv[PORT]);
					
					// The debug switch only takes effect when a port is given.
					if(argv[DEBUGTAG] != null)
					{
						debug = true;
					}

					wmibean currWmiBean = new wmibean();
				}
				else
				{
					printHelp("Port and Timeout must be specified!");
				}
			}
            }
            catch(System.Exception Ex)
            {
                Console.WriteLine("ERROR: Instance {0} :: Main() EXCEPTION: {1}", listenPort, Ex.Message);
            }
		}

		private void HandleClientComm(object client)
		{
			TcpClient tcpClient=(TcpClient)client;
			NetworkStream clientStream=tcpClient.GetStream();

			// Reads are capped at 4096 bytes, so one request may arrive over several reads and is
			// collected in request.
			byte[] recBuffer=new byte[4096];
			System.Text.StringBuilder request = new System.Text.StringBuilder();
			connected = true;

			while(true)
			{
				int readIn = 0;

                try
				{
					readIn = clientStream.Read(recBuffer, 0, 4096);
				}
				catch
				{
					break;
				}

				if(readIn == 0)
				{
					break;
				}

				System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
				// A request may take several reads: read on until it is whole.
				request.Append(encoder.GetString(recBuffer, 0, readIn));
				string xmlString = request.ToString();
				if(!isWholeRequest(xmlString))
				{
					continue;
				}
				// Clearing the buffer makes the next read start a new request.
				request.Length = 0;

                try
				{
					WMIClass currWmiClass = XMLUtil.processXML(xmlString, retryVal);
	
					// A null result means the client asked to quit; the client gets the quit reply
					// and the session ends.
					if(currWmiClass == null)
					{
                        hangupClientResponse(clientStream);
                        break;
					}

					respondToClient(clientStream, currWmiClass);

					currWmiClass = null;
				}
				catch(System.Exception Ex)
				{
					// The client may be gone, so that the answer can't be written either.
					try
					{
                        // Any exception from processing is reported with the EC_TIMEOUT code, and
                        // the session then ends.
                        errorToClient(clientStream, null, ErrorUtil.EC_TIMEOUT, Ex.Message);
					}
					catch(System.IO.IOException)
					{
					}
					break;
				}
			}

			tcpClient.Close();
			// Release for GC
			tcpClient = null;
			System.GC.Collect();
		}

        /// <summary>
        /// A request is whole once it parses, or fails to parse before its end: XML that
        /// stops short fails at its end.
        /// </summary>
        private static bool isWholeRequest(string pXML)
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(pXML);
            }
            catch(System.Xml.XmlException Xe)
            {
                string[] lines = pXML.Split('\n');
                return Xe.LineNumber < lines.Length || Xe.LinePosition < lines[lines.Length - 1].Length;
            }
            return true;
        }

        private static void printHelp(string errorCode)
        {
           if(errorCode != null) {
              Console.WriteLine("\nERROR: {0}\n", errorCode);   
           }
            
           Console.WriteLine("WMI Bean Help:");
           Console.WriteLine("-port Listener Port [example: -port 2344]");
           Console.WriteLine("-debug DEBUG output");
           Console.WriteLine("-? Help\n");
            
           // Int32 lives in the core library, so that assembly's version stands for the runtime
           // version.
           Type _type = Type.GetType("System.Int32");
           System.Reflection.Assembly _assembly = System.Reflection.Assembly.GetAssembly(_type);
           System.Reflection.AssemblyName _assembyName = _assembly.GetName();
            
           Version _version = _assembyName.Version;
           Console.WriteLine("\n.NET Runtime Version: " + _version.ToString());
        }

        private static void printVersion()
        {
            Type _type = Type.GetType("System.Int32");
            System.Reflection.Assembly _assembly = System.Reflection.Assembly.GetAssembly(_type);
            System.Reflection.AssemblyName _assembyName = _assembly.GetName();
            
            Version _version = _assembyName.Version;
            Console.WriteLine(_version.ToString());
        }
          
		private void ListenForClients()
		{
			this.tcpListener.Start();
					
			while (true)
			{
				// AcceptTcpClient blocks until a client connects. The loop has no exit, so
				// accepting lasts for the life of the process.
				TcpClient client = this.tcpListener.AcceptTcpClient();
				Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
				clientThread.Start(client);
			}
		}	
	}
}
