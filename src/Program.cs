/*
 * Starts the application with visual styles and runs the port-selection form as the main window
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace BT60RSSI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BT60RSSI());
        }
    }
}
