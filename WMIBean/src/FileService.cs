/*
 * Answers a FILE command by running each of its file operations through WMI and gathering the
 * answers into one FILE element stored as RequestResponse. processCommands connects once per
 * operation, without credentials when the operation is local, and hands the scope to
 * processFileOp. processFileOp finds the file or process with a WQL query, then either reports
 * whether it exists or invokes a method on every match. An exception ends the loop and is recorded
 * as ErrorCode and ErrorMsg, while the answers gathered before it are kept.
 */
using System;
using System.Management;
using System.Security;
using System.Text;

namespace WMIBean
{
	/// <summary>
	/// FileService runs the FILEOP requests of a FILE command on the request's
	/// host through WMI: CIM_DataFile for files, Win32_Process for processes.
	/// </summary>
	class FileService
	{
		public static void processCommands(WMIClass pWMIClass)
		{
			StringBuilder lResults = new StringBuilder();
			lResults.Append(XMLUtil.buildTag(XMLUtil.NODE_CONTROL_FILE) + "\n");
			try
			{
				// The foreach casts every entry to FileOpBean, so a request of any other kind
				// throws InvalidCastException and ends up in the catch below.
				foreach (FileOpBean lOpBean in pWMIClass.HostRequests)
				{
					ManagementScope lMS = lOpBean.IsLocal ? WMIService.connectToHost(pWMIClass) : WMIService.connectToHostWithCreds(pWMIClass, true);
					if (lMS == null)
						return;
					lResults.Append(processFileOp(lOpBean, lMS));
				}
			}
			catch (Exception e)
			{
				pWMIClass.ErrorCode = ErrorUtil.getErrorCode(e);
				pWMIClass.ErrorMsg = e.Message;
			}
			// The closing tag is added after a caught exception as well, so partial answers still
			// end in a closing FILE tag.
			lResults.Append(XMLUtil.buildTag(XMLUtil.NODE_CONTROL_FILE, true));
			pWMIClass.RequestResponse = lResults.ToString();
		}

		/// <summary>
		/// Answers one FILEOP: whether the file exists, or the ReturnValue of the
		/// method that copies or deletes it or kills the process.
		/// </summary>
		private static String processFileOp(FileOpBean pOpBean, ManagementScope pMS)
		{
			String lMethod = null;
			object[] lParams = new object[] { };
			switch (pOpBean.FILEAction)
			{
				case FileOpBean.ACTION_EXISTS:
					break;
				case FileOpBean.ACTION_COPY:
					lMethod = "Copy";
					lParams = new object[] { pOpBean.DestPathName };
					break;
				case FileOpBean.ACTION_DELETE:
					lMethod = "Delete";
					break;
				case FileOpBean.ACTION_KILL:
					lMethod = "Terminate";
					break;
				default:
					return WMIUpdate.createResponse(ErrorUtil.EC_INVCOMMAND, "Invalid file operation.", XMLUtil.NODE_FILEOP);
			}

			bool lIsProcess = pOpBean.FILEAction == FileOpBean.ACTION_KILL;
			// A file name is the plain concatenation: DriveName "C:", PathName "\temp\" and
			// FileName "a.txt" give C:\temp\a.txt, which quote turns into 'C:\\temp\\a.txt'.
			String lName = lIsProcess ? pOpBean.ProcessID : pOpBean.DriveName + pOpBean.PathName + pOpBean.FileName;
			String lQuery = lIsProcess ? "SELECT * FROM Win32_Process WHERE ProcessId = " : "SELECT * FROM CIM_DataFile WHERE Name = ";
			ManagementObjectSearcher lSearcher = new ManagementObjectSearcher(pMS, new ObjectQuery(lQuery + quote(lName)));
			ManagementObjectCollection lFound = lSearcher.Get();
			// An existence check reads no match as the answer false, so only the method actions
			// report a missing target as an error.
			if (lMethod != null && lFound.Count == 0)
			{
				return WMIUpdate.createResponse(ErrorUtil.EC_FILEERROR, (lIsProcess ? "Process " : "File ") + lName + " was not found.", XMLUtil.NODE_FILEOP);
			}

			StringBuilder lResult = new StringBuilder();
			lResult.Append(XMLUtil.buildTag(XMLUtil.NODE_FILEOP) + "\n");
			if (lMethod == null)
			{
				lResult.Append(buildElement(XMLUtil.NODE_FILERESP_EXISTS, lFound.Count > 0));
			}
			else
			{
				// Every matching instance is acted on, and each one adds its own ReturnValue
				// element.
				foreach (ManagementObject lInstance in lFound)
					lResult.Append(buildElement(XMLUtil.NODE_FILERESP_RETURNVAL, lInstance.InvokeMethod(lMethod, lParams)));
			}
			if (lIsProcess)
			{
				lResult.Append(buildElement(XMLUtil.NODE_FILERESP_PROCID, pOpBean.ProcessID));
			}
			else
			{
				lResult.Append(buildElement(XMLUtil.NODE_FILERESP_FILENAME, pOpBean.FileName));
				lResult.Append(buildElement(XMLUtil.NODE_FILERESP_PATHNAME, pOpBean.PathName));
			}
			lResult.Append(XMLUtil.buildTag(XMLUtil.NODE_FILEOP, true) + "\n");
			return lResult.ToString();
		}

		private static String buildElement(String pTag, object pValue)
		{
			// Appending "" turns null into an empty string and a bool into True or False before
			// the markup characters are escaped.
			return XMLUtil.buildTag(pTag) + SecurityElement.Escape(pValue + "") + XMLUtil.buildTag(pTag, true) + "\n";
		}

		/// <summary>
		/// A WQL string literal of the value.
		/// </summary>
		private static String quote(String pValue)
		{
			// Backslashes are doubled before quotes are escaped, so the added escapes are not
			// doubled again: O'Brien becomes 'O\'Brien' and null becomes ''.
			return "'" + (pValue + "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
		}
	}
}
