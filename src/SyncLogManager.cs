/*
 * Keeps one process-wide, newest-first log of sync events, limited to 100 entries and exposed as
 * an ObservableCollection that views bind to. AddLog may be called from any thread: it inserts
 * directly when there is no WPF application or the caller is already on the dispatcher thread, and
 * otherwise blocks until the insert has run on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace V_Shift
{
    public class SyncLogItem
    {
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }
        public string Status { get; set; }
    }

    public static class SyncLogManager
    {
        private static readonly ObservableCollection<SyncLogItem> _logs = new ObservableCollection<SyncLogItem>();
        private static readonly int MaxLogCount = 100; // 最大ログ件数

        public static ObservableCollection<SyncLogItem> Logs => _logs;

        /// <summary>
        /// ログを最新のものが一番上に挿入します（UIスレッド安全）
        /// </summary>
        public static void AddLog(string message, DateTime timestamp, string status)
        {
            var dispatcher = Application.Current?.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
            {
                InsertLog(message, timestamp, status);
            }
            else
            {
                dispatcher.Invoke(() => InsertLog(message, timestamp, status));
            }
        }

        private static void InsertLog(string message, DateTime timestamp, string status)
        {
            _logs.Insert(0, new SyncLogItem
            {
                Message = message,
                Timestamp = timestamp,
                Status = status
            });

            // Example: with 100 entries, an insert makes 101, and the oldest entry, at the end, is
            // removed.
            while (_logs.Count > MaxLogCount)
            {
                _logs.RemoveAt(_logs.Count - 1);
            }
        }

        public static void ClearLogs()
        {
            _logs.Clear();
        }
    }
}
