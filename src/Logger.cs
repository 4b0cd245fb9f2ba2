/*
 * Static logger that appends one line per message to a text file, opening and closing the file on
 * each call. A lock serializes writers within the process. Any failure, such as a locked or
 * unwritable path, is swallowed, so logging never raises. The overloads only pick a status, and
 * messages given an exception carry its message and stack trace at Error status.
 */
using System;
using System.Globalization;
using System.IO;

namespace InstInterface
{
    public static class Logger
    {
        private static int processId;
        private static string logPath;
        /// <summary>
        /// A fixed culture keeps the timestamp format the same regardless of the machine's regional
        /// settings.
        /// </summary>
        private static CultureInfo culture = new CultureInfo("en-US");
        /// <summary>
        /// Used when LogPath is null or empty. Because it is relative, it resolves against the
        /// current working directory.
        /// </summary>
        private static string defaultLogPath = "InstallLog.log";
        private static readonly object syncRoot = new object();

        public static int ProcessId
        {
            get
            {
                return Logger.processId;
            }
            set
            {
                Logger.processId = value;
            }
        }

        public static string LogPath
        {
            get
            {
                return Logger.logPath;
            }
            set
            {
                Logger.logPath = value;
            }
        }

        public static void Write(string message)
        {
            Logger.Write(message, Logger.MessageStatus.None);
        }

        public static void Write(string message, Logger.MessageStatus status)
        {
            lock (Logger.syncRoot)
            {

                try
                {
                    string path = string.IsNullOrEmpty(Logger.LogPath) ? Logger.defaultLogPath : Logger.LogPath;
                    using (StreamWriter streamWriter = new StreamWriter(path, true))
                    {
                        // Each line is the timestamp, the five-digit process id, the status word
                        // and the message, joined by slashes; process id 42 prints as 00042.
                        string line = DateTime.Now.ToString("dd/MM/yyyyWWHH:mm:ss,fffff",
                                        Logger.culture) + "/" + Logger.ProcessId.ToString("00000") + "/";
                        switch (status)
                        {
                            case Logger.MessageStatus.Debug:
                                line += "Debug";
                                break;
                            case Logger.MessageStatus.Warning:
                                line += "Warning";
                                break;
                            case Logger.MessageStatus.Error:
                                line += "Error";
                                break;
                            // None, and any value not listed above, is written as Message.
                            default:
                                line += "Message";
                                break;
                        }
                        // Line breaks become dashes, so each message stays on one log line. A null
                        // message throws here and the exception is swallowed, so nothing is
                        // written for it.
                        streamWriter.WriteLine(line + "/" + message.Replace("\r\n", "-").Replace("\n", "-"));
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        public static void Write(string message, Exception ex)
        {
            if (ex != null)
                Logger.Write(message + " Exception: " + ex.Message + " stack trace: " + ex.StackTrace, Logger.MessageStatus.Error);
            else
                Logger.Write(message, Logger.MessageStatus.Error);
        }

        public static void WriteW(string message)
        {
            Logger.Write(message, Logger.MessageStatus.Warning);
        }

        public static void WriteE(string message)
        {
            Logger.Write(message, Logger.MessageStatus.Error);
        }

        public static void ToLog(string message)
        {
            Logger.Write(message, Logger.MessageStatus.None);
        }

        public static void ToLog(string message, Logger.MessageStatus status)
        {
            Logger.Write(message, status);
        }

        public enum MessageStatus
        {
            None,
            Debug,
            Warning,
            Error,
        }
    }
}
