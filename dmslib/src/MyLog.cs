/*
 * Write stamps each line with the time to the millisecond and appends it to the day's file, named
 * by GetLogFilepath from main directory, log folder, process name and date; the folder is created
 * first and every failure is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace dmslib
{
    /// <summary>
    /// Program log: one file a day per program in the DMS main folder ("log")
    /// </summary>
    public static class MyLog
    {
        public const string LogFolder = "log";
        /// <summary>
        /// Orders appends from threads of this process; separate processes are not coordinated.
        /// </summary>
        static readonly object fileLock = new object();

        public static string GetLogFilepath(MainData mainData, DateTime date)
        {
            string program = Process.GetCurrentProcess().ProcessName;
            // Without mainData, the path is relative to the current directory.
            return Path.Combine(mainData?.mainDirectoryPath ?? "", LogFolder, program + "_" + date.ToString("yyyyMMdd") + ".log");
        }

        public static void Write(MainData mainData, string text)
        {
            try
            {
                DateTime now = DateTime.Now;
                string filepath = GetLogFilepath(mainData, now);
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
                    File.AppendAllText(filepath, now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // the log never stops the program
            }
        }
    }
}
