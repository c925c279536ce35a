/*
 * Exercises WMIBean's request handling in two ways. Most tests wrap queries, updates, file
 * operations or control codes around one shared credentials block, pass them to
 * XMLUtil.processXML, and turn the returned WMIClass into its response or an error string. The
 * last tests launch the executable, then talk to it over a socket or read its command-line output.
 * Each test gets a fresh repository from the same text. Console output is redirected into a
 * StringWriter so that the lines printed for invoked methods and shutdowns can be searched. The
 * constructor installs that redirection and Dispose undoes it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WMIBean;
using Xunit;

namespace Tests
{
	/// <summary>
	/// WMIBean's requests, answered by XMLUtil.processXML as the service does, or by the service
	/// itself over its socket, on a repository that the tests write.
	/// </summary>
	public class WMIBeanTests : IDisposable
	{
		/// <summary>
		/// One host with two namespaces. The services differ in State and ProcessId so a WHERE
		/// clause can select on both. The process id matches one service so it can be terminated,
		/// and the data file is the one the file tests look for. The adapter has two IPAddress
		/// elements and an escaped ampersand, to show how arrays and escaping come back in answers.
		/// </summary>
		private const string Repository = @"<WMI>
  <HOST NAME='server1' USER='admin' PASSWORD='secret'>
    <NAMESPACE NAME='root\CIMV2'>
      <Win32_OperatingSystem Name='Windows Server' LastBootUpTime='20261214080000.000000+000' />
      <Win32_Service Name='Spooler' State='Running' ProcessId='42' />
      <Win32_Service Name='W32Time' State='Stopped' ProcessId='0' />
      <Win32_Process ProcessId='42' Name='spoolsv.exe' />
      <CIM_DataFile Name='C:\temp\a.txt' FileSize='10' />
      <Win32_NetworkAdapterConfiguration Index='1'><IPAddress>127.0.0.1</IPAddress><IPAddress>::1</IPAddress><DNSDomainSuffixSearchOrder>R&amp;D.example</DNSDomainSuffixSearchOrder></Win32_NetworkAdapterConfiguration>
    </NAMESPACE>
    <NAMESPACE NAME='root\wmi' />
  </HOST>
</WMI>";

		/// <summary>
		/// Matches the host, user and password in the repository. Tests derive failing credentials
		/// by replacing the host name or the password inside this string.
		/// </summary>
		private const string Creds = "<CREDS><HOSTID>server1</HOSTID><USER>admin</USER><PASS>secret</PASS><DOMAIN>EXAMPLE</DOMAIN></CREDS>";

		private readonly TestRepository repository = new TestRepository(Repository);
		private readonly StringWriter console = new StringWriter();
		/// <summary>
		/// Read by the field initializer before the constructor body swaps in the StringWriter, so
		/// Dispose can restore the writer that was there before.
		/// </summary>
		private readonly TextWriter standardOut = Console.Out;

		public WMIBeanTests()
		{
			// Every Console write made during this test lands in the StringWriter, which the
			// SETWMI, FILE and CONTROL tests search afterwards.
			Console.SetOut(console);
		}

		public void Dispose()
		{
			// Restored before the repository is disposed, so output after this test goes back to
			// the real console.
			Console.SetOut(standardOut);
			repository.Dispose();
		}

		/// <summary>
		/// The response, or the error, that wmibean would answer.
		/// </summary>
		private static string Answer(string request)
		{
			WMIClass answer = XMLUtil.processXML(request, 1);
			// An ErrorCode of -1 means success and yields the response text; any other code
			// becomes one string such as "ERROR 2: Access is denied.", so whole-request failures
			// compare with a single Equal.
			return answer.ErrorCode == -1 ? answer.RequestResponse : "ERROR " + answer.ErrorCode + ": " + answer.ErrorMsg;
		}

		private static string Get(string name, string query)
		{
			// The request element is named by name, and the answer's class and instance tags reuse
			// it: name S gives CLASS_S and INSTANCE_S1.
			return Answer("<GETWMI>" + Creds + "<HOSTREQUESTS><" + name + ">" + query + "</" + name + "></HOSTREQUESTS></GETWMI>");
		}

		private static string Update(string hostUpdates)
		{
			// hostUpdates is one or more HOSTUPDATE elements, placed after the credentials inside
			// SETWMI.
			return Answer("<SETWMI>" + Creds + hostUpdates + "</SETWMI>");
		}

		[Fact]
		public void GetwmiAnswersEveryRequestWithItsInstances()
		{
			// Three requests in one GETWMI: a filtered select, a select-all on a class with array
			// values, and a malformed query. The >= is escaped because the query is XML text.
			string answer = Answer("<GETWMI>" + Creds + "<HOSTREQUESTS>"
				+ "<SERVICES>SELECT Name, State FROM Win32_Service WHERE State = 'Stopped' OR ProcessId &gt;= 40</SERVICES>"
				+ "<NET>SELECT * FROM Win32_NetworkAdapterConfiguration</NET>"
				+ "<BAD>SELECT FROM</BAD>"
				+ "</HOSTREQUESTS></GETWMI>");

			// Each request gets a CLASS_ block named after its tag, and instances are numbered
			// from 1 in repository order. Only the selected properties appear, arrays are joined
			// with commas and ampersands stay escaped. Spooler matches through ProcessId 42 >= 40
			// and W32Time through Stopped. The bad query gives code 5 with its text echoed and
			// does not stop the other requests.
			Assert.Equal("<GETWMI><CLASS_SERVICES>\n"
				+ "<INSTANCE_SERVICES1>\n<Name>Spooler</Name>\n<State>Running</State>\n</INSTANCE_SERVICES1>\n"
				+ "<INSTANCE_SERVICES2>\n<Name>W32Time</Name>\n<State>Stopped</State>\n</INSTANCE_SERVICES2>\n"
				+ "</CLASS_SERVICES>\n"
				+ "<CLASS_NET>\n<INSTANCE_NET1>\n<Index>1</Index>\n<IPAddress>127.0.0.1,::1</IPAddress>\n<DNSDomainSuffixSearchOrder>R&amp;D.example</DNSDomainSuffixSearchOrder>\n</INSTANCE_NET1>\n</CLASS_NET>\n"
				+ "<CLASS_BAD>\n<ERROR>\n<CODE>5</CODE>\n<MESSAGE>Invalid query </MESSAGE>\n<QUERY>SELECT FROM</QUERY>\n</ERROR>\n</CLASS_BAD>\n"
				+ "</GETWMI>", answer);
		}

		[Fact]
		public void SetwmiUpdatesCreatesDeletesAndInvokesAndTheNextGetwmiShowsIt()
		{
			// ACTION 0 updates the instance matched by KEY, 1 creates one from the ATTR pairs, 2
			// deletes by KEY, and 3 invokes METHOD on the keyed instance. The invoke targets
			// Backup, which exists only because the create ran earlier in the same request, so the
			// order of these updates matters.
			string answer = Update(
				"<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>0</ACTION><KEY>Name = 'W32Time'</KEY><ATTR><NAME>State</NAME><VALUE>Running</VALUE></ATTR></HOSTUPDATE>"
				+ "<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>1</ACTION><ATTR><NAME>Name</NAME><VALUE>Backup</VALUE></ATTR><ATTR><NAME>State</NAME><VALUE>Paused</VALUE></ATTR></HOSTUPDATE>"
				+ "<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>2</ACTION><KEY>Name = 'Spooler'</KEY></HOSTUPDATE>"
				+ "<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>3</ACTION><KEY>Name = 'Backup'</KEY><METHOD>StartService</METHOD></HOSTUPDATE>");

			// Each of the four updates gets its own CLASS_ block with an empty SUCCESS, so the
			// expected text is that block inserted four times.
			Assert.Equal("<SETWMI>" + new StringBuilder().Insert(0, "<CLASS_Win32_Service>\n<SUCCESS></SUCCESS>\n</CLASS_Win32_Service>\n", 4) + "</SETWMI>", answer);
			// The invocation appears in the captured console as the instance path followed by the
			// method call.
			Assert.Contains("\\\\server1\\root\\CIMV2 Win32_Service.Name=\"Backup\" StartService()", console.ToString());
			// Spooler has been deleted, so W32Time is now the first instance and shows its updated
			// State. Backup has only the two properties it was created with.
			string services = Get("S", "SELECT * FROM Win32_Service");
			Assert.Contains("<INSTANCE_S1>\n<Name>W32Time</Name>\n<State>Running</State>\n<ProcessId>0</ProcessId>\n</INSTANCE_S1>", services);
			Assert.Contains("<INSTANCE_S2>\n<Name>Backup</Name>\n<State>Paused</State>\n</INSTANCE_S2>", services);
			Assert.DoesNotContain("Spooler", services);
		}

		[Fact]
		public void SetwmiOnAKeyWithNoInstanceAnswersItsErrorCode()
		{
			// Every key matches nothing. The expected answer gives code 7 for both the update and
			// the invoke, and code 9 for the delete. Each failure stays in its own block and does
			// not abort the rest.
			string answer = Update(
				"<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>0</ACTION><KEY>Name = 'None'</KEY><ATTR><NAME>State</NAME><VALUE>Running</VALUE></ATTR></HOSTUPDATE>"
				+ "<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>2</ACTION><KEY>Name = 'None'</KEY></HOSTUPDATE>"
				+ "<HOSTUPDATE><CIMCLASS>Win32_Service</CIMCLASS><ACTION>3</ACTION><KEY>Name = 'None'</KEY><METHOD>StartService</METHOD></HOSTUPDATE>");

			Assert.Equal("<SETWMI>"
				+ "<CLASS_Win32_Service>\n<ERROR>\n<CODE>7</CODE>\n<MESSAGE>Key returned no instances to update</MESSAGE>\n</ERROR>\n</CLASS_Win32_Service>\n"
				+ "<CLASS_Win32_Service>\n<ERROR>\n<CODE>9</CODE>\n<MESSAGE>Key returned no instances to delete</MESSAGE>\n</ERROR>\n</CLASS_Win32_Service>\n"
				+ "<CLASS_Win32_Service>\n<ERROR>\n<CODE>7</CODE>\n<MESSAGE>Key returned no instances to update</MESSAGE>\n</ERROR>\n</CLASS_Win32_Service>\n"
				+ "</SETWMI>", answer);
		}

		[Fact]
		public void TheLoginOptionsTypeIsWrittenAsAnEmbeddedObject()
		{
			// SCOPEPATH points the requests at the second namespace, which starts empty. The
			// GETWMI below must carry the same credentials to find the created instance.
			string creds = Creds.Replace("</CREDS>", "<SCOPEPATH>\\root\\wmi</SCOPEPATH></CREDS>");
			// A TYPE element makes VALUE, a comma-separated list of name=value pairs, become an
			// embedded object of that class.
			Answer("<SETWMI>" + creds + "<HOSTUPDATE><CIMCLASS>MSiSCSIInitiator_TargetClass</CIMCLASS><ACTION>1</ACTION>"
				+ "<ATTR><NAME>TargetName</NAME><VALUE>iqn.2026-12.test:disk</VALUE></ATTR>"
				+ "<ATTR><NAME>LoginOptions</NAME><VALUE>Username=ab,LoginFlags=2</VALUE><TYPE>MSiSCSIInitiator_TargetLoginOptions</TYPE></ATTR>"
				+ "</HOSTUPDATE></SETWMI>");

			string answer = Answer("<GETWMI>" + creds + "<HOSTREQUESTS><T>SELECT * FROM MSiSCSIInitiator_TargetClass</T></HOSTREQUESTS></GETWMI>");

			// The embedded object is returned as an OBJECT_ element nested inside the property.
			Assert.Contains("<TargetName>iqn.2026-12.test:disk</TargetName>\n<LoginOptions><OBJECT_MSiSCSIInitiator_TargetLoginOptions>\n", answer);
			// Username comes back as the character codes of "ab" (97 and 98) joined like any
			// array, while LoginFlags stays the number 2.
			Assert.Contains("<Username>97,98</Username>\n", answer);
			Assert.Contains("<LoginFlags>2</LoginFlags>\n", answer);
		}

		[Fact]
		public void FileOperationsTestCopyAndDeleteFilesAndKillProcesses()
		{
			// Format template for one file. Drive, path and file name together form the
			// CIM_DataFile name that is looked up, e.g. C:, \temp\ and a.txt.
			string file = "<DRIVENAME>C:</DRIVENAME><PATHNAME>\\temp\\</PATHNAME><FILENAME>{0}</FILENAME>";
			// ACTION 0 tests whether a file exists, 1 copies it to DESTPATHNAME, 2 deletes it, and
			// 3 terminates process PID. ISLOCAL false behaves as if it were absent. Neither b.txt
			// nor process 7 exists in the repository.
			string answer = Answer("<FILE>" + Creds
				+ "<FILEOP><ACTION>0</ACTION>" + string.Format(file, "a.txt") + "</FILEOP>"
				+ "<FILEOP><ACTION>0</ACTION><ISLOCAL>false</ISLOCAL>" + string.Format(file, "b.txt") + "</FILEOP>"
				+ "<FILEOP><ACTION>1</ACTION>" + string.Format(file, "a.txt") + "<DESTPATHNAME>D:\\copy.txt</DESTPATHNAME></FILEOP>"
				+ "<FILEOP><ACTION>2</ACTION>" + string.Format(file, "b.txt") + "</FILEOP>"
				+ "<FILEOP><ACTION>3</ACTION><PID>42</PID></FILEOP>"
				+ "<FILEOP><ACTION>3</ACTION><PID>7</PID></FILEOP>"
				+ "</FILE>");

			// Each FILEOP gets its own block. An existence check answers True or False, and a copy
			// or kill answers ReturnValue 0. A missing file or process gives code 10 naming the
			// full path or the PID, and later operations still run.
			Assert.Equal("<FILE>\n"
				+ "<FILEOP>\n<FileExists>True</FileExists>\n<FileName>a.txt</FileName>\n<PathName>\\temp\\</PathName>\n</FILEOP>\n"
				+ "<FILEOP>\n<FileExists>False</FileExists>\n<FileName>b.txt</FileName>\n<PathName>\\temp\\</PathName>\n</FILEOP>\n"
				+ "<FILEOP>\n<ReturnValue>0</ReturnValue>\n<FileName>a.txt</FileName>\n<PathName>\\temp\\</PathName>\n</FILEOP>\n"
				+ "<FILEOP>\n<ERROR>\n<CODE>10</CODE>\n<MESSAGE>File C:\\temp\\b.txt was not found.</MESSAGE>\n</ERROR>\n</FILEOP>\n"
				+ "<FILEOP>\n<ReturnValue>0</ReturnValue>\n<ProcessID>42</ProcessID>\n</FILEOP>\n"
				+ "<FILEOP>\n<ERROR>\n<CODE>10</CODE>\n<MESSAGE>Process 7 was not found.</MESSAGE>\n</ERROR>\n</FILEOP>\n"
				+ "</FILE>", answer);
			// The copy and the terminate appear in the console as calls on the keyed instance.
			Assert.Contains("CIM_DataFile.Name=\"C:\\temp\\a.txt\" Copy(D:\\copy.txt)", console.ToString());
			Assert.Contains("Win32_Process.ProcessId=\"42\" Terminate()", console.ToString());
		}

		[Fact]
		public void ALocalFileOperationConnectsWithoutCredentials()
		{
			// With ISLOCAL true no credentials are used, and the whole request fails with code 2
			// rather than a single FILEOP reporting an error.
			string answer = Answer("<FILE>" + Creds + "<FILEOP><ACTION>0</ACTION><ISLOCAL>true</ISLOCAL><DRIVENAME>C:</DRIVENAME><PATHNAME>\\temp\\</PATHNAME><FILENAME>a.txt</FILENAME></FILEOP></FILE>");

			Assert.Equal("ERROR 2: Access is denied.", answer);
		}

		[Fact]
		public void ControlShutsTheHostDownWithTheCodeGivenAndRefusesOtherCodes()
		{
			// Action 3 is refused with code 6 before anything is printed, so the console stays
			// empty.
			Assert.Equal("ERROR 6: Control code was not a valid number.", Answer("<CONTROL>" + Creds + "<CONTROLOP><ACTION>3</ACTION></CONTROLOP></CONTROL>"));
			Assert.Equal("", console.ToString());

			// Action 12 is accepted with no response text, so Answer returns null. The shutdown is
			// printed as Win32Shutdown with that code and 0.
			Assert.Null(Answer("<CONTROL>" + Creds + "<CONTROLOP><ACTION>12</ACTION></CONTROLOP></CONTROL>"));
			Assert.Contains("\\\\server1\\root\\CIMV2 Win32_OperatingSystem.Name=\"Windows Server\" Win32Shutdown(12, 0)", console.ToString());
		}

		private static string Exchange(NetworkStream stream, string request)
		{
			// Returns whatever one Read delivers, up to 64 KiB, so each answer compared here must
			// arrive within a single read.
			byte[] bytes = Encoding.ASCII.GetBytes(request);
			stream.Write(bytes, 0, bytes.Length);
			byte[] buffer = new byte[65536];
			return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
		}

		[Fact]
		public void TheServiceAnswersRequestsAndErrorsOnItsPortUntilQuit()
		{
			// The service runs on a free port and is killed in finally whatever the assertions do.
			int port = Programs.FreePort();
			using (System.Diagnostics.Process service = Programs.Start("WMIBean.exe", "-port " + port))
			{
				try
				{
					// clients that leave before their answer is written
					byte[] request = Encoding.ASCII.GetBytes("<GETWMI>" + Creds + "<HOSTREQUESTS><S>SELECT * FROM Win32_Service</S></HOSTREQUESTS></GETWMI>");
					// Each of twenty clients sends a full request and closes at once; linger
					// enabled with a zero timeout makes Close reset the connection. The service
					// must survive answering vanished peers and still serve the next client.
					for (int i = 0; i < 20; i++)
					{
						using (TcpClient gone = Programs.Connect(port))
						{
							gone.GetStream().Write(request, 0, request.Length);
							gone.LingerState = new LingerOption(true, 0);
						}
					}
					// Gives the service time to fail its writes to the reset clients before the
					// real client connects.
					Thread.Sleep(500);
					using (TcpClient client = Programs.Connect(port))
					{
						NetworkStream stream = client.GetStream();
						// Over the socket, each answer is wrapped in a RESPONSE element with
						// newlines. The timeout elements ride along without changing the answer.
						Assert.Equal("<RESPONSE>\n<GETWMI><CLASS_OS>\n<INSTANCE_OS1>\n<Name>Windows Server</Name>\n<LastBootUpTime>20261214080000.000000+000</LastBootUpTime>\n</INSTANCE_OS1>\n</CLASS_OS>\n</GETWMI>\n</RESPONSE>\n",
							Exchange(stream, "<GETWMI>" + Creds + "<CONNECT_TIMEOUT>5</CONNECT_TIMEOUT><WORK_TIMEOUT>5</WORK_TIMEOUT><HOSTREQUESTS><OS>SELECT * FROM Win32_OperatingSystem</OS></HOSTREQUESTS></GETWMI>"));
						// a request in two parts is answered once whole
						byte[] firstPart = Encoding.ASCII.GetBytes("<GETWMI>" + Creds);
						stream.Write(firstPart, 0, firstPart.Length);
						// The pause lets the first part arrive on its own, so the service must
						// hold it until the rest and the closing tag come.
						Thread.Sleep(300);
						Assert.StartsWith("<RESPONSE>\n<GETWMI><CLASS_S>\n<INSTANCE_S1>\n<Name>Spooler</Name>\n</INSTANCE_S1>", Exchange(stream, "<HOSTREQUESTS><S>SELECT Name FROM Win32_Service</S></HOSTREQUESTS></GETWMI>"));
						// Malformed XML is answered as UNKNOWN with code 3, and the same
						// connection keeps working.
						Assert.StartsWith("<RESPONSE>\n<UNKNOWN>\n<ERROR>\n<CODE>3</CODE>\n", Exchange(stream, "<GETWMI><CREDS></GETWMI>"));
						Assert.Equal("<RESPONSE>\n<UNKNOWN>\n<ERROR>\n<CODE>6</CODE>\n<MESSAGE>Invalid command tag specified.</MESSAGE>\n</ERROR>\n</UNKNOWN>\n</RESPONSE>\n",
							Exchange(stream, "<STATUS>" + Creds + "</STATUS>"));
						// An unknown host gives code 7 and a wrong password code 2, both reported
						// as errors of the whole GETWMI.
						Assert.Equal("<RESPONSE>\n<GETWMI>\n<ERROR>\n<CODE>7</CODE>\n<MESSAGE>The RPC server is unavailable.</MESSAGE>\n</ERROR>\n</GETWMI>\n</RESPONSE>\n",
							Exchange(stream, "<GETWMI>" + Creds.Replace("server1", "server2") + "<HOSTREQUESTS><OS>SELECT * FROM Win32_OperatingSystem</OS></HOSTREQUESTS></GETWMI>"));
						Assert.Equal("<RESPONSE>\n<GETWMI>\n<ERROR>\n<CODE>2</CODE>\n<MESSAGE>Access is denied.</MESSAGE>\n</ERROR>\n</GETWMI>\n</RESPONSE>\n",
							Exchange(stream, "<GETWMI>" + Creds.Replace("secret", "guess") + "<HOSTREQUESTS><OS>SELECT * FROM Win32_OperatingSystem</OS></HOSTREQUESTS></GETWMI>"));
						// QUIT is echoed, and the Read returning 0 afterwards shows the service
						// closed the connection.
						Assert.Equal("<QUIT></QUIT>", Exchange(stream, "<QUIT></QUIT>"));
						Assert.Equal(0, stream.Read(new byte[1], 0, 1));
					}
				}
				finally
				{
					service.Kill();
				}
			}
		}

		[Fact]
		public void TheCommandLineGivesHelpVersionOrTheMissingPortError()
		{
			// -? prints help, -version prints four dotted numbers, and -debug without a port
			// prints the error and then the help.
			Assert.StartsWith("WMI Bean Help:\n-port Listener Port", Programs.Run("WMIBean.exe", "-?"));
			Assert.Matches(@"^\d+\.\d+\.\d+\.\d+\n$", Programs.Run("WMIBean.exe", "-version"));
			Assert.StartsWith("\nERROR: Port and Timeout must be specified!\n\nWMI Bean Help:", Programs.Run("WMIBean.exe", "-debug"));
		}
	}
}
