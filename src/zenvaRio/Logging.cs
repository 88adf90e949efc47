/*
 * Static wrapper around one log4net logger shared by the whole program. OpenLog configures log4net
 * and stores the logger. Until then, and again after CloseLog, every logging and level method
 * returns without effect. Each Log method writes to log4net when its level is enabled and also
 * echoes the message to the console in interactive sessions. SetLogLevel maps a level name to a
 * threshold for the whole repository.
 */
using System;
using log4net;

namespace zenvaRio
{
    public static class Logging
    {
        private static ILog log = null;

        public static ILog Logger
        {
            get { return log; }
            set { log = value; }
        }

        public static void LogWarn(Object message)
        {
            if (log == null)
                return;

            if (log.IsWarnEnabled)
                log.Warn(message);

            // The console echo runs even when log4net's level check is false.
            LogToConsole(message, "WARN");
        }

        public static void LogInfo(Object message)
        {
            if (log == null)
                return;

            if (log.IsInfoEnabled)
                log.Info(message);

            LogToConsole(message, "INFO");
        }

        public static void LogFatal(Object message)
        {
            if (log == null)
                return;

            if (log.IsFatalEnabled)
                log.Fatal(message);

            LogToConsole(message, "FATAL");

        }

        public static void LogError(Object message)
        {
            if (log == null)
                return;

            if (log.IsErrorEnabled)
                log.Error(message);

            LogToConsole(message, "ERROR");
        }

        public static void LogDebug(Object message)
        {
            if (log == null)
                return;

            if (log.IsDebugEnabled)
                log.Debug(message);

            LogToConsole(message, "DEBUG");
        }
        public static void WriteLine()
        {
            if (log == null)
                return;
            // Logs an empty info line with no level check and no console echo.
            log.Info("");
        }

        public static void LogActivity(Object message)
        {
            if (log == null)
                return;

            if (log.IsInfoEnabled)
            {
                log4net.Core.LoggingEventData data = new log4net.Core.LoggingEventData();
                // The "USER" level is looked up by name in the repository's level map rather than
                // taken from the built-in levels, so the event is built by hand to carry it.
                data.Level = log.Logger.Repository.LevelMap["USER"];
                data.Message = message.ToString();
                data.TimeStamp = DateTime.Now;
                data.LoggerName = log.Logger.Name;
                log.Logger.Log(new log4net.Core.LoggingEvent(data));
            }

            LogToConsole(message, "ACTIVITY");
        }

        public static void SetLevelDebug()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Debug);
        }

        public static void SetLevelInfo()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Info);
        }

        public static void SetLevelWarn()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Warn);
        }

        public static void SetLevelError()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Error);
        }

        public static void SetLevelFatal()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Fatal);
        }

        public static void SetLevelOff()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.Off);
        }

        public static void SetLevelAll()
        {
            if (log == null)
                return;

            SetLevel(log4net.Core.Level.All);
        }

        private static void SetLevel(log4net.Core.Level level)
        {
            // The threshold applies to the whole repository: events below it are dropped for every
            // logger.
            log.Logger.Repository.LevelMap.Add(level);
            log.Logger.Repository.Threshold = level;
        }

        public static void SetLogLevel(string level)
        {
            // Names must match exactly in upper case. "debug" or an unknown name leaves the level
            // unchanged.
            switch (level)
            {
                case "OFF":
                    Logging.SetLevelOff();
                    break;
                case "FATAL":
                    Logging.SetLevelFatal();
                    break;
                case "ERROR":
                    Logging.SetLevelError();
                    break;
                case "WARN":
                    Logging.SetLevelWarn();
                    break;
                case "INFO":
                    Logging.SetLevelInfo();
                    break;
                case "DEBUG":
                    Logging.SetLevelDebug();
                    break;
                case "ALL":
                    Logging.SetLevelAll();
                    break;
            }

        }

        public static void OpenLog()
        {
            if (log == null)
            {
                // Reads the log4net settings from the application's configuration file. This runs
                // only while no logger is stored.
                log4net.Config.XmlConfigurator.Configure();
                log = LogManager.GetLogger("Logger");
            }
        }

        public static void CloseLog()
        {
            if (log !=null)
                log.Logger.Repository.Shutdown();

            log4net.LogManager.Shutdown();
            // Resetting to null lets a later OpenLog configure log4net again.
            log = null;
        }

        private static void LogToConsole(object message, string level)
        {
            if (Environment.UserInteractive)
            {
                // The placeholders are out of order: time, milliseconds, level, then message, for
                // example "...:45 - WARN - text". The milliseconds come from a second DateTime.Now
                // read.
                Console.WriteLine(string.Format("{0:G}:{1} - {3} - {2}", DateTime.Now, DateTime.Now.Millisecond, message, level));
            }
        }

        private static string GetCallingMethodName()
        {
            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(false);
            // Frame 0 is this method, frame 1 its caller, and frame 2 the method that called the
            // caller.
            return stackTrace.GetFrame(2).GetMethod().Name;
        }
    }
}
