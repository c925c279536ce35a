/*
 * Tests the NetFlowSimulator Sender end to end, and its V5 header and record encoders on their
 * own. Each test gets a fresh, shown Sender and a UDP socket on a free loopback port. StartSending
 * fills the private controls through reflection and clicks Send, and Received pumps the message
 * loop until the status bar shows the final text, then drains the socket. The temporary data files
 * are deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NetFlowSimulator;
using Xunit;

// The WMI programs share one repository file and the fixed notification port 4477.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Drives the Sender window as a person would (on the display that xvfb-run gives) and reads
	/// what it sends on a UDP socket of this machine.
	/// </summary>
	public class NetFlowSimulatorTests : IDisposable
	{
		private readonly Sender form = new Sender();
		/// <summary>
		/// Port 0 lets the system pick a free port, which StartSending reads back from
		/// LocalEndPoint.
		/// </summary>
		private readonly UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private readonly List<string> files = new List<string>();

		public NetFlowSimulatorTests()
		{
			form.Show();
		}

		public void Dispose()
		{
			form.Close();
			receiver.Close();
			foreach (string file in files)
				File.Delete(file);
		}

		private T Field<T>(string name)
		{
			// Controls are private fields looked up by name, so if one is renamed, GetField
			// returns null and the test fails with NullReferenceException.
			return (T)typeof(Sender).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private string StatusText(int panel)
		{
			// The tests read panel 0 as the run state, 1 as the packet count, 2 as the delay
			// setting and 3 as the destination.
			return Field<StatusStrip>("statusStrip1").Items[panel].Text;
		}

		/// <summary>
		/// Drops the files on the window, types the address, leaves the file list and sends.
		/// </summary>
		private void StartSending(bool rawHex, params string[] contents)
		{
			List<string> names = new List<string>();
			foreach (string content in contents)
			{
				string name = Path.GetTempFileName();
				File.WriteAllText(name, content);
				names.Add(name);
			}
			files.AddRange(names);
			Field<TextBox>("textBoxDestinationAddress").Text = "127.0.0.1";
			Field<NumericUpDown>("numericUpDownPort").Value = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
			Field<CheckBox>("checkBoxRawHexBytes").Checked = rawHex;
			DataObject data = new DataObject(DataFormats.FileDrop, names.ToArray());
			// The drop handler is called directly with a FileDrop payload in place of a real drag,
			// and the combo box must then list every file.
			form.labelDataFile_DragDrop(form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
			Assert.Equal(names.Count, Field<ComboBox>("comboBoxDataFiles").Items.Count);
			// Leaving the file list is done by invoking its private handler, and the next
			// assertion expects Send to be enabled after that.
			typeof(Sender).GetMethod("comboBoxDataFiles_Leave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
			Button send = Field<Button>("buttonSend");
			Assert.True(send.Enabled);
			send.PerformClick();
		}

		/// <summary>
		/// Runs the window's message loop until the send has ended and returns the datagrams.
		/// </summary>
		private List<byte[]> Received(string finalStatus)
		{
			List<byte[]> packets = new List<byte[]>();
			// DoEvents lets the form handle its pending messages while the test waits for the
			// final status text, for at most 20 seconds.
			DateTime deadline = DateTime.Now.AddSeconds(20);
			while (StatusText(0) != finalStatus && DateTime.Now < deadline)
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			Assert.Equal(finalStatus, StatusText(0));
			IPEndPoint from = null;
			while (receiver.Available > 0)
				packets.Add(receiver.Receive(ref from));
			return packets;
		}

		private static string Hex(byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace("-", "");
		}

		[Fact]
		public void RawHexLinesGoOutOneDatagramEachAndBadLinesAreSkipped()
		{
			Field<CheckBox>("checkBoxMillisecondsToWait").Checked = true;
			Field<NumericUpDown>("numericUpDownMillisecondsToWait").Value = 1;
			// Traced: 0102AABB gives four bytes, "not hex" is dropped, c0ffee1 has an odd seventh
			// digit and gives C0FFEE, and ff from the second file gives FF, so three datagrams.
			StartSending(true, "0102AABB\nnot hex\nc0ffee1\n", "ff\n");

			List<byte[]> packets = Received("Send complete");

			Assert.Equal(new[] { "0102AABB", "C0FFEE", "FF" }, packets.ConvertAll(Hex));
			Assert.Equal("3 packets sent", StatusText(1));
			Assert.Equal("UDP:  127.0.0.1 : " + ((IPEndPoint)receiver.Client.LocalEndPoint).Port, StatusText(3));
			Assert.Contains("Packet delay [Enabled]: 1 ms", StatusText(2));
		}

		[Fact]
		public void RepeatSendsTheFilesTheGivenNumberOfTimesEvenWithNoDelay()
		{
			Field<CheckBox>("checkBoxSendCount").Checked = true;
			Field<NumericUpDown>("numericUpDownNumberToSend").Value = 3;
			Field<NumericUpDown>("numericUpDownFileDelay").Value = 0;
			StartSending(true, "01\n02\n");

			List<byte[]> packets = Received("Send complete");

			// Three rounds of a two-line file with no file delay must give all six datagrams, in
			// order.
			Assert.Equal(new[] { "01", "02", "01", "02", "01", "02" }, packets.ConvertAll(Hex));
		}

		[Fact]
		public void StopSendingStopsBetweenPackets()
		{
			Field<CheckBox>("checkBoxMillisecondsToWait").Checked = true;
			Field<NumericUpDown>("numericUpDownMillisecondsToWait").Value = 200;
			StartSending(true, "01\n02\n03\n04\n05\n06\n07\n08\n09\n0A\n");
			DateTime deadline = DateTime.Now.AddSeconds(20);
			// Stop is pressed as soon as the first datagram arrives; with 200 ms between packets,
			// only one to three can have gone out.
			while (receiver.Available == 0 && DateTime.Now < deadline)
				Application.DoEvents();
			Field<Button>("buttonStop").PerformClick();

			List<byte[]> packets = Received("Send stopped");

			Assert.InRange(packets.Count, 1, 3);
		}

		private const string FlowAttributes = "systemUpTime=\"{0}\" srcAddr=\"10.0.0.1\" dstAddr=\"192.168.7.9\" nexthop=\"10.0.0.254\" input=\"3\" output=\"4\" dPkts=\"{1}\" dOctets=\"1500\" bootUTC=\"2026-12-14 09:00:00\" firstDateTime=\"2026-12-14 09:00:02.5\" lastDateTime=\"2026-12-14 09:00:04\" srcPort=\"1234\" dstPort=\"80\" pad1=\"0\" tcp_flags=\"27\" prot=\"6\" tos=\"0\" src_as=\"65001\" dst_as=\"2\" pad2=\"0\"";

		private static string Flow(string unixSeconds, int systemUpTime, int dPkts)
		{
			return "<flow unixSeconds=\"" + unixSeconds + "\" " + string.Format(FlowAttributes, systemUpTime, dPkts) + "/>\n";
		}

		[Fact]
		public void XmlRecordsWithTheSameHeaderPairShareOneV5Packet()
		{
			StringBuilder longRun = new StringBuilder();
			for (int i = 0; i < 31; i++)
				longRun.Append(Flow("2026-12-14 10:00:02", 7000, 9));
			// The first file gives two records sharing 10:00:00 and uptime 5000, then one at
			// 10:00:01 with 6000, which makes two packets. The second file's 31 equal records fill
			// one packet of 30 and another of 1, so four packets in all.
			StartSending(false, Flow("2026-12-14 10:00:00", 5000, 1) + Flow("2026-12-14 10:00:00", 5000, 2) + Flow("2026-12-14 10:00:01", 6000, 3), longRun.ToString());

			List<byte[]> packets = Received("Send complete");

			// a v5 packet carries 30 records at the most
			Assert.Equal(4, packets.Count);
			Assert.StartsWith("0005001E", Hex(packets[2]));
			Assert.Equal(24 + 30 * 48, packets[2].Length);
			Assert.Equal(24 + 48, packets[3].Length);
			Assert.Equal(24 + 2 * 48, packets[0].Length);
			Assert.Equal(24 + 48, packets[1].Length);
			uint seconds = (uint)(new DateTime(2026, 12, 14, 10, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
			// version 5, count 2, SysUptime 5000, unix_secs
			Assert.StartsWith("00050002" + "00001388" + seconds.ToString("X8"), Hex(packets[0]));
			Assert.StartsWith("00050001" + "00001770" + (seconds + 1).ToString("X8"), Hex(packets[1]));
			// The second record of the first packet: addresses, interfaces, dPkts 2, dOctets,
			// First 2500 and Last 4000 ms after boot, ports, flags, protocol, tos, AS numbers.
			string record = Hex(packets[0]).Substring(2 * (24 + 48), 2 * 48);
			// For example, dOctets 1500 is 000005DC, port 1234 is 04D2, tcp_flags 27 is 1B and
			// src_as 65001 is FDE9; the last four bytes are the zero masks and pad2.
			Assert.Equal("0A000001" + "C0A80709" + "0A0000FE" + "0003" + "0004" + "00000002" + "000005DC"
				+ "000009C4" + "00000FA0" + "04D2" + "0050" + "00" + "1B" + "06" + "00" + "FDE9" + "0002" + "0000" + "0000", record);
			// An offset of 24 + 16 skips the header and the first record's addresses and
			// interfaces, landing on its dPkts of 3.
			Assert.Equal("00000003", Hex(packets[1]).Substring(2 * (24 + 16), 8));
		}

		[Fact]
		public void HeaderAndRecordPutEveryFieldAtItsOffsetInNetworkOrder()
		{
			// Every field gets distinct byte values, so a misplaced or byte-swapped field changes
			// the expected hex.
			V5Header header = new V5Header();
			header.version = 5;
			header.count = 0x0102;
			header.SysUptime = 0x03040506;
			header.unix_secs = 0x0708090A;
			header.unix_nsecs = 0x0B0C0D0E;
			header.flow_sequence = 0x0F101112;
			header.engine_type = 0x13;
			header.engine_id = 0x14;
			header.reserved = 0x1516;
			Assert.Equal("00050102030405060708090A0B0C0D0E0F10111213141516", Hex(header.GetBytes()));

			V5Data data = new V5Data();
			// The addresses are built from bytes in memory order and must come out as those same
			// bytes, 01 to 0C. The other fields appear most significant byte first.
			data.srcaddr = BitConverter.ToUInt32(new byte[] { 1, 2, 3, 4 }, 0);
			data.dstaddr = BitConverter.ToUInt32(new byte[] { 5, 6, 7, 8 }, 0);
			data.nexthop = BitConverter.ToUInt32(new byte[] { 9, 10, 11, 12 }, 0);
			data.input = 0x0D0E;
			data.output = 0x0F10;
			data.dPkts = 0x11121314;
			data.dOctets = 0x15161718;
			data.First = 0x191A1B1C;
			data.Last = 0x1D1E1F20;
			data.srcport = 0x2122;
			data.dstport = 0x2324;
			data.pad1 = 0x25;
			data.tcp_flags = 0x26;
			data.prot = 0x27;
			data.tos = 0x28;
			data.src_as = 0x292A;
			data.dst_as = 0x2B2C;
			data.src_mask = 0x2D;
			data.dst_mask = 0x2E;
			data.pad2 = 0x2F30;
			Assert.Equal("0102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F202122232425262728292A2B2C2D2E2F30", Hex(data.GetBytes()));
		}
	}
}
