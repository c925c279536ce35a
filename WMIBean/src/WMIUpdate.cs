/*
 * Applies SETWMI requests to a connected WMI namespace and builds the XML response for them.
 * processUpdate walks the WMIUpdateBean list and sends each bean to the update, create, delete or
 * invoke routine by its action. It concatenates the fragment each routine returns inside SETWMI
 * tags. Those routines find target instances with a WQL query built from class and key and copy
 * attributes onto them through processAttributes. Any failure becomes an error fragment from
 * createResponse, so one bad request does not stop the others.
 */
using System;
using System.Management;
using System.Text;
using System.Collections;

namespace WMIBean
{
    /// <summary>
    /// WMIUpdate provides functionality to update a WMI class entity
    /// namely MSiSCSIInitiator.
    /// </summary>
    class WMIUpdate
    {
        /// <summary>
        /// Processes a WMIClasses XML update requests
        /// that were stored in WMIClass through the XMLParser.
        /// </summary>
        /// <param name="pWMIClass"></param>
        public static void processUpdate(WMIClass pWMIClass, ManagementScope pMS)
        {
            // For SETWMI each entry in HostRequests is a WMIUpdateBean. An action other than the
            // four handled adds nothing to the response.
            IEnumerator lItor = pWMIClass.HostRequests.GetEnumerator();
            StringBuilder lResults = new StringBuilder();
            lResults.Append(XMLUtil.buildTag("SETWMI"));
            while (lItor.MoveNext())
            {
                WMIUpdateBean lUpdateBean = (WMIUpdateBean) lItor.Current;
                switch (lUpdateBean.CRUDAction)
                {
                    case WMIUpdateBean.ACTION_UPDATE:
                        lResults.Append(updateManagementClass(pWMIClass, lUpdateBean, pMS));
                        break;
                    case WMIUpdateBean.ACTION_CREATE:
                        lResults.Append(createManagementClass(pWMIClass, lUpdateBean, pMS));
                        break;
                    case WMIUpdateBean.ACTION_DELETE:
                        lResults.Append(deleteManagementClass(pWMIClass, lUpdateBean, pMS));
                        break;
                    case WMIUpdateBean.ACTION_INVOKE:
                        lResults.Append(invokeManagementClass(pWMIClass, lUpdateBean, pMS));
                        break;
                }
            }
            lResults.Append(XMLUtil.buildTag("SETWMI",true));
            pWMIClass.RequestResponse = lResults.ToString();
            
        }

        /// <summary>
        /// Uses the XML elements against a  CIMClass to update existing
        /// instances.
        /// </summary>
        /// <param name="pWMIClass"></param>
        /// <param name="pUpdateBean"></param>
        /// <returns></returns>
        public static String updateManagementClass(WMIClass pWMIClass, WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            try
            {
                PutOptions lOptions = new PutOptions();
                // UpdateOnly makes Put fail rather than create an instance that is not there.
                lOptions.Type = PutType.UpdateOnly;

                ManagementObjectSearcher lManagementObject = getManagementObject(pMS, pUpdateBean.CIMClass, pUpdateBean.CIMKey);
                // Get() runs the query here and again for the loop. No matching instance is
                // reported as an update failure.
                if (lManagementObject.Get().Count == 0)
                {
                    return createResponse(ErrorUtil.EC_UPDATEFAIL, "Key returned no instances to update", "CLASS_" + pUpdateBean.CIMClass);
                }
                // Each matching instance gets the same attributes and is saved in turn. The first
                // failure stops the loop, and instances already saved stay changed.
                foreach (ManagementObject lManagementObj in lManagementObject.Get())
                {
                    processAttributes(pUpdateBean, lManagementObj, pMS);
                    lManagementObj.Put(lOptions);
                }
            }
            catch (Exception e)
            {
                return createResponse(ErrorUtil.EC_UPDATEFAIL, e.Message, "CLASS_" + pUpdateBean.CIMClass);
            }
            return createResponse(ErrorUtil.EC_SUCCESS, "", "CLASS_" + pUpdateBean.CIMClass);
        }

        /// <summary>
        /// Uses the XML elements agains a CIMClass to run a specific method.
        /// </summary>
        /// <param name="pWMIClass"></param>
        /// <param name="pUpdateBean"></param>
        /// <returns></returns>
        public static String invokeManagementClass(WMIClass pWMIClass, WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            try
            {
                ManagementObjectSearcher lManagementObject = getManagementObject(pMS, pUpdateBean.CIMClass, pUpdateBean.CIMKey);
                if (lManagementObject.Get().Count == 0)
                {
                    return createResponse(ErrorUtil.EC_UPDATEFAIL, "Key returned no instances to update", "CLASS_" + pUpdateBean.CIMClass);
                }

                // The method is called with an empty argument array on every matching instance,
                // and its return value is not examined.
                object[] lParams = new object[] { };
                foreach (ManagementObject lManagementObj in lManagementObject.Get())
                {
                    lManagementObj.InvokeMethod(pUpdateBean.CIMMethod, lParams);
                }
            }
            catch (Exception e)
            {
                return createResponse(ErrorUtil.EC_UPDATEFAIL, e.Message, "CLASS_" + pUpdateBean.CIMClass);
            }
            return createResponse(ErrorUtil.EC_SUCCESS, "", "CLASS_" + pUpdateBean.CIMClass);
        }

        /// <summary>
        /// Uses the XML elements to create a new instance of a CIMClass.
        /// </summary>
        /// <param name="pWMIClass"></param>
        /// <param name="pUpdateBean"></param>
        /// <returns></returns>
        public static String createManagementClass(WMIClass pWMIClass, WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            ManagementObject lManagementObj = null;
            try
            {
                PutOptions lOptions = new PutOptions();
                // UpdateOrCreate lets Put overwrite an existing instance with the same key instead
                // of failing.
                lOptions.Type = PutType.UpdateOrCreate;
                ObjectGetOptions lGetOptions = new ObjectGetOptions();
                // The new instance is built from the class definition in pMS, so the class must
                // exist there. All attributes are set before the single Put.
                ManagementClass lManagementClass = new ManagementClass(pMS, new ManagementPath(pUpdateBean.CIMClass), lGetOptions);
                lManagementObj = lManagementClass.CreateInstance();
                processAttributes(pUpdateBean, lManagementObj, pMS);

                lManagementObj.Put(lOptions);

            }
            catch (Exception e)
            {
                // A failure whose message contains "generic", in any case, is still reported as
                // success; any other failure becomes EC_UPDATEFAIL.
                if (e.Message != null && e.Message.ToLower().IndexOf("generic") > -1)
                    return createResponse(ErrorUtil.EC_SUCCESS, "", "CLASS_" + pUpdateBean.CIMClass);
                else
                    return createResponse(ErrorUtil.EC_UPDATEFAIL, e.Message, "CLASS_" + pUpdateBean.CIMClass);
            }
            return createResponse(ErrorUtil.EC_SUCCESS, "", "CLASS_" + pUpdateBean.CIMClass);
        }

        /// <summary>
        /// Uses the XML elements to delete an existing CIMClass.
        /// </summary>
        /// <param name="pWMIClass"></param>
        /// <param name="pUpdateBean"></param>
        /// <returns></returns>
        public static String deleteManagementClass(WMIClass pWMIClass, WMIUpdateBean pUpdateBean, ManagementScope pMS)
        {
            try
            {
                ManagementObjectSearcher lManagementObject = getManagementObject(pMS, pUpdateBean.CIMClass, pUpdateBean.CIMKey);
                // No match gives EC_DELETEFAIL, but an exception while deleting is reported as
                // EC_UPDATEFAIL. Instances deleted before the exception stay deleted.
                if (lManagementObject.Get().Count == 0)
                {
                    return createResponse(ErrorUtil.EC_DELETEFAIL, "Key returned no instances to delete", "CLASS_" + pUpdateBean.CIMClass);
                }
                foreach (ManagementObject lManagementObj in lManagementObject.Get())
                {
                    lManagementObj.Delete();
                }
            }
            catch (Exception e)
            {
                return createResponse(ErrorUtil.EC_UPDATEFAIL, e.Message, "CLASS_" + pUpdateBean.CIMClass);
            }
            // The key is passed as the message, but createResponse writes no message on success.
            return createResponse(ErrorUtil.EC_SUCCESS, pUpdateBean.CIMKey, "CLASS_" + pUpdateBean.CIMClass);
        }

        /// <summary>
        /// Sets all the attributes of the update bean on the management object.
        /// </summary>
        /// <param name="pUpdateBean"></param>
        /// <param name="pMgmtObj"></param>
        public static void processAttributes(WMIUpdateBean pUpdateBean, ManagementObject pMgmtObj)
        {
            // Without a scope, login options objects come from the local root\wmi namespace.
            processAttributes(pUpdateBean, pMgmtObj, null);
        }

        /// <summary>
        /// Process regular attributes. Using named CIM attribute types
        /// for complex implementation puts them to method processMSiSCSIInitiator.
        /// </summary>
        /// <param name="pUpdateBean"></param>
        /// <param name="pMgmtObj"></param>
        public static void processAttributes(WMIUpdateBean pUpdateBean, ManagementObject pMgmtObj, ManagementScope pMS)
        {
            IEnumerator lItor = pUpdateBean.CIMAttributes.GetEnumerator();
            while (lItor.MoveNext())
            {
                CIMAttr lAttr = (CIMAttr) lItor.Current;
                // Attributes typed MSiSCSIInitiator_TargetLoginOptions carry a packed name=value
                // list that becomes an embedded object. All others are set as plain strings, with
                // null values as empty strings.
                if(lAttr.Type != null && lAttr.Type.Equals("MSiSCSIInitiator_TargetLoginOptions"))
                {
                    processMSiSCSIInitiator(pMgmtObj, lAttr, pMS);
                }                
                else
                    pMgmtObj[lAttr.Name] = getTypeObject(lAttr);
            }

        }

        private static void processMSiSCSIInitiator(ManagementObject pMgmtObj, CIMAttr pAttr, ManagementScope pMS )
        {
            // A value such as Username=bob,Password=pw yields two entries. Username and Password
            // become uint arrays of character codes, so bob is 98,111,98, while other names stay
            // strings.
            Hashtable lInnerValues = processInnerValues(pAttr.Value);
            IEnumerator lInnerValuesItor = lInnerValues.Keys.GetEnumerator();
            // The login options class of the host and namespace updated, where one is given.
            ManagementClass lManagementClass = pMS != null
                ? new ManagementClass(pMS, new ManagementPath("MSiSCSIInitiator_TargetLoginOptions"), new ObjectGetOptions())
                : new ManagementClass("\\root\\wmi", "MSiSCSIInitiator_TargetLoginOptions", new ObjectGetOptions());
            ManagementObject lManagementObj = lManagementClass.CreateInstance();

            while (lInnerValuesItor.MoveNext())
            {
                String lStr = (String)lInnerValuesItor.Current;
                switch (lStr)
                {
                    case "Username":
                        lManagementObj["Username"] = convertToIntArray((String) lInnerValues[lStr]);
                        break;
                    case "Password":
                        lManagementObj["Password"] = convertToIntArray((String)lInnerValues[lStr]);
                        break;
                    default:
                        lManagementObj[lStr] = (String)lInnerValues[lStr];
                        break;
                }
            }
            // The filled login options object replaces the target's LoginOptions property, and the
            // caller saves the target.
            pMgmtObj["LoginOptions"] = lManagementObj;
        }

        /// <summary>
        /// Turns each UTF-16 code unit into a uint, so "ab" gives {97, 98}. An empty string gives
        /// an empty array and null throws.
        /// </summary>
        public static Array convertToIntArray(String pValue )
        {
            char[] lCharArray = pValue.ToCharArray();
            uint[] lResult = new uint[lCharArray.Length];
            for (int i = 0; i < lCharArray.Length; i++)
            {
                lResult[i] = lCharArray[i];
            }
            return lResult;
        }

        /// <summary>
        /// Splits nested parameters of the form name=value,name=value
        /// into a Hashtable.
        /// </summary>
        /// <param name="pValues"></param>
        public static Hashtable processInnerValues(String pValues)
        {
            // Null input gives an empty table.
            Hashtable lResult = new Hashtable();
            if (pValues != null)
            {
                // Each pair splits at its first =, so "a=1,b=x=y" gives a→1 and b→x=y. Values
                // cannot contain commas, a pair without = throws IndexOutOfRangeException, and a
                // repeated name throws from Hashtable.Add.
                if (pValues.IndexOf(",") > -1)
                {
                    String[] lNameValues = pValues.Split(',');
                    for (int i = 0; i < lNameValues.Length; i++)
                    {
                        String lPair = lNameValues[i];
                        String[] lNVP = lPair.Split(new char[] { '=' }, 2);
                        lResult.Add(lNVP[0], lNVP[1]);
                    }
                }
                else
                {
                    String[] lNVP = pValues.Split(new char[] { '=' }, 2);
                    lResult.Add(lNVP[0], lNVP[1]);
                }
            }

            return lResult;
        }


        private static ManagementObjectSearcher getManagementObject(ManagementScope pScope, String pClass, String pKey)
        {
            SelectQuery lQuery = new SelectQuery();

            // A blank key selects every instance of the class. Otherwise the key is inserted as
            // the WHERE clause text, so class Win32_Service with key Name='Spooler' gives SELECT *
            // FROM Win32_Service WHERE Name='Spooler'.
            if (pKey == null || pKey.Trim().Length == 0)
            {
                lQuery.QueryString = String.Format("SELECT * FROM {0}", pClass);
            }
            else
            {
                lQuery.QueryString = String.Format("SELECT * FROM {0} WHERE {1}", pClass, pKey);
            }

            // The query runs only when Get() is called on the searcher.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(pScope, lQuery);
            return searcher;
        }

        public static String getTypeObject(CIMAttr pAttr)
        {
            // Every attribute is written as a string, and null becomes an empty string.
            return pAttr.Value + "";
        }

        public static String createResponse(int pResponseCode, String pMessage, String pClass)
        {
            // No query element is written for these responses.
            return createResponse(pResponseCode, pMessage, pClass, null);
        }

        /// <summary>
        /// Wraps the outcome in an element named pClass. Success gives a SUCCESS element; failure
        /// gives an ERROR element holding CODE, the escaped MESSAGE and, when given, the escaped
        /// QUERY. pMessage is ignored on success.
        /// </summary>
        public static String createResponse(int pResponseCode, String pMessage, String pClass, String pQuery)
        {
            StringBuilder lResults = new StringBuilder();
            lResults.Append(XMLUtil.buildTag(pClass) + "\n");
            if (pResponseCode == ErrorUtil.EC_SUCCESS)
            {
                lResults.Append(XMLUtil.buildTag("SUCCESS"));
                lResults.Append(XMLUtil.buildTag("SUCCESS",true) + "\n");
            }
            else
            {
                lResults.Append(XMLUtil.buildTag("ERROR") + "\n");
                lResults.Append(XMLUtil.buildTag("CODE"));
                // The numeric code is written as decimal text.
                lResults.Append(pResponseCode);
                lResults.Append(XMLUtil.buildTag("CODE",true) + "\n");
                lResults.Append(XMLUtil.buildTag("MESSAGE"));
                // Escaping keeps characters such as < and & in WMI messages from breaking the
                // response XML, so a<b becomes a&lt;b.
                lResults.Append(System.Security.SecurityElement.Escape(pMessage));
                lResults.Append(XMLUtil.buildTag("MESSAGE", true) + "\n");
                if (pQuery != null)
                {
                    lResults.Append(XMLUtil.buildTag("QUERY"));
                    lResults.Append(System.Security.SecurityElement.Escape(pQuery));
                    lResults.Append(XMLUtil.buildTag("QUERY",true) + "\n");
                }
                lResults.Append(XMLUtil.buildTag("ERROR",true) + "\n");
            }
            lResults.Append(XMLUtil.buildTag(pClass, true) + "\n");

            return lResults.ToString();
        }
    }
}
