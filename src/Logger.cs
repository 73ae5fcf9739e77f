/*
 * Decouples background work from the UI: static methods raise static events with a null sender,
 * and nothing happens when no handler is attached. Handlers run synchronously on the raising
 * thread, so subscribers that touch controls must marshal to the UI thread.
 */
using System;

namespace S10_Factory_Update_Tool
{
    class Logger
    {
        public delegate void LogEventHandler(object sender, String log);
        /// <summary>
        /// BlockIndex and DownloadPercent pass through unchanged; the caller decides their scale.
        /// </summary>
        public delegate void DownloadEventHandler(object sender, int BlockIndex, float DownloadPercent);
        public delegate void DownloadResultHandler(object sender, int RetCode, uint DeviceErrCode, string Exp);
        public static event LogEventHandler LogEvent;
        public static event LogEventHandler ErrorEvent;
        public static event DownloadEventHandler DownloadEvent;
        public static event DownloadResultHandler DownloadResult;

        public static void Log(string message)
        {
            LogEvent?.Invoke(null, message);
        }

        public static void Error(string message)
        {
            ErrorEvent?.Invoke(null, message);
        }

        public static void DownloadProcess(int BlockIndex, float DownloadPercent)
        {
            DownloadEvent?.Invoke(null, BlockIndex, DownloadPercent);
        }

        public static void DownloadResultShow(int RetCode, uint DeviceErrCode, string Exp)
        {
            DownloadResult?.Invoke(null, RetCode, DeviceErrCode, Exp);
        }


    }
}
