/*
 * Writes optional diagnostic output for one activity instance. Each kind is switched on by a path
 * next to the executing assembly: an "activity.log" file enables buffered text logging and a
 * "TraceLog" directory enables duration tracing. Log collects timestamped lines in memory under a
 * lock and flushes them in batches, and Dispose flushes whatever is still buffered.
 * TraceActiviyTime appends one entry per call to a rolling text file in the trace directory.
 * DurationTimer measures the rounded millisecond durations that callers can pass to the trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using MIVONEX.Common.DTO;
using MIVONEX.Common.Utilities;
using System.Reflection;

namespace PRISAVIA.DocumentStructuring
{
    public class ActivityDebugLogger : IDisposable
    {
        private readonly object _locker = new object();
        /// <summary>
        /// Created only when logging is active; every method that uses it returns early when
        /// _loggingActivated is false, so the list is never touched while null.
        /// </summary>
        private readonly List<string> _messages;
        private readonly bool _loggingActivated;
        private readonly bool _traceActivated;
        private readonly string _logFile;
        private readonly string _traceLog;
        /// <summary>
        /// Time of the last flush; Log compares it with now to force a write after two minutes,
        /// even when few messages are buffered.
        /// </summary>
        private DateTime _lastLogTime;
        private bool _disposed;

        public bool TraceLogActiv => _traceActivated;

        public ActivityDebugLogger(DtoActivityInstanceInfo activityInfo, int hashCode)
        {
            _logFile = Path.Combine(AssemblyDirectory, "activity.log");
            _traceLog = Path.Combine(AssemblyDirectory, "TraceLog");
            _lastLogTime = DateTime.Now;
            
            // Activation is decided once here, so creating activity.log later does not turn
            // buffering on for this instance; removing it only stops the flushes, which check for
            // the file again.
            if (IsLoggingActivated())
            {
                _loggingActivated = true;
                _messages = new List<string>();
                AppendCurrentInfo(activityInfo, hashCode);
            }
           
            _traceActivated = false;
            if (IsTraceLoggingActivated())
            {
                _traceActivated = true;
            }
        }

        private bool IsLoggingActivated()
        {
            return File.Exists(_logFile);
        }

        private bool IsTraceLoggingActivated()
        {
            return Directory.Exists(_traceLog);
        }
        public void TraceActiviyTime(double duration, TraceType tracetype, string state)
        {
            if (!_traceActivated)
                return;

            double FileSizeMB = 0;

            // Checken, ob das TraceFile überschritten wurde
            var logFileName = string.Empty;
            // Only the first .txt file the enumeration yields is reused; files that have already
            // rolled over carry the .end extension and are not matched.
            foreach (var file in Directory.EnumerateFiles(_traceLog, "*.txt", SearchOption.TopDirectoryOnly).Select(file => file))
            {
                logFileName = file;
                break;
            }

            if (String.IsNullOrWhiteSpace(logFileName))
                logFileName = logFileName = $"TraceLog_{DateTime.Now.ToFileTime()}.txt";

            var logFile = Path.Combine(_traceLog, logFileName);
            if (File.Exists(logFile))
            {
                var fi = new FileInfo(logFile);
                if (fi.Exists)
                {
                    // For example, 11,534,336 bytes gives 11.0, which is over the 10.0 limit and
                    // triggers the rename to .end below.
                    FileSizeMB = fi.Length / 1024.0 / 1024.0;
                }

                // trace vollgelaufen => Endedatei erzeugen und neues Tracefile erzeugen
                if (FileSizeMB > 10.0)
                {
                    fi.MoveTo(Path.Combine(_traceLog, Path.GetFileNameWithoutExtension(logFile) + ".end"));
                    logFileName = $"TraceLog_{DateTime.Now.ToFileTime()}.txt";
                    logFile = Path.Combine(_traceLog, logFileName);
                }
            }
            
            var loggingMessage = new StringBuilder();
            if (tracetype <= TraceType.Save)
            {
                loggingMessage.AppendLine($"DU(ms):{duration.ToString()}, TYPE:{tracetype.ToString()}, STATE:{state}");
            }
            var fs = new FileStream(logFile, FileMode.Append, FileAccess.Write);
            var streamW = new StreamWriter(fs);
            streamW.WriteLine(loggingMessage.ToString());
            streamW.Close();
        }

        public void Log(string message, params object[] args)
        {
            if (!_loggingActivated) return;
            
            lock (_locker)
            {
                // message is a composite format string, so literal braces must be doubled and
                // every placeholder needs an argument, or string.Format throws.
                _messages.Add($"{DateTime.Now}:{string.Format(message, args)}");
            }
            // The eleventh buffered message, or any message more than two minutes after the last
            // flush, triggers a write.
            if (_lastLogTime < DateTime.Now.AddMinutes(-2) || _messages.Count > 10)
            {
                AppendMessagesToLogFile();
            }
        }


        public void AppendMessagesToLogFile()
        {
            if (!(_loggingActivated && IsLoggingActivated()))
                return;

            lock (_locker)
            {
                try
                {
                    // If AppendAllLines throws, the exception is swallowed before Clear runs, so
                    // the messages stay buffered for the next flush, but the two-minute timer has
                    // already been reset.
                    _lastLogTime = DateTime.Now;
                    File.AppendAllLines(_logFile, _messages);
                    _messages.Clear();
                }
                catch
                {

                }
            }
        }

        private static string AssemblyDirectory
        {
            get
            {
                try
                {
                    // CodeBase is a file URI; the builder's path, once unescaped (%20 back to a
                    // space), becomes a local path. On failure the empty string makes the log and
                    // trace paths relative to the current directory.
                    var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    var uriBuilder = new UriBuilder(codeBase);
                    var path = Uri.UnescapeDataString(uriBuilder.Path);
                    return Path.GetDirectoryName(path);
                }
                catch
                {
                    return string.Empty;
                }
            }

        }

        public void AppendCurrentInfo(DtoActivityInstanceInfo activityInfo, int hashCode)
        {
            if (!_loggingActivated) return;

            // Runs from the constructor, so this header line comes first in the buffer.
            Log("Process '{0}' (Version '{1}'); ActivityInfo: Name: '{2}', InstanceId: {3}, ActivityObjectId: {4}",
                activityInfo.Process.ProcessName, activityInfo.Process.ProcessVersionMajor, activityInfo.ActivityInstanceName,
                activityInfo.ActivityInstanceID, hashCode);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls flush only once; with isDisposing false nothing
        /// is written.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_disposed) return;

            if (isDisposing)
            {
                AppendMessagesToLogFile();
            }

            _disposed = true;
        }
        public enum TraceType : int
        {
            Init,
            Load,
            CollectData,
            Structure,
            MovePage,
            CleanUp,
            Total,
            Save
        }
    }

    internal class DurationTimer
    {
        private Stopwatch _stopWatch;
        internal DurationTimer()
        {
            _stopWatch = new Stopwatch();
        }

        internal void StartDuration()
        {
            _stopWatch.Start();
        }
        /// <summary>
        /// Stops, rounds to whole milliseconds (12.6 ms becomes 13) and resets, so the next
        /// StartDuration measures from zero instead of accumulating.
        /// </summary>
        internal double GetDuration()
        {
            _stopWatch.Stop();
            var duration = Math.Round(_stopWatch.Elapsed.TotalMilliseconds);
            _stopWatch.Reset();
            return duration;
        }
    }
}
