/*
 * Parses a client's XML command into a WMIClass and runs it. processXML loads the text, maps the
 * root element's name to a command number, fills the WMIClass through processChildren and then
 * calls WMIService.processCommand. processChildren hands HOSTUPDATE and FILEOP subtrees to their
 * own recursive parsers and routes every other leaf text by the name of its grandparent element.
 * For GETWMI and SETWMI, processXML also turns a missing response or an exception into an error
 * code. buildTag and buildResponse make the plain-string XML that the services build their answers
 * from.
 */
using System;
using System.Xml;

namespace WMIBean
{
	internal class XMLUtil
	{
		/// <summary>
		/// These command numbers go into WMIClass.ClientCommand; 0 is left for an unrecognised
		/// root, and QUIT never reaches a WMIClass because processXML returns null for it.
		/// </summary>
		public const int GETWMI = 1;
		public const int SETWMI = 2;
		public const int FILEOP = 3;
		public const int CONTROLOP = 4;
		public const int QUIT = 5;

		public const string NODE_CREDS = "CREDS";
		public const string NODE_CREDS_HOSTID = "HOSTID";
		public const string NODE_CREDS_USER = "USER";
		public const string NODE_CREDS_PASS = "PASS";
		public const string NODE_CREDS_DOMAIN = "DOMAIN";
		public const string NODE_CREDS_SCOPEPATH = "SCOPEPATH";
		
		public const string NODE_ROOTPATH = "ROOTPATH";
		public const string NODE_HOSTREQKEY = "HOSTREQKEY";
		public const string NODE_CONNECTTIMEOUT = "CONNECT_TIMEOUT";
		public const string NODE_WORKTIMEOUT = "WORK_TIMEOUT";

		public const string NODE_HOSTREQ = "HOSTREQUESTS";
		public const string NODE_HOSTREQ_REQUEST = "REQUEST";

		public const string NODE_HOSTUPDATE = "HOSTUPDATE";
		public const string NODE_HOSTUPDATE_CIMCLASS = "CIMCLASS";
		public const string NODE_HOSTUPDATE_CIMMETHOD = "METHOD";
		public const string NODE_HOSTUPDATE_ACTION = "ACTION";
		public const string NODE_HOSTUPDATE_KEY = "KEY";
		public const string NODE_HOSTUPDATE_ATTR = "ATTR";
		public const string NODE_HOSTUPDATE_ATTR_NAME = "NAME";
		public const string NODE_HOSTUPDATE_ATTR_VALUE = "VALUE";
		public const string NODE_HOSTUPDATE_ATTR_TYPE = "TYPE";

		public const string NODE_FILEOP = "FILEOP";
		public const string NODE_FILEOP_ACTION = "ACTION";
		public const string NODE_FILEOP_PATHNAME = "PATHNAME";
		public const string NODE_FILEOP_DESTPATHNAME = "DESTPATHNAME";
		public const string NODE_FILEOP_FILENAME = "FILENAME";
		public const string NODE_FILEOP_DRIVENAME = "DRIVENAME";
		public const string NODE_FILEOP_ISLOCAL = "ISLOCAL";
		public const string NODE_FILEOP_PID = "PID";


		public const string NODE_FILERESP_EXISTS = "FileExists"; 
		public const string NODE_FILERESP_FILENAME = "FileName"; 
		public const string NODE_FILERESP_PATHNAME = "PathName"; 
		public const string NODE_FILERESP_PROCID = "ProcessID"; 
		public const string NODE_FILERESP_RETURNVAL = "ReturnValue";

		public const string NODE_CONTOP = "CONTROLOP";
		public const string NODE_CONTOP_ACTION = "ACTION";

		public const string NODE_SUCCESS = "SUCCESS";

		public const string NODE_ERROR = "ERROR";
		public const string NODE_ERROR_CODE = "CODE";
		public const string NODE_ERROR_MESSAGE = "MESSAGE";
		public const string NODE_ERROR_QUERY = "QUERY";

		public const string NODE_CONTROL_GETWMI = "GETWMI";
		public const string NODE_CONTROL_SETWMI = "SETWMI";
		public const string NODE_CONTROL_FILE = "FILE";
		public const string NODE_CONTROL_CONTROL = "CONTROL";
		public const string NODE_CONTROL_QUIT = "QUIT";

		public const string NODE_RESPONSE = "RESPONSE";
		public const string TAG_CLASS = "CLASS_";
        public const string TAG_INSTANCE = "INSTANCE_";

        public static string buildTag(string pTag)
        {
            return buildTag(pTag, false);
        }

        public static string buildResponse(string pResponse)
        {
            // The content goes in as is, so it must already be escaped markup; each part is
            // followed by a newline.
            return "<" + XMLUtil.NODE_RESPONSE + ">\n" + pResponse + "\n</" + XMLUtil.NODE_RESPONSE + ">\n";
        }

		public static string buildTag(string pTag, bool pClosed)
		{
            // Builds a bare tag with no attributes and no escaping, so ("FILE", true) gives
            // </FILE>.
            return "<" + (pClosed ? "/" + pTag : pTag) + ">";
		}

		public static WMIClass processXML(string pXML, int pRetry)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, LoadXml fetches no external DTD or entity that the text refers to.
			doc.XmlResolver = null;
			WMIClass wmiBean = new WMIClass();

			try
			{
				// Malformed text makes LoadXml throw XmlException, which is returned as EC_INVDOC
				// before any command runs.
				doc.LoadXml(pXML);
			}
			catch(XmlException Xe)
			{
				wmiBean.ErrorCode = ErrorUtil.EC_INVDOC;
				wmiBean.ErrorMsg = Xe.Message;
				return wmiBean;
			}
			
			wmiBean.ClientXML = doc;
            
			XmlNode rootNode = doc.DocumentElement;
			string rootName = rootNode.Name;
            
            // A root name this switch does not list leaves ClientCommand at 0, yet the children
            // are still parsed and processCommand is still called in the else branch below.
            switch (rootName)
			{
				case XMLUtil.NODE_CONTROL_GETWMI:
                    wmiBean.ClientCommand = XMLUtil.GETWMI;
					break;
                case XMLUtil.NODE_CONTROL_SETWMI:
                    wmiBean.ClientCommand = XMLUtil.SETWMI;
                    break;
                case XMLUtil.NODE_CONTROL_FILE:
                    wmiBean.ClientCommand = XMLUtil.FILEOP;
                    break;
                case XMLUtil.NODE_CONTROL_CONTROL:
                    wmiBean.ClientCommand = XMLUtil.CONTROLOP;
                    break;
                case XMLUtil.NODE_CONTROL_QUIT:
                    // The caller must read a null result as the quit signal; nothing else in the
                    // document is parsed.
                    return null;
			}

			// Parsing runs outside the try below, so a FormatException from Int32.Parse or
			// Boolean.Parse on bad element text passes out of this method to the caller.
			processChildren(rootNode, wmiBean);
          
			if(wmiBean.ClientCommand == XMLUtil.GETWMI || wmiBean.ClientCommand == XMLUtil.SETWMI)
			{
				try
				{
					WMIService.processCommand(wmiBean);

					// A success code with no response is taken to mean that the host sent no data
					// within the time allowed.
					if(wmiBean.ErrorCode == ErrorUtil.EC_SUCCESS && wmiBean.RequestResponse == null)
					{
						wmiBean.ErrorCode = ErrorUtil.EC_TIMEOUT;
						wmiBean.ErrorMsg = "Host did return data in the set time. Timeout was enforced";
					}
				}
				catch(Exception Ex)
				{
					// EXCEPTION SOMEWHERE [IGNORE IF ERROR ALREADY SET]
					if(wmiBean.ErrorCode == ErrorUtil.EC_SUCCESS)
					{
						wmiBean.ErrorCode = ErrorUtil.EC_UNKNOWN;
						wmiBean.ErrorMsg = Ex.Message;
					}
				}
			}
			else
			{
				// Other commands call the service without this guard, so their exceptions reach
				// the caller and no timeout check is made.
				WMIService.processCommand(wmiBean);
			}

			// return class
			return wmiBean;
		}

		/// <summary>
		/// Each child is first matched by name, so HOSTUPDATE, FILEOP, ROOTPATH, the timeouts and
		/// HOSTREQKEY are recognised at any depth and handled whole. Any other element that has
		/// children is descended into, and a node without children, usually the text inside an
		/// element, is routed by its grandparent. For
		/// &lt;CREDS&gt;&lt;USER&gt;u&lt;/USER&gt;&lt;/CREDS&gt;, the text u arrives with USER as
		/// pRootNode; USER's parent is CREDS, so addCredentials(USER) stores u as HostUser.
		/// </summary>
		public static void processChildren(XmlNode pRootNode, WMIClass pWmiClass)
		{
			System.Collections.IEnumerator children = pRootNode.GetEnumerator();
			
			while(children.MoveNext())
			{
				XmlNode currNode = (XmlNode)children.Current;
				
				if(currNode.Name.Equals(XMLUtil.NODE_HOSTUPDATE))
				{
					addHostUpdate(currNode, pWmiClass);
				}
				else if(currNode.Name.Equals(XMLUtil.NODE_FILEOP))
				{
					addFileOp(currNode, pWmiClass);
				}
				else if(currNode.Name.Equals(XMLUtil.NODE_ROOTPATH))
				{
					pWmiClass.RootPath = currNode.InnerText;						
				}
				else if(currNode.Name.Equals(XMLUtil.NODE_CONNECTTIMEOUT))
				{
					pWmiClass.ConnectTimeout = Int32.Parse(currNode.InnerText);						
				}
				else if(currNode.Name.Equals(XMLUtil.NODE_WORKTIMEOUT))
				{
					pWmiClass.WorkTimeout = Int32.Parse(currNode.InnerText);						
				}
				else if(currNode.Name.Equals(XMLUtil.NODE_HOSTREQKEY))
				{
					pWmiClass.HostRequestKey = currNode.InnerText;						
				}
				else
				{
					if(currNode.HasChildNodes){
						processChildren(currNode, pWmiClass);
                        continue;
                    }
                    
                    // An empty element such as <USER/> has no text node, so it is routed here by
                    // the name of CREDS's parent instead, and under a root such as GETWMI nothing
                    // is stored.
                    switch (pRootNode.ParentNode.Name)
                    {
                        case(XMLUtil.NODE_CREDS):
                            addCredentials(pRootNode, pWmiClass);
                            break;

                        case(XMLUtil.NODE_HOSTREQ):
                            addHostRequests(pRootNode, pWmiClass);
                            break;

                        case(XMLUtil.NODE_CONTOP):
                            addControl(pRootNode, pWmiClass);
                            break;
                    }
				}
			}
		}

		public static void addControl(XmlNode pRootNode, WMIClass pWmiClass)
		{
			switch(pRootNode.Name)
			{
				case(XMLUtil.NODE_CONTOP_ACTION):
					pWmiClass.ControlCode = Int32.Parse(pRootNode.InnerText);
					break;
			}
		}

		/// <summary>
		/// Each call sets one field from the element's full text, and a later element of the same
		/// name overwrites an earlier one.
		/// </summary>
		public static void addCredentials(XmlNode pRootNode, WMIClass pWmiClass)
		{
			switch(pRootNode.Name)
			{
				case(XMLUtil.NODE_CREDS_HOSTID):
					pWmiClass.HostID = pRootNode.InnerText;
					break;

				case(XMLUtil.NODE_CREDS_USER):
					pWmiClass.HostUser = pRootNode.InnerText;
					break;

				case(XMLUtil.NODE_CREDS_PASS):
					pWmiClass.HostPassword = pRootNode.InnerText;
					break;

				case(XMLUtil.NODE_CREDS_DOMAIN):
                    pWmiClass.HostDomain = pRootNode.InnerText;
					break;

				case(XMLUtil.NODE_CREDS_SCOPEPATH):
                    pWmiClass.ScopePath = pRootNode.InnerText;
					break;
			}
		}

		public static void addHostRequests(XmlNode pRootNode, WMIClass pWmiClass)
		{
            // The element's own name becomes the request name and its text the query, so every
            // child of HOSTREQUESTS counts as a request, whatever it is called.
            pWmiClass.addHostRequest(pRootNode.Name, pRootNode.InnerText);
		}

		public static void addFileOp(XmlNode pRootNode, WMIClass pWmiClass)
		{
			FileOpBean currOpBean = new FileOpBean();
 			processFileOpAttributes(pRootNode, currOpBean);

			// add FILEOP to list
			pWmiClass.addfileOperation(currOpBean);
		}

		/// <summary>
		/// Uses the same grandparent routing as processChildren, but only for elements directly
		/// under FILEOP. For &lt;FILEOP&gt;&lt;ACTION&gt;2&lt;/ACTION&gt;&lt;/FILEOP&gt;, the text
		/// 2 arrives with ACTION as pRootNode, whose parent is FILEOP, so FILEAction becomes 2.
		/// Deeper elements are recursed into but never stored.
		/// </summary>
		public static void processFileOpAttributes(XmlNode pRootNode, FileOpBean pOpBean)
		{
			System.Collections.IEnumerator children = pRootNode.GetEnumerator();
			
			while(children.MoveNext())
			{
				XmlNode currNode = (XmlNode)children.Current;
	
				if(currNode.HasChildNodes){
					processFileOpAttributes(currNode, pOpBean);
					continue;
				}
				
				if(pRootNode.ParentNode.Name.Equals(XMLUtil.NODE_FILEOP))
				{
					switch(pRootNode.Name)
					{
						case(XMLUtil.NODE_FILEOP_ACTION):
							pOpBean.FILEAction = Int32.Parse(pRootNode.InnerText);						
							break;
						
						case(XMLUtil.NODE_FILEOP_PATHNAME):
							pOpBean.PathName = pRootNode.InnerText;						
							break;
						
						case(XMLUtil.NODE_FILEOP_FILENAME):
							pOpBean.FileName = pRootNode.InnerText;						
							break;
						
						case(XMLUtil.NODE_FILEOP_DRIVENAME):
							pOpBean.DriveName = pRootNode.InnerText;						
							break;

						case(XMLUtil.NODE_FILEOP_DESTPATHNAME):
							pOpBean.DestPathName = pRootNode.InnerText;						
							break;

						case(XMLUtil.NODE_FILEOP_ISLOCAL):
							// Boolean.Parse accepts only true or false, in any letter case and
							// with surrounding white space, and throws FormatException for
							// anything else.
							pOpBean.IsLocal = Boolean.Parse(pRootNode.InnerText);						
							break;

						case(XMLUtil.NODE_FILEOP_PID):
							pOpBean.ProcessID = pRootNode.InnerText;						
							break;

					}
				}
			}
		}

		public static void addHostUpdate(XmlNode pRootNode, WMIClass pWmiClass)
		{
			WMIUpdateBean currUpdateBean = new WMIUpdateBean();
			processUpdateAttributes(pRootNode, currUpdateBean);

			// add cim update to list
			pWmiClass.addHostUpdate(currUpdateBean);
		}

		public static void processUpdateAttributes(XmlNode pRootNode, WMIUpdateBean pUpdateBean)
		{
			System.Collections.IEnumerator children = pRootNode.GetEnumerator();
			
			while(children.MoveNext())
			{
				XmlNode currNode = (XmlNode)children.Current;

				// Each ATTR element at any depth below HOSTUPDATE becomes a new CIMAttr, added in
				// document order.
				if(currNode.Name.Equals(XMLUtil.NODE_HOSTUPDATE_ATTR))
				{
					CIMAttr currAttr = new CIMAttr();
					processCIMAttributes(currNode, currAttr);

					pUpdateBean.addCimAttr(currAttr);
				}
				else
				{
					if(currNode.HasChildNodes){
						processUpdateAttributes(currNode, pUpdateBean);
						continue;
					}

					// Only elements directly under HOSTUPDATE set the class, method, action and
					// key.
					if(pRootNode.ParentNode.Name.Equals(XMLUtil.NODE_HOSTUPDATE))
					{
						switch(pRootNode.Name)
						{
							case(XMLUtil.NODE_HOSTUPDATE_CIMCLASS):
								pUpdateBean.CIMClass = pRootNode.InnerText;						
								break;
							
							case(XMLUtil.NODE_HOSTUPDATE_CIMMETHOD):
								pUpdateBean.CIMMethod = pRootNode.InnerText;						
								break;
							
							case(XMLUtil.NODE_HOSTUPDATE_ACTION):
								pUpdateBean.CRUDAction = Int32.Parse(pRootNode.InnerText);						
								break;

							case(XMLUtil.NODE_HOSTUPDATE_KEY):
								pUpdateBean.CIMKey = pRootNode.InnerText;						
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// A text node's parent is pRootNode itself. So for
		/// &lt;ATTR&gt;&lt;NAME&gt;Size&lt;/NAME&gt;&lt;/ATTR&gt; the method recurses into NAME and
		/// sets Name to NAME's text, Size.
		/// </summary>
		public static void processCIMAttributes(XmlNode pRootNode, CIMAttr pAttr)
		{
			System.Collections.IEnumerator children = pRootNode.GetEnumerator();
			
			while(children.MoveNext())
			{
				XmlNode currNode = (XmlNode)children.Current;
				if(currNode.HasChildNodes){
					processCIMAttributes(currNode, pAttr);
					continue;
				}
          
				switch(currNode.ParentNode.Name)
				{
					case(XMLUtil.NODE_HOSTUPDATE_ATTR_NAME):
						pAttr.Name = pRootNode.InnerText;
						break;

					case(XMLUtil.NODE_HOSTUPDATE_ATTR_VALUE):
						pAttr.Value = pRootNode.InnerText;					
						break;
						
					case(XMLUtil.NODE_HOSTUPDATE_ATTR_TYPE):
						pAttr.Type = pRootNode.InnerText;
						break;
				}
			}
		}


    }
}
