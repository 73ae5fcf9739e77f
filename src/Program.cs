/*
 * Starts the WinForms application and routes every Logger event to the main form, using Invoke to
 * marshal each call onto the UI thread.
 */
using System;
using System.Windows.Forms;

namespace S10_Factory_Update_Tool
{
    static class Program
    {
        static Form1 mainForm;
        [STAThread]
        static void Main()
        {
            // Handlers are attached before the form is built, and each one reads mainForm only
            // when an event fires.
            Logger.LogEvent += Logger_LogEvent;
            Logger.ErrorEvent += Error_LogEvent;
            Logger.DownloadEvent += DownloadProcess_LogEvent;
            Logger.DownloadResult += DownloadResult_LogEvent;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            mainForm = new Form1();
            Application.Run(mainForm);
        }
        private static void Logger_LogEvent(object sender, string log)
        {
            // Invoke blocks the raising thread until the form has appended the text, which keeps
            // log output in order; when raised from the UI thread itself, the call runs directly.
            mainForm.Invoke(new MethodInvoker(() => mainForm.AppendLog(log)));
        }
        private static void Error_LogEvent(object sender, string log)
        {
            mainForm.Invoke(new MethodInvoker(() => mainForm.AppendError(log)));
        }

        private static void DownloadProcess_LogEvent(object sender, int BlockIndex, float DownloadPercent)
        {
            mainForm.Invoke(new MethodInvoker(() => mainForm.AppendDownloadProcess(BlockIndex, DownloadPercent)));
        }
        private static void DownloadResult_LogEvent(object sender, int RetCode, uint DeviceErrCode, string Exp)
        {
            mainForm.Invoke(new MethodInvoker(() => mainForm.AppendDownloadResult(RetCode, DeviceErrCode, Exp)));
        }


    }
}
