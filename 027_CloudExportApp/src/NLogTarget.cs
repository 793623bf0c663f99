/*
 * Buffers recent log events in memory, writes Info and higher to the console through the layout,
 * and raises NewLog for every event; GetLogs removes the entries it returns.
 */
using System;
using System.Collections.Concurrent;
using CloudExport.Common.Models.WebServerApi;
using NLog;
using NLog.Targets;

namespace CloudExport.App
{
    [Target("NLogTarget")]
    public sealed class NLogTarget : TargetWithLayout
    {
        private readonly int maxRecords = 1000;
        private readonly ConcurrentQueue<LogEventInfo> logQueue = new ConcurrentQueue<LogEventInfo>();

        public delegate void NewLogHandler(LogEventInfo logEvent);
        public event NewLogHandler NewLog;

        protected override void Write(LogEventInfo logEvent)
        {
            AddLog(logEvent);

            if (logEvent.Level >= NLog.LogLevel.Info)
            {
                var logMessage = Layout.Render(logEvent);
                Console.WriteLine(logMessage);
            }

            NewLog?.Invoke(logEvent);
        }

        private void AddLog(LogEventInfo newEntry)
        {
            logQueue.Enqueue(newEntry);
            // Trims the oldest entries after each enqueue, so the 1001st event evicts the first
            // one.
            while (logQueue.Count > maxRecords)
            {
                logQueue.TryDequeue(out var logMessage);
            }
        }

        public LogEntry[] GetLogs(int numberOfLogs = 100)
        {
            var logs = new LogEntry[numberOfLogs];
            var i = 0;
            // With 30 events queued and the default of 100, all 30 are returned and the queue is
            // left empty.
            while (i < numberOfLogs && logQueue.TryDequeue(out var logMessage))
            {
                if (logMessage != null) logs[i++] = new LogEntry(Layout.Render(logMessage), logMessage.Level.Ordinal);
            }

            // Shrinks the array to the slots actually filled.
            Array.Resize(ref logs, i);
            return logs;
        }
    }
}
