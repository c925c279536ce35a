using System;

namespace WMIBean
{
	/// <summary>
	/// FileOpBean holds one FILEOP of a FILE request: a file on the
	/// host to test, copy or delete, or a process to kill.
	/// </summary>
	class FileOpBean
	{
		public const int ACTION_EXISTS = 0;
		public const int ACTION_COPY = 1;
		public const int ACTION_DELETE = 2;
		public const int ACTION_KILL = 3;

		private int fileAction = ACTION_EXISTS;
		private String pathName = null;
		private String fileName = null;
		private String driveName = null;
		private String destPathName = null;
		private bool isLocal = false;
		private String processID = null;

		public int FILEAction
		{
			get {	return fileAction;	}
			set {	fileAction = value;	}
		}
		public String PathName
		{
			get {	return pathName;	}
			set {	pathName = value;	}
		}
		public String FileName
		{
			get {	return fileName;	}
			set {	fileName = value;	}
		}
		public String DriveName
		{
			get {	return driveName;	}
			set {	driveName = value;	}
		}
		public String DestPathName
		{
			get {	return destPathName;	}
			set {	destPathName = value;	}
		}
		public bool IsLocal
		{
			get {	return isLocal;	}
			set {	isLocal = value;	}
		}
		public String ProcessID
		{
			get {	return processID;	}
			set {	processID = value;	}
		}
	}
}
