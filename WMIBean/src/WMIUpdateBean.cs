/*
 * Holds one SETWMI request: which of the four actions to take, the target class, a key used
 * verbatim as a WQL WHERE clause, a method name for invoke, and the attributes to set. WMIUpdate
 * reads these fields to choose and carry out the operation.
 */
using System;
using System.Text;
using System.Collections;

namespace WMIBean
{
	/// <summary>
	/// WMIUpdateBean contains information for updating or creting a
	/// specific WMI class.
	/// </summary>
	class WMIUpdateBean
	{
		public const int ACTION_UPDATE = 0;
		public const int ACTION_CREATE = 1;
		public const int ACTION_DELETE = 2;
		public const int ACTION_INVOKE = 3;

		/// <summary>
		/// New requests default to update.
		/// </summary>
		private int crudAction = ACTION_UPDATE;
		private String cimClass = null;
		private String cimKey = null;
		private String cimMethod = null;
		/// <summary>
		/// The public field and the CIMAttributes property expose the same list that addCimAttr
		/// appends to. Setting the property replaces that list.
		/// </summary>
		public ArrayList cimAttributes = new ArrayList();

		public int CRUDAction
		{
			get {	return crudAction;	}
			set {	crudAction = value;	}
		}
		public String CIMClass
		{
			get {	return cimClass;	}
			set {	cimClass = value;	}
		}
		public String CIMKey
		{
			get {	return cimKey;	}
			set {	cimKey = value;	}
		}		
		public String CIMMethod
		{
			get {	return cimMethod;	}
			set {	cimMethod = value;	}
		}
		public void addCimAttr(CIMAttr pCimAttr){
			cimAttributes.Add(pCimAttr);
		}
		public ArrayList CIMAttributes
		{
			get {	return cimAttributes;	}
			set {	cimAttributes = value;	}
		}
		public override String ToString()
		{
			StringBuilder lResult = new StringBuilder();
			lResult.Append("CRUDAction : " + crudAction + "\n");
			lResult.Append("CIMClass : " + cimClass + "\n");
			lResult.Append("CIMKEY : " + cimKey + "\n");
			lResult.Append("CIMMethod : " + cimMethod + "\n");
			lResult.Append("Attributes::\n");
			IEnumerator lEnumerator = cimAttributes.GetEnumerator();
			// Attributes are numbered from 1 in the listing.
			int lCounter = 0;
			while(lEnumerator.MoveNext()){
				lCounter++;
				lResult.Append("attribute " + lCounter + ": " + lEnumerator.Current.ToString());
			}
			return lResult.ToString();
		}
	}
}
