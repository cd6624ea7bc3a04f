using System;
using System.Collections.Generic;
using Alnonex.Taldetro.Barcode;
using System.Linq;
using System.Reflection;
using System.IO;
using MIVONEX.Common.DTO;

namespace PRISAVIA.BarcodeReader
{
    /// <summary>
    /// Class to create an activity log (File: activity.log) inside the BarcodeReader activity folder.
    /// Implements IDisposable for safe file access.
    /// NEED FULL ACCESS TO THE FOLDER: create: file/write file/read file/delete file
    /// If you need the log messages, simply create any log file with that name in any activity folder.
    /// </summary>
    public class ActivityDebugLogger : IDisposable
    {
        private readonly object _locker = new object(); //object used to lock appending to the log file when used in multi threading
        private readonly List<string> _messages;
        private readonly bool _loggingActivated;
        private readonly string _logFile;

        /// <summary>
        /// Tracing uses a "TraceLog" folder next to the assembly and is on only if that folder
        /// exists.
        /// </summary>
        private readonly string _traceLog;
        private readonly bool _traceActivated;
        public enum TraceType
        {
            Init,
            Load, 
            Detect,
            Total,
            Save
        };

        private DateTime _lastLogTime;
        private bool _disposed;
        

        /// <summary>
        /// Constructor.
        /// Writes base activity information to the log if the log file exists.
        /// </summary>
        /// <param name="activityInfo">transaction specific DTO.</param>
        /// <param name="hashCode">Hashcode of the activity object.</param>
        public ActivityDebugLogger(DtoActivityInstanceInfo activityInfo, int hashCode)
        {
            // If AssemblyDirectory fails it returns an empty string, and the paths become relative
            // to the current directory.
            _logFile = Path.Combine(AssemblyDirectory, "activity.log");
            _traceLog = Path.Combine(AssemblyDirectory, "TraceLog");
            _lastLogTime = DateTime.Now;

            //Logging is only activated if the logging file already exists.
            if (IsLoggingActivated())
            {
                _loggingActivated = true;
                _messages = new List<string>();
                // This first entry is only buffered; it reaches the file on the next flush.
                AppendCurrentInfo(activityInfo, hashCode);
            }
            // Trace file
            _traceActivated = false;
            // Both switches are read once here; creating the folder or log file later has no
            // effect on this instance.
            if (IsTraceLoggingActivated())
            {
                _traceActivated = true;
            }
           
        }      

        private bool IsLoggingActivated()
        {
            return System.IO.File.Exists(_logFile);
        }

        private bool IsTraceLoggingActivated()
        {
            return System.IO.Directory.Exists(_traceLog);
        }

        /// <summary>
        /// Traceablilty of the tim required in each activity.
        /// </summary>
        public void TraceActiviyTime(List<Alnonex.Taldetro.Barcode.BarcodeReaderOutputParam> ergList, double duration, TraceType tracetype, string state)
        {
            if (!_traceActivated)
                return;

            // If the file exist and larger then 10mb it will creat a new file
            double filesize = 0.0;
            // Only the first .txt file the enumeration returns is used. If the folder has none, a
            // new name is built from the current file time.
            var file = (from f in Directory.EnumerateFiles(_traceLog, "*.txt", SearchOption.TopDirectoryOnly) select f);
            string filename = string.Empty;
            foreach (var s in file)
            {
                filename = s;
                break;
            }
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename =  $@"TraceLogBR_{DateTime.Now.ToFileTime()}.txt";
            }

            var logFilePath = Path.Combine(_traceLog, filename);

            if (System.IO.File.Exists(logFilePath))
            {
                var fileInfo = new System.IO.FileInfo(logFilePath);
                if (fileInfo.Exists)
                    filesize = (fileInfo.Length / 1024.0) / 1024.0;
                if (filesize > 10.0)
                {                    
                    // The .end extension takes the file out of the "*.txt" pattern, so later calls
                    // no longer pick it up.
                    fileInfo.MoveTo(Path.Combine(_traceLog, Path.GetFileNameWithoutExtension(logFilePath) + ".end"));
                    filename = $@"TraceLogBR_{DateTime.Now.ToFileTime()}.txt";
                    logFilePath = Path.Combine(_traceLog, filename);
                }
            }

            var trace_file = new System.Text.StringBuilder();

            if (tracetype == TraceType.Total)
            {
                trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, STATE:{2}", duration.ToString(), "TotalTime", state));
            }
            else if (tracetype == TraceType.Load)
            {
                trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, STATE:{2}", duration.ToString(), "Load Image", state));
            }
            else if (tracetype == TraceType.Detect)
            {
                // A list with zero or one entry is logged as not found. With more entries, each
                // one not of type BC_NONE gets its own line.
                if (ergList.Count > 1)
                {
                    for (var x = 0; x <= ergList.Count - 1; x++)
                    {
                        if (ergList[x].BarcodeTypeName.ToString() != "BC_NONE")
                            trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, VALUE:{2}, STATE:{3}", duration.ToString(), ergList[x].BarcodeTypeName, ergList[x].BarcodeValue, ergList[x].BC_BarcodeResultType.iBC_Status));
                    }
                }
                else
                {
                    trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, STATE:{2}", duration.ToString(), "DETECT", "Barcode not found"));
                }
            }
            else if (tracetype == TraceType.Init)
            {
                trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, STATE:{2}", duration.ToString(), "INIT", state));
            }
            else if (tracetype == TraceType.Save)
            {
                trace_file.AppendLine(string.Format("DU(ms):{0}, TYPE:{1}, STATE:{2}", duration.ToString(), "SAVE", state));
            }

            // FileMode.Append creates the file if it is missing. trace_file already ends in a
            // newline, so WriteLine leaves a blank line after each entry.
            System.IO.StreamWriter sw = new StreamWriter(new System.IO.FileStream(logFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write));
            sw.WriteLine(trace_file.ToString());
            sw.Close();
        }

        /// <summary>
        /// Writes the formatted message to the log file.
        /// </summary>
        /// <param name="message">Message to write.</param>
        /// <param name="args">args to format the message with.</param>
        public void Log(string message, params object[] args)
        {
            if (!_loggingActivated)
                return;

            lock (_locker)
            {
                // message is a composite format string, so literal braces in it must be doubled.
                _messages.Add(String.Format("{0}:{1}", DateTime.Now, String.Format(message, args)));
            }

            // A flush happens once the last one is over two minutes old, or when the 11th message
            // is buffered.
            if (_lastLogTime < (DateTime.Now - TimeSpan.FromMinutes(2)) || _messages.Count > 10)
            {
                AppendMessagesToLogFile();
            }

        }

        /// <summary>
        /// Writes to the memory cached messages at once to the log file.
        /// </summary>
        public void AppendMessagesToLogFile()
        {
            // The file is checked again here, so deleting activity.log stops further writes.
            if (!_loggingActivated || !IsLoggingActivated())
                return;

            lock (_locker)
            {
                try
                {
                    // The time is set before writing, so a failed write still restarts the
                    // two-minute window. The buffer is cleared only after a successful write.
                    _lastLogTime = DateTime.Now;
                    System.IO.File.AppendAllLines(_logFile, _messages); // append memory messages to log file

                    _messages.Clear(); // all messages are now in the log .. clear memory
                }
                catch
                {
                    //An occasional error could happen when quickly aborting the process
                }
            }

        }

        /// <summary>
        /// Helper to get the absolute path of the executed dll 
        /// (The activity folder on the server host!).
        /// </summary>
        private static string AssemblyDirectory
        {
            get
            {
                try
                {
                    // CodeBase is a file URI whose path is escaped; unescaping turns sequences
                    // such as %20 back into spaces.
                    UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                    return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                }
                catch
                {
                    return string.Empty;
                }
            }
        }


        /// <summary>
        /// Appends current transaction data to the logging file.
        /// The new data should be in a new line.            
        /// </summary>
        /// <param name="activityInfo">Transaction specific DTO.</param>
        /// <param name="hashCode">hashCode of the activity object.</param>
        public void AppendCurrentInfo(DtoActivityInstanceInfo activityInfo, int hashCode)
        {
            if (!_loggingActivated)
                return;

            Log("Process '{0}' (Version '{1}'); ActivityInfo: Name: '{2}', InstanceId: {3}, ActivityObjectId: {4}",
                activityInfo.Process.ProcessName,
                activityInfo.Process.ProcessVersionMajor,
                activityInfo.ActivityInstanceName,
                activityInfo.ActivityInstanceID,
                hashCode);
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the instance.
        /// </summary>
        /// <param name="isDisposing">True if disposing.</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }

            if (isDisposing)
            {
                // There is no finalizer, so buffered messages reach the file only through Dispose
                // or an explicit flush.
                AppendMessagesToLogFile();
            }

            _disposed = true;
        }
    }

}
