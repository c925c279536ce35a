/*
 * Parses command-line switches into a lookup, applies create, update and delete requests to WMI
 * instances, and listens for WMI events and prints them. WMIUpdate.processUpdate walks a
 * WMIClass's host requests and routes each WMIUpdateBean by its action to a method that finds or
 * creates instances through a ManagementScope, copies the request's CIMAttr values onto them with
 * processAttributes, and then puts or deletes them. Every action method returns a tagged fragment
 * from createResponse, and the fragments are joined inside a SETWMI element that is stored back on
 * the WMIClass. WMINotification is independent: startFilter connects, subscribes HandleEvent to a
 * WQL event query and blocks until the console gets a line.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Text;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WMIBean
{
    /// <summary>
    /// Command Line Argument processor
    /// </summary>
    public class Arguments
    {
        // The Parameters array contains the command line marameter and value
        // Parameter/Value pair
        private StringDictionary Parameters;

        /// <summary>
        /// Default constructor
        /// </summary>
        public Arguments(string[] Args)
        {
            // StringDictionary stores keys case-insensitively, and every Add below is guarded by
            // ContainsKey, so the first value given for a switch is kept and a repeated switch is
            // ignored rather than throwing.
            Parameters = new StringDictionary();
            // Splits at a leading '-', '--' or '/' and at any '=' or ':'; with a limit of 3 parts,
            // '/param4=happy' gives {"", "param4", "happy"}, '-param1' gives {"", "param1"}, and
            // '/a=b=c' keeps 'b=c' whole as the third part.
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips at most one quote or apostrophe from each end, so '--=nice=--' in single
            // quotes becomes --=nice=--; the lazy group leaves the optional trailing quote to be
            // consumed outside the capture.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Holds a switch read without an enclosed value until the next token shows whether
            // that token is the switch's value or another switch.
            string Parameter = null;
            string[] Parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            foreach (string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:); any other word is a value
                Parts = (Txt.StartsWith("-") || Txt.StartsWith("/")) ? Spliter.Split(Txt, 3) : new string[] { Txt };

                // Only tokens beginning with '-' or '/' are split, so a value such as a:b after a
                // switch stays one part, while a negative number such as -5 is taken as a new
                // switch named 5.
                switch (Parts.Length)
                {
                // Found a value (for the last parameter 
                // found (space separator))
                case 1:
                    // A bare word with no pending switch is dropped.
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[0] =
                                Remover.Replace(Parts[0], "$1");

                            Parameters.Add(Parameter, Parts[0]);
                        }
                        Parameter = null;
                    }
                    // else Error: no parameter waiting for a value (skip)
                    break;

                // Found just a parameter
                case 2:
                    // The last parameter is still waiting. 
                    // With no value, set it to true.
                    if (Parameter != null)
                    {
                        // A switch followed directly by another switch becomes a flag with the
                        // value "true".
                        if (!Parameters.ContainsKey(Parameter)) 
                            Parameters.Add(Parameter, "true");
                    }
                    Parameter = Parts[1];
                    break;

                // Parameter with enclosed value
                case 3:
                    // The last parameter is still waiting. 
                    // With no value, set it to true.
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter)) 
                            Parameters.Add(Parameter, "true");
                    }

                    Parameter = Parts[1];

                    // Remove possible enclosing characters (",')
                    if (!Parameters.ContainsKey(Parameter))
                    {
                        Parts[2] = Remover.Replace(Parts[2], "$1");
                        Parameters.Add(Parameter, Parts[2]);
                    }

                    // Clearing the pending switch means a following bare word is dropped instead
                    // of being taken as this switch's value.
                    Parameter = null;
                    break;
                }
            }
            // In case a parameter is still waiting
            if(Parameter != null)
            {
                // A trailing switch with no value also becomes a flag, so for '-a -b' both a and b
                // map to "true".
                if (!Parameters.ContainsKey(Parameter)) 
                    Parameters.Add(Parameter, "true");
            }
        }
        /// <summary>
        /// Retrieve a parameter value if it exists
        /// </summary>
        /// <param name="Param">Param Name</param>
        /// <returns>Param Value</returns>
        public string this[string Param]
        {
            get
            {
                // Returns null for a switch that was never given, because StringDictionary yields
                // null for a missing key; lookups ignore case.
                return(Parameters[Param]);
            }
        }
    }

    /// <summary>
    /// Every method is static and each request is handled on its own; the three action methods turn
    /// any exception into response text rather than letting it escape.
    /// </summary>
    class WMIUpdate
    {
        /// <summary>
        /// Processes the update against WMI
        /// </summary>
        public static void processUpdate(WMIClass pWMIClass, ManagementScope pMS)
        {
            // Each element of HostRequests is cast to WMIUpdateBean, so any other element type
            // throws InvalidCastException here.
            IEnumerator enumHosts = pWMIClass.HostRequests.GetEnumerator();
            StringBuilder sb = new StringBuilder();
            sb.Append(XMLUtil.buildTag("SETWMI"));

            while(enumHosts.MoveNext())
            {
                WMIUpdateBean wub = (WMIUpdateBean)enumHosts.Current;

                // A CRUDAction matching none of the three constants adds nothing to the response.
                switch(wub.CRUDAction)
                {
                    case WMIUpdateBean.ACTION_UPDATE :
                        sb.Append(updateManagementClass(pWMIClass, wub, pMS));
                        break;
                    case WMIUpdateBean.ACTION_CREATE :
                        sb.Append(createManagementClass(pWMIClass, wub, pMS));
                        break;
                    case WMIUpdateBean.ACTION_DELETE:
                        sb.Append(deleteManagementClass(pWMIClass, wub, pMS));
                        break;
                }
            }
            sb.Append(XMLUtil.buildTag("SETWMI", true));
            // RequestResponse is written once, only after every request has run.
            pWMIClass.RequestResponse = (sb.ToString());
        }
        public static string updateManagementClass(WMIClass pWMIClass,
            WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            // UpdateOnly makes Put fail for an instance that no longer exists instead of creating
            // it again.
            PutOptions options = new PutOptions();
            options.Type = PutType.UpdateOnly;
            try 
            {
                ManagementObjectSearcher mgmtResults = getManagementObject(pMS,
                    pUpdateBean.CIMClass, pUpdateBean.CIMKey);

                // Get() runs the query each time it is called, so the count check and the loop
                // below each query WMI; an empty result returns EC_UPDATEFAIL without changing
                // anything.
                if(mgmtResults.Get().Count==0)
                {
                    return(createResponse(ErrorUtil.EC_UPDATEFAIL,"Key returned no instances to update",
                        "CLASS_" + pUpdateBean.CIMClass));
                }
                // Instances are written one at a time, so if a later Put throws, earlier instances
                // stay updated while the response reports failure.
                foreach (ManagementObject WmiCS in mgmtResults.Get())
                {
                    processAttributes(pUpdateBean, WmiCS);
                    WmiCS.Put(options);
                }
            } catch (Exception e)
            {
                return(createResponse(ErrorUtil.EC_UPDATEFAIL,e.Message,
                    "CLASS_" + pUpdateBean.CIMClass));
            }
            return(createResponse(ErrorUtil.EC_SUCCESS,"",
                "CLASS_" + pUpdateBean.CIMClass));
        }
        public static string createManagementClass(WMIClass pWMIClass,
            WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            ManagementObject mgmtObj = null;
            try 
            {
                // UpdateOrCreate lets Put either store the new instance or overwrite an existing
                // one with the same key.
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                ObjectGetOptions opt = new ObjectGetOptions();
                // The class definition is fetched through the request's scope, and CreateInstance
                // returns an unsaved instance that exists in WMI only after Put.
                ManagementClass srvClass  = new ManagementClass(pMS,
                    new ManagementPath(pUpdateBean.CIMClass), opt);

                mgmtObj = srvClass.CreateInstance();
                processAttributes(pUpdateBean, mgmtObj, pMS);
                mgmtObj.Put(options);
            }
            catch (Exception e)
            {
                if((e.Message != null) && (e.Message.ToLower().IndexOf("generic") > -1))
                    return(createResponse(ErrorUtil.EC_SUCCESS,"",
                        "CLASS_" + pUpdateBean.CIMClass));
                else
                    return(createResponse(ErrorUtil.EC_UPDATEFAIL,e.Message,
                        "CLASS_" + pUpdateBean.CIMClass));
            }
            return(createResponse(ErrorUtil.EC_SUCCESS,"",
                "CLASS_" + pUpdateBean.CIMClass));
        }
        public static string deleteManagementClass(WMIClass pWMIClass,
            WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            try 
            {
                // Key matching works as for updates, so a blank key selects, and then deletes,
                // every instance of the class.
                ManagementObjectSearcher mgmtResults = getManagementObject(pMS,
                    pUpdateBean.CIMClass, pUpdateBean.CIMKey);

                if(mgmtResults.Get().Count==0)
                {
                    return(createResponse(ErrorUtil.EC_DELETEFAIL,"Key returned no instances to delete",
                        "CLASS_" + pUpdateBean.CIMClass));
                }
                foreach (ManagementObject WmiCS in mgmtResults.Get())
                {
                    WmiCS.Delete();
                }
            } catch (Exception e)
            {
                return(createResponse(ErrorUtil.EC_UPDATEFAIL,e.Message,
                    "CLASS_" + pUpdateBean.CIMClass));
            }
            return(createResponse(ErrorUtil.EC_SUCCESS,pUpdateBean.CIMKey,
                "CLASS_" + pUpdateBean.CIMClass));
        }
        public static void processAttributes(WMIUpdateBean pUpdateBean,
            ManagementObject pMgmtObj)
        {
            // Used by updates, which pass a null scope.
            processAttributes(pUpdateBean, pMgmtObj, null);
        }
        public static void processAttributes(WMIUpdateBean pUpdateBean,
            ManagementObject pMgmtObj, ManagementScope pMS)
        {
            IEnumerator enumAttributes = pUpdateBean.CIMAttributes.GetEnumerator();
            
            while(enumAttributes.MoveNext())
            {
                CIMAttr attr = (CIMAttr)enumAttributes.Current;

                // Only a Type exactly equal to MSiSCSIInitiator_TargetLoginOptions is treated as
                // an embedded object; a null or any other Type sets the named property to the
                // value as a string.
                if((attr.Type != null) && 
                    (attr.Type.Equals("MSiSCSIInitiator_TargetLoginOptions")))
                {
                    processMSiSCSIInitiator(pMgmtObj, attr, pMS);
                }
                else
                {
                    pMgmtObj[attr.Name] = getTypeObject(attr);
                }
            }
        }
        private static void processMSiSCSIInitiator(ManagementObject pMgmtObj,
            CIMAttr pAttr, ManagementScope pMS)
        {
            // Value holds pairs such as Username=ab,Password=cd, and each pair becomes a property
            // of a new embedded instance.
            Hashtable innerVals = processInnerValues(pAttr.Value);
            IEnumerator enumValues = innerVals.Keys.GetEnumerator();
            // The scope path names no server, so it binds to the local machine's root\wmi
            // namespace, whatever scope the request used.
            ManagementClass mgClass = new ManagementClass(@"\root\wmi", 
                "MSiSCSIInitiator_TargetLoginOptions", new ObjectGetOptions());

            // The instance is never put by itself; it is saved only as the LoginOptions value of
            // the outer object when the caller calls Put.
            ManagementObject mgObject = mgClass.CreateInstance();

            while(enumValues.MoveNext())
            {
                string obName = (string)enumValues.Current;

                switch(obName)
                    {
                        // Username and Password are set as arrays of character codes, and every
                        // other key is set as its raw string.
                        case "Username":
                            mgObject["Username"] = convertToIntArray(
                                (string)innerVals[obName]);
                            break;
                        case "Password":
                            mgObject["Password"] = convertToIntArray(
                                (string)innerVals[obName]);
                            break;
                        default:
                            mgObject[obName] = (string)innerVals[obName];
                            break;
                    }
            }
            pMgmtObj["LoginOptions"] = mgObject;
        }
        /// <summary>
        /// Widens each UTF-16 code unit to a uint, so "ab" becomes {97, 98}; an empty string gives
        /// an empty array, and null throws on ToCharArray.
        /// </summary>
        public static Array convertToIntArray(string pValue)
        {
            char[] pvalues = pValue.ToCharArray();
            uint[] uiparray = new uint[pvalues.Length];
            for(int i = 0; i < pvalues.Length; i++)
            {
                uiparray[i] = pvalues[i];
            }
            return(uiparray);
        }
        /// <summary>
        /// Splits first on commas and then splits each part at its first '=', so "A=1,B=x=y" maps A
        /// to "1" and B to "x=y"; a value cannot contain a comma.
        /// </summary>
        public static Hashtable processInnerValues(string pValues)
        {
            Hashtable innerVals = new Hashtable();

            // A null input yields an empty table, so no properties are set.
            if(pValues != null)
            {
                string[] values;
                // The no-comma branch gives the same result as the loop would for a single pair.
                if (pValues.IndexOf(",") > -1)
                {
                    string[] vals = pValues.Split(new char[]{','});
                    foreach(string aLine in vals)
                    {
                        values = aLine.Split(new char[]{'='}, 2);
                        // A part without '=' has no second element and throws
                        // IndexOutOfRangeException, and a repeated key makes Hashtable.Add throw
                        // ArgumentException.
                        innerVals.Add(values[0], values[1]);
                    }
                }
                else
                {
                    string[] vals = pValues.Split(new char[]{'='}, 2);
                    innerVals.Add(vals[0], vals[1]);
                }
            }
            return(innerVals);
        }
        /// <summary>
        /// Given a wmi scope, class, and key - this methods retrieves the ManagementObject
        /// passed in.
        /// </summary>
        private static ManagementObjectSearcher getManagementObject(ManagementScope pScope,
            string pClass, string pKey)
        {
            SelectQuery query = new SelectQuery();

            // A null or blank key selects every instance of the class.
            if((pKey == null) || (pKey.Trim().Length == 0))
            {
                query.QueryString = String.Format("SELECT * FROM {0}", pClass);
            }
            else
            {
                // The key is used verbatim as a WQL condition, so class Win32_Service with key
                // Name='x' gives SELECT * FROM Win32_Service WHERE Name='x'.
                query.QueryString = String.Format("SELECT * FROM {0} WHERE {1}",
                    pClass, pKey);
            }

            // The searcher runs no query until its Get() is called.
            ManagementObjectSearcher mgResults = new ManagementObjectSearcher(pScope, query);

            return(mgResults);
        }
        /// <summary>
        /// wash the value being passed into the attribute and return
        /// a suitable object
        /// </summary>
        public static string getTypeObject(CIMAttr pAttr)
        {
            // Appending "" turns a null Value into an empty string, so a property is always set
            // from a string and never from null.
            return(pAttr.Value + "");
        }
        public static string createResponse(int pResponseCode, string pMessage,
            string pClass)
        {
            // Passes no query, so error responses from this overload carry no QUERY element.
            return (createResponse(pResponseCode,pMessage,pClass,null));
        }
        public static string createResponse(int pResponseCode, string pMessage,
            string pClass, string pQuery)
        {
            StringBuilder sb = new StringBuilder();
            // pClass names the outer element, which callers build as CLASS_ plus the WMI class
            // name, so each request's result is wrapped in its own element.
            sb.Append(XMLUtil.buildTag(pClass) + "\n");

            // Success writes an empty SUCCESS element and leaves out the message.
            if (pResponseCode == ErrorUtil.EC_SUCCESS)
            {
                sb.Append(XMLUtil.buildTag("SUCCESS"));
                sb.Append(XMLUtil.buildTag("SUCCESS", true) + "\n");
            }
            else
            {
                sb.Append(XMLUtil.buildTag("ERROR") + "\n");
                sb.Append(XMLUtil.buildTag("CODE"));
                sb.Append(pResponseCode);
                sb.Append(XMLUtil.buildTag("CODE", true) + "\n");
                sb.Append(XMLUtil.buildTag("MESSAGE"));
                // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with entities,
                // so exception text cannot break the surrounding markup.
                sb.Append(System.Security.SecurityElement.Escape(pMessage));
                sb.Append(XMLUtil.buildTag("MESSAGE", true) + "\n");
                if(pQuery != null)
                {
                    sb.Append(XMLUtil.buildTag("QUERY"));
                    sb.Append(System.Security.SecurityElement.Escape(pQuery));
                    sb.Append(XMLUtil.buildTag("QUERY", true) + "\n");
                }
                sb.Append(XMLUtil.buildTag("ERROR", true) + "\n");
            }
            sb.Append(XMLUtil.buildTag(pClass, true) + "\n");
            return(sb.ToString());
        }
    }

    /// <summary>
    /// Console subscriber to WMI events: the two properties choose the namespace and the query, and
    /// startFilter runs the whole session.
    /// </summary>
    class WMINotification
    {
        /// <summary>
        /// EventNamespace property.
        /// </summary>
        public string EventNamespace
        {
            get { return eventNamespace; }
            set { eventNamespace = value; }
        }
        /// <summary>
        /// EventFilter property.
        /// </summary>
        public string EventFilter
        {
            get { return eventFilter; }
            set { eventFilter = value; }
        }
        /// <summary>
        /// Blocks the calling thread for the whole session: it prompts for a WQL event query, which
        /// overwrites any EventFilter set earlier, then connects, starts the watcher, and waits for
        /// a line of input before stopping it.
        /// </summary>
        public void startFilter(string pUser, string pPassword, 
            string pHost, string pDomain)
        {
            // Get event filter.
            Console.WriteLine("Enter the Notification Filter and hit enter:");
            EventFilter = Console.ReadLine();

            // A null EventNamespace falls back to root\CIMV2; the namespace is appended straight
            // after the host, so it must begin with a backslash.
            string baseEventNamespace = ((EventNamespace==null)?"\\root\\CIMV2":EventNamespace);

            try
            {
                // Set up the event listener.
                // This delegate will be invoked whenever an event arrives
                // which matches the associated WMI query.
                ConnectionOptions options = new ConnectionOptions();
                options.Username = pUser;
                options.Password = pPassword;
                // The NTLM authority uses the domain when one is given and otherwise the host
                // name, which selects an account local to that host.
                options.Authority = "ntlmdomain:" + (pDomain==null?pHost:pDomain);

                // DEBUG starts true and nothing in this class changes it, so the full scope path
                // is always printed.
                if(DEBUG)
                    Console.WriteLine(@"\\" + pHost + baseEventNamespace);

                ManagementScope ms = null;
                try 
                {
                    ms = new ManagementScope(@"\\" + pHost + baseEventNamespace, options);
                    ms.Connect();
                } 
                catch (Exception) 
                {
                    // The retry uses default ConnectionOptions, which means the current process
                    // identity; if this Connect also fails, the outer catch prints the exception
                    // and no watcher is created.
                    Console.WriteLine("Credentials failed, trying local credentials");
                    ms = new ManagementScope(@"\\" + pHost + baseEventNamespace, new ConnectionOptions());
                    ms.Connect();
                }

                Console.WriteLine("USING FILTER: " + EventFilter + "\n");

                // An invalid query is not rejected here; its error surfaces from Start, and the
                // outer catch reports it.
                watcher = new ManagementEventWatcher(
                    ms, new WqlEventQuery(EventFilter)
                    );

                // HandleEvent runs on a thread the watcher supplies, so it can print while the
                // main thread waits below.
                watcher.EventArrived +=
                    new EventArrivedEventHandler(HandleEvent);
              
                // Start listening for events.
                watcher.Start();
                
                // Do something while waiting for events.
                System.Console.WriteLine("Waiting for an event on {0} " 
                    + "[hit <any key> to exit]...", pHost);
              
                // Despite the prompt, only Enter ends the wait, because ReadLine needs a full
                // line; Stop then cancels the subscription.
                Console.ReadLine();
                watcher.Stop();
            }
            // Catch .NET exceptions.
            catch (Exception e)
            {
                // Any failure, including both connection attempts failing, ends the session here
                // with a printed message rather than an exception.
                Console.WriteLine("Management exception: " + e);
            }
        }
        /// <summary>
        /// Execution logic for when an event arrives.
        /// </summary>
        public void HandleEvent(object sender, EventArrivedEventArgs e)
        {
            Console.WriteLine("\nNew Event Arrived.....");
            ManagementEventWatcher childWatcher = (ManagementEventWatcher)sender;

            // The new event object contains the event content; such content
            // is stored in properties. Properties can be enumerated through
            // the Properties property.
            PropertyData currentProperty = null;
            try
            {
                // Intrinsic events such as __InstanceCreationEvent carry the affected instance in
                // TargetInstance; other events lack it, and the catch leaves currentProperty null
                // so that only the top-level properties print.
                currentProperty = e.NewEvent.Properties["TargetInstance"];
            }
            catch (ManagementException)
            {
                // WMI throws where the event has no such property
            }

            if (currentProperty != null)
            {
                // The embedded instance's properties are printed first, then every property of the
                // event itself, which includes TargetInstance again.
                ManagementBaseObject EmbedObject = currentProperty.Value as ManagementBaseObject;
                
                IEnumerator em = EmbedObject.Properties.GetEnumerator();

                while(em.MoveNext())
                {
                    PropertyData temp = (PropertyData)em.Current;
                    Console.WriteLine(temp.Name + "=" + temp.Value);
                }
            }
            PropertyDataCollection col = e.NewEvent.Properties;
            IEnumerator em1 = col.GetEnumerator();
            while(em1.MoveNext())
            {
                PropertyData temp1 = (PropertyData)em1.Current;
                Console.WriteLine(temp1.Name + "=" + temp1.Value);
            }
        }
        private bool DEBUG = true;
        /// <summary>
        /// Stays null until set, and startFilter then uses root\CIMV2.
        /// </summary>
        private string eventNamespace;
        private string eventFilter;

        /// <summary>
        /// Replaced by each startFilter call.
        /// </summary>
        ManagementEventWatcher watcher;
    }
}
