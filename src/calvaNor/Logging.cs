/*
 * Wraps one log4net logger in static helpers that open it lazily, write a message at a chosen
 * level and echo it to the console in interactive runs. Each Log* method calls OpenLog first if no
 * logger exists, while the SetLevel* methods act only once a logger is open. The level setters
 * change the repository threshold, which the Is*Enabled checks then consult. CloseLog shuts
 * log4net down and clears the logger, so the next Log* call configures and opens it again.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using log4net;
using log4net.Config;
using log4net.Core;

namespace calvaNor
{
    /// <summary>
    /// Log4net logging
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// The one shared logger; null until OpenLog runs and again after CloseLog.
        /// </summary>
        static ILog log;
        /// <summary>
        /// Does not open the log itself, so it returns null until something has logged or called
        /// OpenLog.
        /// </summary>
        public static ILog Logger
        {
            get { return log; }
        }

        static Logging()
        {            
        }


        #region Static-Logging

        public static void LogWarn(object message)
        {
            if (log == null) OpenLog();

            if (log.IsWarnEnabled) log.Warn(message);
            // The console echo ignores the threshold: with the threshold at Error, a warning skips
            // log4net but still prints on an interactive console.
            LogToConsole(message, "WARN");
        }

        public static void LogInfo(object message)
        {
            if (log == null) OpenLog();

            if (log.IsInfoEnabled) log.Info(message);
            LogToConsole(message, "INFO");
        }

        public static void LogFatal(object message)
        {
            if (log == null) OpenLog();

            if (log.IsFatalEnabled) log.Fatal(message);
            LogToConsole(message, "FATAL");
        }

        public static void LogError(object message)
        {
            if (log == null) OpenLog();

            if (log.IsErrorEnabled) log.Error(message);
            LogToConsole(message, "ERROR");
        }
        public static void LogDebug(object message)
        {
            if (log == null) OpenLog();

            if (log.IsDebugEnabled) log.Debug(message);
            LogToConsole(message, "DEBUG");
        }
        
        public static void WriteLine()
        {
            if (log == null) OpenLog();

            // Unlike the other methods, this neither checks IsInfoEnabled nor echoes to the
            // console.
            log.Info("");
        }

        public static void LogActivity(object message)
        {
            if (log == null) OpenLog();

            // ILog has no enabled check for a custom level, so the Info check gates it; the event
            // is built by hand to carry the level stored under USER in the repository's level map.
            if (log.IsInfoEnabled)
            {
                var data = new LoggingEventData
                {
                    Level = log.Logger.Repository.LevelMap["USER"],
                    Message = message.ToString(),
                    TimeStamp = DateTime.Now,
                    LoggerName = log.Logger.Name
                };

                log.Logger.Log(new LoggingEvent(data));
            }
            LogToConsole(message, "ACTIVITY");
        }

        #endregion

        // Debug, Info, Warn, Error, Fatal
        #region LogLevel
        /// <summary>
        /// Set Logging to Debug-Level
        /// </summary>
        public static void SetLevelDebug()
        {
            // A level set before the log is first opened is dropped without effect.
            if (log != null)
            {
                SetLevel(Level.Debug);
            }
        }

        /// <summary>
        /// Set Logging to Info-Level
        /// </summary>
        public static void SetLevelInfo()
        {
            if (log != null)
            {
                SetLevel(Level.Info);
            }
        }

        /// <summary>
        /// Set Logging to Warn-Level
        /// </summary>
        public static void SetLevelWarn()
        {
            if (log != null)
            {
                SetLevel(Level.Warn);
            }
        }

        /// <summary>
        /// Set Logging to Error-Level
        /// </summary>
        public static void SetLevelError()
        {
            if (log != null)
            {
                SetLevel(Level.Error);
            }
        }

        /// <summary>
        /// Set Logging to Fatal-Level
        /// </summary>
        public static void SetLevelFatal()
        {
            if (log != null)
            {
                SetLevel(Level.Fatal);
            }
        }

        public static void SetLevelOff()
        {
            if (log != null)
            {
                SetLevel(Level.Off);
            }
        }

        public static void SetLevelAll()
        {
            if (log != null)
            {
                SetLevel(Level.All);
            }
        }

        private static void SetLevel(Level level)
        {
            // Registers the level in the repository's map, then sets the threshold for every
            // logger in that repository; Warn, for example, drops Debug and Info but keeps Warn,
            // Error and Fatal.
            log.Logger.Repository.LevelMap.Add(level);
            log.Logger.Repository.Threshold = level;
        }

        public static void SetLogLevel(string level)
        {
            // Matching is exact and case-sensitive: "WARN" sets Warn, while "warn", null or any
            // other text falls to default and leaves the level unchanged.
            switch (level)
            {
                case "OFF":
                    SetLevelOff();
                    break;
                case "FATAL":
                    SetLevelFatal();
                    break;
                case "ERROR":
                    SetLevelError();
                    break;
                case "WARN":
                    SetLevelWarn();
                    break;
                case "INFO":
                    SetLevelInfo();
                    break;
                case "DEBUG":
                    SetLevelDebug();
                    break;
                case "ALL":
                    SetLevelAll();
                    break;
                default:
                    return;
            }
        }
        #endregion

        #region Open/Close Log

        public static void OpenLog()
        {
            if (log == null)
            {
                // Configure reads the log4net section of the application configuration file, so
                // every reopen after CloseLog reads it again.
                XmlConfigurator.Configure();
                log = LogManager.GetLogger("Logger");
            }
        }

        public static void CloseLog()
        {
            // Needs an open log; clearing the field lets a later Log* call reopen log4net.
            log.Logger.Repository.Shutdown();
            LogManager.Shutdown();
            log = null;
        }

        #endregion

        #region Private

        private static void LogToConsole(object message, string level)
        {
            // UserInteractive is false under the service controller. Arguments print as time,
            // milliseconds, level, message, giving lines like "<date and time>:57 - WARN - text".
            if (Environment.UserInteractive)
            {
                // Direct Console Output (Write Log when ConsoleMode)
                Console.WriteLine("{0:G}:{1} - {3} - {2}",DateTime.Now, DateTime.Now.Millisecond, message, level);
            }
        }
        #endregion
    }
}
