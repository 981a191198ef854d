/*
 * Runs the measurement program end to end under xUnit. Each test launches a Python device script
 * on a fixed serial-port path and waits for that path to appear. It then fills in and starts the
 * main window and inspects the Result window that opens. Modal dialogs would block the test
 * thread, so a WinForms timer answers them from a queue while the test keeps the message loop
 * running with Pump. Controls are looked up by name and private fields are read by reflection, so
 * renaming any of them breaks these tests. Parallel runs are disabled because every test shares
 * one port path and the process-wide open-forms list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BT60RSSI.Tests
{
    // Each test starts the REX-BT60 stand-in (stubs/rex_bt60.py) and the main window, as a user does.
    public class BT60RSSITests : IDisposable
    {
        /// <summary>
        /// The device script is given this path, Start waits for it to exist and picks the combo
        /// box entry containing it in parentheses, and Dispose deletes it.
        /// </summary>
        const string Port = "/dev/ttyUSB_BT60";
        /// <summary>
        /// Four directories above the test binaries; the device script path is appended to it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));

        Process device;
        BT60RSSI main;
        /// <summary>
        /// A Forms timer ticks through the message loop on the UI thread, so it still fires while a
        /// modal dialog runs its own loop or while Pump calls DoEvents.
        /// </summary>
        readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 100 };
        readonly Queue<string> answers = new Queue<string>();   // a button of a message box, or a file for the save dialog
        readonly List<string> dialogs = new List<string>();     // the message boxes' texts
        /// <summary>
        /// Row texts of the first undisposed Result window, captured when a message box appears,
        /// because that window may already be disposed by the time the test checks.
        /// </summary>
        string[] rowsAtDialog;

        [Fact]
        public void StartHandsTheSettingsToTheResultWindow()
        {
            // Interval 2 and count 5 must reach the Result window unchanged.
            Result result = Start(2, 5);

            Assert.False(main.Visible);
            Assert.True(result.Visible);
            Assert.Same(main, result.ParentForm);
            Assert.Equal("通信ポート (" + Port + ")", result.strComPort);
            Assert.Equal(2, result.MaxTime);
            Assert.Equal(5, result.MaxCount);
        }

        [Fact]
        public void ConnectShowsWhatTheDeviceSaid()
        {
            Control.CheckForIllegalCrossThreadCalls = true;    // as under a debugger
            Result result = Start(1, 5, "--version", "4.77", "--name", "BT60TEST", "--address", "0016A4123456");
            // Waits up to 5 seconds for a first row, which shows that connection has finished.
            Assert.True(Pump(() => Rows(result).Length > 0, 5));

            SerialPort port = Field<SerialPort>(result, "serialPort");
            Assert.Equal(new object[] { 115200, 8, Parity.None, StopBits.One }, new object[] { port.BaudRate, port.DataBits, port.Parity, port.StopBits });
            Assert.StartsWith("デバイス名    : BT60TEST\r\n", Get<TextBox>(result, "Txt_Device").Text);
            Assert.StartsWith("BTアドレス    : 0016A4123456\r\n", Get<TextBox>(result, "Txt_Adrs").Text);
            Assert.Equal("F/Wバージョン : 4.77", Get<TextBox>(result, "Txt_Version").Text);
            // With these device replies the automatic checkbox is expected to be unchecked and
            // disabled.
            Assert.False(Get<CheckBox>(result, "Chk_Auto").Checked);
            Assert.False(Get<CheckBox>(result, "Chk_Auto").Enabled);
        }

        [Fact]
        public void SilentPortGivesTheErrorDialogAndTheMainWindowBack()
        {
            // Queued before Start because the error dialog opens during Start's click on
            // Btn_Start, and the timer answers it inside that modal loop.
            answers.Enqueue("OK");
            Result result = Start(1, 5, "--silent");

            Assert.True(result.IsDisposed);
            // Taken from rowsAtDialog because the list can no longer be read from the disposed
            // window.
            Assert.Equal("通信エラー : 0", rowsAtDialog.Single());
            Assert.StartsWith("選択しているCOMポートが正しいか", dialogs.Single());
            Assert.True(main.Visible);
        }

        [Fact]
        public void UnknownVersionFailsTheSetUp()
        {
            Result result = Start(1, 5, "--version", "5.00");

            // The single row is error code 17 followed by a hh:mm:ss time.
            Assert.Matches(@"^通信エラー : 17,\d\d:\d\d:\d\d$", Rows(result).Single());
            Assert.False(Field<SerialPort>(result, "serialPort").IsOpen);
            Assert.True(Get<Button>(result, "Btn_Save").Enabled);
            Assert.True(Get<Button>(result, "Btn_Close").Enabled);
            Assert.False(Get<Button>(result, "Btn_Stop").Enabled);
        }

        [Fact]
        public void MeasureListsTheValuesWithMaxAndMin()
        {
            answers.Enqueue("OK");
            Result result = Start(1, 3, "250", "228", "240");

            // Three readings at a 1-second interval, with room to spare before the end-of-count
            // dialog.
            Assert.True(Pump(() => dialogs.Count > 0, 15));
            Assert.Equal("指定回数終了しました", dialogs.Single());
            string[] rows = Rows(result);
            Assert.Equal(3, rows.Length);
            int[] values = rows.Select(row => int.Parse(row.Split(',')[0])).ToArray();
            Assert.All(rows, row => Assert.Matches(@"^(250|228|240),\d\d:\d\d:\d\d$", row));
            // Txt_Max holds the value, a space and the time of the last row with that value; for
            // example, with rows 250, 228 and 240 it shows "250 " plus the first row's time.
            Assert.Equal(values.Max() + " " + rows.Last(row => row.StartsWith(values.Max() + ",")).Split(',')[1], Get<TextBox>(result, "Txt_Max").Text);
            Assert.Equal(values.Min() + " " + rows.Last(row => row.StartsWith(values.Min() + ",")).Split(',')[1], Get<TextBox>(result, "Txt_Min").Text);
            ListView list = Get<ListView>(result, "Lst_Cmd");
            for (int i = 0; i < values.Length; i++)
            {
                // Values under 230 are drawn red, so 228 is red while 240 and 250 are not.
                Assert.Equal(values[i] < 230, list.Items[i].ForeColor == System.Drawing.Color.Red);
            }
            Assert.Equal(values.Min() < 230, Get<TextBox>(result, "Txt_Min").ForeColor == System.Drawing.Color.Red);
            Assert.False(Field<SerialPort>(result, "serialPort").IsOpen);
        }

        [Fact]
        public void StopEndsTheMeasurement()
        {
            // A count of 100 keeps the measurement from ending by itself during the test.
            Result result = Start(1, 100);
            Assert.True(Pump(() => Rows(result).Length >= 2, 10));

            Click(result, "Btn_Stop");
            int count = Rows(result).Length;
            // With a predicate that is never true, Pump simply processes messages for 3 seconds,
            // giving any late readings time to appear.
            Pump(() => false, 3);

            Assert.Equal(count, Rows(result).Length);
            Assert.False(Field<SerialPort>(result, "serialPort").IsOpen);
            Assert.True(Get<Button>(result, "Btn_Save").Enabled);
            Assert.True(Get<Button>(result, "Btn_Close").Enabled);
        }

        [Fact]
        public void SaveWritesTheRowsAndTheDeviceLines()
        {
            string file = Path.Combine(Path.GetTempPath(), "bt60rssi-save.csv");
            // Deleted first so the read below can only see what Btn_Save wrote.
            File.Delete(file);
            Result result = Start(1, 100, "250", "228");
            Assert.True(Pump(() => Rows(result).Length >= 2, 10));
            Click(result, "Btn_Stop");

            // The answerer types this path into the save dialog's editable combo box.
            answers.Enqueue(file);
            Click(result, "Btn_Save");

            // Each row is followed by CRLF, then the three device texts are appended unchanged;
            // the device and address texts already end in CRLF.
            string expected = string.Concat(Rows(result).Select(row => row + "\r\n"))
                + Get<TextBox>(result, "Txt_Device").Text + Get<TextBox>(result, "Txt_Adrs").Text + Get<TextBox>(result, "Txt_Version").Text;
            Assert.Equal(expected, File.ReadAllText(file, System.Text.Encoding.Default));
        }

        [Fact]
        public void CloseAsksWhenUnsavedAndShowsTheMainWindow()
        {
            Result result = Start(1, 100);
            Click(result, "Btn_Stop");

            // "No" must leave the window open; only the later "Yes" closes it.
            answers.Enqueue("No");
            Click(result, "Btn_Close");
            Assert.StartsWith("ファイル保存していませんが", dialogs.Single());
            Assert.True(result.Visible);

            answers.Enqueue("Yes");
            Click(result, "Btn_Close");
            Assert.True(result.IsDisposed);
            // The private MessageForm is disposed together with the Result window.
            Assert.True(Field<Form>(result, "MessageForm").IsDisposed);
            Assert.True(main.Visible);
        }

        [Fact]
        public void LinkLostManualReconnectsOnConnect()
        {
            Result result = Start(1, 100, "--drop", "2");
            Message message = Field<Message>(result, "MessageForm");

            // The script drops the link, and the message window must appear within 30 seconds.
            Assert.True(Pump(() => message.Visible, 30));
            Assert.EndsWith("秒後に再測定可能です", message.Txt_Message.Text);
            Assert.False(message.Btn_Connect.Enabled);
            Assert.True(message.Btn_Exit.Visible);
            // The connect button stays disabled during the countdown and must become enabled
            // within 35 seconds.
            Assert.True(Pump(() => message.Btn_Connect.Enabled, 35));
            Assert.Equal("測定可能です", message.Txt_Message.Text);

            int count = Rows(result).Length;
            message.Btn_Connect.PerformClick();
            // After the click the text changes to the linking message, and new rows must follow.
            Assert.True(Pump(() => message.Txt_Message.Text == "Bluetoothリンク中...", 3));
            Assert.True(Pump(() => Rows(result).Length > count, 10));

            Assert.True(Pump(() => message.Visible, 30));
            count = Rows(result).Length;
            message.Btn_Exit.PerformClick();
            // After Exit no reconnect may happen, so 25 seconds pass without new rows.
            Pump(() => false, 25);
            Assert.False(message.Visible);
            Assert.Equal(count, Rows(result).Length);
        }

        [Fact]
        public void LinkLostAutomaticReconnectsByItself()
        {
            Result result = Start(1, 100, "--drop", "2");
            Message message = Field<Message>(result, "MessageForm");
            // Setting Checked in code works even though the checkbox is disabled for users.
            Get<CheckBox>(result, "Chk_Auto").Checked = true;

            Assert.True(Pump(() => message.Visible, 30));
            Assert.EndsWith("秒後に再測定します", message.Txt_Message.Text);
            Assert.True(message.Btn_Cancel.Visible);
            Assert.False(message.Btn_Connect.Visible || message.Btn_Exit.Visible);
            int count = Rows(result).Length;
            // The automatic countdown must reconnect within 40 seconds without any click.
            Assert.True(Pump(() => Rows(result).Length > count, 40));
            Assert.False(message.Visible);

            Assert.True(Pump(() => message.Visible, 30));
            count = Rows(result).Length;
            message.Btn_Cancel.PerformClick();
            // After Cancel the 25-second wait must add no rows and leave the message window
            // hidden.
            Pump(() => false, 25);
            Assert.False(message.Visible);
            Assert.Equal(count, Rows(result).Length);
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own timer and queues.
        /// </summary>
        public BT60RSSITests()
        {
            answerer.Tick += Answer;
            answerer.Start();
        }

        public void Dispose()
        {
            answerer.Stop();
            // Reset because the flag is static and one test turns it on.
            Control.CheckForIllegalCrossThreadCalls = false;
            // ToList copies the forms first, because closing a form removes it from OpenForms
            // during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => !form.IsDisposed).ToList())
            {
                form.Close();
            }
            if (device != null && !device.HasExited)
            {
                device.Kill();
                // Waits until the process is gone before deleting its port path.
                device.WaitForExit();
            }
            File.Delete(Port);
        }

        // Starts the stand-in with these arguments, then the main window; 測定開始 with this interval and count.
        Result Start(int time, int count, params string[] deviceArguments)
        {
            // The script gets the port and then the test's arguments, joined with spaces.
            device = Process.Start(new ProcessStartInfo("python3", Root + "stubs/rex_bt60.py " + Port + " " + string.Join(" ", deviceArguments)) { UseShellExecute = false });
            Assert.True(Pump(() => File.Exists(Port), 5));

            main = new BT60RSSI();
            main.Show();
            ComboBox ports = Get<ComboBox>(main, "Cmb_ComPort");
            // Single fails the test unless exactly one entry names the port.
            ports.SelectedItem = ports.Items.Cast<string>().Single(item => item.Contains("(" + Port + ")"));
            Get<NumericUpDown>(main, "Num_Time").Value = time;
            Get<NumericUpDown>(main, "Num_Count").Value = count;
            Click(main, "Btn_Start");
            // The newest Result form is the one this click opened.
            return Application.OpenForms.OfType<Result>().Last();
        }

        // Answers each modal dialog with the next of the answers; one that no test expects is closed.
        void Answer(object sender, EventArgs e)
        {
            // The snapshot lets dialogs close while the loop runs.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                string answer = answers.Count > 0 ? answers.Dequeue() : null;
                // The save dialog is told apart by its editable file-name combo box, which message
                // boxes lack.
                ComboBox fileName = dialog.Controls.OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                if (fileName == null)
                {
                    // Reads the message box's private text field by reflection.
                    dialogs.Add(Field<string>(dialog, "msgbox_text"));
                    rowsAtDialog = Application.OpenForms.OfType<Result>().Where(form => !form.IsDisposed).Select(Rows).FirstOrDefault();
                }
                // With no queued answer the dialog is closed, so an unexpected dialog cannot hang
                // a test.
                if (answer == null)
                {
                    dialog.Close();
                }
                else if (fileName != null)
                {
                    fileName.Text = answer;
                    ((Button)dialog.AcceptButton).PerformClick();
                }
                else
                {
                    // Single fails if no button carries the queued text.
                    dialog.Controls.OfType<Button>().Single(button => button.Text == answer).PerformClick();
                }
            }
        }

        static string[] Rows(Result result)
        {
            // Each row is its subitem texts joined by commas, such as "250,12:34:56".
            return Get<ListView>(result, "Lst_Cmd").Items.Cast<ListViewItem>()
                .Select(item => string.Join(",", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToArray();
        }

        static bool Pump(Func<bool> until, double seconds)
        {
            // Polls every 20 milliseconds while processing messages, and returns the condition's
            // final value so a late success still counts.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return until();
        }

        static void Click(Form form, string name)
        {
            Get<Button>(form, name).PerformClick();
        }

        static T Get<T>(Form form, string name) where T : Control
        {
            // Searches nested containers as well; Single fails unless exactly one control has the
            // name.
            return (T)form.Controls.Find(name, true).Single();
        }

        static T Field<T>(object owner, string name)
        {
            // GetField returns null for a missing name, so a renamed field fails here.
            return (T)owner.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
