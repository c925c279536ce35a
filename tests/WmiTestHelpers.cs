using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
	/// <summary>
	/// A repository file of the WMI stand-in, named by WMI_REPOSITORY for this process and for the
	/// programs that the tests start.
	/// </summary>
	sealed class TestRepository : IDisposable
	{
		public readonly string FileName = Path.GetTempFileName();

		public TestRepository(string xml)
		{
			Write(xml);
			Environment.SetEnvironmentVariable("WMI_REPOSITORY", FileName);
		}

		public void Write(string xml)
		{
			File.WriteAllText(FileName, xml);
		}

		public string Text
		{
			get { return File.ReadAllText(FileName); }
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
			File.Delete(FileName);
		}
	}

	static class Programs
	{
		/// <summary>
		/// Starts one of the programs, copied beside the tests, under Mono with its standard
		/// streams redirected. One still running after a minute is killed, so that a test waiting
		/// on it fails rather than hangs.
		/// </summary>
		public static Process Start(string exe, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			System.Threading.ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					if (!process.WaitForExit(60000))
						process.Kill();
				}
				catch (SystemException)
				{
					// It ended, or its test has let it go.
				}
			});
			return process;
		}

		/// <summary>
		/// Runs a program to its end and returns what it printed.
		/// </summary>
		public static string Run(string exe, string arguments)
		{
			using (Process process = Start(exe, arguments))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Connects to a service that the test has just started, once it listens.
		/// </summary>
		public static TcpClient Connect(int port)
		{
			for (int tries = 0; ; tries++)
			{
				try
				{
					return new TcpClient("127.0.0.1", port);
				}
				catch (SocketException)
				{
					if (tries == 100)
						throw;
					System.Threading.Thread.Sleep(100);
				}
			}
		}
	}
}
