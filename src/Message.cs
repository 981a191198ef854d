/*
 * A fixed dialog with a read-only message box and Connect, Exit and Cancel buttons that report the
 * user's choice through public flags. Connect only sets fConnect, while Exit and Cancel share one
 * handler that sets fCancel and hides the dialog. Neither flag is reset here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace BT60RSSI
{
    public class Message : Form
    {
        public bool fConnect;
        public bool fCancel;

        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.TextBox Txt_Message;
        public System.Windows.Forms.Button Btn_Connect;
        public System.Windows.Forms.Button Btn_Exit;
        public System.Windows.Forms.Button Btn_Cancel;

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
            this.Txt_Message = new System.Windows.Forms.TextBox();
            this.Btn_Connect = new System.Windows.Forms.Button();
            this.Btn_Exit = new System.Windows.Forms.Button();
            this.Btn_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // Txt_Message
            // 
            this.Txt_Message.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Txt_Message.Location = new System.Drawing.Point(14, 12);
            this.Txt_Message.Multiline = true;
            this.Txt_Message.Name = "Txt_Message";
            this.Txt_Message.ReadOnly = true;
            this.Txt_Message.Size = new System.Drawing.Size(231, 72);
            this.Txt_Message.TabIndex = 0;
            this.Txt_Message.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // Btn_Connect
            // 
            this.Btn_Connect.Location = new System.Drawing.Point(14, 92);
            this.Btn_Connect.Name = "Btn_Connect";
            this.Btn_Connect.Size = new System.Drawing.Size(110, 35);
            this.Btn_Connect.TabIndex = 1;
            this.Btn_Connect.Text = "接続";
            this.Btn_Connect.UseVisualStyleBackColor = true;
            this.Btn_Connect.Click += new System.EventHandler(this.Btn_Connect_Click);
            // 
            // Btn_Exit
            // 
            this.Btn_Exit.Location = new System.Drawing.Point(135, 92);
            this.Btn_Exit.Name = "Btn_Exit";
            this.Btn_Exit.Size = new System.Drawing.Size(110, 35);
            this.Btn_Exit.TabIndex = 2;
            this.Btn_Exit.Text = "終了";
            this.Btn_Exit.UseVisualStyleBackColor = true;
            this.Btn_Exit.Click += new System.EventHandler(this.Btn_Exit_Click);
            // 
            // Btn_Cancel
            // 
            this.Btn_Cancel.Location = new System.Drawing.Point(75, 92);
            this.Btn_Cancel.Name = "Btn_Cancel";
            this.Btn_Cancel.Size = new System.Drawing.Size(110, 35);
            this.Btn_Cancel.TabIndex = 3;
            this.Btn_Cancel.Text = "キャンセル";
            this.Btn_Cancel.UseVisualStyleBackColor = true;
            this.Btn_Cancel.Click += new System.EventHandler(this.Btn_Exit_Click);
            // 
            // Message
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(259, 139);
            this.ControlBox = false;
            this.Controls.Add(this.Btn_Cancel);
            this.Controls.Add(this.Btn_Exit);
            this.Controls.Add(this.Btn_Connect);
            this.Controls.Add(this.Txt_Message);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Message";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "REX-BT60 電波強度測定ツール";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public Message()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog stays open after Connect.
        /// </summary>
        private void Btn_Connect_Click(object sender, EventArgs e)
        {
            fConnect = true;
        }

        private void Btn_Exit_Click(object sender, EventArgs e)
        {
            fCancel = true;
            this.Hide();
        }
    }
}
