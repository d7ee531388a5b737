/*
 * Runs the application update check as a Windows service on a repeating System.Timers.Timer.
 * OnStart enables the timer and runs one check straight away. Each later tick goes through
 * ScheduleTimer_Elapsed, which starts UpdateTask only when no earlier check is still running. The
 * timer object is also the lock that guards updateTask and cancellationTokenSource, and OnStop
 * takes it to cancel the running check.
 */
namespace ELDETEC.StudioUpdater.Service
{
    using System;
    using System.Configuration;
    using System.Configuration.Install;
    using System.IO;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;
    using Eldetec.StudioUpdater.Core;
    using Eldetec.StudioUpdater.Core.Configuration;
    using Eldetec.StudioUpdater.Core.Logging;
    using NLog;
    using System.ComponentModel;
    using System.Timers;
    using Timer = System.Timers.Timer;

    public class StudioUpdaterService : ServiceBase {
        /// <summary>
        /// Two hours expressed in minutes (120), the same unit as the IntervalInMinutes setting.
        /// </summary>
        private static readonly double DefaultInterval = TimeSpan.FromHours(2).TotalMinutes;
        private readonly Timer scheduleTimer;
        private Task<bool> updateTask;
        private CancellationTokenSource cancellationTokenSource;
        private readonly ILogger logger;
        private IContainer components;
        private ProjectInstaller projectInstaller;

        /// <summary>
        /// Reads the minutes between checks from the IntervalInMinutes app setting, and a missing
        /// or unparsable value falls back to 120. For example, "30" gives 30 minutes, which becomes
        /// 1,800,000 ms in the constructor. The value must be above zero, because
        /// System.Timers.Timer rejects zero or negative intervals.
        /// </summary>
        private static double Interval {
            get {
                var intervalString = ConfigurationManager.AppSettings["IntervalInMinutes"];
                double interval = 0;
                if (!double.TryParse(intervalString, out interval)) {
                    return DefaultInterval;
                }

                return interval;
            }
        }

        private static string CapegoApplicationFolderPath => ConfigurationManager.AppSettings["CapegoApplicationFolderPath"];

        /// <summary>
        /// A missing or unparsable setting yields false, because TryParse leaves the out value at
        /// its default.
        /// </summary>
        private static bool KeepPreviosVersions {
            get {
                bool.TryParse(ConfigurationManager.AppSettings["KeepPreviosVersions"], out bool keepPreviosVersions);
                return keepPreviosVersions;
            }
        }

        public StudioUpdaterService()
        {
            this.InitializeComponent();
            this.logger = LogExtension.GetSystemLogger();

            // The interval is read only once, here, so a changed setting takes effect after the
            // service restarts.
            this.scheduleTimer = new Timer(TimeSpan.FromMinutes(StudioUpdaterService.Interval).TotalMilliseconds);
            this.scheduleTimer.AutoReset = true;
            this.scheduleTimer.Elapsed += this.ScheduleTimer_Elapsed;
        }

        protected override void OnStart(string[] args)
        {
            this.logger.Info("Service has been started");
            this.scheduleTimer.Enabled = true;
            this.scheduleTimer.Start();
            // Enabled has to be true before this direct call, because the handler ignores ticks
            // while the timer is disabled. The call starts the first check now rather than after a
            // full interval.
            this.ScheduleTimer_Elapsed(this, null);
        }

        protected override void OnStop()
        {
            this.logger.Info("Service has been stopped");
            this.scheduleTimer.Enabled = false;
            this.scheduleTimer.Stop();
            lock (this.scheduleTimer)
            {
                // The source exists here because the direct call in OnStart created one. Cancel
                // only signals the token, and OnStop returns without waiting for the check to
                // finish.
                this.cancellationTokenSource.Cancel();
            }
        }

        private void ScheduleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only one update runs at a time. Ticks that arrive while an update is still running
            // are dropped, not queued, and so is a tick that a stop overtook. The lock keeps a
            // tick's new token source from being swapped while OnStop cancels it.
            lock (this.scheduleTimer)
            {
                if (this.scheduleTimer.Enabled && ((this.updateTask == null) || this.updateTask.IsCompleted))
                {
                    if (this.cancellationTokenSource != null)
                    {
                        this.cancellationTokenSource.Dispose();
                    }

                    if (this.updateTask != null)
                    {
                        this.updateTask.Dispose();
                    }

                    this.logger.Info("Started checking of application");
                    this.cancellationTokenSource = new CancellationTokenSource();
                    // The task is not awaited. It is kept only so that later ticks can tell
                    // whether it has completed.
                    this.updateTask = UpdateTask(this.cancellationTokenSource.Token, this.logger);
                }
            }
        }

        /// <summary>
        /// Any failure, including a missing configuration section or a cancelled check, is logged
        /// and returned as false. Path.GetFullPath resolves a relative folder setting against the
        /// process's current directory.
        /// </summary>
        internal static async Task<bool> UpdateTask(CancellationToken cancellationToken, ILogger logger)
        {
            try
            {
                var updateTask = new UpdateApplicationTask(logger);
                var config = (ClickOnceApplicationConfigurationSection)ConfigurationManager.GetSection(
                    ClickOnceApplicationConfigurationSection.GetName());
                return await updateTask.ExecuteAsync(config.ApplicationName, 
                    config.ApplicationPath,
                    Path.GetFullPath(StudioUpdaterService.CapegoApplicationFolderPath),
                    cancellationToken,
                    StudioUpdaterService.KeepPreviosVersions);
            }
            catch (Exception exception)
            {
                logger.Error(exception);
                return false;
            }
        }

        private void projectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

           /// <summary>
           /// Releases the designer components container, if one exists, before the base service
           /// resources.
           /// </summary>
           protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.projectInstaller = new ProjectInstaller();
            this.ServiceName = "ELDETEC.StudioUpdaterService";
        }

        #endregion
    }
}
