/*
 * Buffers activity messages in memory and appends them to an activity.log file in the executing
 * assembly's folder, but only when that file already exists. Each message is also forwarded to an
 * optional platform logger according to its Logtype. Whether buffering is on is decided once, in
 * the constructor. Each flush checks for the file again, so deleting it mid-run stops writes but
 * leaves messages queued. Callers log through Log and must call AppendMessagesToLogFile to persist
 * the buffer; the constructor flushes once right after recording the activity's process and
 * instance details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using MIVONEX.Common.DTO;
using MIVONEX.Common.Interfaces;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// A supporting class to track execution failures and other mishaps inside an activity run.
    /// If debugging is activated by putting an empty file named "activity.log" in the activities run root folder,
    /// messages will be delayed and written in the specified logfile when AppendMessagesToLogFile is called.
    /// </summary>
    public class ActivityDebugLogger
    {
        /// <summary>
        /// NoLog is never passed to the platform logger, yet when file logging is on it is still
        /// buffered like the other types.
        /// </summary>
        public enum Logtype
        {
            Debug,
            Info,
            Warn,
            Error,
            NoLog
        }

        readonly List<string> _messages;
        /// <summary>
        /// Fixed at construction; when false, _messages stays null and Log returns before touching
        /// it.
        /// </summary>
        readonly bool _DebugloggingActivated;
        readonly string _logFile;
        readonly IPlatformLogger _platformLogger;

        public ActivityDebugLogger(DtoActivityInstanceInfo activityInfo, IPlatformLogger logger)
        {
            var assemblyFolder = ActivityDebugLogger.AssemblyDirectory;

            _platformLogger = logger;
            // If AssemblyDirectory fails and yields an empty string, this becomes the bare name
            // activity.log, resolved against the current directory.
            _logFile = Path.Combine(assemblyFolder, "activity.log");

            if (IsLoggingActivated())
            {
                _DebugloggingActivated = true;
                _messages = new List<string>();
            }

            if (activityInfo != null)
            {
                AppendCurrentInfo(activityInfo);
            }

            AppendMessagesToLogFile();
        }

        bool IsLoggingActivated()
        {
            return File.Exists(_logFile);
        }

        public void Log(Logtype logtype, string message, params object[] args)
        {
            if(this._platformLogger != null)
            {
                switch(logtype)
                {
                    // debug messages go to the platform logger only if debug logging is not activated
                    case Logtype.Debug:
                        if(!this._DebugloggingActivated)
                        {
                            this._platformLogger.DebugFormat(message, args);
                        }

                        break;
                    case Logtype.Info:
                        this._platformLogger.InfoFormat(message, args);
                        break;
                    case Logtype.Warn:
                        this._platformLogger.WarnFormat(message, args);
                        break;
                    case Logtype.Error:
                        this._platformLogger.ErrorFormat(message, args);
                        break;
                    default:
                        break;
                }
            }

            if(!this._DebugloggingActivated)
            {
                return;
            }

            // Each entry is the local time in the current culture's default format, a colon, then
            // the formatted text; message is a composite format string, so literal braces in it
            // must be doubled.
            this._messages.Add(string.Format("{0}:{1}", DateTime.Now, string.Format(message, args)));
        }

        public void AppendMessagesToLogFile()
        {
            if (!_DebugloggingActivated || !IsLoggingActivated()) return;

            try
            {
                // Clear runs only after a successful append, so if writing throws, the error is
                // swallowed and the messages stay buffered for the next flush.
                File.AppendAllLines(_logFile, _messages);
                _messages.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Gets the current file path
        /// </summary>
        static string AssemblyDirectory
        {
            get
            {
                try
                {
                    var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    var uri = new UriBuilder(codeBase);
                    var path = Uri.UnescapeDataString(uri.Path);
                    return Path.GetDirectoryName(path);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public void AppendCurrentInfo(DtoActivityInstanceInfo activityInfo)
        {
            // With file logging off, nothing is logged here, not even to the platform logger;
            // activityInfo.Process must be set because its name and major version are read.
            if (!_DebugloggingActivated) { return; }
            this.Log(Logtype.Info,
                    ("Process '{0}' (Version '{1}'); " +
                     "ActivityInfo: Name: '{2}', InstanceId: {3}"),
                    activityInfo.Process.ProcessName,
                    activityInfo.Process.ProcessVersionMajor,
                    activityInfo.ActivityInstanceName,
                    activityInfo.ActivityInstanceID);
        }
    }
}
