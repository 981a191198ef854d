/*
 * Measures Bluetooth signal strength from a serial-attached module and shows it in a Windows Forms
 * window. On load the form opens the chosen COM port and runs a fixed command handshake in
 * serialPort_Start. In each step of it, fSend records the outstanding command, the command is
 * written, and the step blocks on hEvent until serialPort_DataReceived parses the reply and sets
 * fRecv. A one-second timer then logs strCurrrentRSSI into the list every MaxTime ticks and tracks
 * the maximum and minimum. The timer also watches TimeRecvCount, which every received chunk
 * zeroes, to detect a lost link and rerun the handshake. serialPort_Stop sends L and closes the
 * port, and the Save, Stop and Close buttons wrap these steps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;

using System.Runtime.InteropServices;  //コピー用


namespace BT60RSSI
{
    public class Result : Form
    {
        /// <summary>
        /// Values for fRecv: DataReceived sets Recv_NG before parsing each reply and switches to
        /// Recv_OK only when the reply matches the command named by fSend.
        /// </summary>
        public const byte Recv_OK = 0;
        public const byte Recv_NG = 1;

        /// <summary>
        /// Codes stored in fSend to name the command awaiting a reply. DataReceived switches on
        /// them to pick a parser, and the Err path in serialPort_Start shows the failing code in
        /// the list, e.g. 通信エラー : 21 when the address query failed.
        /// </summary>
        public const byte Send_CmdModeStart = 0;
        public const byte Send_CmdModeStop = 1;
        public const byte Send_GetBaudRate = 5;
        public const byte Send_GetDataBits = 6;
        public const byte Send_GetParity = 7;
        public const byte Send_GetStopBits = 8;
        public const byte Send_SetMode = 10;
        public const byte Send_GetFirmVersion = 17;
        public const byte Send_ECHO = 18;
        public const byte Send_RSSI = 19;
        public const byte Send_GetBluetoothName = 20;
        public const byte Send_GetBluetoothAdrs = 21;
        public const byte Send_GetOther = 22;

        /// <summary>
        /// The read loop in DataReceived keeps going only while fSend differs from this code.
        /// </summary>
        public const byte Send_xxxxx = 255;

        /// <summary>
        /// 1 once serialPort_Start has opened the port, 0 after it is closed; serialPort_Stop only
        /// talks to the device while it is 1.
        /// </summary>
        byte fopen;
        byte fSend;
        byte fRecv;
        /// <summary>
        /// fEcho is 1 after an ECHO ON reply and 2 after ECHO OFF; fRSSI likewise is 1 after RSSI
        /// ON and 2 after RSSI OFF.
        /// </summary>
        byte fEcho;
        byte fRSSI;
        /// <summary>
        /// Firmware number parsed from the V reply: 477, 615 or 630, or 0 before a reply and after
        /// the Err path. The value 477 changes the link-lost messages in timer_Tick.
        /// </summary>
        long fVersion;

        /// <summary>
        /// They start at 0 and 0xff so the first logged reading sets both; readings of 255 never
        /// update MinRSSI.
        /// </summary>
        byte MaxRSSI;
        byte MinRSSI;

        public bool f630Close;

        /// <summary>
        /// Set by a completed save; Btn_Close asks for confirmation while it is false.
        /// </summary>
        private bool fSave;

        public byte fProfile;       //Profile

        /// <summary>
        /// TimeCount counts timer ticks since the last handshake and drives the MaxTime sampling.
        /// TimeErrCount counts seconds of link-lost handling. TimeRecvCount counts seconds since
        /// data last arrived and is zeroed by DataReceived.
        /// </summary>
        public long TimeCount;
        public long TimeErrCount;
        public long TimeRecvCount;
        /// <summary>
        /// MaxTime is the logging period in ticks and MaxCount the row count that ends measuring;
        /// both are set from outside before the form runs.
        /// </summary>
        public int MaxTime;
        public int MaxCount;

        /// <summary>
        /// Mirrors the number of rows in Lst_Cmd. Both row-adding paths raise Count, add the row
        /// and then address it as Count - 1, and Btn_Clear resets both together.
        /// </summary>
        public int Count;
        /// <summary>
        /// Port label; the text between its first ( and its first ) is used as the port name.
        /// </summary>
        public string strComPort;

        public BT60RSSI ParentForm;

        /// <summary>
        /// hEvent is set by DataReceived after it finishes parsing a reply, and hReceiveEvent is
        /// set as soon as any data arrives. Both are created in Result_Load and reset before each
        /// write, so a wait sees only the reply to that write.
        /// </summary>
        static private ManualResetEvent hEvent = null;
        static private ManualResetEvent hReceiveEvent = null;
        /// <summary>
        /// Latest reading as a decimal string, or -*- when none is available; timer_Tick skips
        /// logging while it contains the asterisk.
        /// </summary>
        public string strCurrrentRSSI;

        [DllImport("kernel32", SetLastError = true)]
        public static extern uint CopyMemory(Byte[] Destination, String Source, Int32 Length);
        
        /// <summary>
        /// Link-lost dialog, created hidden at load and shown by timer_Tick; its fCancel and
        /// fConnect flags steer the reconnect countdown.
        /// </summary>
        private Message MessageForm;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox Txt_Max;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox Txt_Min;
        private System.Windows.Forms.TextBox Txt_Device;
        private System.Windows.Forms.TextBox Txt_Adrs;
        private System.Windows.Forms.TextBox Txt_Version;
        private System.Windows.Forms.Button Btn_Save;
        private System.Windows.Forms.Button Btn_Stop;
        private System.Windows.Forms.Button Btn_Close;
        private System.Windows.Forms.Button Btn_Clear;
        private System.IO.Ports.SerialPort serialPort;
        private System.Windows.Forms.ListView Lst_Cmd;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.CheckBox Chk_Auto;

        /// <summary>
        /// Disposes the designer container, which owns serialPort and timer, before disposing the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Besides placing controls, it wires serialPort's DataReceived and
        /// ErrorReceived, the timer's one-second Tick, and the form's Load handler, which starts
        /// everything.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.Txt_Max = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.Txt_Min = new System.Windows.Forms.TextBox();
            this.Txt_Device = new System.Windows.Forms.TextBox();
            this.Txt_Adrs = new System.Windows.Forms.TextBox();
            this.Txt_Version = new System.Windows.Forms.TextBox();
            this.Btn_Save = new System.Windows.Forms.Button();
            this.Btn_Stop = new System.Windows.Forms.Button();
            this.Btn_Close = new System.Windows.Forms.Button();
            this.Btn_Clear = new System.Windows.Forms.Button();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.Lst_Cmd = new System.Windows.Forms.ListView();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.Chk_Auto = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(115, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "測定値(推奨230以上)";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.Txt_Max);
            this.groupBox1.Location = new System.Drawing.Point(14, 239);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(237, 52);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Max";
            // 
            // Txt_Max
            // 
            this.Txt_Max.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Txt_Max.Location = new System.Drawing.Point(23, 18);
            this.Txt_Max.Name = "Txt_Max";
            this.Txt_Max.ReadOnly = true;
            this.Txt_Max.Size = new System.Drawing.Size(198, 28);
            this.Txt_Max.TabIndex = 0;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.Txt_Min);
            this.groupBox2.Location = new System.Drawing.Point(14, 297);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(237, 52);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Min";
            // 
            // Txt_Min
            // 
            this.Txt_Min.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Txt_Min.ForeColor = System.Drawing.Color.Red;
            this.Txt_Min.Location = new System.Drawing.Point(23, 18);
            this.Txt_Min.Name = "Txt_Min";
            this.Txt_Min.ReadOnly = true;
            this.Txt_Min.Size = new System.Drawing.Size(198, 28);
            this.Txt_Min.TabIndex = 0;
            // 
            // Txt_Device
            // 
            this.Txt_Device.Location = new System.Drawing.Point(14, 425);
            this.Txt_Device.Name = "Txt_Device";
            this.Txt_Device.ReadOnly = true;
            this.Txt_Device.Size = new System.Drawing.Size(200, 19);
            this.Txt_Device.TabIndex = 2;
            // 
            // Txt_Adrs
            // 
            this.Txt_Adrs.Location = new System.Drawing.Point(14, 454);
            this.Txt_Adrs.Name = "Txt_Adrs";
            this.Txt_Adrs.ReadOnly = true;
            this.Txt_Adrs.Size = new System.Drawing.Size(200, 19);
            this.Txt_Adrs.TabIndex = 2;
            // 
            // Txt_Version
            // 
            this.Txt_Version.Location = new System.Drawing.Point(12, 483);
            this.Txt_Version.Name = "Txt_Version";
            this.Txt_Version.ReadOnly = true;
            this.Txt_Version.Size = new System.Drawing.Size(200, 19);
            this.Txt_Version.TabIndex = 2;
            // 
            // Btn_Save
            // 
            this.Btn_Save.Location = new System.Drawing.Point(14, 358);
            this.Btn_Save.Name = "Btn_Save";
            this.Btn_Save.Size = new System.Drawing.Size(75, 52);
            this.Btn_Save.TabIndex = 3;
            this.Btn_Save.Text = "保存";
            this.Btn_Save.UseVisualStyleBackColor = true;
            this.Btn_Save.Click += new System.EventHandler(this.Btn_Save_Click);
            // 
            // Btn_Stop
            // 
            this.Btn_Stop.Location = new System.Drawing.Point(95, 358);
            this.Btn_Stop.Name = "Btn_Stop";
            this.Btn_Stop.Size = new System.Drawing.Size(75, 52);
            this.Btn_Stop.TabIndex = 3;
            this.Btn_Stop.Text = "停止";
            this.Btn_Stop.UseVisualStyleBackColor = true;
            this.Btn_Stop.Click += new System.EventHandler(this.Btn_Stop_Click);
            // 
            // Btn_Close
            // 
            this.Btn_Close.Location = new System.Drawing.Point(176, 358);
            this.Btn_Close.Name = "Btn_Close";
            this.Btn_Close.Size = new System.Drawing.Size(75, 52);
            this.Btn_Close.TabIndex = 3;
            this.Btn_Close.Text = "閉じる";
            this.Btn_Close.UseVisualStyleBackColor = true;
            this.Btn_Close.Click += new System.EventHandler(this.Btn_Close_Click);
            // 
            // Btn_Clear
            // 
            this.Btn_Clear.Location = new System.Drawing.Point(187, 230);
            this.Btn_Clear.Name = "Btn_Clear";
            this.Btn_Clear.Size = new System.Drawing.Size(67, 23);
            this.Btn_Clear.TabIndex = 4;
            this.Btn_Clear.Text = "表示クリア";
            this.Btn_Clear.UseVisualStyleBackColor = true;
            this.Btn_Clear.Visible = false;
            this.Btn_Clear.Click += new System.EventHandler(this.Btn_Clear_Click);
            // 
            // serialPort
            // 
            this.serialPort.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.serialPort_ErrorReceived);
            this.serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort_DataReceived);
            // 
            // Lst_Cmd
            // 
            this.Lst_Cmd.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Lst_Cmd.FullRowSelect = true;
            this.Lst_Cmd.Location = new System.Drawing.Point(14, 46);
            this.Lst_Cmd.Name = "Lst_Cmd";
            this.Lst_Cmd.Size = new System.Drawing.Size(237, 187);
            this.Lst_Cmd.TabIndex = 5;
            this.Lst_Cmd.UseCompatibleStateImageBehavior = false;
            this.Lst_Cmd.View = System.Windows.Forms.View.Details;
            // 
            // timer
            // 
            this.timer.Interval = 1000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // Chk_Auto
            // 
            this.Chk_Auto.AutoSize = true;
            this.Chk_Auto.Location = new System.Drawing.Point(12, 5);
            this.Chk_Auto.Name = "Chk_Auto";
            this.Chk_Auto.Size = new System.Drawing.Size(250, 16);
            this.Chk_Auto.TabIndex = 6;
            this.Chk_Auto.Text = "Bluetoothリンク切れ時に自動的に再測定を行う";
            this.Chk_Auto.UseVisualStyleBackColor = true;
            this.Chk_Auto.CheckedChanged += new System.EventHandler(this.Chk_Auto_CheckedChanged);
            // 
            // Result
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(259, 517);
            this.ControlBox = false;
            this.Controls.Add(this.Chk_Auto);
            this.Controls.Add(this.Lst_Cmd);
            this.Controls.Add(this.Btn_Clear);
            this.Controls.Add(this.Btn_Close);
            this.Controls.Add(this.Btn_Stop);
            this.Controls.Add(this.Btn_Save);
            this.Controls.Add(this.Txt_Version);
            this.Controls.Add(this.Txt_Adrs);
            this.Controls.Add(this.Txt_Device);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Result";
            this.Text = "REX-BT60 電波強度測定ツール";
            this.Load += new System.EventHandler(this.Result_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Only builds the controls. strComPort, ParentForm, MaxTime and MaxCount must be assigned
        /// before the form is shown, since Result_Load opens the port and timer_Tick reads them.
        /// </summary>
        public Result()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets measurement state, prepares the hidden message form and the two events, then runs
        /// the handshake; the timer starts only when serialPort_Start returns true.
        /// </summary>
        private void Result_Load(object sender, EventArgs e)
        {
            TimeRecvCount = 0;
            MaxRSSI = 0x00;
            MinRSSI = 0xff;
            f630Close = false;
            fSave = false;
            fopen = 0;
            fVersion = 0;
            fProfile = 0;

            Btn_Stop.Enabled = false;
            Btn_Clear.Enabled = true;
            Btn_Save.Enabled = true;
            Btn_Close.Enabled = true;

            Chk_Auto.Checked = false;
            this.ActiveControl = Chk_Auto;

            // The message form starts with the manual-mode buttons, matching Chk_Auto being
            // unchecked.
            MessageForm = new Message();
            MessageForm.Hide();

            MessageForm.Btn_Cancel.Hide();
            MessageForm.Btn_Connect.Show();
            MessageForm.Btn_Exit.Show();

            // The events must exist before serialPort_Start runs, since it resets and waits on
            // them.
            hEvent = new ManualResetEvent(false);
            hReceiveEvent = new ManualResetEvent(false);

            // Column 0 holds the reading and column 1 its time; Btn_Save writes these two columns
            // as CSV.
            Lst_Cmd.Columns.Add("Value");
            Lst_Cmd.Columns.Add("Time");

            Lst_Cmd.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);

            fEcho = 0;
            fRSSI = 0;
            Count = 0;
            Lst_Cmd.Items.Clear();

            //Mono: DataReceivedが発生しないので受信を監視する
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Every 5 ms, if the port is open and has bytes waiting, this background thread
                // calls the receive handler itself with null event args. The loop ends once the
                // form is disposed, and exceptions from the port are ignored.
                new Thread(() =>
                {
                    while (this.IsDisposed == false)
                    {
                        try
                        {
                            if (serialPort.IsOpen && (serialPort.BytesToRead > 0))
                            {
                                serialPort_DataReceived(serialPort, null);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        Thread.Sleep(5);
                    }
                }) { IsBackground = true }.Start();
            }

            // A false return comes from the Err path, which has already closed the port or the
            // whole form, so the timer is not started.
            if (serialPort_Start(false))
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Clears the log and counters but keeps MaxRSSI, MinRSSI and their text boxes. The
        /// designer hides this button.
        /// </summary>
        private void Btn_Clear_Click(object sender, EventArgs e)
        {
            TimeCount = 0;
            TimeErrCount = 0;
            TimeRecvCount = 0;
            Count = 0;
            Lst_Cmd.Items.Clear();
        }

        /// <summary>
        /// Writes each list row as value,time followed by CRLF using the system default encoding.
        /// It then appends the device name, address and version text one after another with no
        /// separator.
        /// </summary>
        private void Btn_Save_Click(object sender, EventArgs e)
        {
            int i;

            saveFileDialog.Filter = "CSV files{*.csv}|*.csv";
            saveFileDialog.InitialDirectory = System.Windows.Forms.Application.ExecutablePath;

            if (saveFileDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            System.IO.Stream output = saveFileDialog.OpenFile();
            if (output == null)
            {
                return;
            }

            for (i = 0; i < Lst_Cmd.Items.Count; i++)
            {
                ListViewItem cmditem = Lst_Cmd.Items[i];

                Byte[] bytes = System.Text.Encoding.Default.GetBytes(cmditem.Text);
                output.Write(bytes, 0, bytes.Length);


                bytes = System.Text.Encoding.Default.GetBytes(",");
                output.Write(bytes, 0, bytes.Length);


                bytes = System.Text.Encoding.Default.GetBytes(Lst_Cmd.Items[i].SubItems[1].Text);
                output.Write(bytes, 0, bytes.Length);


                bytes = System.Text.Encoding.Default.GetBytes("\r\n");
                output.Write(bytes, 0, bytes.Length);
            }

            
            byte[] bytes1 = System.Text.Encoding.Default.GetBytes(Txt_Device.Text);
            output.Write(bytes1, 0, bytes1.Length);

            byte[] bytes2 = System.Text.Encoding.Default.GetBytes(Txt_Adrs.Text);
            output.Write(bytes2, 0, bytes2.Length);

            byte[] bytes3 = System.Text.Encoding.Default.GetBytes(Txt_Version.Text);
            output.Write(bytes3, 0, bytes3.Length);

            //保存完了
            output.Close();
            // Marks the log as saved so Btn_Close will not ask.
            fSave = true;
        }

        /// <summary>
        /// Sets f630Close and stops the timer so no more rows are logged, then sends L and closes
        /// the port.
        /// </summary>
        private void Btn_Stop_Click(object sender, EventArgs e)
        {
            f630Close = true;
            timer.Stop();

            serialPort_Stop(true);
        }

        /// <summary>
        /// Asks for confirmation when nothing was saved, then shuts the port down and returns to
        /// ParentForm, closing both this form and the message form.
        /// </summary>
        private void Btn_Close_Click(object sender, EventArgs e)
        {
            if (fSave == false)
            {
                DialogResult dlgret =  System.Windows.Forms.MessageBox.Show("ファイル保存していませんが\r\nよろしいですか？",
                "",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

                if(dlgret == DialogResult.No)
                {
                    return;
                }
            }

            f630Close = true;
            timer.Stop();
            serialPort_Stop(true);

            this.ParentForm.Show();
            MessageForm.Close();
            this.Close();
        }

        /// <summary>
        /// Opens the port and runs $$$, +, optionally + again, V, GN, GB, L and optionally L again.
        /// Each step sets fRecv to Recv_NG, empties both buffers, sets fSend, resets hEvent,
        /// writes, waits up to fLenTimeout and checks fRecv. A timeout or Recv_NG jumps to Err. An
        /// exception inside the try makes the method return true with TimeRecvCount at 15. fClose
        /// true first closes a port that is already open, as the reconnect path needs.
        /// </summary>
        private bool serialPort_Start(bool fClose)
        {
            int fleBT60comNo;
            int fleBT60comEnd;
            string fleBT60ComPort;

            // 300 ms for the first bytes after $$$, and 2000 ms for each parsed reply.
            int fLenRecTimeout = 300;
            int fLenTimeout = 2000;

            Byte[] bytes;

            if ((fClose == true) && (fopen == 1))
            {
                fopen = 0;
                this.serialPort.Close();
            }

            this.serialPort.BaudRate = 115200;
            this.serialPort.DataBits = 8;
            this.serialPort.Parity = Parity.None;
            this.serialPort.StopBits = StopBits.One;
            this.serialPort.Handshake = Handshake.None;
            this.serialPort.WriteTimeout = 1000;

            // Example: strComPort "USB Serial (COM3)" has ( at 11 and ) at 16, so Substring(12, 4)
            // yields COM3. With no ( or one at index 0, the name stays COM1.
            fleBT60ComPort = "COM1";
            fleBT60comNo = strComPort.IndexOf("(");
            if(fleBT60comNo > 0) {
                fleBT60ComPort = strComPort.Substring(fleBT60comNo, strComPort.Length - fleBT60comNo);
                fleBT60comEnd = strComPort.IndexOf(")");
                fleBT60ComPort = strComPort.Substring(fleBT60comNo + 1, fleBT60comEnd - fleBT60comNo - 1);
            }
            serialPort.PortName = fleBT60ComPort;

            // The chosen port name is also handed to ParentForm.strDataPort.
            ParentForm.strDataPort = fleBT60ComPort;
            
            try
            {
                serialPort.Open();
                // Waits one second after opening before the first command; fopen is set only after
                // Open has not thrown.
                Thread.Sleep(1000);
                fopen = 1;

                // While the handshake and measurement run, only Stop is enabled; each closing path
                // re-enables the other three buttons.
                Btn_Stop.Enabled = true;
                Btn_Clear.Enabled = false;
                Btn_Save.Enabled = false;
                Btn_Close.Enabled = false;

                //コマンドモード開始 cmd=$$$
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                // Emptying both buffers and pausing keeps leftover bytes from an earlier reply out
                // of the next parse.
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                fSend = Send_CmdModeStart;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("$$$");

                // This step alone also waits on hReceiveEvent, so a silent port fails after 300 ms
                // instead of 2 s.
                hEvent.Reset();
                hReceiveEvent.Reset();
                serialPort.Write(bytes, 0, 3);

                if (hReceiveEvent.WaitOne(fLenRecTimeout) == false)
                {
                    // Each failure branch waits up to 50 ms more on hEvent before jumping to Err,
                    // where fRecv decides what is logged.
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }


                // A reply arrived, but DataReceived found no CMD followed by CRLF in it.
                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }





                //ECHO送信 cmd=+
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                // The reply to + reports the echo state: DataReceived sets fEcho to 1 for ECHO ON
                // and 2 for ECHO OFF.
                fSend = Send_ECHO;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("+\r\n");

                hEvent.Reset();
                serialPort.Write(bytes, 0, 3);

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }



                //ECHO ON, OFF
                if (fEcho == Recv_NG)
                {

                    // Runs only when fEcho equals Recv_NG, i.e. 1, which the first reply set for
                    // ECHO ON; + is then sent once more and its reply is checked the same way.
                    fRecv = Recv_NG;

                    //受信バッファクリア
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    Thread.Sleep(100);

                    fSend = Send_ECHO;
                    bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("+\r\n");

                    hEvent.Reset();
                    serialPort.Write(bytes, 0, 3);

                    if (hEvent.WaitOne(fLenTimeout) == false)
                    {
                        hEvent.WaitOne(50);
                        goto Err;
                    }

                    if (fRecv == Recv_NG)
                    {
                        hEvent.WaitOne(50);
                        goto Err;
                    }

                }

                //バージョン確認
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                // An unrecognised version string leaves fRecv at Recv_NG, so only the three
                // versions DataReceived knows let the handshake continue.
                fSend = Send_GetFirmVersion;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("V,\r\n");


                hEvent.Reset();
                serialPort.Write(bytes, 0, 4);

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }



                //Friendly Name
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                // The GN and GB replies are shown, as received, in Txt_Device and Txt_Adrs.
                fSend = Send_GetBluetoothName;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("GN\r\n");

                hEvent.Reset();
                serialPort.Write(bytes, 0, 4);

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }



                //Bluetooth Address
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                fSend = Send_GetBluetoothAdrs;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("GB\r\n");

                hEvent.Reset();
                serialPort.Write(bytes, 0, 4);

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }





                // Cleared before the first L so that nothing is logged until a reading has been
                // parsed.
                strCurrrentRSSI = "-*-";

                //1回目のL(result=ffがunknown取得してしまうので)
                fRecv = Recv_NG;

                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                // DataReceived parses the reply to L as RSSI ON, RSSI OFF or a reading; RSSI OFF
                // sets fRSSI to 2.
                fSend = Send_RSSI;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("L\r\n");

                hEvent.Reset();
                serialPort.Write(bytes, 0, 3);

                if (hEvent.WaitOne(fLenTimeout) == false)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }

                if (fRecv == Recv_NG)
                {
                    hEvent.WaitOne(50);
                    goto Err;
                }





                //RSSI ON, OFF
                if (fRSSI == 2)
                {                        
                    // Sent only when the first L was answered with RSSI OFF: after one more
                    // second, L is sent again and must be answered.
                    fRecv = Recv_NG;

                    //受信バッファクリア
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    Thread.Sleep(100);

                
                    Thread.Sleep(1000);

                    fSend = Send_RSSI;
                    bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("L\r\n");

                    hEvent.Reset();
                    serialPort.Write(bytes, 0, 3);

                    if (hEvent.WaitOne(fLenTimeout) == false)
                    {
                        hEvent.WaitOne(50);
                        goto Err;
                    }

                    if (fRecv == Recv_NG)
                    {
                        hEvent.WaitOne(50);
                        goto Err;
                    }

                }     
           
                // Counters restart, so sampling counts ticks from here and the link watch starts
                // at zero.
                this.TimeCount = 0;
                TimeErrCount = 0;
                TimeRecvCount = 0;           

                timer.Interval = 1000;
            }
            catch (Exception)
            {
                // Any exception in the sequence, such as a failed Open, lands here and the method
                // still returns true. The next tick raises TimeRecvCount to 16, which exceeds 15
                // and starts the link-lost handling in timer_Tick.
                TimeRecvCount = 15;
            }
            return true;


        // Reached by goto from any failed step. When fRecv is still Recv_NG, an error row naming
        // fSend is logged. For a failed $$$, a dialog is shown and the form closes back to
        // ParentForm. Otherwise the row gets its time, --- is sent, the port is closed and
        // fVersion is cleared.
        Err:
            if (fRecv == Recv_NG)
            {
                // Raised before the Add so that Count - 1 points at the new row.
                Count++;

                string status = string.Format("通信エラー : {0:D}", fSend);
                this.Lst_Cmd.Items.Add(status);

                if (fSend == Send_CmdModeStart)
                {
                    string MSG;
                    
                    // Asks the user to check the selected COM port and, for firmware 4.77, to
                    // power-cycle the device and start within a minute.
                    MSG = "";
                    MSG += "選択しているCOMポートが正しいか\n";
                    MSG += "確認してください\n";
                    MSG += "\n";
                    MSG += "REX-BT60(F/W Ver4.77)の場合は\n";
                    MSG += "REX-BT60の電源を再投入後\n";
                    MSG += "1分以内に測定を開始してください";


                    System.Windows.Forms.MessageBox.Show(MSG,
                    "通信エラー",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                    f630Close = true;
                    timer.Stop();
                    serialPort_Stop(true);

                    this.ParentForm.Show();
                    MessageForm.Close();
                    this.Close();
                    // Returns false after the form is closed, so Result_Load does not start the
                    // timer.
                    return false;
                }

                DateTime now = DateTime.Now;
                status = string.Format("{0:D2}:{1:D2}:{2:D2}", now.Hour, now.Minute, now.Second);
                Lst_Cmd.Items[Count - 1].SubItems.Add(status);


                Lst_Cmd.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
                                          
                //受信バッファクリア
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                Thread.Sleep(100);

                // --- is sent with a wait of up to 2 s, but its reply is not checked before the
                // port closes.
                fSend = Send_CmdModeStop;
                bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("---\r\n");

                hEvent.Reset();
                serialPort.Write(bytes, 0, 5);
                hEvent.WaitOne(fLenTimeout);

                serialPort.Close();
                fopen = 0;
                fVersion = 0;

                Btn_Stop.Enabled = false;
                Btn_Clear.Enabled = true;
                Btn_Save.Enabled = true;
                Btn_Close.Enabled = true;
            }
            // Every path through Err returns false.
            return false;
        }

        /// <summary>
        /// Sends L, waits up to 2 s for its reply, then closes the port when fClose is true. fClose
        /// false, used when timer_Tick detects a lost link, leaves the port open for
        /// serialPort_Start(true) to close. It does nothing when fopen is 0, and any exception
        /// closes the port and resets the buttons.
        /// </summary>
        private void serialPort_Stop(bool fClose)
        {
            Byte[] bytes;
            int fLenTimeout = 2000;


            try
            {
                if (fopen == 1)
                {

                    //受信バッファクリア
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    Thread.Sleep(100);

                    // Send_RSSI makes DataReceived parse the reply as RSSI ON, RSSI OFF or a
                    // reading, updating fRSSI or strCurrrentRSSI.
                    fSend = Send_RSSI;
                    bytes = System.Text.Encoding.GetEncoding("shift_jis").GetBytes("L\r\n");

                    hEvent.Reset();
                    serialPort.Write(bytes, 0, 3);

                    

                    // The wait's result is ignored; the port is closed whether or not a reply
                    // came.
                    hEvent.WaitOne(fLenTimeout);


                    if (fClose == true)
                    {
                        serialPort.Close();
                        fopen = 0;
                    }

                    Btn_Stop.Enabled = false;
                    Btn_Clear.Enabled = true;
                    Btn_Save.Enabled = true;
                    Btn_Close.Enabled = true;
                }
            }
            catch (Exception)
            {
                fopen = 0;

                Btn_Stop.Enabled = false;
                Btn_Clear.Enabled = true;
                Btn_Save.Enabled = true;
                Btn_Close.Enabled = true;

                serialPort.Close();
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread, or on the Mono polling thread with null args. It
        /// reads the reply and parses it according to fSend, storing the outcome in fRecv and the
        /// module fields. It then sets hEvent so the waiting step in serialPort_Start or
        /// serialPort_Stop continues. UI updates go through BeginInvoke.
        /// </summary>
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Zeroing here, and with it hReceiveEvent, is what keeps the link watch in timer_Tick
            // from firing while data flows.
            TimeRecvCount = 0;
            hReceiveEvent.Set();
            try
            {

                Byte[] bytes = new Byte[4096];
                byte fLen = 0;
                byte fRead = 0;
                int fNumStart = 0;
                int fNumEnd = 0;
                int i = 0;

                // Reads whatever is waiting, sleeps 50 ms and repeats. The first pass that finds
                // no bytes ends the loop, so a reply counts as complete after a 50 ms gap, and
                // fLen holds the bytes read.
                do
                {
                    fRead = (byte)serialPort.BytesToRead;
                    if (fRead > 0)
                        serialPort.Read(bytes, fLen, fRead);
                    fLen += fRead;
                    System.Threading.Thread.Sleep(50);
                    
                    if (fRead > 0)
                    {
                        i = 0;
                    }
                    else {
                        i++;
                        break;
                    }

                } while (fSend != Send_xxxxx);



                fRecv = Recv_NG;
                string RecvMessage;
                // The whole 4096-byte buffer is decoded, including the unused zero bytes, so
                // RecvMessage.Length is not the reply length; fLen is.
                RecvMessage = System.Text.Encoding.GetEncoding("shift_jis").GetString(bytes);



                // A reply that is exactly ?\r\n returns without setting hEvent, so the waiting
                // step times out; a longer reply that starts with it is parsed normally.
                if ((fLen >= 3) && (RecvMessage.Substring(0, 3) == "?\r\n"))
                {
                    if(fLen == 3)
                        return;
                }

                    switch (fSend)
                    {
         
                // Accepts CMD\r\n either at the start or later in the reply, e.g. after leftover
                // text.
                case Send_CmdModeStart:         //0
                if (RecvMessage.Substring(0, 5) == "CMD\r\n")
                {
                    fRecv = Recv_OK;
                }
                else
                {
                    fRecv = Recv_NG;
                    fNumStart = RecvMessage.IndexOf("CMD");
                    if (fNumStart > 0)
                    {
                        string fBuf;
                        fBuf = RecvMessage.Substring(fNumStart, RecvMessage.Length - fNumStart);

                        if (fBuf.Substring(0, 5) == "CMD\r\n")
                        {
                            fRecv = Recv_OK;
                        }
                    }
                }

                hEvent.Set();

                break;


            //CMD mode
            case Send_ECHO:
                // ECHO ON or ECHO OFF may come bare or after the echoed +\r\n. Failing all four
                // forms, the text from the first ECHO after index 0 is checked.
                if ((RecvMessage.Length >= 9) && (RecvMessage.Substring(0, 9) == "ECHO ON\r\n"))
                {
                    fRecv = Recv_OK;
                    fEcho = 1;
                }
                else if ((RecvMessage.Length >= 10) && (RecvMessage.Substring(0, 10) == "ECHO OFF\r\n"))
                {
                    fRecv = Recv_OK;
                    fEcho = 2;
                }
                else if ((RecvMessage.Length >= 12) && (RecvMessage.Substring(0, 12) == "+\r\nECHO ON\r\n"))
                {
                    fRecv = Recv_OK;
                    fEcho = 1;
                }
                else if ((RecvMessage.Length >= 13) && (RecvMessage.Substring(0, 13) == "+\r\nECHO OFF\r\n"))
                {
                    fRecv = Recv_OK;
                    fEcho = 2;
                }
                else
                {
                    fRecv = Recv_NG;
                    fNumStart = RecvMessage.IndexOf("ECHO");
                    if (fNumStart > 0)
                    {
                        string fBuf;
                        fBuf = RecvMessage.Substring(fNumStart, RecvMessage.Length - fNumStart);

                        if ((RecvMessage.Length >= 9) && (fBuf.Substring(0, 9) == "ECHO ON\r\n"))
                        {
                            fRecv = Recv_OK;
                            fEcho = 1;
                        }
                        else if ((RecvMessage.Length >= 10) && (fBuf.Substring(0, 10) == "ECHO OFF\r\n"))
                        {
                            fRecv = Recv_OK;
                            fEcho = 2;
                        }
                    }
                }

                hEvent.Set();

                break;

            // Only END\r\n at the very start of the reply counts as success.
            case Send_CmdModeStop:
                if (RecvMessage.Substring(0, 5) == "END\r\n")
                {
                    fRecv = Recv_OK;
                }
                else
                {
                    fRecv = Recv_NG;
                }

                hEvent.Set();

                break;

            case Send_SetMode:
                if (RecvMessage.Substring(0, 5) == "AOK\r\n")
                {
                    fRecv = Recv_OK;
                }
                else
                {
                    fRecv = Recv_NG;
                }
                hEvent.Set();

                break;

            // These codes leave fRecv at Recv_NG and do not set hEvent, so a step waiting on them
            // would time out.
            case Send_GetBaudRate:      //(5)
                break;

            case Send_GetDataBits:      //(6)
                break;

            case Send_GetParity:        //(7)
                break;

            case Send_GetStopBits:      //(8)
                break;

            //V
            case Send_GetFirmVersion:
                // Compares the first 8 characters with the three known version strings. For 4.77,
                // auto mode is unchecked and Chk_Auto disabled on the UI thread, so only manual
                // reconnect is offered. ParentForm.fVersion receives the same number.
                fNumStart = 0;
                if (RecvMessage.Length > fNumStart)
                {
                    string fBuf;
                    fBuf = RecvMessage.Substring(fNumStart, RecvMessage.Length - fNumStart);
                    int fBufLen = 8;

                    if (RecvMessage.Length > fBufLen)
                    {
                        fBuf = RecvMessage.Substring(fNumStart, fBufLen);

                        if (fBuf.Substring(0, 8) == "Ver 4.77")
                        {
                            fRecv = Recv_OK;
                            fVersion = 477;
                            this.BeginInvoke((MethodInvoker)delegate
                            {
                                Txt_Version.Text = "F/Wバージョン : 4.77";

                                Chk_Auto.Checked = false;
                                Chk_Auto.Enabled = false;
                            });

                            ParentForm.fVersion = 477;
                            
                        }
                        else if (fBuf.Substring(0, 8) == "Ver 6.15")
                        {
                            fRecv = Recv_OK;
                            fVersion = 615;
                            this.BeginInvoke((MethodInvoker)delegate { Txt_Version.Text = "F/Wバージョン : 6.15"; });

                            ParentForm.fVersion = 615;
                            
                        }
                        else if (fBuf.Substring(0, 8) == "Ver 6.30")
                        {
                            fRecv = Recv_OK;
                            fVersion = 630;
                            this.BeginInvoke((MethodInvoker)delegate { Txt_Version.Text = "F/Wバージョン : 6.30"; });

                            ParentForm.fVersion = 630;
                        }
                    }
                }

                hEvent.Set();

                break;

            // Any non-empty decoded text counts as success and is shown after a prefix, padding
            // included.
            case Send_GetBluetoothName:
                fNumStart = 0;
                if (RecvMessage.Length > fNumStart)
                {
                    this.BeginInvoke((MethodInvoker)delegate { Txt_Device.Text = "デバイス名    : " + RecvMessage; });
                    fRecv = Recv_OK;
                }

                hEvent.Set();

                break;

            case Send_GetBluetoothAdrs:
                fNumStart = 0;
                if (RecvMessage.Length > fNumStart)
                {
                    this.BeginInvoke((MethodInvoker)delegate { Txt_Adrs.Text = "BTアドレス    : " + RecvMessage; });
                    fRecv = Recv_OK;
                }

                hEvent.Set();
                break;

            // IndexOf must be above 0, so a match at the very start is ignored; HOD is checked
            // second and wins when both appear.
            case Send_GetOther:
                fNumStart = 0;
                if (RecvMessage.Length > fNumStart)
                {
                    fProfile = 0;
                    if (RecvMessage.IndexOf("SPP") > 0)
                    {
                        fProfile = 1;
                        fRecv = Recv_OK;
                    }
                    if (RecvMessage.IndexOf("HOD") > 0)
                    {
                        fProfile = 2;
                        fRecv = Recv_OK;                   
                    }
                }

                hEvent.Set();
                break;

            // RSSI ON and RSSI OFF set fRSSI; anything else is a reading, taken as the hex digits
            // between the first = and the first comma.
            case Send_RSSI:
                fNumStart = 0;
                if (RecvMessage.Length > fNumStart)
                {
                    if ((RecvMessage.Length >= 9) && (RecvMessage.Substring(0, 9) == "RSSI ON\r\n"))
                    {
                        fRecv = Recv_OK;
                        fRSSI = 1;
                    }
                    else if ((RecvMessage.Length >= 10) && (RecvMessage.Substring(0, 10) == "RSSI OFF\r\n"))
                    {
                        fRecv = Recv_OK;
                        fRSSI = 2;                      
                    }
                    else
                    {
                        string fBuf;

                        fBuf = "-";
                        strCurrrentRSSI = "-*-";


                        fNumStart = RecvMessage.IndexOf("=");

                        if (fNumStart > 0)
                        {
                            fBuf = RecvMessage.Substring(fNumStart, RecvMessage.Length - fNumStart);

                            // Example: text ab=E8,cd gives = at 2 and the comma at 5, so
                            // Substring(3, 2) is E8, parsed as hex to byte 232 and stored as
                            // "232". A reply without = still counts as Recv_OK but leaves -*-.
                            fNumEnd = RecvMessage.IndexOf(",");
                            fBuf = RecvMessage.Substring(fNumStart + 1, fNumEnd - fNumStart - 1);

                            strCurrrentRSSI = string.Format("{0:D}", Byte.Parse(fBuf, System.Globalization.NumberStyles.HexNumber));

                        }

                        fRecv = Recv_OK;
                    }
                }

                if (fRecv == Recv_NG)
                {
                    strCurrrentRSSI = "-*-";
                }

                hEvent.Set();
                break;

            default:
                break;
            }

        }
        catch (TimeoutException timeoutEx)
        {
            // A read timeout is reported in a dialog, and any other exception is swallowed; when
            // either came before hEvent.Set, the waiting step times out.
            System.Windows.Forms.MessageBox.Show(timeoutEx.Message,
            "タイムアウトエラー",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        }
        catch (Exception)
        {
        }

    }

    /// <summary>
    /// Runs every second. It advances TimeCount and TimeRecvCount, handles a lost link once no data
    /// has arrived for more than 15 ticks, and otherwise logs a reading every MaxTime ticks. It
    /// returns early while MessageForm.fCancel is set.
    /// </summary>
    private void timer_Tick(object sender, EventArgs e)
    {
        this.ActiveControl = Chk_Auto;

        this.TimeCount++;
        TimeRecvCount++;

        DateTime now = DateTime.Now;

        if (MessageForm.fCancel == true)
        {
            return;
        }

        //受信エラーメッセージ（自動モード）
        if ((Chk_Auto.Checked == true) && (TimeRecvCount > 15))
        {

            // Auto mode: TimeErrCount counts seconds since the link was found lost. At 1 the
            // buttons are released and L is sent without closing the port, and the countdown shows
            // 21 - TimeErrCount, e.g. 20. At 21 it shows linking, and at 22 the handshake reruns
            // with fClose true.
            MessageForm.Show();

            TimeErrCount++;

            if (TimeErrCount == 1)
            {
                Btn_Stop.Enabled = false;
                Btn_Clear.Enabled = true;
                Btn_Save.Enabled = true;
                Btn_Close.Enabled = true;

                MessageForm.DesktopLocation = new Point(this.DesktopLocation.X, this.DesktopLocation.Y + groupBox2.Location.Y);
                // For firmware 477 the countdown text is not updated here.
                if (fVersion != 477)
                {
                    MessageForm.Txt_Message.Text = string.Format("Bluetoothリンクが\r\n切れています\r\n{0:D}秒後に再測定します", 21 - TimeErrCount);
                }
                serialPort_Stop(false);
            }
            else if (TimeErrCount == 21)
            {
                MessageForm.Txt_Message.Text = string.Format("Bluetoothリンク中...");
            }
            else if (TimeErrCount >= 22)
            {
                TimeErrCount = 0;
                timer.Stop();
                // The timer stays stopped during the blocking handshake so no tick runs while it
                // waits; if the Err path closed the form, the IsDisposed check keeps the timer
                // from restarting.
                serialPort_Start(true);

                if (this.IsDisposed == false)
                {
                    timer.Start();
                }
                
                if (MessageForm.IsDisposed == false)
                {
                    MessageForm.Hide();
                }
            }
            else
            {
                if (fVersion != 477)
                {
                    MessageForm.Txt_Message.Text = string.Format("\r\n{0:D}秒後に再測定します", 21 - TimeErrCount);
                }
            }
            return;
        }
         


        //受信エラーメッセージ（手動モード）
        else if ((Chk_Auto.Checked == false) && (TimeRecvCount > 15))
        {
            // Manual mode follows the same count but waits for the user. At 21 Btn_Connect is
            // enabled, and at 22 the count is held by subtracting one each tick until
            // MessageForm.fConnect is set. Tick 23 then reruns the handshake and clears fConnect.
            if (MessageForm.fConnect == false)
            {
                MessageForm.Show();
            }

           TimeErrCount++;

            if (TimeErrCount == 1)
            {
                Btn_Stop.Enabled = false;
                Btn_Clear.Enabled = true;
                Btn_Save.Enabled = true;
                Btn_Close.Enabled = true;

                MessageForm.DesktopLocation = new Point(this.DesktopLocation.X, this.DesktopLocation.Y + groupBox2.Location.Y);

                if (fVersion == 477)
                {
                    MessageForm.Txt_Message.Text = string.Format("Bluetoothリンクが\r\n切れています\r\n{0:D}秒後に再測定可能です", 21 - TimeErrCount);
                }
                else
                {
                    MessageForm.Txt_Message.Text = string.Format("Bluetoothリンクが\r\n切れています\r\n{0:D}秒後に再測定可能です", 21 - TimeErrCount);
                }
                MessageForm.Btn_Connect.Enabled = false;

                serialPort_Stop(false);
            }
            else if (TimeErrCount == 21)
            {
                if (fVersion == 477)
                {
                    MessageForm.Txt_Message.Text = string.Format("REX-BT60の電源を\r\n再投入してください\r\n測定可能です");
                }
                else
                {
                    MessageForm.Txt_Message.Text = string.Format("測定可能です");
                }

                MessageForm.Btn_Connect.Enabled = true;
            }
            else if (TimeErrCount == 22)
            {
                if (MessageForm.fConnect == true)
                {
                    MessageForm.Txt_Message.Text = string.Format("Bluetoothリンク中...");
                    MessageForm.Btn_Connect.Enabled = false;
                    MessageForm.Show();
                }
                else
                {
                    TimeErrCount = TimeErrCount - 1;
                }
            }
            else if (TimeErrCount >= 23)
            {
                TimeErrCount = 0;
                timer.Stop();
                serialPort_Start(true);

                if (this.IsDisposed == false)
                {
                    timer.Start();
                }

                if (MessageForm.IsDisposed == false)
                {
                    MessageForm.Hide();
                    MessageForm.fConnect = false;
                }
            }
            else
            {
                if (fVersion == 477)
                {
                    MessageForm.Txt_Message.Text = string.Format("REX-BT60の電源を\r\n再投入してください\r\n{0:D}秒後に再測定可能です", 21 - TimeErrCount);
                }
                else
                {
                    MessageForm.Txt_Message.Text = string.Format("\r\n{0:D}秒後に再測定可能です", 21 - TimeErrCount);
                }
            }
            return;
        }
        else
        {
            // While data is flowing, any leftover connect request from the message form is
            // cleared.
            if (MessageForm.IsDisposed==false)
            {
                MessageForm.fConnect = false;
            }
        }

        // In -*- the asterisk is at index 1, so nothing is logged until a reading is parsed; this
        // also keeps Byte.Parse below from seeing that text.
        if (strCurrrentRSSI.IndexOf("*") > 0)
        {
            return;
        }

        //RSSI測定
        if (TimeCount % MaxTime == 0)
        {
            // Example: with MaxTime 5, rows are logged on ticks 5, 10, 15 and so on after the last
            // handshake.
            Count++;
            {
                this.Lst_Cmd.Items.Add(strCurrrentRSSI);

                string status = string.Format("{0:D2}:{1:D2}:{2:D2}", now.Hour, now.Minute, now.Second);
                Lst_Cmd.Items[Count - 1].SubItems.Add(status);

            }

            //Max
            if (MaxRSSI <= Byte.Parse(strCurrrentRSSI))
            {
                // Ties also update, so the shown time is that of the latest occurrence of the
                // maximum.
                MaxRSSI = Byte.Parse(strCurrrentRSSI);
                Txt_Max.Text = string.Format("{0:D} {1:D2}:{2:D2}:{3:D2}",
                MaxRSSI,
                now.Hour, now.Minute, now.Second);

            }

            //MIN
            
            if ((MinRSSI >= Byte.Parse(strCurrrentRSSI)) && (Byte.Parse(strCurrrentRSSI) < 255))
            {
                // A new minimum repaints the box black; a reading of 255 never counts as a
                // minimum.
                MinRSSI = Byte.Parse(strCurrrentRSSI);
                Txt_Min.Text = string.Format("{0:D} {1:D2}:{2:D2}:{3:D2}",
                MinRSSI,
                now.Hour, now.Minute, now.Second);

                Txt_Min.ForeColor = System.Drawing.Color.Black;
                Txt_Min.BackColor = System.Drawing.SystemColors.Control;

            }








            // Readings below 230, the threshold given in label1's text, turn the minimum box and
            // the new row red.
            if (Byte.Parse(strCurrrentRSSI) < 230)
            {
                Txt_Min.ForeColor = System.Drawing.Color.Red;
                Txt_Min.BackColor = System.Drawing.SystemColors.Control;

                Lst_Cmd.Items[Count - 1].ForeColor = System.Drawing.Color.Red;
                Lst_Cmd.Items[Count - 1].BackColor = System.Drawing.SystemColors.Control;
            }




            //指定回数で終了
            if (MaxCount == Count)
            {
                // After MaxCount rows, which include error rows added by serialPort_Start,
                // measuring ends and the port closes.
                f630Close = true;
                timer.Stop();
                System.Windows.Forms.MessageBox.Show("指定回数終了しました");
                serialPort_Stop(true);
            }

            Lst_Cmd.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);

            if (Count > 0)
            {
                // Scrolls so the newest row stays in view.
                Lst_Cmd.EnsureVisible(Count - 1);
            }
        }
    }

    /// <summary>
    /// Serial errors are ignored here; a dead link is noticed only through TimeRecvCount.
    /// </summary>
    private void serialPort_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
    {
    }

    /// <summary>
    /// In auto mode the message form shows only Cancel; in manual mode it shows Connect and Exit.
    /// Setting TopMost on and then off brings the message form to the front without keeping it
    /// above other windows.
    /// </summary>
    private void Chk_Auto_CheckedChanged(object sender, EventArgs e)
    {
        if (Chk_Auto.Checked == true)
        {
            MessageForm.Btn_Cancel.Show();
            MessageForm.Btn_Connect.Hide();
            MessageForm.Btn_Exit.Hide();
        }
        else
        {
            MessageForm.Btn_Cancel.Hide();
            MessageForm.Btn_Connect.Show();
            MessageForm.Btn_Exit.Show();
        }

        MessageForm.TopMost = true;
        MessageForm.TopMost = false;

    }




 }
}
