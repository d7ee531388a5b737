/*
 * Downloads a published application into a folder named after its version and returns that folder,
 * or null when that version is already complete on disk. Subclasses supply three steps: fetch the
 * deployment manifest, then the application manifest it points to, then the application files.
 * ActivateApplication calls them in that order and then copies the manifests from the temporary
 * folder into the version folder. A marker file inside the version folder exists only while files
 * are being written, so a run that stops midway is detected and repaired on the next call. Calls
 * on one instance run one at a time.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eldetec.StudioUpdater.Core.FileStorage;
using Eldetec.StudioUpdater.Core.Logging;
using Eldetec.StudioUpdater.Core.Parsers;

namespace Eldetec.StudioUpdater.Core.Activators
{
    public abstract class BaseActivator
    {
        /// <summary>
        /// Created signaled, so the first caller passes WaitOne at once and the event resets
        /// itself; Set in the finally block lets exactly one waiting caller through, which keeps
        /// calls on one instance from overlapping.
        /// </summary>
        private readonly AutoResetEvent syncEvent;
        private const string LockerFileName = "locker";
        /// <summary>
        /// Replaced on every activation, so it is only valid for the current call.
        /// </summary>
        protected ILogger Logger;

        protected BaseActivator()
        {
            this.syncEvent = new AutoResetEvent(true);
        }

        protected abstract Task<DeploymentManifest> DownloadDeploymentManifest(string applicationUri, string applicationName, CancellationToken cancellationToken);

        protected abstract Task<ApplicationManifest> DownloadApplicationManifest(string applicationPath, DeploymentManifest deploymentManifest, CancellationToken cancellationToken);

        protected abstract Task<DirectoryInfo> DownloadApplicationFiles(string applicationPath, ApplicationManifest applicationManifest, CancellationToken cancellationToken, bool mapFileExtensions = false, bool replaceExisting = false);

        public async Task<DirectoryInfo> ActivateApplication(string applicationName, string clickOncePath, CancellationToken cancellationToken)
        {
            // Acquired before the try block, but the finally block always signals the event again,
            // whether the call returns, throws or is cancelled.
            this.syncEvent.WaitOne();
            this.Logger = LogExtension.GetDownloadingLogger();
            try
            {
                if (string.IsNullOrEmpty(applicationName))
                {
                    throw new ArgumentException($"{nameof(applicationName)} is null or empty.");
                }

                if (string.IsNullOrEmpty(clickOncePath))
                {
                    throw new ArgumentException($"{nameof(clickOncePath)} is null or empty");
                }

                // Cancellation is checked here and then passed to each download step, which may
                // stop between files.
                cancellationToken.ThrowIfCancellationRequested();

                this.Logger.Info($"======================= Downloading started - {DateTime.Now} ======================================");
                this.Logger.Info($"Activation of application {applicationName} has been started. Application source {clickOncePath}");

                FoldersHelper.CheckFoldersStructure();

                this.Logger.Info("Started downloading of deployment manifest");
                var deploymentManifest = await this.DownloadDeploymentManifest(clickOncePath, applicationName, cancellationToken).ConfigureAwait(false);
                this.Logger.Info("Completed downloading of deployment manifest");

                this.Logger.Info("Started downloading of application manifest");
                var applicationManifest = await this.DownloadApplicationManifest(clickOncePath, deploymentManifest, cancellationToken).ConfigureAwait(false);
                this.Logger.Info("Completed downloading of application manifest");

                var subFolders = new List<Version>(Directory.EnumerateFileSystemEntries(FoldersHelper.VersionsStorageFolderPath).Select(x => new Version(Path.GetFileName(x))));
                var isVersionExists = false;
                if (subFolders.Any())
                {
                    isVersionExists = subFolders.Contains(deploymentManifest.Version);
                }

                this.Logger.Info($"Checking for a previous versions. Latest version exists - {isVersionExists}");

                // The folder is named from the application manifest's version, while the existence
                // check above uses the deployment manifest's version.
                var versionedFolderPath = FoldersHelper.CreateApplicationFolder(applicationManifest.Version);
                // The marker file name is appended directly to the version folder path.
                var lockerFilePath = versionedFolderPath + LockerFileName;

                if (!isVersionExists)
                {
                    // The marker is created before any file is written and deleted only after
                    // files and manifests are in place, so if the run stops between the two the
                    // marker stays behind.
                    File.Create(lockerFilePath).Dispose();
                    this.Logger.Info($"Started downloading of application files. Total files to download - {applicationManifest.ApplicationFiles.Count}.");
                    var downloadedFolder = await this.DownloadApplicationFiles(versionedFolderPath, applicationManifest, cancellationToken, deploymentManifest.MapFileExtensions).ConfigureAwait(false);
                    // The download steps save both manifests into the temporary folder; they are
                    // kept with the version in its ManifestFiles subfolder.
                    this.CopyManifests(FoldersHelper.TemporaryFolderPath, versionedFolderPath + "ManifestFiles\\");
                    File.Delete(lockerFilePath);
                    this.Logger.Info("Completed downloading of application files");
                    return downloadedFolder;
                }
                else if (File.Exists(lockerFilePath))
                {
                    this.Logger.Info($"Started restoring of application files. Total files to download - {applicationManifest.ApplicationFiles.Count}.");
                    var downloadedFolder = await this.DownloadApplicationFiles(versionedFolderPath, applicationManifest, cancellationToken, deploymentManifest.MapFileExtensions, isVersionExists).ConfigureAwait(false);
                    this.CopyManifests(FoldersHelper.TemporaryFolderPath, versionedFolderPath + "ManifestFiles\\");
                    File.Delete(lockerFilePath);
                    this.Logger.Info("Completed restoring of application files");
                    return downloadedFolder;
                }

                this.Logger.Info("The latest version of application installed. Nothing to download.");
                // Callers must handle null, which means the version is already fully present.
                return null;
            }
            catch (Exception ex)
            {
                // Logs and rethrows unchanged, so the caller still sees the original exception.
                this.Logger?.Error(ex);
                throw;
            }
            finally
            {
                this.syncEvent.Set();
                this.Logger.Info($"======================= Downloading completed - {DateTime.Now} ======================================");
            }
        }

        private void CopyManifests(string sourceFolder, string destinationFolder)
        {
            this.Logger.Info($"Started copying of manifest files to the destination folder");
            FoldersHelper.DirectoryCopy(sourceFolder, destinationFolder, false);
            this.Logger.Info($"Completed copying of manifest files");
        }
    }
}
