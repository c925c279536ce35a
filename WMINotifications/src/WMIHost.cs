/*
 * Holds one monitored host's credentials, error state and its WMI event subscriptions.
 * Subscriptions live in a Hashtable keyed by their EventID. StartMonitoring starts each one that
 * is not already running, passing this host to it. StopMonitoring stops every one and by default
 * empties the table. The IsMonitoring flag is set by these methods but can also be overwritten
 * through its public setter.
 */
using System;
using System.Collections;
using System.Management;
using WMIBean;

namespace WMINotifications
{
	internal class WMIHost
	{
		bool isMonitoring = false;
		string hostID;
		string hostDomain;
		string hostUser;
		string hostPassword;
		Hashtable hostSubscriptions = new Hashtable();
		/// <summary>
		/// Starts as the success code until other code records an error.
		/// </summary>
		int errorCode = ErrorUtil.EC_SUCCESS;
		String errorMsg=null;
		int errorCount = 0;
		
	    long lastUptime = 0;
			
				   
		public bool IsMonitoring {
			get { return isMonitoring; }
			set { isMonitoring = value; }
		}
		
		public long LastUptime {
			get { return lastUptime; }
			set { lastUptime = value; }
		}

	   	public void StopMonitoring()
	   	{
			// Clears the table, so a later StartMonitoring has nothing to start until
			// subscriptions are added again.
			StopMonitoring(true);
		}

	   	/// <summary>
	   	/// Pass false to keep the subscriptions so a later StartMonitoring can restart them.
	   	/// </summary>
	   	public void StopMonitoring(bool pClearSubscriptions){
			IEnumerator _enumwo = hostSubscriptions.Values.GetEnumerator();
			if(WMINotifications.debug)Console.WriteLine("StopMonitoring 1");
			while(_enumwo.MoveNext()){
				WMISubscription _subcription = (WMISubscription)_enumwo.Current;
		        if(WMINotifications.debug)Console.WriteLine("_subcription = " + _subcription.ToString());
				_subcription.stopSubscription();
				// Nulling the local does not remove the entry from the table.
				_subcription = null;
			}
			if(pClearSubscriptions){
				hostSubscriptions.Clear();
			}
			// Cleared even when the table was empty.
			IsMonitoring = false;
		}
	   	
	   	public void StartMonitoring(){
			IEnumerator _enumwo = hostSubscriptions.Values.GetEnumerator();
			while(_enumwo.MoveNext()){
				WMISubscription _subcription = (WMISubscription)_enumwo.Current;
				if(!_subcription.isMonitoring()){
					_subcription.startSubscription(this);
					// Set only when at least one subscription is actually started; with an empty
					// table or all running, the flag keeps its old value.
					IsMonitoring = true;
				}
			}
		}
		
		public string HostID {
			get { return hostID; }
			set { hostID = value; }
		}

		public string HostDomain {
			get { return hostDomain; }
			set { hostDomain = value; }
		}
		
		public string HostUser {
			get { return hostUser; }
			set { hostUser = value; }
		}

		public string HostPassword {
			get { return hostPassword; }
			set { hostPassword = value; }
		}
		
		public int ErrorCode {
			get { return errorCode; }
			set { errorCode = value; }
		}
		
		public int ErrorCount {
			get { return errorCount; }
			set { errorCount = value; }
		}
		
		public void addErrorCount(){
			errorCount++;
		}
		
	  	public string ErrorMsg {
			get { return errorMsg; }
			set { errorMsg = value; }
		}
		
		public void addSubscription(WMISubscription pSubscription){
			// Hashtable.Add throws ArgumentException when a subscription with the same EventID is
			// already present.
			hostSubscriptions.Add(pSubscription.EventID,pSubscription);
		}
		
		public Hashtable Subscriptions {
			get { return hostSubscriptions; }
			// The setter swaps in the caller's table, which the start and stop methods then use.
			set { hostSubscriptions = value; }
		}
		
		public override string ToString()
		{
			System.Text.StringBuilder _wmiHostStr = new System.Text.StringBuilder();
			_wmiHostStr.Append("\n");
			_wmiHostStr.Append("IsMonitoring : "+isMonitoring+"\n");
			_wmiHostStr.Append("hostID : "+hostID+"\n");
			_wmiHostStr.Append("hostDomain : "+hostDomain+"\n");
			_wmiHostStr.Append("hostUser : "+hostUser+"\n");
			// Only the password length is shown; a null password throws NullReferenceException
			// here.
			_wmiHostStr.Append("hostPassword : <HIDDEN SIZE="+hostPassword.Length+">\n");
			_wmiHostStr.Append("Subscriptions::\n\n");
			IEnumerator _enumwo = hostSubscriptions.Values.GetEnumerator();
			int _iCount = 0;
			while(_enumwo.MoveNext()){
				_iCount++;
				_wmiHostStr.Append("subscription "+_iCount+": "+_enumwo.Current.ToString()+"\n");
			}
			return _wmiHostStr.ToString();
		}
	}
}
