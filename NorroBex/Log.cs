using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace NorroBex
{
    /// <summary>
    /// Logging set-up: unless the host configured NLog, everything from Debug up goes to
    /// NorroBex.log in the user's CyraLor folder.
    /// </summary>
    internal static class Log
    {
        public static void Init()
        {
            if (LogManager.Configuration != null)
            {
                return;
            }
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyraLor", "NorroBex.log"),
                Layout = "${longdate} ${level} ${logger} ${message} ${exception:format=tostring}"
            };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            LogManager.Configuration = config;
        }

        public static void WriteLog(Exception e)
        {
            LogManager.GetLogger("NorroBex").Error(e);
        }
    }
}
