/*
 * Runs wmiutil as a separate process against the repository the tests write. A filter is typed on
 * its input and its output is read line by line. ReadUntil skips lines until one starts with the
 * expected text.
 */
using System.Diagnostics;
using Xunit;

namespace Tests
{
	/// <summary>
	/// wmiutil run as a person runs it: a filter typed at its prompt, the events printed.
	/// </summary>
	public class WmiUtilTests
	{
		/// <summary>
		/// The password contains '=' and is passed as a single argument, so the first test shows
		/// such a password is accepted.
		/// </summary>
		private const string Repository = @"<WMI>
  <HOST NAME='server1' USER='admin' PASSWORD='se=cret'>
    <NAMESPACE NAME='root\CIMV2'>
      <Win32_Service Name='Spooler' State='{0}' />
    </NAMESPACE>
  </HOST>
</WMI>";

		private static string ReadUntil(Process program, string start)
		{
			string line;
			// ReadLine returns null at end of output, so StartsWith throws if the program exits
			// before the text appears.
			while (!(line = program.StandardOutput.ReadLine()).StartsWith(start))
			{
			}
			return line;
		}

		[Fact]
		public void TheEventsOfTheTypedFilterArePrinted()
		{
			using (TestRepository repository = new TestRepository(string.Format(Repository, "Running")))
			using (Process program = Programs.Start("wmiutil.exe", "-host server1 -user admin -password se=cret -domain EXAMPLE"))
			{
				ReadUntil(program, "Enter the Notification Filter");
				program.StandardInput.WriteLine("SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Service'");
				ReadUntil(program, "Waiting for an event on server1");
				// The state changes only after the program reports waiting, so the event cannot be
				// missed.
				repository.Write(string.Format(Repository, "Stopped"));

				ReadUntil(program, "New Event Arrived.....");
				// The target instance's properties come first, then the event's object-valued
				// properties printed as their class name.
				Assert.Equal("Name=Spooler", program.StandardOutput.ReadLine());
				Assert.Equal("State=Stopped", program.StandardOutput.ReadLine());
				Assert.Equal("TargetInstance=Win32_Service", program.StandardOutput.ReadLine());
				Assert.Equal("PreviousInstance=Win32_Service", program.StandardOutput.ReadLine());
				// An empty input line ends the program.
				program.StandardInput.WriteLine();
				Assert.True(program.WaitForExit(10000));
			}
		}

		[Fact]
		public void AHostThatIsNotThereIsReportedAndNoHostGivesTheUsage()
		{
			using (new TestRepository(string.Format(Repository, "Running")))
			using (Process program = Programs.Start("wmiutil.exe", "-host server2 -user admin -password secret"))
			{
				program.StandardInput.WriteLine("SELECT * FROM __InstanceCreationEvent WITHIN 1");
				// server2 is not in the repository; the COM error is printed with its code and
				// message.
				Assert.Equal("Management exception: System.Runtime.InteropServices.COMException (0x800706BA): The RPC server is unavailable.", ReadUntil(program, "Management exception"));
			}
			// Without -host the program prints its usage.
			Assert.StartsWith("Usage: wmiutil -host host", Programs.Run("wmiutil.exe", "-user admin"));
		}
	}
}
