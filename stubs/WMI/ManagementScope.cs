// Stand-in for System.Management's connection (see WMI.csproj and Repository.cs): a scope is a
// host and a namespace of the repository file, and connecting checks them and the credentials as
// the WMI service does.
using System.Runtime.InteropServices;
using System.Xml;

namespace System.Management
{
	public class ConnectionOptions
	{
		public string Username { get; set; }

		public string Password { get; set; }

		public string Authority { get; set; }

		public TimeSpan Timeout { get; set; }
	}

	public class ObjectGetOptions
	{
		public TimeSpan Timeout { get; set; }
	}

	public enum PutType
	{
		UpdateOnly = 1,
		UpdateOrCreate = 3
	}

	public class PutOptions
	{
		public PutType Type { get; set; }
	}

	public class ManagementPath
	{
		public ManagementPath(string path)
		{
			Path = path;
		}

		internal string Path { get; private set; }
	}

	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	public class ManagementScope
	{
		private readonly ConnectionOptions options;

		/// <summary>
		/// path is \\host\namespace, such as \\localhost\root\CIMV2.
		/// </summary>
		public ManagementScope(string path, ConnectionOptions options)
		{
			string hostAndNamespace = path.TrimStart('\\');
			int slash = hostAndNamespace.IndexOf('\\');
			Host = hostAndNamespace.Substring(0, slash);
			NamespacePath = hostAndNamespace.Substring(slash + 1);
			this.options = options;
		}

		internal string Host { get; private set; }

		internal string NamespacePath { get; private set; }

		public ConnectionOptions Options
		{
			get { return options; }
		}

		public void Connect()
		{
			Namespace(Repository.Load());
		}

		/// <summary>
		/// The scope's NAMESPACE element in doc, where the host is there and takes the credentials.
		/// </summary>
		internal XmlElement Namespace(XmlDocument doc)
		{
			XmlElement host = null;
			foreach (XmlElement candidate in Repository.Elements(doc.DocumentElement))
			{
				if (candidate.Name == "HOST" && string.Equals(candidate.GetAttribute("NAME"), Host, StringComparison.OrdinalIgnoreCase))
					host = candidate;
			}
			if (host == null)
				throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
			// A "DOMAIN\" before the user name is not part of it.
			string user = options.Username ?? "";
			user = user.Substring(user.IndexOf('\\') + 1);
			if (!host.HasAttribute("USER"))
			{
				if (user.Length > 0)
					throw new ManagementException("User credentials cannot be used for local connections ");
			}
			else if (!string.Equals(user, host.GetAttribute("USER"), StringComparison.OrdinalIgnoreCase) || (options.Password ?? "") != host.GetAttribute("PASSWORD"))
			{
				throw new UnauthorizedAccessException("Access is denied.");
			}
			foreach (XmlElement ns in Repository.Elements(host))
			{
				if (ns.Name == "NAMESPACE" && string.Equals(ns.GetAttribute("NAME").TrimStart('\\'), NamespacePath, StringComparison.OrdinalIgnoreCase))
					return ns;
			}
			throw new ManagementException("Invalid namespace ");
		}
	}
}
