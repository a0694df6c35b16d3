using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    /// <summary>
    /// The host's part, and no more: loads the add-in into the stand-in Outlook the way Outlook
    /// and the VSTO runtime do, keeps the message loop going until Enter is pressed, then shuts
    /// the add-in down. The add-in's app.config is this program's settings file.
    /// </summary>
    static class Program
    {
        private static volatile bool _enterPressed;

        [STAThread]
        static void Main()
        {
            // As on .NET Framework, any number of connections to a loopback host (Mono allows 2).
            System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            Outlook.Application outlook = new Outlook.Application();
            GaldeBex.ThisAddIn addIn = new GaldeBex.ThisAddIn(new Factory(outlook), null);
            addIn.RunStartup();

            Console.WriteLine("MilaNix add-in loaded. Press Enter to shut down.");
            new Thread(() => { Console.ReadLine(); _enterPressed = true; }) { IsBackground = true }.Start();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) => { if (_enterPressed) Application.ExitThread(); };
            timer.Start();
            Application.Run();

            addIn.RunShutdown();
        }
    }
}
