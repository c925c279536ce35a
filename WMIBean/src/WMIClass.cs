/*
 * Carries one request through parsing and processing. XMLUtil fills in the host, credentials,
 * timeouts and request list, and the services read them and write back either RequestResponse or
 * ErrorCode with ErrorMsg. Because ErrorCode starts at EC_SUCCESS, later steps can tell whether an
 * earlier one has already failed.
 */
using System;
using System.Collections;
using System.Xml;

namespace WMIBean
{
	/// <summary>
	/// WMIClass holds one client request as XMLUtil parses it: the host and its
	/// credentials, the command and its requests, and the response or error.
	/// </summary>
	class WMIClass
	{
		private int errorCode = ErrorUtil.EC_SUCCESS;
		private String errorMsg = null;
		private String requestResponse = null;
		/// <summary>
		/// Zero matches none of XMLUtil's command numbers, which start at 1, so it stays 0 when the
		/// root element is not recognised.
		/// </summary>
		private int clientCommand = 0;
		private XmlDocument clientXML = null;
		private String rootPath = null;
		/// <summary>
		/// The C# literal is \root\CIMV2, and a SCOPEPATH element under CREDS replaces it.
		/// </summary>
		private String scopePath = "\\root\\CIMV2";
		private int connectTimeout = 0;
		private int workTimeout = 0;
		private String hostRequestKey = null;
		private String hostID = null;
		private String hostUser = null;
		private String hostPassword = null;
		private String hostDomain = null;
		private int controlCode = 0;
		private ArrayList hostRequests = new ArrayList();

		public int ErrorCode
		{
			get {	return errorCode;	}
			set {	errorCode = value;	}
		}
		public String ErrorMsg
		{
			get {	return errorMsg;	}
			set {	errorMsg = value;	}
		}
		public String RequestResponse
		{
			get {	return requestResponse;	}
			set {	requestResponse = value;	}
		}
		public int ClientCommand
		{
			get {	return clientCommand;	}
			set {	clientCommand = value;	}
		}
		public XmlDocument ClientXML
		{
			get {	return clientXML;	}
			set {	clientXML = value;	}
		}
		public String RootPath
		{
			get {	return rootPath;	}
			set {	rootPath = value;	}
		}
		public String ScopePath
		{
			get {	return scopePath;	}
			set {	scopePath = value;	}
		}
		public int ConnectTimeout
		{
			get {	return connectTimeout;	}
			set {	connectTimeout = value;	}
		}
		public int WorkTimeout
		{
			get {	return workTimeout;	}
			set {	workTimeout = value;	}
		}
		public String HostRequestKey
		{
			get {	return hostRequestKey;	}
			set {	hostRequestKey = value;	}
		}
		public String HostID
		{
			get {	return hostID;	}
			set {	hostID = value;	}
		}
		public String HostUser
		{
			get {	return hostUser;	}
			set {	hostUser = value;	}
		}
		public String HostPassword
		{
			get {	return hostPassword;	}
			set {	hostPassword = value;	}
		}
		public String HostDomain
		{
			get {	return hostDomain;	}
			set {	hostDomain = value;	}
		}
		public int ControlCode
		{
			get {	return controlCode;	}
			set {	controlCode = value;	}
		}
		/// <summary>
		/// In request order: a one-entry Hashtable (request name to query) per
		/// GETWMI request, a WMIUpdateBean per HOSTUPDATE, a FileOpBean per FILEOP.
		/// </summary>
		public ArrayList HostRequests
		{
			// The live list is returned, so callers see and may change its entries, and there is
			// no setter to swap it.
			get {	return hostRequests;	}
		}
		public void addHostRequest(String pName, String pQuery)
		{
			// Each request gets its own one-entry Hashtable, so two requests with the same name
			// are both kept; a single shared Hashtable would throw on the duplicate key.
			Hashtable lRequest = new Hashtable();
			lRequest.Add(pName, pQuery);
			hostRequests.Add(lRequest);
		}
		public void addHostUpdate(WMIUpdateBean pUpdateBean)
		{
			hostRequests.Add(pUpdateBean);
		}
		public void addfileOperation(FileOpBean pOpBean)
		{
			hostRequests.Add(pOpBean);
		}
	}
}
