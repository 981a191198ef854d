/*
 * Lets the user choose a serial port, a measuring interval in seconds and a measurement count,
 * then hands them to a Result form and hides itself. Load fills the port list from the system, and
 * the Start click copies the choices into the Result form before showing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;


namespace BT60RSSI
{
    public class BT60RSSI : Form
    {
        public long fVersion;
        public string strDataPort;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox Cmb_ComPort;
        private System.Windows.Forms.NumericUpDown Num_Time;
        private System.Windows.Forms.NumericUpDown Num_Count;
        private System.Windows.Forms.Button Btn_Start;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.Cmb_ComPort = new System.Windows.Forms.ComboBox();
            this.Num_Time = new System.Windows.Forms.NumericUpDown();
            this.Num_Count = new System.Windows.Forms.NumericUpDown();
            this.Btn_Start = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.Num_Time)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Num_Count)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "COMポート";
            // 
            // Cmb_ComPort
            // 
            this.Cmb_ComPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Cmb_ComPort.Location = new System.Drawing.Point(14, 36);
            this.Cmb_ComPort.Name = "Cmb_ComPort";
            this.Cmb_ComPort.Size = new System.Drawing.Size(231, 20);
            this.Cmb_ComPort.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 74);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "測定間隔(秒)";
            // 
            // Num_Time
            // 
            this.Num_Time.Location = new System.Drawing.Point(125, 72);
            this.Num_Time.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.Num_Time.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.Num_Time.Name = "Num_Time";
            this.Num_Time.Size = new System.Drawing.Size(120, 19);
            this.Num_Time.TabIndex = 3;
            this.Num_Time.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 104);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 4;
            this.label3.Text = "測定回数";
            // 
            // Num_Count
            // 
            this.Num_Count.Location = new System.Drawing.Point(125, 102);
            this.Num_Count.Maximum = new decimal(new int[] { 99999, 0, 0, 0 });
            this.Num_Count.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.Num_Count.Name = "Num_Count";
            this.Num_Count.Size = new System.Drawing.Size(120, 19);
            this.Num_Count.TabIndex = 5;
            this.Num_Count.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // 
            // Btn_Start
            // 
            this.Btn_Start.Location = new System.Drawing.Point(14, 138);
            this.Btn_Start.Name = "Btn_Start";
            this.Btn_Start.Size = new System.Drawing.Size(231, 52);
            this.Btn_Start.TabIndex = 6;
            this.Btn_Start.Text = "測定開始";
            this.Btn_Start.UseVisualStyleBackColor = true;
            this.Btn_Start.Click += new System.EventHandler(this.Btn_Start_Click);
            // 
            // BT60RSSI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(259, 205);
            this.Controls.Add(this.Btn_Start);
            this.Controls.Add(this.Num_Count);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.Num_Time);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.Cmb_ComPort);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "BT60RSSI";
            this.Text = "REX-BT60 電波強度測定ツール";
            this.Load += new System.EventHandler(this.BT60RSSI_Load);
            ((System.ComponentModel.ISupportInitialize)(this.Num_Time)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Num_Count)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public BT60RSSI()
        {
            InitializeComponent();
        }

        private void BT60RSSI_Load(object sender, EventArgs e)
        {
            foreach (string strPort in SerialPort.GetPortNames())
            {
                Cmb_ComPort.Items.Add("通信ポート (" + strPort + ")");
            }

            if (Cmb_ComPort.Items.Count > 0)
            {
                Cmb_ComPort.SelectedIndex = 0;
            }
        }

        private void Btn_Start_Click(object sender, EventArgs e)
        {
            // No port was listed or chosen, so nothing starts.
            if (Cmb_ComPort.SelectedIndex < 0)
            {
                return;
            }

            Result ResultForm = new Result();
            ResultForm.ParentForm = this;
            // Text is the whole item label, for example "通信ポート (COM3)", not the bare port name.
            ResultForm.strComPort = Cmb_ComPort.Text;
            // The spin boxes limit these to 1–3600 and 1–99999, so both casts always fit an int.
            ResultForm.MaxTime = (int)Num_Time.Value;
            ResultForm.MaxCount = (int)Num_Count.Value;

            // The form is hidden rather than closed, because closing the form passed to
            // Application.Run would end the program.
            this.Hide();
            ResultForm.Show();
        }
    }
}
