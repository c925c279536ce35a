/*
 * Replays network flow data to a UDP destination from a Windows Forms window. The user picks files
 * by dialog or by drag-and-drop, then sets an address, a port and optional repeat and per-packet
 * delays. Send creates a UdpClient and runs SendData on a thread-pool thread. That thread either
 * sends each line of hex text as one datagram or builds NetFlow v5 packets from XML flow records.
 * Between steps it checks the shared _sendStatus through CancelSend so that Stop can end it, and
 * it reaches the UI only through StatusUpdate, AddSentPacket and ShowMessageBox, which marshal
 * onto the UI thread with Invoke.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace NetFlowSimulator
{
	/// <summary>
	/// Event handlers copy control values into private fields, and the send methods read those
	/// fields while they run on the background thread.
	/// </summary>
	public class Sender : Form
	{
		/// <summary>
		/// Only Sending keeps the send loops going. In StatusUpdate, Stopped, SendComplete and any
		/// other value all re-enable the Send button and the settings panel.
		/// </summary>
		public enum DataSendStatus
		{
			Sending,
			SendComplete,
			Stopped
		}

		public enum NetflowVersion
		{
			v5,
			v9
		}

		/// <summary>
		/// The send code turns these units into millisecond multipliers of 1, 1000 and 60000 before
		/// calling Thread.Sleep.
		/// </summary>
		public enum TimeDelayUnits
		{
			ms,
			sec,
			min
		}

		#region Windows Form Designer generated code

		private GroupBox groupBox1;
		private TextBox textBoxDestinationAddress;
		private Label label2;
		private NumericUpDown numericUpDownPort;
		private Label label1;
		private Label labelDataFile;
		private Label label3;
		private Button buttonSend;
		private Button buttonOpenFile;
		private OpenFileDialog openFileDialog1;
		private NumericUpDown numericUpDownMillisecondsToWait;
		private CheckBox checkBoxMillisecondsToWait;
		private NumericUpDown numericUpDownNumberToSend;
		private CheckBox checkBoxSendCount;
		private Button buttonStop;
		private CheckBox checkBoxRawHexBytes;
		private Panel panelSettings;
		private GroupBox groupBoxRepeatSettings;
		private Label label4;
		private RadioButton radioRepeatMilliseconds;
		private Label lblRepeatSendDelay;
		private NumericUpDown numericUpDownFileDelay;
		private RadioButton radioRepeatMinutes;
		private RadioButton radioRepeatSeconds;
		private GroupBox groupBoxPacketSettings;
		private Label labelDelay;
		private RadioButton radioPacketDelaySeconds;
		private RadioButton radioPacketDelayMinutes;
		private RadioButton radioPacketDelayMilliseconds;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel toolStripStatusLabelSendStatus;
		private ToolStripStatusLabel toolStripStatusLabelPackets;
		private ToolStripStatusLabel toolStripStatusLabelDelaySettings;
		private ToolStripStatusLabel toolStripStatusLabelPortSettings;
		private ToolTip toolTip1;
		private ComboBox comboBoxDataFiles;

		/// <summary>
		/// Besides the designer components, this closes the UdpClient made by the most recent Send
		/// click.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			if (disposing && _socket != null)
				_socket.Close();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Drag-and-drop on the form, group box, panel, combo box and label all ends up in
		/// myDragDrop. The ranges set here bound the setting fields: port 1 to 65535, packet delay
		/// 1 to 3600000, repeat delay 0 to 1000 and repeat count 0 to 1000000.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Sender));
			this.groupBox1 = new GroupBox();
			this.panelSettings = new Panel();
			this.comboBoxDataFiles = new ComboBox();
			this.groupBoxPacketSettings = new GroupBox();
			this.labelDelay = new Label();
			this.radioPacketDelaySeconds = new RadioButton();
			this.radioPacketDelayMinutes = new RadioButton();
			this.radioPacketDelayMilliseconds = new RadioButton();
			this.numericUpDownMillisecondsToWait = new NumericUpDown();
			this.groupBoxRepeatSettings = new GroupBox();
			this.label4 = new Label();
			this.radioRepeatMilliseconds = new RadioButton();
			this.lblRepeatSendDelay = new Label();
			this.numericUpDownFileDelay = new NumericUpDown();
			this.radioRepeatMinutes = new RadioButton();
			this.radioRepeatSeconds = new RadioButton();
			this.numericUpDownNumberToSend = new NumericUpDown();
			this.label3 = new Label();
			this.checkBoxRawHexBytes = new CheckBox();
			this.label1 = new Label();
			this.numericUpDownPort = new NumericUpDown();
			this.label2 = new Label();
			this.checkBoxMillisecondsToWait = new CheckBox();
			this.textBoxDestinationAddress = new TextBox();
			this.labelDataFile = new Label();
			this.checkBoxSendCount = new CheckBox();
			this.buttonOpenFile = new Button();
			this.buttonStop = new Button();
			this.buttonSend = new Button();
			this.openFileDialog1 = new OpenFileDialog();
			this.statusStrip1 = new StatusStrip();
			this.toolStripStatusLabelSendStatus = new ToolStripStatusLabel();
			this.toolStripStatusLabelPackets = new ToolStripStatusLabel();
			this.toolStripStatusLabelDelaySettings = new ToolStripStatusLabel();
			this.toolStripStatusLabelPortSettings = new ToolStripStatusLabel();
			this.toolTip1 = new ToolTip(this.components);
			this.groupBox1.SuspendLayout();
			this.panelSettings.SuspendLayout();
			this.groupBoxPacketSettings.SuspendLayout();
			((ISupportInitialize)(this.numericUpDownMillisecondsToWait)).BeginInit();
			this.groupBoxRepeatSettings.SuspendLayout();
			((ISupportInitialize)(this.numericUpDownFileDelay)).BeginInit();
			((ISupportInitialize)(this.numericUpDownNumberToSend)).BeginInit();
			((ISupportInitialize)(this.numericUpDownPort)).BeginInit();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox1.Controls.Add(this.panelSettings);
			this.groupBox1.Controls.Add(this.buttonStop);
			this.groupBox1.Controls.Add(this.buttonSend);
			this.groupBox1.Location = new Point(12, 5);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(790, 216);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Send To";
			this.groupBox1.AllowDrop = true;
			this.groupBox1.DragDrop += new DragEventHandler(this.myDragDrop);
			this.groupBox1.DragEnter += new DragEventHandler(this.myDragEnter);
			// 
			// panelSettings
			// 
			this.panelSettings.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.panelSettings.Controls.Add(this.comboBoxDataFiles);
			this.panelSettings.Controls.Add(this.groupBoxPacketSettings);
			this.panelSettings.Controls.Add(this.groupBoxRepeatSettings);
			this.panelSettings.Controls.Add(this.label3);
			this.panelSettings.Controls.Add(this.checkBoxRawHexBytes);
			this.panelSettings.Controls.Add(this.label1);
			this.panelSettings.Controls.Add(this.numericUpDownPort);
			this.panelSettings.Controls.Add(this.label2);
			this.panelSettings.Controls.Add(this.checkBoxMillisecondsToWait);
			this.panelSettings.Controls.Add(this.textBoxDestinationAddress);
			this.panelSettings.Controls.Add(this.labelDataFile);
			this.panelSettings.Controls.Add(this.checkBoxSendCount);
			this.panelSettings.Controls.Add(this.buttonOpenFile);
			this.panelSettings.Location = new Point(6, 16);
			this.panelSettings.Name = "panelSettings";
			this.panelSettings.Size = new Size(687, 200);
			this.panelSettings.TabIndex = 12;
			this.panelSettings.AllowDrop = true;
			this.panelSettings.DragDrop += new DragEventHandler(this.myDragDrop);
			this.panelSettings.DragEnter += new DragEventHandler(this.myDragEnter);
			// 
			// comboBoxDataFiles
			// 
			this.comboBoxDataFiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.comboBoxDataFiles.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBoxDataFiles.FormattingEnabled = true;
			this.comboBoxDataFiles.Location = new Point(61, 4);
			this.comboBoxDataFiles.Name = "comboBoxDataFiles";
			this.comboBoxDataFiles.Size = new Size(481, 21);
			this.comboBoxDataFiles.TabIndex = 30;
			this.comboBoxDataFiles.Leave += new EventHandler(this.comboBoxDataFiles_Leave);
			this.comboBoxDataFiles.AllowDrop = true;
			this.comboBoxDataFiles.DragDrop += new DragEventHandler(this.myDragDrop);
			this.comboBoxDataFiles.DragEnter += new DragEventHandler(this.myDragEnter);
			// 
			// groupBoxPacketSettings
			// 
			this.groupBoxPacketSettings.Controls.Add(this.labelDelay);
			this.groupBoxPacketSettings.Controls.Add(this.radioPacketDelaySeconds);
			this.groupBoxPacketSettings.Controls.Add(this.radioPacketDelayMinutes);
			this.groupBoxPacketSettings.Controls.Add(this.radioPacketDelayMilliseconds);
			this.groupBoxPacketSettings.Controls.Add(this.numericUpDownMillisecondsToWait);
			this.groupBoxPacketSettings.Location = new Point(301, 126);
			this.groupBoxPacketSettings.Name = "groupBoxPacketSettings";
			this.groupBoxPacketSettings.Size = new Size(239, 63);
			this.groupBoxPacketSettings.TabIndex = 29;
			this.groupBoxPacketSettings.TabStop = false;
			// 
			// labelDelay
			// 
			this.labelDelay.Location = new Point(6, 14);
			this.labelDelay.Name = "labelDelay";
			this.labelDelay.Size = new Size(125, 16);
			this.labelDelay.TabIndex = 16;
			this.labelDelay.Text = "Delay between packets:";
			// 
			// radioPacketDelaySeconds
			// 
			this.radioPacketDelaySeconds.Location = new Point(107, 42);
			this.radioPacketDelaySeconds.Name = "radioPacketDelaySeconds";
			this.radioPacketDelaySeconds.Size = new Size(66, 16);
			this.radioPacketDelaySeconds.TabIndex = 19;
			this.radioPacketDelaySeconds.Text = "seconds";
			this.radioPacketDelaySeconds.CheckedChanged += new EventHandler(this.radioLineDelaySeconds_CheckedChanged);
			// 
			// radioPacketDelayMinutes
			// 
			this.radioPacketDelayMinutes.Location = new Point(175, 42);
			this.radioPacketDelayMinutes.Name = "radioPacketDelayMinutes";
			this.radioPacketDelayMinutes.Size = new Size(62, 16);
			this.radioPacketDelayMinutes.TabIndex = 20;
			this.radioPacketDelayMinutes.Text = "minutes";
			this.radioPacketDelayMinutes.CheckedChanged += new EventHandler(this.radioLineDelayMinutes_CheckedChanged);
			// 
			// radioPacketDelayMilliseconds
			// 
			this.radioPacketDelayMilliseconds.Checked = true;
			this.radioPacketDelayMilliseconds.Location = new Point(17, 42);
			this.radioPacketDelayMilliseconds.Name = "radioPacketDelayMilliseconds";
			this.radioPacketDelayMilliseconds.Size = new Size(88, 16);
			this.radioPacketDelayMilliseconds.TabIndex = 18;
			this.radioPacketDelayMilliseconds.TabStop = true;
			this.radioPacketDelayMilliseconds.Text = "milliseconds";
			this.radioPacketDelayMilliseconds.CheckedChanged += new EventHandler(this.radioLineDelayMilliseconds_CheckedChanged);
			// 
			// numericUpDownMillisecondsToWait
			// 
			this.numericUpDownMillisecondsToWait.Location = new Point(138, 12);
			this.numericUpDownMillisecondsToWait.Maximum = new decimal(new int[] { 3600000, 0, 0, 0 });
			this.numericUpDownMillisecondsToWait.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.numericUpDownMillisecondsToWait.Name = "numericUpDownMillisecondsToWait";
			this.numericUpDownMillisecondsToWait.Size = new Size(71, 20);
			this.numericUpDownMillisecondsToWait.TabIndex = 7;
			this.numericUpDownMillisecondsToWait.Value = new decimal(new int[] { 100, 0, 0, 0 });
			this.numericUpDownMillisecondsToWait.ValueChanged += new EventHandler(this.numericUpDownMillisecondsToWait_ValueChanged);
			this.numericUpDownMillisecondsToWait.Leave += new EventHandler(this.numericUpDownMillisecondsToWait_Leave);
			// 
			// groupBoxRepeatSettings
			// 
			this.groupBoxRepeatSettings.Controls.Add(this.label4);
			this.groupBoxRepeatSettings.Controls.Add(this.radioRepeatMilliseconds);
			this.groupBoxRepeatSettings.Controls.Add(this.lblRepeatSendDelay);
			this.groupBoxRepeatSettings.Controls.Add(this.numericUpDownFileDelay);
			this.groupBoxRepeatSettings.Controls.Add(this.radioRepeatMinutes);
			this.groupBoxRepeatSettings.Controls.Add(this.radioRepeatSeconds);
			this.groupBoxRepeatSettings.Controls.Add(this.numericUpDownNumberToSend);
			this.groupBoxRepeatSettings.Location = new Point(301, 28);
			this.groupBoxRepeatSettings.Name = "groupBoxRepeatSettings";
			this.groupBoxRepeatSettings.Size = new Size(241, 92);
			this.groupBoxRepeatSettings.TabIndex = 12;
			this.groupBoxRepeatSettings.TabStop = false;
			// 
			// label4
			// 
			this.label4.Location = new Point(4, 14);
			this.label4.Name = "label4";
			this.label4.Size = new Size(116, 16);
			this.label4.TabIndex = 15;
			this.label4.Text = "Number of Times:";
			// 
			// radioRepeatMilliseconds
			// 
			this.radioRepeatMilliseconds.Checked = true;
			this.radioRepeatMilliseconds.Location = new Point(15, 63);
			this.radioRepeatMilliseconds.Name = "radioRepeatMilliseconds";
			this.radioRepeatMilliseconds.Size = new Size(88, 16);
			this.radioRepeatMilliseconds.TabIndex = 18;
			this.radioRepeatMilliseconds.TabStop = true;
			this.radioRepeatMilliseconds.Text = "milliseconds";
			this.radioRepeatMilliseconds.CheckedChanged += new EventHandler(this.radioRepeatMilliseconds_CheckedChanged);
			// 
			// lblRepeatSendDelay
			// 
			this.lblRepeatSendDelay.Location = new Point(4, 39);
			this.lblRepeatSendDelay.Name = "lblRepeatSendDelay";
			this.lblRepeatSendDelay.Size = new Size(128, 16);
			this.lblRepeatSendDelay.TabIndex = 16;
			this.lblRepeatSendDelay.Text = "Delay between repeats:";
			// 
			// numericUpDownFileDelay
			// 
			this.numericUpDownFileDelay.Location = new Point(138, 37);
			this.numericUpDownFileDelay.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
			this.numericUpDownFileDelay.Name = "numericUpDownFileDelay";
			this.numericUpDownFileDelay.Size = new Size(71, 20);
			this.numericUpDownFileDelay.TabIndex = 17;
			this.numericUpDownFileDelay.Value = new decimal(new int[] { 100, 0, 0, 0 });
			this.numericUpDownFileDelay.ValueChanged += new EventHandler(this.numericUpDownFileDelay_ValueChanged);
			this.numericUpDownFileDelay.Leave += new EventHandler(this.numericUpDownFileDelay_Leave);
			// 
			// radioRepeatMinutes
			// 
			this.radioRepeatMinutes.Location = new Point(173, 63);
			this.radioRepeatMinutes.Name = "radioRepeatMinutes";
			this.radioRepeatMinutes.Size = new Size(64, 16);
			this.radioRepeatMinutes.TabIndex = 20;
			this.radioRepeatMinutes.Text = "minutes";
			this.radioRepeatMinutes.CheckedChanged += new EventHandler(this.radioRepeatMinutes_CheckedChanged);
			// 
			// radioRepeatSeconds
			// 
			this.radioRepeatSeconds.Location = new Point(105, 63);
			this.radioRepeatSeconds.Name = "radioRepeatSeconds";
			this.radioRepeatSeconds.Size = new Size(66, 16);
			this.radioRepeatSeconds.TabIndex = 19;
			this.radioRepeatSeconds.Text = "seconds";
			this.radioRepeatSeconds.CheckedChanged += new EventHandler(this.radioRepeatSeconds_CheckedChanged);
			// 
			// numericUpDownNumberToSend
			// 
			this.numericUpDownNumberToSend.Location = new Point(138, 12);
			this.numericUpDownNumberToSend.Maximum = new decimal(new int[] { 1000000, 0, 0, 0 });
			this.numericUpDownNumberToSend.Name = "numericUpDownNumberToSend";
			this.numericUpDownNumberToSend.Size = new Size(71, 20);
			this.numericUpDownNumberToSend.TabIndex = 5;
			this.numericUpDownNumberToSend.Value = new decimal(new int[] { 1, 0, 0, 0 });
			this.numericUpDownNumberToSend.ValueChanged += new EventHandler(this.numericUpDownNumberToSend_ValueChanged);
			this.numericUpDownNumberToSend.Leave += new EventHandler(this.numericUpDownNumberToSend_Leave);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(3, 9);
			this.label3.Name = "label3";
			this.label3.Size = new Size(30, 13);
			this.label3.TabIndex = 11;
			this.label3.Text = "Data";
			// 
			// checkBoxRawHexBytes
			// 
			this.checkBoxRawHexBytes.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.checkBoxRawHexBytes.AutoSize = true;
			this.checkBoxRawHexBytes.Location = new Point(588, 8);
			this.checkBoxRawHexBytes.Name = "checkBoxRawHexBytes";
			this.checkBoxRawHexBytes.Size = new Size(96, 17);
			this.checkBoxRawHexBytes.TabIndex = 8;
			this.checkBoxRawHexBytes.Text = "Raw Hex Data";
			this.checkBoxRawHexBytes.UseVisualStyleBackColor = true;
			this.checkBoxRawHexBytes.CheckedChanged += new EventHandler(this.checkBoxRawHexBytes_CheckedChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(3, 66);
			this.label1.Name = "label1";
			this.label1.Size = new Size(26, 13);
			this.label1.TabIndex = 10;
			this.label1.Text = "Port";
			// 
			// numericUpDownPort
			// 
			this.numericUpDownPort.Location = new Point(61, 64);
			this.numericUpDownPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
			this.numericUpDownPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.numericUpDownPort.Name = "numericUpDownPort";
			this.numericUpDownPort.Size = new Size(65, 20);
			this.numericUpDownPort.TabIndex = 1;
			this.numericUpDownPort.Value = new decimal(new int[] { 9996, 0, 0, 0 });
			this.numericUpDownPort.ValueChanged += new EventHandler(this.numericUpDownPort_ValueChanged);
			this.numericUpDownPort.Leave += new EventHandler(this.numericUpDownPort_Leave);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(3, 41);
			this.label2.Name = "label2";
			this.label2.Size = new Size(45, 13);
			this.label2.TabIndex = 9;
			this.label2.Text = "Address";
			// 
			// checkBoxMillisecondsToWait
			// 
			this.checkBoxMillisecondsToWait.AutoSize = true;
			this.checkBoxMillisecondsToWait.Location = new Point(158, 139);
			this.checkBoxMillisecondsToWait.Name = "checkBoxMillisecondsToWait";
			this.checkBoxMillisecondsToWait.Size = new Size(134, 17);
			this.checkBoxMillisecondsToWait.TabIndex = 6;
			this.checkBoxMillisecondsToWait.Text = "Wait between Packets";
			this.checkBoxMillisecondsToWait.UseVisualStyleBackColor = true;
			this.checkBoxMillisecondsToWait.CheckedChanged += new EventHandler(this.checkBoxMillisecondsToWait_CheckedChanged);
			// 
			// textBoxDestinationAddress
			// 
			this.textBoxDestinationAddress.Location = new Point(61, 38);
			this.textBoxDestinationAddress.MaxLength = 15;
			this.textBoxDestinationAddress.Name = "textBoxDestinationAddress";
			this.textBoxDestinationAddress.Size = new Size(82, 20);
			this.textBoxDestinationAddress.TabIndex = 0;
			this.textBoxDestinationAddress.TextChanged += new EventHandler(this.textBoxDestinationAddress_TextChanged);
			this.textBoxDestinationAddress.Leave += new EventHandler(this.textBoxDestinationAddress_Leave);
			// 
			// labelDataFile
			// 
			this.labelDataFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.labelDataFile.AutoEllipsis = true;
			this.labelDataFile.BorderStyle = BorderStyle.Fixed3D;
			this.labelDataFile.Location = new Point(60, 5);
			this.labelDataFile.Name = "labelDataFile";
			this.labelDataFile.Size = new Size(481, 20);
			this.labelDataFile.TabIndex = 2;
			this.labelDataFile.TextChanged += new EventHandler(this.labelDataFile_TextChanged);
			this.labelDataFile.AllowDrop = true;
			this.labelDataFile.DragDrop += new DragEventHandler(this.labelDataFile_DragDrop);
			this.labelDataFile.DragEnter += new DragEventHandler(this.labelDataFile_DragEnter);
			// 
			// checkBoxSendCount
			// 
			this.checkBoxSendCount.AutoSize = true;
			this.checkBoxSendCount.Location = new Point(158, 40);
			this.checkBoxSendCount.Name = "checkBoxSendCount";
			this.checkBoxSendCount.Size = new Size(119, 17);
			this.checkBoxSendCount.TabIndex = 4;
			this.checkBoxSendCount.Text = "Repeat Send File(s)";
			this.checkBoxSendCount.UseVisualStyleBackColor = true;
			this.checkBoxSendCount.CheckedChanged += new EventHandler(this.checkBoxSendCount_CheckedChanged);
			// 
			// buttonOpenFile
			// 
			this.buttonOpenFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.buttonOpenFile.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.buttonOpenFile.Location = new Point(549, 5);
			this.buttonOpenFile.Name = "buttonOpenFile";
			this.buttonOpenFile.Size = new Size(25, 20);
			this.buttonOpenFile.TabIndex = 3;
			this.buttonOpenFile.Text = "...";
			this.buttonOpenFile.UseVisualStyleBackColor = true;
			this.buttonOpenFile.Click += new EventHandler(this.buttonOpenFile_Click);
			// 
			// buttonStop
			// 
			this.buttonStop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.buttonStop.AutoSize = true;
			this.buttonStop.Enabled = false;
			this.buttonStop.Location = new Point(699, 45);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new Size(85, 24);
			this.buttonStop.TabIndex = 10;
			this.buttonStop.Text = "Stop Sending";
			this.buttonStop.UseVisualStyleBackColor = true;
			this.buttonStop.Click += new EventHandler(this.buttonStop_Click);
			// 
			// buttonSend
			// 
			this.buttonSend.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.buttonSend.AutoSize = true;
			this.buttonSend.Enabled = false;
			this.buttonSend.Location = new Point(699, 17);
			this.buttonSend.Name = "buttonSend";
			this.buttonSend.Size = new Size(85, 24);
			this.buttonSend.TabIndex = 9;
			this.buttonSend.Text = "Send Data";
			this.buttonSend.UseVisualStyleBackColor = true;
			this.buttonSend.Click += new EventHandler(this.buttonSend_Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.FileName = "openFileDialog1";
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new ToolStripItem[] {
				this.toolStripStatusLabelSendStatus,
				this.toolStripStatusLabelPackets,
				this.toolStripStatusLabelDelaySettings,
				this.toolStripStatusLabelPortSettings});
			this.statusStrip1.Location = new Point(0, 226);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new Size(814, 24);
			this.statusStrip1.TabIndex = 1;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// toolStripStatusLabelSendStatus
			// 
			this.toolStripStatusLabelSendStatus.AutoToolTip = true;
			this.toolStripStatusLabelSendStatus.BorderSides = ToolStripStatusLabelBorderSides.All;
			this.toolStripStatusLabelSendStatus.BorderStyle = Border3DStyle.SunkenInner;
			this.toolStripStatusLabelSendStatus.Name = "toolStripStatusLabelSendStatus";
			this.toolStripStatusLabelSendStatus.Size = new Size(4, 19);
			this.toolStripStatusLabelSendStatus.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// toolStripStatusLabelPackets
			// 
			this.toolStripStatusLabelPackets.AutoToolTip = true;
			this.toolStripStatusLabelPackets.BorderSides = ToolStripStatusLabelBorderSides.All;
			this.toolStripStatusLabelPackets.BorderStyle = Border3DStyle.SunkenInner;
			this.toolStripStatusLabelPackets.Name = "toolStripStatusLabelPackets";
			this.toolStripStatusLabelPackets.Size = new Size(4, 19);
			this.toolStripStatusLabelPackets.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// toolStripStatusLabelDelaySettings
			// 
			this.toolStripStatusLabelDelaySettings.AutoSize = false;
			this.toolStripStatusLabelDelaySettings.AutoToolTip = true;
			this.toolStripStatusLabelDelaySettings.BorderSides = ToolStripStatusLabelBorderSides.All;
			this.toolStripStatusLabelDelaySettings.BorderStyle = Border3DStyle.SunkenInner;
			this.toolStripStatusLabelDelaySettings.Name = "toolStripStatusLabelDelaySettings";
			this.toolStripStatusLabelDelaySettings.Size = new Size(641, 19);
			this.toolStripStatusLabelDelaySettings.Spring = true;
			this.toolStripStatusLabelDelaySettings.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// toolStripStatusLabelPortSettings
			// 
			this.toolStripStatusLabelPortSettings.AutoSize = false;
			this.toolStripStatusLabelPortSettings.AutoToolTip = true;
			this.toolStripStatusLabelPortSettings.BorderSides = ToolStripStatusLabelBorderSides.All;
			this.toolStripStatusLabelPortSettings.BorderStyle = Border3DStyle.SunkenInner;
			this.toolStripStatusLabelPortSettings.ImageAlign = ContentAlignment.MiddleLeft;
			this.toolStripStatusLabelPortSettings.Name = "toolStripStatusLabelPortSettings";
			this.toolStripStatusLabelPortSettings.Size = new Size(150, 19);
			this.toolStripStatusLabelPortSettings.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// Sender
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(814, 250);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.groupBox1);
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimumSize = new Size(820, 276);
			this.Name = "Sender";
			this.Text = "NetFlow Simulator";
			this.Load += new EventHandler(this.Sender_Load);
			this.AllowDrop = true;
			this.DragDrop += new DragEventHandler(this.Sender_DragDrop);
			this.DragEnter += new DragEventHandler(this.Sender_DragEnter);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.panelSettings.ResumeLayout(false);
			this.panelSettings.PerformLayout();
			this.groupBoxPacketSettings.ResumeLayout(false);
			((ISupportInitialize)(this.numericUpDownMillisecondsToWait)).EndInit();
			this.groupBoxRepeatSettings.ResumeLayout(false);
			((ISupportInitialize)(this.numericUpDownFileDelay)).EndInit();
			((ISupportInitialize)(this.numericUpDownNumberToSend)).EndInit();
			((ISupportInitialize)(this.numericUpDownPort)).EndInit();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		/// <summary>
		/// Written by both the UI thread and the send thread. Stop sets it to Stopped, and the
		/// running loop sees the change at its next CancelSend check.
		/// </summary>
		private DataSendStatus _sendStatus;
		/// <summary>
		/// Run through BeginInvoke so that sending happens off the UI thread and the form stays
		/// responsive.
		/// </summary>
		private SendDataDelegate _sendDataDelegate;
		/// <summary>
		/// Run through BeginInvoke from buttonStop_Click; StopSend then re-invokes itself on the UI
		/// thread.
		/// </summary>
		private StopSendDelegate _stopSendDelegate;

		private IContainer components = null;
		/// <summary>
		/// Incremented once for every XML record read. It is never reset, so it keeps growing
		/// across Send clicks for the life of the form.
		/// </summary>
		private uint _flowsequence = 0;
		/// <summary>
		/// Rebuilt from the address box and port control on each Send click.
		/// </summary>
		private IPEndPoint _ip = null;
		/// <summary>
		/// Owned by the form: it is replaced on each Send click and closed in Dispose.
		/// </summary>
		private UdpClient _socket = null;
		private List<byte[]> _packets = new List<byte[]>();
		/// <summary>
		/// Full paths in send order, kept in step with the items in comboBoxDataFiles. Both are
		/// cleared and refilled together.
		/// </summary>
		private List<string> _fileNames = new List<string>();
		private bool _fileIsHex = true;
		private bool _repeatFlag = false;
		/// <summary>
		/// A value of 0 or less still gives one pass once repeat is enabled.
		/// </summary>
		private int _repeatNumber = 1;
        private int _repeatSendDelay = 100;
        private TimeDelayUnits _repeatSendDelayUnits = TimeDelayUnits.ms;
        private bool _packetPauseFlag = false;
        /// <summary>
        /// Applied after each sent packet, but only while _packetPauseFlag is set.
        /// </summary>
        private int _packetSendDelay = 100;
        private TimeDelayUnits _packetSendDelayUnits = TimeDelayUnits.ms;
		private string _currentFile = string.Empty;
		/// <summary>
		/// The 1-based pass number and the pass count; CancelSend shows them in the progress text.
		/// </summary>
		private int _currentLoop = 0;
		private int _totalLoops = 0;
		/// <summary>
		/// Set to -1 at the start of each send so that the first AddSentPacket call displays 0.
		/// </summary>
		private long _packetsSent = 0;

		/// <summary>
		/// The Stopped StatusUpdate here enables the Send button even though the designer leaves it
		/// disabled. Multiselect lets one dialog fill _fileNames with several files.
		/// </summary>
		public Sender()
		{
			InitializeComponent();
			_sendDataDelegate = new SendDataDelegate(SendData);
			_stopSendDelegate = new StopSendDelegate(StopSend);
			_sendStatus = DataSendStatus.Stopped;
			StatusUpdate(-1, string.Empty, _sendStatus);
			openFileDialog1.Multiselect = true;
			openFileDialog1.Filter = "Packet Data File (*.dat)|*.dat|Packet Data File (*.log)|*.log|All files (*.*)|*.*";
			openFileDialog1.FileName = string.Empty;
		}

		#region Events

		private void Sender_Load(object sender, EventArgs e)
		{
			// Runs before StatusUpdate so that the delay text built there reflects the default
			// field values.
			Initialize();
			SetPortPanel();
			_sendStatus = DataSendStatus.Stopped;
			StatusUpdate(-1, string.Empty, _sendStatus);
		}

		/// <summary>
		/// Initialize the GUI to some default values.
		/// </summary>
		private void Initialize()
		{
			// Initialize the file encoding type
			_fileIsHex = true;
			// Setting Checked raises CheckedChanged, which writes the same value back into the
			// field.
			checkBoxRawHexBytes.Checked = _fileIsHex;

			// Initialize default repeat settings
			_repeatFlag = false;
			checkBoxSendCount.Checked = _repeatFlag;
			groupBoxRepeatSettings.Enabled = _repeatFlag;
			// These assignments raise ValueChanged, whose handlers copy the values straight back
			// into the same fields.
			numericUpDownNumberToSend.Value = _repeatNumber;
			numericUpDownFileDelay.Value = _repeatSendDelay;

			// Initialize default packet delay settings
			_packetPauseFlag = checkBoxMillisecondsToWait.Checked;
			// The flag is read from the checkbox, which the designer leaves unchecked, rather than
			// being forced to a value.
			checkBoxMillisecondsToWait.Checked = _packetPauseFlag;
			groupBoxPacketSettings.Enabled = _packetPauseFlag;
			numericUpDownMillisecondsToWait.Value = _packetSendDelay;
		}

		/// <summary>
		/// Open data file dialog.
		/// </summary>
		private void buttonOpenFile_Click(object sender, EventArgs e)
		{
			DialogResult result = openFileDialog1.ShowDialog(this);
			if (result == DialogResult.OK)
			{
				_fileNames.Clear();
				comboBoxDataFiles.Items.Clear();
				// Clearing the label first makes the next assignment raise TextChanged even when
				// the same file is chosen again, so the Send button state is re-evaluated.
				labelDataFile.Text = string.Empty;
				// With multiselect, FileName is the first selected file; FileNames below holds
				// every file.
				labelDataFile.Text = openFileDialog1.FileName;

				string[] fileNames = openFileDialog1.FileNames;
				if (fileNames != null)
				{
					if (fileNames.Length > 0)
					{
						// Add the file names to the ComboBox and the file list
						foreach (string fileName in fileNames)
						{
							_fileNames.Add(fileName);
							comboBoxDataFiles.Items.Add(fileName);
						}
						// Selects the first entry so the drop-down list shows a file instead of a
						// blank.
						comboBoxDataFiles.SelectedIndex = 0;
					}
				}
			}
		}

		private void checkBoxRawHexBytes_CheckedChanged(object sender, EventArgs e)
		{
			_fileIsHex = checkBoxRawHexBytes.Checked;
		}

		private void buttonSend_Click(object sender, EventArgs e)
		{
			try
			{
				// IPAddress.Parse throws on a bad address, which the catch shows.
				_ip = new IPEndPoint(IPAddress.Parse(textBoxDestinationAddress.Text.Trim()), Convert.ToInt32(numericUpDownPort.Value));
				// Any previous client is closed, so each send runs on a new UdpClient.
				if (_socket != null)
					_socket.Close();
				_socket = new UdpClient();

				// Resets the state and shows Idle. SendData switches to Sending once it runs, and
				// this click handler returns without waiting for it.
				_sendStatus = DataSendStatus.Stopped;
				StatusUpdate(0, "Idle", _sendStatus);

				// Launch data send thread
				IAsyncResult sendDataResult = _sendDataDelegate.BeginInvoke(null, null);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("Exception in btnSend_Click:  \n" + ex.ToString());
				ShowMessageBox(ex.Message, "Send error!", MessageBoxIcon.Error);
			}
		}

		private void labelDataFile_TextChanged(object sender, EventArgs e)
		{
			try
			{
				// Requires non-blank address and file label. The address is only parsed later, in
				// buttonSend_Click.
				buttonSend.Enabled = ((!string.IsNullOrEmpty(textBoxDestinationAddress.Text.Trim()) && !string.IsNullOrEmpty(labelDataFile.Text.Trim())));
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.ToString());
			}
		}

		private void comboBoxDataFiles_Leave(object sender, EventArgs e)
		{
			try
			{
				// Depends only on whether any files are listed, not on the address box.
				buttonSend.Enabled = _fileNames != null && _fileNames.Count > 0;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.ToString());
			}
		}

		private void textBoxDestinationAddress_TextChanged(object sender, EventArgs e)
		{
			buttonSend.Enabled = ((!string.IsNullOrEmpty(textBoxDestinationAddress.Text.Trim()) && !string.IsNullOrEmpty(labelDataFile.Text.Trim())));
			// Keeps the port panel in the status bar in step with what is typed.
			SetPortPanel();
		}

		private void textBoxDestinationAddress_Leave(object sender, EventArgs e)
		{
			buttonSend.Enabled = ((!string.IsNullOrEmpty(textBoxDestinationAddress.Text.Trim()) && !string.IsNullOrEmpty(labelDataFile.Text.Trim())));
			SetPortPanel();
		}

		private void numericUpDownPort_ValueChanged(object sender, EventArgs e)
		{
			SetPortPanel();
		}

		private void numericUpDownPort_Leave(object sender, EventArgs e)
		{
			SetPortPanel();
		}

		private void checkBoxSendCount_CheckedChanged(object sender, EventArgs e)
		{
			_repeatFlag = checkBoxSendCount.Checked;
			groupBoxRepeatSettings.Enabled = _repeatFlag;
		}

		private void numericUpDownNumberToSend_ValueChanged(object sender, EventArgs e)
		{
			// The decimal is cast to int; the control's maximum keeps the value within range.
			_repeatNumber = (int)numericUpDownNumberToSend.Value;
		}

		private void numericUpDownNumberToSend_Leave(object sender, EventArgs e)
		{
			_repeatNumber = (int)numericUpDownNumberToSend.Value;
		}

		private void numericUpDownFileDelay_ValueChanged(object sender, EventArgs e)
		{
			_repeatSendDelay = (int)numericUpDownFileDelay.Value;
		}

		private void numericUpDownFileDelay_Leave(object sender, EventArgs e)
		{
			_repeatSendDelay = (int)numericUpDownFileDelay.Value;
		}

		private void radioRepeatMilliseconds_CheckedChanged(object sender, EventArgs e)
		{
			// Each radio handler acts only for the button that becomes checked, because the button
			// being unchecked also raises CheckedChanged.
			if (radioRepeatMilliseconds.Checked)
				_repeatSendDelayUnits = TimeDelayUnits.ms;
		}

		private void radioRepeatSeconds_CheckedChanged(object sender, EventArgs e)
		{
			if (radioRepeatSeconds.Checked)
				_repeatSendDelayUnits = TimeDelayUnits.sec;
		}

		private void radioRepeatMinutes_CheckedChanged(object sender, EventArgs e)
		{
			if (radioRepeatMinutes.Checked)
				_repeatSendDelayUnits = TimeDelayUnits.min;
		}

		private void checkBoxMillisecondsToWait_CheckedChanged(object sender, EventArgs e)
		{
			_packetPauseFlag = checkBoxMillisecondsToWait.Checked;
			groupBoxPacketSettings.Enabled = _packetPauseFlag;
		}

		private void numericUpDownMillisecondsToWait_ValueChanged(object sender, EventArgs e)
		{
			_packetSendDelay = (int)numericUpDownMillisecondsToWait.Value;
		}

		private void numericUpDownMillisecondsToWait_Leave(object sender, EventArgs e)
		{
			_packetSendDelay = (int)numericUpDownMillisecondsToWait.Value;
		}

		private void radioLineDelayMilliseconds_CheckedChanged(object sender, EventArgs e)
		{
			if (radioPacketDelayMilliseconds.Checked)
				_packetSendDelayUnits = TimeDelayUnits.ms;
		}

		private void radioLineDelaySeconds_CheckedChanged(object sender, EventArgs e)
		{
			if (radioPacketDelaySeconds.Checked)
				_packetSendDelayUnits = TimeDelayUnits.sec;
		}

		private void radioLineDelayMinutes_CheckedChanged(object sender, EventArgs e)
		{
			if (radioPacketDelayMinutes.Checked)
				_packetSendDelayUnits = TimeDelayUnits.min;
		}

		private void buttonStop_Click(object sender, EventArgs e)
		{
			// Set on the UI thread at once, so the send thread's next CancelSend returns true and
			// the loop ends.
			_sendStatus = DataSendStatus.Stopped;
			buttonSend.Enabled = true;

			// Start the thread
			IAsyncResult result = _stopSendDelegate.BeginInvoke(null, null);
		}

		#endregion

		#region Drag-n-Drop Events

		private void myDragEnter(object sender, DragEventArgs e)
		{
			// Refuses drops while sending. For file drops it allows the drop; other data keeps the
			// default effect, which refuses it.
			if (_sendStatus == DataSendStatus.Sending)
				e.Effect = DragDropEffects.None;
			else if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
				e.Effect = DragDropEffects.All;
		}

		private void myDragDrop(object sender, DragEventArgs e)
		{
			// Ignored while sending so the file list is not changed during the send thread's
			// foreach over it.
			if (_sendStatus == DataSendStatus.Sending)
				return;			
			
			string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);

			// A drop replaces the current list instead of adding to it.
			_fileNames.Clear();
			comboBoxDataFiles.Items.Clear();

			if (fileNames != null)
			{
				if (fileNames.Length > 0)
				{
					// Add the file names to the ComboBox and the file list
					foreach (string fileName in fileNames)
					{
						_fileNames.Add(fileName);
						comboBoxDataFiles.Items.Add(fileName);
						System.Diagnostics.Debug.WriteLine(string.Format("Added new data file [{0}]", fileName));
					}
				}
			}
		}

		private void Sender_DragEnter(object sender, DragEventArgs e)
		{
			myDragEnter(sender, e);
		}

		private void Sender_DragDrop(object sender, DragEventArgs e)
		{
			myDragDrop(sender, e);
		}

		private void labelDataFile_DragEnter(object sender, DragEventArgs e)
		{
			myDragEnter(sender, e);
		}

		public void labelDataFile_DragDrop(object sender, DragEventArgs e)
		{
			myDragDrop(sender, e);
		}

		#endregion

		#region Private Methods

		public delegate void StopSendDelegate();

		/// <summary>
		/// Reached on a pool thread from buttonStop_Click, so InvokeRequired is true. It reruns
		/// itself on the UI thread, and that second call sets Stopped and shows "Send cancelled."
		/// </summary>
		private void StopSend()
		{
			try
			{
				if (buttonStop.InvokeRequired)
				{
					// Call the delegate to run the code on the thread of the UI control
					this.Invoke(_stopSendDelegate);
					System.Diagnostics.Debug.WriteLine("Got invoke required");
				}
				else
				{
					_sendStatus = DataSendStatus.Stopped;
					StatusUpdate(0, "Send cancelled.", _sendStatus);
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("Exception in stopSend() method: " + ex.Message.ToString() + " \n");
			}
		}

		/// <summary>
		/// Returns true once the state is no longer Sending. It also rewrites panel 0 on every
		/// call, so during a send that panel shows progress; for example, pass 2 of 3 shows
		/// "Sending data file(s): [2] of [3] times."
		/// </summary>
		private bool CancelSend()
		{
			if (_sendStatus != DataSendStatus.Sending)
			{
				if (_sendStatus == DataSendStatus.Stopped)
					StatusUpdate(0, "Send stopped", _sendStatus);
				else
					StatusUpdate(0, "Send complete", _sendStatus);
				return true;
			}
			else
			{
				StatusUpdate(0, string.Format("Sending data file(s): [{0}] of [{1}] times.", _currentLoop.ToString(), _totalLoops.ToString()), _sendStatus);
				return false;
			}
		}

		// Form control update delegates.
		public delegate void SendDataDelegate();

		/// <summary>
		/// Updates our UI's status bar label in a thread-safe way.
		/// </summary>
		/// <param name="panel">The status panel index.</param>
		/// <param name="message">The message to display.</param>
		/// <param name="status">The current status while we send data.</param>
		private void StatusUpdate(int panel, string message, DataSendStatus status)
		{
			try
			{
				// Off the UI thread, the method wraps itself in a MethodInvoker, and Invoke blocks
				// the caller until the UI thread has run it.
				if (buttonSend.InvokeRequired)
				{
					System.Windows.Forms.MethodInvoker j = delegate
					{
						StatusUpdate(panel, message, status);
					};
					this.Invoke(j);
					System.Diagnostics.Debug.WriteLine("StatusUpdate invoke required.");
				}
				else
				{
					// Panel -1 leaves the text panels alone but still refreshes the delay panel,
					// the port panel and the button states. Panel indices are 0 for status, 1 for
					// packet count, 2 for delays and 3 for port.
					if (panel != -1)
						statusStrip1.Items[panel].Text = message;

					string runtimeSettings = string.Empty;
					string flag = (_packetPauseFlag ? "Enabled" : "Disabled");
					string flagRepeat = (_repeatFlag ? "Enabled" : "Disabled");
					// Produces text such as "Packet delay [Disabled]: 100 ms / Repeat delay
					// [Enabled]: 5 sec", using the enum names as units.
					runtimeSettings = string.Format("Packet delay [{0}]: {1} {2} / ", flag, numericUpDownMillisecondsToWait.Value.ToString(), _packetSendDelayUnits.ToString());
					runtimeSettings += string.Format("Repeat delay [{0}]: {1} {2}", flagRepeat, numericUpDownFileDelay.Value.ToString(), _repeatSendDelayUnits.ToString());
					statusStrip1.Items[2].Text = runtimeSettings;

					SetPortPanel();

					// Sending locks the settings panel and leaves only Stop usable; every other
					// state unlocks the panel and Send.
					switch (status)
					{
						case DataSendStatus.Sending:
							buttonSend.Enabled = false;
							buttonStop.Enabled = true;
							panelSettings.Enabled = false;
							break;
						case DataSendStatus.SendComplete:
							buttonSend.Enabled = true;
							buttonStop.Enabled = false;
							panelSettings.Enabled = true;
							break;
						case DataSendStatus.Stopped:
							buttonSend.Enabled = true;
							buttonStop.Enabled = false;
							panelSettings.Enabled = true;
							break;
						default:
							buttonSend.Enabled = true;
							buttonStop.Enabled = false;
							panelSettings.Enabled = true;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				string msg = "Problem updating form status:  " + Environment.NewLine + ex.ToString();
				System.Diagnostics.Debug.WriteLine(msg);
				ShowMessageBox(msg, "Status update error!", MessageBoxIcon.Error);
			}
		}

		private void SendData()
		{
			// With no files it reports the problem and stays Stopped, so nothing is sent.
			if (_fileNames == null || _fileNames.Count <= 0)
			{
				_sendStatus = DataSendStatus.Stopped;
				StatusUpdate(1, "No data files to send.", _sendStatus);
				string message = "No data files were specified." + Environment.NewLine + "Open data file(s) and retry.";
				System.Diagnostics.Debug.WriteLine(message);
				ShowMessageBox(message, "No file(s)!", MessageBoxIcon.Error);
			}
			else
			{
				_sendStatus = DataSendStatus.Sending;
				// The checkbox chooses the mode: hex lines are sent as raw datagrams, otherwise
				// the files are read as XML flow records.
				if (checkBoxRawHexBytes.Checked)
				{
					SendRawHexFormattedBytes();
				}
				else
					SendV5XMLData();
			}
		}

		/// <summary>
		/// Sends NetFlow v5 packets built from the XML flow records in the data files.
		/// </summary>
		private void SendV5XMLData()
		{
			try
			{
				// Repeat off always gives 1 pass. Repeat on with a count of 0 also gives 1, and a
				// count of 4 gives 4.
				_totalLoops = 1;
				if (_repeatFlag)
					_totalLoops = (_repeatNumber <= 0 ? 1 : _repeatNumber);

				_sendStatus = DataSendStatus.Sending;
				StatusUpdate(-1, string.Empty, _sendStatus);

				// Starting at -1 lets the AddSentPacket call below display "0 packets sent".
				_packetsSent = -1;
				AddSentPacket();

				// The counter is a field so that CancelSend can show it in its progress text.
				for (_currentLoop = 1; _currentLoop <= _totalLoops; _currentLoop++)
				{
					if (CancelSend())
						break;

					StatusUpdate(0, string.Format("Sending XML data file(s): [{0}] of [{1}].", _currentLoop.ToString(), _totalLoops.ToString()), _sendStatus);

					// The queue and the header pair live for one pass and carry across the files
					// within it. The flush at the end of each file empties the queue.
					Queue v5DataQueue = new Queue();
					uint unix_sec = 0;
					uint sysUpTime = 0;

					foreach (string fileName in _fileNames)
					{
						System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("G") + " :: DEBUG : " + Environment.NewLine + string.Format("Sending file [{0}] from list of [{1}] files...", fileName, _fileNames.Count.ToString()));

						if (CancelSend())
							break;

                        using (StreamReader rdr = new StreamReader(fileName))
						{
							// Element node type parses the stream as a fragment, so several
							// top-level elements are accepted. A null resolver means external
							// resources are not fetched.
							XmlTextReader xr = new XmlTextReader(rdr.BaseStream, XmlNodeType.Element, null);
							xr.XmlResolver = null;
							
							while (xr.Read())
							{
								if (CancelSend())
									break;									

								// Any element with attributes is treated as a flow record. A
								// missing attribute makes a Parse call throw, and the outer catch
								// ends the whole send with "Send error".
								if (xr.HasAttributes)
								{
									// Convert the date to seconds since Jan 1, 1970
									DateTime dtJan1_1970 = DateTime.Parse("01/01/1970 12:00:00 AM");
									// unixSeconds holds date-time text, which subtraction turns
									// into whole seconds since 1970. For example, 1970-01-01
									// 00:01:40 gives 100.
									DateTime dtUnixSeconds = DateTime.Parse(xr.GetAttribute("unixSeconds"));
									TimeSpan unixTimeSpan = dtUnixSeconds.Subtract(dtJan1_1970);
									uint currentUnixSec = (uint)unixTimeSpan.TotalSeconds;
									uint currentSysUpTime = uint.Parse(xr.GetAttribute("systemUpTime"));								

									// Calculate and bump NetFlow flow sequence.
									_flowsequence += 1;

									// A packet is cut when the header pair (unixSeconds,
									// systemUpTime) changes or it holds the 30 records a v5 packet
									// can carry, so consecutive records with the same pair share
									// v5 packets. The first record only seeds the pair, and a
									// record whose seconds or uptime is zero never triggers a cut.
									if (unix_sec > 0 && sysUpTime > 0)
									{
										// Example: records A and B share one pair and record C has
										// a new pair. A seeds the pair, B is queued, and at C a
										// packet holding A and B is sent before C is queued. A
										// 31st record with an unchanged pair cuts the packet the
										// same way, so the queue never holds more than 30.
										if(unix_sec != currentUnixSec || sysUpTime != currentSysUpTime || v5DataQueue.Count == 30)
										{
											if (v5DataQueue.Count > 0)
											{
												int v5RecordCount = v5DataQueue.Count;

												V5Header hdr = new V5Header();
												hdr.version = 5;
												// The cast is safe because the queue is cut at 30
												// records.
												hdr.count = (ushort)v5RecordCount;
												// The header takes the pair of the records already
												// queued, not the pair of the record that caused the
												// cut.
												hdr.unix_secs = unix_sec;
												// Get the altered uptime for this packet
												hdr.SysUptime = sysUpTime;
												// Bump the flow sequence number for this flow capture
												hdr.flow_sequence = _flowsequence;

												// Go through each V5Data message in the queue and add it to the data packet
												byte[] buffer = new byte[V5Header.Size + (V5Data.Size * v5RecordCount)];
												// The header comes first, then record i at
												// V5Header.Size + i * V5Data.Size. With 3 records,
												// they sit at offsets H, H+D and H+2D, where H is
												// the header size and D is the record size.
												Array.Copy(hdr.GetBytes(), 0, buffer, 0, V5Header.Size);
												for (int i = 0; i < v5RecordCount; i++)
												{
													byte[] temp = ((V5Data)v5DataQueue.Dequeue()).GetBytes();
													
													Array.Copy(temp, 0, buffer, V5Header.Size + (i * (V5Data.Size)), V5Data.Size);
												}											
																								
												if (buffer.GetLength(0) > 0)
												{
													// A Stop pressed since the last check stays in force.
													if (_sendStatus != DataSendStatus.Stopped) _sendStatus = DataSendStatus.Sending;
													StatusUpdate(-1, string.Empty, _sendStatus);
													_socket.Send(buffer, buffer.GetLength(0), _ip);
													AddSentPacket();
												}
												// Sleep is milliseconds times the unit multiplier;
												// for example, 5 seconds gives 5 * 1000 = 5000 ms.
												if (_packetPauseFlag && _packetSendDelay > 0)
												{
													int sleepMS = 1;
													if (_packetSendDelayUnits == TimeDelayUnits.sec)
														sleepMS = 1000;
													else if (_packetSendDelayUnits == TimeDelayUnits.min)
														sleepMS = 60000;
													else
														sleepMS = 1;
													Thread.Sleep(_packetSendDelay * sleepMS);
												}
											}
										}
									}																		
									
									// Process one V5Data message
									V5Data v = new V5Data();
									// The four bytes returned for each address are packed into a
									// uint by BitConverter in machine byte order. Text that parses
									// to an IPv6 address has only its first four bytes used.
									v.srcaddr = BitConverter.ToUInt32(System.Net.IPAddress.Parse(xr.GetAttribute("srcAddr")).GetAddressBytes(), 0);
									v.dstaddr = BitConverter.ToUInt32(System.Net.IPAddress.Parse(xr.GetAttribute("dstAddr")).GetAddressBytes(), 0);
									v.nexthop = BitConverter.ToUInt32(System.Net.IPAddress.Parse(xr.GetAttribute("nexthop")).GetAddressBytes(), 0);
									v.input = ushort.Parse(xr.GetAttribute("input"));
									v.output = ushort.Parse(xr.GetAttribute("output"));
									v.dPkts = uint.Parse(xr.GetAttribute("dPkts"));
									v.dOctets = uint.Parse(xr.GetAttribute("dOctets"));
									DateTime dtBootUTC = DateTime.Parse(xr.GetAttribute("bootUTC"));
									DateTime dtFirst = DateTime.Parse(xr.GetAttribute("firstDateTime"));
									TimeSpan firstTimeSpan = dtFirst.Subtract(dtBootUTC);
									// First and Last are milliseconds from bootUTC to each time.
									// For example, a boot at 10:00:00 and a first time of
									// 10:00:02.5 give 2500.
									v.First = (uint)firstTimeSpan.TotalMilliseconds;
									DateTime dtLast = DateTime.Parse(xr.GetAttribute("lastDateTime"));
									TimeSpan lastTimeSpan = dtLast.Subtract(dtBootUTC);
									v.Last = (uint)lastTimeSpan.TotalMilliseconds;
									v.srcport = ushort.Parse(xr.GetAttribute("srcPort"));
									v.dstport = ushort.Parse(xr.GetAttribute("dstPort"));
									v.pad1 = byte.Parse(xr.GetAttribute("pad1"));
									v.tcp_flags = byte.Parse(xr.GetAttribute("tcp_flags"));
									v.prot = byte.Parse(xr.GetAttribute("prot"));
									v.tos = byte.Parse(xr.GetAttribute("tos"));
									v.src_as = ushort.Parse(xr.GetAttribute("src_as"));
									v.dst_as = ushort.Parse(xr.GetAttribute("dst_as"));
									v.pad2 = ushort.Parse(xr.GetAttribute("pad2"));
	
									// The record is queued after any cut, so it always starts or
									// joins the next packet.
									v5DataQueue.Enqueue(v);

									// Save the last matching V5Header unix seconds and sys uptime data
									unix_sec = currentUnixSec;
									sysUpTime = currentSysUpTime;
								}
							}

							// Flush leftover packets in the queue
							if(CancelSend() == false)
							{
								if (v5DataQueue.Count > 0)
								{
									int v5RecordCount = v5DataQueue.Count;

									V5Header hdr = new V5Header();
									hdr.version = 5;
									hdr.count = (ushort)v5RecordCount;
									hdr.unix_secs = unix_sec;
									// Get the altered uptime for this packet
									hdr.SysUptime = sysUpTime;
									// Bump the flow sequence number for this flow capture
									hdr.flow_sequence = _flowsequence;

									// Go through each V5Data message in the queue and add it to the data packet
									byte[] buffer = new byte[V5Header.Size + (V5Data.Size * v5RecordCount)];
									Array.Copy(hdr.GetBytes(), 0, buffer, 0, V5Header.Size);
									for (int i = 0; i < v5RecordCount; i++)
									{
										byte[] temp = ((V5Data)v5DataQueue.Dequeue()).GetBytes();
						
										Array.Copy(temp, 0, buffer, V5Header.Size + (i * (V5Data.Size)), V5Data.Size);
									}											
								
									if (buffer.GetLength(0) > 0)
									{
										_socket.Send(buffer, buffer.GetLength(0), _ip);
										AddSentPacket();
										// Here the send happens before the status update, the
										// opposite of the in-loop send.
										if (_sendStatus != DataSendStatus.Stopped) _sendStatus = DataSendStatus.Sending;
										StatusUpdate(0, "Sending data...", _sendStatus);
									}
									if (_packetPauseFlag && _packetSendDelay > 0)
									{
										int sleepMS = 1;
										if (_packetSendDelayUnits == TimeDelayUnits.sec)
											sleepMS = 1000;
										else if (_packetSendDelayUnits == TimeDelayUnits.min)
											sleepMS = 60000;
										else
											sleepMS = 1;
										Thread.Sleep(_packetSendDelay * sleepMS);
									}
								}
							}
						}
					}

					// Checked after all files of a pass, so a Stop ends the repeat loop here.
					if (_sendStatus == DataSendStatus.Stopped)
					{
						StatusUpdate(0, "Send stopped", _sendStatus);
						break;
					}
					else
					{
						// The repeat sleep is skipped after the final loop. When no repeat is left,
						// the send is marked complete and the loop ends.
						if (_sendStatus == DataSendStatus.Sending && _repeatFlag && _currentLoop < _totalLoops)
						{
							int sleepMS = 1;
							if (_repeatSendDelayUnits == TimeDelayUnits.sec)
								sleepMS = 1000;
							else if (_repeatSendDelayUnits == TimeDelayUnits.min)
								sleepMS = 60000;
							else
								sleepMS = 1;

							// The repeat delay uses its own units. For example, 100 with ms sleeps
							// 100 ms, and 2 with min sleeps 120000 ms.
							Thread.Sleep(_repeatSendDelay * sleepMS);
						}
						else
						{
							_sendStatus = DataSendStatus.SendComplete;
							StatusUpdate(0, "Send complete", _sendStatus);
							break;
						}
					}
				}

				// Any path that leaves the loop still in Sending is marked complete.
				if (_sendStatus == DataSendStatus.Sending)
				{
					_sendStatus = DataSendStatus.SendComplete;
					StatusUpdate(0, "Send complete", _sendStatus);
				}
			}
			catch (Exception ex)
			{
				// Any file, parse or socket exception ends the entire send. The message box blocks
				// this thread until it is closed, then the state becomes Stopped.
				ShowMessageBox("Error while sending data: " + Environment.NewLine + ex.ToString(), "Send error!", MessageBoxIcon.Error);
				_sendStatus = DataSendStatus.Stopped;
				StatusUpdate(0, "Send error", _sendStatus);
			}
		}

		private void SendRawHexFormattedBytes()
		{
			try
			{
				_totalLoops = 1;
				if (_repeatFlag)
					_totalLoops = (_repeatNumber <= 0 ? 1 : _repeatNumber);

				_sendStatus = DataSendStatus.Sending;
				StatusUpdate(-1, string.Empty, _sendStatus);

				_packetsSent = -1;
				AddSentPacket();

				for (_currentLoop = 1; _currentLoop <= _totalLoops; _currentLoop++)
				{
					// One pass sends every listed file in order.
					ReadAndSendRawHexDataFiles();					

					// After a Stop during the pass, the loop ends here, before the repeat sleep.
					if (CancelSend())
						break;

					if (_sendStatus == DataSendStatus.Sending && _repeatFlag && _currentLoop < _totalLoops)
					{
						int sleepMS = 1;
						if (_repeatSendDelayUnits == TimeDelayUnits.sec)
							sleepMS = 1000;
						else if (_repeatSendDelayUnits == TimeDelayUnits.min)
							sleepMS = 60000;
						else
							sleepMS = 1;

						Thread.Sleep(_repeatSendDelay * sleepMS);
					}
					else
					{
						_sendStatus = DataSendStatus.SendComplete;
						StatusUpdate(0, "Send complete", _sendStatus);
						break;
					}
				}

				if(_sendStatus == DataSendStatus.Sending)
				{
					_sendStatus = DataSendStatus.SendComplete;
					StatusUpdate(0, "Send complete", _sendStatus);
				}
			}
			catch (Exception ex)
			{
				ShowMessageBox("Error while sending data: " + Environment.NewLine + ex.ToString(), "Send error!", MessageBoxIcon.Error);
				_sendStatus = DataSendStatus.Stopped;
				StatusUpdate(0, "Send error", _sendStatus);
			}
		}
		
		/// <summary>
		/// Read and send raw data packets contained in each *.dat file containing multiple hex string packets.
		/// </summary>
		private void ReadAndSendRawHexDataFiles()
		{
            List<byte[]> packets;		

			foreach (string fileName in _fileNames)
			{
				System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("G") + " :: DEBUG : " + Environment.NewLine + string.Format("Sending file [{0}] from list of [{1}] files...", fileName, _fileNames.Count.ToString()));

				if (CancelSend())
					break;

				// This list is replaced by the one ReadRawHexDataFile assigns through its out
				// parameter.
				packets = new List<byte[]>();
				
				// Create packet list from file data
				ReadRawHexDataFile(fileName, out packets);
				
				// The bool result of the read is not used; an empty list is what makes a file get
				// skipped.
				if(packets == null || packets.Count <= 0)
					continue;

				// Send packets
				SendPackets(packets);
			}
		}
		
		/// <summary>
		/// Reads raw data packets from Wireshark/tcpdump generated hex file generated as *.dat file.
		/// </summary>
		/// <param name="fileName">File containing Wireshark/tcpdump hex-formatted raw packet data.</param>
		/// <param name="packets">Reference for List of byte[] packets created by this method.</param>
		private bool ReadRawHexDataFile(string fileName, out List<byte[]> packets)
		{
			StringBuilder sb = new StringBuilder();
			packets = new List<byte[]>();			
			
			if (String.IsNullOrEmpty(fileName))
			{
				string message = "No data file was specified." + Environment.NewLine + "Open a data file and retry.";
				System.Diagnostics.Debug.WriteLine(message);
				ShowMessageBox(message, "No file!", MessageBoxIcon.Error);
				return false;
			}
			else
			{
				try
				{
					// ReadWrite sharing allows reading a file that another process still has open
					// for writing.
					using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						StreamReader sr = new StreamReader(stream);
						string line = string.Empty;
						while (!sr.EndOfStream)
						{
							line = sr.ReadLine();

							// Each line becomes one packet of half its length in bytes. "0A1B"
							// gives 2 bytes; "0A1" gives 1 byte and its last character is ignored.
							int arrayLens = line.Length / 2;
							byte[] bytesData = new byte[arrayLens];
							// A line containing a non-hex pair is dropped. An empty line becomes a
							// zero-length packet, which SendPacket later skips.
							if (HexToBytes(line, ref bytesData))
								packets.Add(bytesData);
						}

						stream.Close();
					}
				}
				catch (IOException ex)
				{
					// Lines read before an exception stay in packets, and the caller still sends
					// them.
					string message = "Unable to parse data file and create data packets." + Environment.NewLine + "I/O error occured" + ex.ToString();
					System.Diagnostics.Debug.WriteLine(message);
					ShowMessageBox(message, "IO Error!", MessageBoxIcon.Error);
					return false;
				}
				catch (Exception ex)
				{
					string message = "Unable to parse data file and create data packets." + Environment.NewLine + "I/O error occured" + ex.ToString();
					System.Diagnostics.Debug.WriteLine(message);
					ShowMessageBox(message, "Error!", MessageBoxIcon.Error);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Sends a list of data packets to remote host via their byte data.
		/// </summary>
		/// <param name="packets">List of byte[] packets to send.</param>
		private void SendPackets(List<byte[]> packets)
		{
			foreach (byte[] packet in packets)
			{
				if (CancelSend())
					break;

				// Send data packet from list
				if (!SendPacket(packet))
				{
					// An empty or failed packet skips the delay and moves on to the next packet.
					continue;
				}

				// Wait if necessary between packets
				if (_packetPauseFlag && _packetSendDelay > 0)
				{
					int sleepMS = 1;
					if (_packetSendDelayUnits == TimeDelayUnits.sec)
						sleepMS = 1000;
					else if (_packetSendDelayUnits == TimeDelayUnits.min)
						sleepMS = 60000;
					else
						sleepMS = 1;
					Thread.Sleep(_packetSendDelay * sleepMS);
				}
			}
		}

		/// <summary>
		/// Send a raw packet of data.
		/// </summary>
		/// <param name="packet">byte[] raw data packet to send.</param>
		/// <returns>True if the data packet was sent successfully.</returns>
		private bool SendPacket(byte[] packet)
		{
			try
			{
				if (packet != null && packet.Length > 0)
				{
					// A socket failure is logged and returns false, so one bad packet does not end
					// the pass.
					_socket.Send(packet, packet.Length, _ip);
					AddSentPacket();
					return true;
				}
				else
					System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("G") + " :: DEBUG : No data to send from current packet's byte array.");
				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("G") + " :: DEBUG : Failed to send data from current packet's byte array." + Environment.NewLine + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Update the UNIX epoch seconds in packets, substituting current time for outdated time.
		/// </summary>
		private void UpdateUnixSecs(ref byte[] packet)
		{
			// Writes bytes 8 to 11, so shorter packets are left unchanged.
			if (packet.Length < 12)
				return;

			byte[] timeArray = new byte[4];
			// Takes the low 32 bits of the UTC tick count, in 100-nanosecond units, and writes
			// them in machine byte order.
			uint longDate = (uint)DateTime.UtcNow.Ticks;
			timeArray = BitConverter.GetBytes(longDate);

			Array.Copy(timeArray, 0, packet, 8, 4);
		}

		/// <summary>
		/// Convert hex string to an array of bytes.
		/// </summary>
		/// <param name="hexData">Hex string to convert</param>
		/// <param name="bytesData">Reference to byte array to convert hex to.</param>
		/// <returns>Returns true when able to convert hex strings to converted bytes array.</returns>
		private bool HexToBytes(string hexData, ref byte[] bytesData)
		{
			try
			{
				int charIndex = 0;
				// The array length decides how many character pairs are read. "FF0a" gives {255,
				// 10}, and HexNumber accepts either letter case. On a bad pair, the bytes before
				// it stay filled and the method returns false.
				for (int i = 0; i < bytesData.Length; i++)
				{
					string splice = new string(new char[] { hexData[charIndex], hexData[charIndex + 1] });
					byte data = byte.Parse(splice, System.Globalization.NumberStyles.HexNumber);
					bytesData[i] = data;
					charIndex += 2;
				}
				return true;
			}
			catch (Exception ex)
			{
				string message = "Unable to convert hex string to byte array." + Environment.NewLine + ex.ToString();
				System.Diagnostics.Debug.WriteLine(message);
				return false;
			}
		}

		/// <summary>
		/// Adds sent packet count to running counter of packets sent in status bar.
		/// </summary>
		private void AddSentPacket()
		{
			// Called from the send thread, so it re-invokes itself on the UI thread, where the
			// counter is incremented.
			if (this.InvokeRequired)
			{
				MethodInvoker d = delegate
				{
					AddSentPacket();
				};
				this.Invoke(d);
			}
			else
			{
				string message = " packets sent";
				// Pre-increment means the displayed number is the new total.
				message = (++_packetsSent).ToString() + message;
				statusStrip1.Items[1].Text = message;
			}
		}

		/// <summary>
		/// Updates display of port settings in status bar.
		/// </summary>
		private void SetPortPanel()
		{
			string message = string.Empty;
			// Rebuilt from the current address text and port value, so it can change while the
			// user is typing.
			message = "UDP:  " + textBoxDestinationAddress.Text.Trim() + " : " + numericUpDownPort.Value.ToString();
			statusStrip1.Items[3].Text = message;
		}

		/// <summary>
		/// Show a message box.
		/// </summary>
		/// <param name="msg">Contents of the message.</param>
		/// <param name="caption">Caption of the message box.</param>
		/// <param name="icon">Icon to use in the message box.</param>
		private void ShowMessageBox(string msg, string caption, MessageBoxIcon icon)
		{
			// From the send thread, Invoke keeps that thread waiting until the user closes the
			// box, which pauses sending.
			if (this.InvokeRequired)
			{
				MethodInvoker d = delegate
				{
					ShowMessageBox(msg, caption, icon);
				};
				this.Invoke(d);
			}
			else
			{
				MessageBox.Show(this, msg, caption, MessageBoxButtons.OK, icon);
			}
		}		

		#endregion
	}
}
