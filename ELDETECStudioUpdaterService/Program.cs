/*
 * Hosts the updater as a Windows service. It forces TLS 1.2 for connections made through
 * ServicePointManager, then passes one StudioUpdaterService to ServiceBase.Run.
 */
namespace ELDETEC.StudioUpdater.Service
{
    using Eldetec.StudioUpdater.Core.Logging;
    using NLog;
    using System;
    using System.Net;
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main()
        {
            var logger = LogExtension.GetSystemLogger();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                logger.Info("Service has been created");
                ServiceBase[] servicesToRun = { new StudioUpdaterService() };
                logger.Info("Service has beed started");
                // ServiceBase.Run blocks until the service stops.
                ServiceBase.Run(servicesToRun);
            }
            catch (Exception e)
            {
                logger.Error(e);
                // A startup failure is logged and then rethrown, and the finally block still logs
                // the stop.
                throw;
            }
            finally
            {
                logger.Info("Service has been stopped");
            }
        }
    }
}
