/*
 * Sets up two NLog file loggers, system and downloading, on first use and hands out cached
 * instances of them. Both share one LoggingConfiguration built once, with a rule that routes each
 * logger name only to its own log file under the storage root's Logs folder.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Eldetec.StudioUpdater.Core.Logging
{
    public static class LogExtension
    {
        public static string DownloadingLoggerName = "downloading";
        public static string SystemLoggerName = "system";
        private static LoggingConfiguration config;
        private static ILogger systemLogger;
        private static ILogger downloadingLogger;

        public static ILogger GetSystemLogger()
        {
            return systemLogger ?? (systemLogger = GetLogger(SystemLoggerName));
        }

        public static ILogger GetDownloadingLogger()
        {
            return downloadingLogger ?? (downloadingLogger = GetLogger(DownloadingLoggerName));
        }

        private static ILogger GetLogger(string logName)
        {
            // The configuration is built on the first request for either logger and then reused;
            // assigning it to LogManager.Configuration replaces whatever configuration was active
            // before.
            if (config == null)
            {
                config = new NLog.Config.LoggingConfiguration();
                // AutoFlush pushes every event to the file immediately.
                var logFile = new FileTarget(SystemLoggerName)
                {
                    FileName = FileStorage.FoldersHelper.ProgramDataFolderPath + @"\Logs\" + SystemLoggerName + "_log.txt",
                    Layout = new NLog.Layouts.SimpleLayout(@"${longdate}|${level:uppercase=true}|${message}|${exception:format=tostring}"),
                    AutoFlush = true,
                    LineEnding = NLog.Targets.LineEndingMode.Default
                };
                // The rule matches the exact logger name, so any other name passed to LogManager
                // gets a logger with no target here.
                config.AddRuleForAllLevels(logFile, loggerNamePattern: SystemLoggerName);

                var downloadingLogFile = new FileTarget(DownloadingLoggerName)
                {
                    FileName = FileStorage.FoldersHelper.ProgramDataFolderPath + @"\Logs\" + DownloadingLoggerName + "_log.txt",
                    Layout = new NLog.Layouts.SimpleLayout(@"${longdate}|${level:uppercase=true}|${message}|${exception:format=tostring}"),
                    AutoFlush = true,
                    LineEnding = NLog.Targets.LineEndingMode.Default
                };
                config.AddRuleForAllLevels(downloadingLogFile, loggerNamePattern: DownloadingLoggerName);

                LogManager.Configuration = config;
            }

            return LogManager.GetLogger(logName);
        }
    }
}
