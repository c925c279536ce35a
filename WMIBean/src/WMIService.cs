/*
 * Carries out a parsed client request against a remote host's WMI: it queries classes into an XML
 * response, applies updates, hands off file commands, or shuts the machine down. processCommand
 * wraps the whole command in a timed worker whose limit is the connect and work timeouts combined.
 * Inside it, each operation opens its connection through a second timed worker limited to the
 * connect timeout. Results and failures are not thrown but written back onto the shared WMIClass
 * as RequestResponse, ErrorCode and ErrorMsg.
 */
using System;
using System.Management;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security;

namespace WMIBean
{
    class WMIService
    {
        /// <summary>
        /// Control Power Off Values.
        /// </summary>
        const int Logoff = 0;
        const int Shutdown = 1;
        const int Reboot = 2;
        const int ForceLogOff = 4;
        /// <summary>
        /// ForceReboot is ForceLogOff plus Reboot (4 + 2) and ForcePowerDown is ForceLogOff plus
        /// PowerDown (4 + 8). These are the flag values passed to Win32Shutdown.
        /// </summary>
        const int ForceReboot = 6;
        const int PowerDown = 8;
        const int ForcePowerDown = 12;

        /// <summary>
        /// Response building variables
        /// </summary>
        private const String INSTANCE_NODE = "<INSTANCE_";
        /// <summary>
        /// Building blocks for the result elements: a class element wraps one request's results and
        /// an instance element wraps each object found. CLOSE_NODER adds a newline after the
        /// closing bracket.
        /// </summary>
        private const String CLASS_NODE = "<CLASS_";
        private const String CINSTANCE_NODE = "</INSTANCE_";
        private const String CCLASS_NODE = "</CLASS_";
        private const String CLOSE_NODER = ">\n";
        private const String CLOSE_NODE = ">";
        private const String OPEN_NODE = "<";
        private const String COPEN_NODE = "</";

        /// <summary>
        /// Select what DoWorkWithTimeouts.DoWork does: open a connection, or run the whole client
        /// command.
        /// </summary>
        private const int CommandTypeCreds = 0;
        private const int CommandTypeCommand = 1;

        public static void processCommand(WMIClass pWMIClass)
        {
            // Seconds are turned into milliseconds and summed, so ConnectTimeout 10 and
            // WorkTimeout 20 allow 30000 ms. A sum of 0 runs the command inline with no limit.
            DoWorkWithTimeouts lDoWork = new DoWorkWithTimeouts(pWMIClass, pWMIClass.ConnectTimeout * 1000 + pWMIClass.WorkTimeout * 1000);
            lDoWork.Start();
        }

        /// <summary>
        /// The command received was filled into the client command enumeration.
        /// This will return back no matter if it was  a Get, Set, File, or Control.
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static String getCommandString(WMIClass pWMIClass)
        {
            switch (pWMIClass.ClientCommand)
            {
                case XMLUtil.GETWMI:
                    return "GETWMI";
                case XMLUtil.SETWMI:
                    return "SETWMI";
                case XMLUtil.FILEOP:
                    return "FILE";
                case XMLUtil.CONTROLOP:
                    return "CONTROL";
            }
            // Any other command value reports UNKNOWN.
            return "UNKNOWN";
        }

        /// <summary>
        /// The command received from the client was 
        /// invalid and can not be processed. This is not a
        /// parse error of the XML.
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static void invalidCommand(WMIClass pWMIClass)
        {
            pWMIClass.ErrorMsg = "Invalid command tag specified.";
            pWMIClass.ErrorCode = ErrorUtil.EC_INVCOMMAND;
        }

        public static ManagementScope connectToHost(WMIClass pWMIClass)
        {
            // Connects without credentials. A null scope with the error code still at success
            // means the worker never finished, for example because the wait timed out, so the
            // timeout code is set here. Errors the worker already recorded are kept.
            DoWorkWithTimeouts lDoWork = new DoWorkWithTimeouts(pWMIClass, false, pWMIClass.ConnectTimeout * 1000);
            lDoWork.Start();
            if (lDoWork.ManagementScope == null && pWMIClass.ErrorCode == ErrorUtil.EC_SUCCESS)
            {
                pWMIClass.ErrorCode = ErrorUtil.EC_TIMEOUT;
                pWMIClass.ErrorMsg = "Host did not connect in set time. Timeout was enforced";
            }
            return lDoWork.ManagementScope;
        }

        public static ManagementScope connectToHostWithCreds(WMIClass pWMIClass, bool pRetryWithoutCreds)
        {
            // pRetryWithoutCreds becomes the worker's usecreds flag. True logs in with the host
            // user and, on failures other than COMException, retries with default
            // ConnectionOptions. False skips credentials altogether, the same as connectToHost.
            DoWorkWithTimeouts lDoWork = new DoWorkWithTimeouts(pWMIClass, pRetryWithoutCreds, pWMIClass.ConnectTimeout * 1000);
            lDoWork.Start();
            if (lDoWork.ManagementScope == null && pWMIClass.ErrorCode == ErrorUtil.EC_SUCCESS)
            {
                pWMIClass.ErrorCode = ErrorUtil.EC_TIMEOUT;
                pWMIClass.ErrorMsg = "Host did not connect in set time. Timeout was enforced";
            }
            return lDoWork.ManagementScope;
        }

        /// <summary>
        /// Provides the ability to allow a client to interact with WMI Classes. 
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static void setWMI(WMIClass pWMIClass)
        {
            try
            {
                ManagementScope lMS;
                // When no scope is obtained, this returns with the connect error already on
                // pWMIClass. Otherwise processUpdate writes the SETWMI response.
                lMS = connectToHostWithCreds(pWMIClass, true);
                
                //connect to the system                        
                if (lMS == null)
                    return;
                WMIUpdate.processUpdate(pWMIClass, lMS);
            }
            //catch any error that was not thought of at this time.
            catch (Exception e)
            {
                // Failures outside processUpdate's own per-request handling land here and replace
                // the error code.
                pWMIClass.ErrorCode = ErrorUtil.getErrorCode(e);
                pWMIClass.ErrorMsg = e.Message;
            }
        }

        /// <summary>
        /// Official GET method that queries the requested WMI classes
        /// and builds the XML response.
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static void getWMI(WMIClass pWMIClass)
        {
            // Collects the whole response, which is assigned to RequestResponse only at the end.
            // The early return below on a failed connection therefore leaves RequestResponse
            // unchanged.
            StringBuilder lResult = new StringBuilder();
            String lClassName = null;

            lResult.Append(XMLUtil.buildTag("GETWMI"));
            try
            {
                ManagementScope lMS;
                //connect to the system                        
                lMS = connectToHostWithCreds(pWMIClass, true);
                
                if (lMS == null)
                    return;

                // For GETWMI each request is a Hashtable, and only the entry its enumerator yields
                // first is read. Its key names the result element and its value is the WQL query.
                // For example, key OS with SELECT * FROM Win32_OperatingSystem gives CLASS_OS
                // holding INSTANCE_OS1, INSTANCE_OS2 and so on.
                IEnumerator items = pWMIClass.HostRequests.GetEnumerator();
                while (items.MoveNext())
                {
                    StringBuilder lbuf = new StringBuilder();
                    //Hash that is containing the class queried for
                    Hashtable lHashTable = (Hashtable)items.Current;
                    IDictionaryEnumerator item = lHashTable.GetEnumerator();
                    //move the first object
                    item.MoveNext();
                    try
                    {
                        //query for the class.
                        lClassName = item.Value.ToString();
                        // The query text is also kept in lClassName so the error block below can
                        // report it.
                        ObjectQuery query = new ObjectQuery(item.Value.ToString());
                        ManagementObjectSearcher lMgmtObjs = new ManagementObjectSearcher(lMS, query);


                        // Get() runs the query: once here for the count and again for the loop. A
                        // query with no results adds nothing for this request.
                        if (lMgmtObjs.Get().Count > 0)
                        {
                            lbuf.Append(CLASS_NODE + item.Key.ToString() + CLOSE_NODER);
                            int lCounter = 0;
                            foreach (ManagementObject lInstance in lMgmtObjs.Get())
                            {
                                lCounter++;
                                String lField = item.Key.ToString() + lCounter;
                                lbuf.Append(INSTANCE_NODE + lField + CLOSE_NODER);
                                foreach (System.Management.PropertyData data in lInstance.Properties)
                                {
                                    // Embedded objects are written as nested OBJECT_ elements by
                                    // getNestedObject.
                                    if (data.Value != null && data.Value is ManagementBaseObject)
                                    {
                                        lbuf.Append("<" + data.Name + ">" + getNestedObject((ManagementBaseObject) data.Value) + COPEN_NODE + data.Name + CLOSE_NODER);
                                    }
                                    else if (data.Value != null && data.IsArray)
                                    {
                                        // An array value becomes one element. Scalars are escaped
                                        // and joined with commas, so {1,2,3} gives 1,2,3, and each
                                        // embedded object in it is written as its own nested
                                        // element inside. An empty array gives an empty element.
                                        Array am = (Array)data.Value;
                                        String lNestedStr = "";
                                        if (am.Length > 0)
                                        {
                                            for (int i = 0; i < am.Length; i++)
                                            {
                                                if (am.GetValue(i) != null && am.GetValue(i) is ManagementBaseObject)
                                                {
                                                    String lNam = getNestedObject((ManagementBaseObject)am.GetValue(i));
                                                    lNestedStr = lNestedStr + "<" + data.Name + ">" + lNam + COPEN_NODE + data.Name + CLOSE_NODER;
                                                }
                                                else
                                                {
                                                    if (i == 0)
                                                        lNestedStr = lNestedStr + SecurityElement.Escape(am.GetValue(i) + "");
                                                    else
                                                        lNestedStr = lNestedStr + "," + SecurityElement.Escape(am.GetValue(i) + "");
                                                }
                                            }
                                        }
                                        else
                                            lNestedStr = "";
                                        lbuf.Append("<" + data.Name + ">" + lNestedStr.ToString() + COPEN_NODE + data.Name + CLOSE_NODER);
                                    }
                                    else
                                    {
                                        // Properties with a null value are left out of the
                                        // instance here, unlike in getNestedObject.
                                        if (data.Value != null)
                                        {
                                            lbuf.Append("<" + data.Name + ">" + SecurityElement.Escape(data.Value.ToString()) + COPEN_NODE + data.Name + CLOSE_NODER);
                                        }
                                    }
                                }//data properties
                                
                                lbuf.Append(CINSTANCE_NODE + lField + CLOSE_NODER);

                                lInstance.Dispose();
                            } //end query
                            
                            if (lbuf.Length > 0)
                            {
                                lbuf.Append(CCLASS_NODE + item.Key.ToString() + CLOSE_NODER);
                                lResult.Append(lbuf.ToString());
                            }
                        } //end if statement

                        lMgmtObjs.Dispose();
                        lbuf = null;
                        item = null;
                        lHashTable = null;
                        query = null;
                    }
                    catch (Exception e)
                    {
                        // A failure in one request becomes an EC_INVCIMTABLE error block under
                        // that request's CLASS_ element, carrying the query text. The loop then
                        // goes on to the next request.
                        lResult.Append(WMIUpdate.createResponse(ErrorUtil.EC_INVCIMTABLE, e.Message, "CLASS_" + item.Key.ToString(), lClassName));
                    }
                }
            }
            //catch any error that was not thought of at this time.
            catch (Exception e)
            {
                // Errors outside a single request, such as a request that is not a Hashtable, go
                // onto pWMIClass. The closing tag is still added.
                pWMIClass.ErrorCode = ErrorUtil.getErrorCode(e);
                pWMIClass.ErrorMsg = e.Message;
            }

            lResult.Append(XMLUtil.buildTag("GETWMI", true));
            pWMIClass.RequestResponse = lResult.ToString();
            lResult = null;
            lClassName = null;
            GC.Collect();
        }

        /// <summary>
        /// Writes every property of an embedded object between OBJECT_ tags named from the object's
        /// ToString. Arrays are comma-joined and escaped as one string, and nulls give empty
        /// elements. Other values, embedded objects included, are written as their escaped string
        /// form with no further nesting.
        /// </summary>
        public static String getNestedObject(ManagementBaseObject obj)
        {
            StringBuilder lBuf = new StringBuilder();
            lBuf.Append("<OBJECT_" + obj.ToString() + CLOSE_NODER);

            foreach(PropertyData data in obj.Properties)
            {
                if (data.Value != null && data.IsArray)
                {
                    Array am = (Array)data.Value;
                    String lNestedStr = "";
                    if (am.Length > 0)
                    {
                        for (int i = 0; i < am.Length; i++)
                        {
                            if (i == 0)
                                lNestedStr = lNestedStr + am.GetValue(i);
                            else
                                lNestedStr = lNestedStr + "," + am.GetValue(i);
                        }
                    }
                    else
                        lNestedStr = "";
                    lBuf.Append("<" + data.Name + ">" + SecurityElement.Escape(lNestedStr.ToString()) + COPEN_NODE + data.Name + CLOSE_NODER);
                }
                else
                {
                    lBuf.Append("<" + data.Name + ">" + SecurityElement.Escape(data.Value + "") + COPEN_NODE + data.Name + CLOSE_NODER);
                }
            }
            lBuf.Append("</OBJECT_" + obj.ToString() +  CLOSE_NODER);
            return lBuf.ToString();
        }

        /// <summary>
        /// Official METHOD to control the client machine when requested by driver.
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static void controlOperation(WMIClass pWMIClass)
        {
            try
            {
                ManagementScope lMS;
                lMS = connectToHostWithCreds(pWMIClass, true);

                if (lMS == null)
                    return;

                // Shutdown acts on every Win32_OperatingSystem instance the host returns, each
                // called with the control code and a second argument of 0.
                SelectQuery lQuery = new SelectQuery("SELECT * FROM win32_operatingsystem");
                ManagementObjectSearcher query = new ManagementObjectSearcher(lMS, lQuery);
                // Only the seven codes above are accepted. Any other, such as 3, is reported as an
                // invalid command without calling the host.
                switch (pWMIClass.ControlCode)
                {
                    case Logoff:
                    case Shutdown:
                    case Reboot:
                    case ForceLogOff:
                    case ForceReboot:
                    case PowerDown:
                    case ForcePowerDown:
                        object[] parameters = new object[] { pWMIClass.ControlCode, 0 };
                        foreach (ManagementObject lInstance in query.Get())
                        {
                            lInstance.InvokeMethod("Win32Shutdown", parameters);
                        }
                        break;
                    default:
                        pWMIClass.ErrorCode = ErrorUtil.EC_INVCOMMAND;
                        pWMIClass.ErrorMsg = "Control code was not a valid number.";
                        break;
                }
            }
            catch (Exception e)
            {
                pWMIClass.ErrorCode = ErrorUtil.getErrorCode(e);
                pWMIClass.ErrorMsg = e.Message;
            }
        }

        /// <summary>
        /// Worker that runs either a connection attempt or a whole client command under
        /// TimeoutOperation's limit. The constructor chosen fixes which, and the connection result
        /// is read from ManagementScope after Start.
        /// </summary>
        private class DoWorkWithTimeouts : TimeoutOperation
        {
            #region properties
            public ManagementScope ManagementScope
            {
                get { return ms;}
            }
            public WMIClass WMIClass
            {
                get { return wmiclass;}
            }
            #endregion

            private WMIClass wmiclass = null;
            /// <summary>
            /// Used only in connection mode: true logs in with the host user and allows the
            /// fallback, while false connects without credentials.
            /// </summary>
            private bool usecreds = true;
            private ManagementScope ms = null;
            private int workCommand = CommandTypeCreds;
            /// <summary>
            /// Dispatches on ClientCommand. Each handler reports through pWMIClass, and an unknown
            /// command gets the invalid-command error.
            /// </summary>
            public void processWorkCommand()
            {
                switch (wmiclass.ClientCommand)
                {
                    case XMLUtil.GETWMI:
                        WMIService.getWMI(wmiclass);
                        break;
                    case XMLUtil.SETWMI:
                        WMIService.setWMI(wmiclass);
                        break;
                    case XMLUtil.FILEOP:
                        FileService.processCommands(wmiclass);
                        break;
                    case XMLUtil.CONTROLOP:
                        WMIService.controlOperation(wmiclass);
                        break;
                    default:
                        WMIService.invalidCommand(wmiclass);
                        break;
                }
            }

            public ManagementScope connectedWithoutCreds()
            {
                ConnectionOptions lConOptions = new ConnectionOptions();

                // Uses default ConnectionOptions, so no user name or password is supplied.
                // ScopePath is appended as is, so HostID srv1 with ScopePath \root\cimv2 gives
                // \\srv1\root\cimv2. Connect errors propagate to DoWork.
                ManagementScope lMS = new ManagementScope("\\\\" + wmiclass.HostID + wmiclass.ScopePath, lConOptions);
                lMS.Connect();
                return lMS;
            }

            public ManagementScope connectedWithCreds()
            {
                ConnectionOptions lConOptions = new ConnectionOptions();
                lConOptions.Username = wmiclass.HostDomain != null ? wmiclass.HostDomain + "\\" + wmiclass.HostUser : wmiclass.HostUser;
                lConOptions.Password = wmiclass.HostPassword;

                ManagementScope lMS = new ManagementScope("\\\\" + wmiclass.HostID + wmiclass.ScopePath, lConOptions);
                try
                {
                    lMS.Connect();
                }
                catch (COMException e)
                {
                    // COM failures are recorded on pWMIClass and return null with no retry.
                    // connectToHostWithCreds then reports them as they are.
                    wmiclass.ErrorCode = ErrorUtil.getErrorCode(e);
                    wmiclass.ErrorMsg = e.Message;
                    return null;
                }
                catch (Exception e)
                {
                    // Other failures retry without credentials when usecreds is set, and that
                    // retry's own exceptions reach DoWork.
                    if (usecreds)
                    {
                        return connectedWithoutCreds();
                    }
                    else
                    {
                        wmiclass.ErrorCode = ErrorUtil.getErrorCode(e);
                        wmiclass.ErrorMsg = e.Message;
                    }
                }
                return lMS;

            }

            /// <summary>
            /// Command mode, used by processCommand.
            /// </summary>
            public DoWorkWithTimeouts(WMIClass wmiclass, int timeoutMiliseconds)
                : base(timeoutMiliseconds)
            {
                this.wmiclass = wmiclass;
                workCommand = CommandTypeCommand;
            }

            /// <summary>
            /// Connection mode, where usecreds picks whether credentials are tried first.
            /// </summary>
            public DoWorkWithTimeouts(WMIClass wmiclass, bool usecreds, int timeoutMiliseconds)
                : base(timeoutMiliseconds)
            {
                this.wmiclass = wmiclass;
                this.usecreds = usecreds;
                workCommand = CommandTypeCreds;
            }

    	    /// <summary>
    	    /// Any exception reaching here, whatever its cause, is recorded on pWMIClass as
    	    /// EC_TIMEOUT with its message.
    	    /// </summary>
    	    protected override void DoWork()
	        {
                try
                {
                    if (workCommand == CommandTypeCreds)
                    {
                        if (usecreds)
                            ms = connectedWithCreds();
                        else
                            ms = connectedWithoutCreds();
                    }
                    else
                    {
                        processWorkCommand();
                    }
                }catch(Exception e)
                {
                    error = e.Message;
                    wmiclass.ErrorCode = ErrorUtil.EC_TIMEOUT;
                    wmiclass.ErrorMsg = e.Message;
                }
	        }
        }

    }
}
