/*
 * Runs one update: activates the application from its published location, then runs
 * UpdateEnvironment.ps1 from the Scripts folder under the base directory, passing the activated
 * folder and the target folder. On success it prunes the other version folders unless asked to
 * keep them. A failure leaves a locker marker beside the activated files, and any exception is
 * logged and reported as false rather than thrown.
 */
using NLog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eldetec.StudioUpdater.Core.Activators;
using Eldetec.StudioUpdater.Core.FileStorage;
using Eldetec.StudioUpdater.Core.Parsers;
using Eldetec.StudioUpdater.Core.Web;
using static Eldetec.StudioUpdater.Core.Automation.ScriptExecutor;
namespace Eldetec.StudioUpdater.Core
{
    public sealed class UpdateApplicationTask
    {
        private readonly ILogger logger;

        public UpdateApplicationTask(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns true only when activation produced an existing folder and the script wrote no
        /// errors; cancellation is checked before activation and passed into it, but the script run
        /// itself cannot be cancelled.
        /// </summary>
        public async Task<bool> ExecuteAsync(string applicationName,
                                            string applicationPath,
                                            string rennorioApplicationFolderPath,
                                            CancellationToken cancellationToken,
                                            bool keepPreviosVersions = false)
        {   
            DirectoryInfo activationResult = null;
            bool updatingResult = false;
            
            try
            {
                var webApplicationActivator = new WebApplicationActivator();
                cancellationToken.ThrowIfCancellationRequested();
                activationResult = await webApplicationActivator.ActivateApplication(applicationName, applicationPath, cancellationToken).ConfigureAwait(false);

                logger.Info("Activation result - " + activationResult?.Name);

                if (activationResult != null && activationResult.Exists)
                {
                    // The script receives the full path, so a relative
                    // rennorioApplicationFolderPath is resolved against the current working
                    // directory.
                    if (!Directory.Exists(Path.GetFullPath(rennorioApplicationFolderPath)))
                    {
                        Directory.CreateDirectory(Path.GetFullPath(rennorioApplicationFolderPath));
                    }

                    updatingResult = Automation.ScriptExecutor.RunScript(AppDomain.CurrentDomain.BaseDirectory + @"\Scripts\UpdateEnvironment.ps1",
                            new System.Collections.Generic.Dictionary<string, string>()
                            {
                                { Automation.ScriptsConstants.ApplicationFilesPathParameterName, activationResult.FullName},
                                { Automation.ScriptsConstants.CapegoApplicationFolderPathParameterName, Path.GetFullPath(rennorioApplicationFolderPath) }
                            },
                            logger);
                    
                    logger.Info($"Script execution result - {updatingResult}");
                    logger.Info("---- End of script execution result ----");

                    if (!updatingResult)
                    {
                        File.Create(activationResult.FullName + "locker").Dispose();
                    }
                }

                // updatingResult becomes true only after a non-null activation, so
                // activationResult.Name is set here; every other subfolder of the versions storage
                // is deleted.
                if (updatingResult && !keepPreviosVersions)
                {
                    FoldersHelper.CleanFolder(FoldersHelper.VersionsStorageFolderPath,
                                            new System.Collections.Generic.List<string>() { activationResult.Name });
                }

                return updatingResult;
            }
            catch(Exception e)
            {
                // Cancellation also arrives here as OperationCanceledException and becomes false;
                // the existence check keeps an earlier marker from being recreated.
                logger.Error(e);
                if (activationResult != null 
                    && activationResult.Exists
                    && !File.Exists(activationResult.FullName + "locker"))
                {
                    File.Create(activationResult.FullName + "locker").Dispose();
                }
                
                return false;
            }

        }
    }
}
