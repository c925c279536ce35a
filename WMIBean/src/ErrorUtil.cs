/*
 * Maps an exception to a numeric code by lower-casing its message and checking substrings in a
 * fixed order: "timeout" first, then "credentials" or "access is denied", then "init". The first
 * match wins, and any other message yields EC_UNKNOWN. EC_SUCCESS is -1, while every failure code
 * is positive.
 */
using System;
using WMIBean;

namespace WMIBean
{
	internal class ErrorUtil
	{
		public const int EC_SUCCESS = -1;
		public const int EC_INVCREDS = 1;
		public const int EC_TIMEOUT = 2;
		public const int EC_INVDOC = 3;
		public const int EC_WMIFAILURE = 4;
		public const int EC_INVCIMTABLE = 5;
		public const int EC_INVCOMMAND = 6;
		public const int EC_UNKNOWN = 7;
		public	const int EC_UPDATEFAIL = 7;
		public	const int EC_CREATEFAIL = 8;
		public	const int EC_DELETEFAIL = 9;
		public	const int EC_FILEERROR = 10;
		public static int getErrorCode(Exception pEx)
		{
			if (pEx.Message.ToLower().IndexOf("timeout") > -1)
			{
				return EC_TIMEOUT;
			}
			else if (pEx.Message.ToLower().IndexOf("credentials") > -1)
			{
				return EC_INVCREDS;
			}
			else if (pEx.Message.ToLower().IndexOf("access is denied") > -1)
			{
				return EC_INVCREDS;
			}
			else if (pEx.Message.ToLower().IndexOf("init") > -1)
			{
				return EC_WMIFAILURE;
			}
			else
				return EC_UNKNOWN;
		}
	}
}
