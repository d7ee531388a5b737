/*
 * Implements the three download steps over HTTP using one FileDownloader. The deployment manifest
 * is fetched from the base URI as "{applicationName}.application" into the temporary folder and
 * parsed; its ApplicationManifestUri supplies the second manifest, saved under its last URI
 * segment. Each file listed in the application manifest is then saved under its relative key
 * inside the version folder. Any response status of 400 or above stops the step with an
 * InvalidOperationException carrying the error response text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eldetec.StudioUpdater.Core.FileStorage;
using Eldetec.StudioUpdater.Core.Parsers;
using Eldetec.StudioUpdater.Core.Web;

namespace Eldetec.StudioUpdater.Core.Activators
{
    public sealed class WebApplicationActivator : BaseActivator
    {
        private const string DeploymentManifestFileExtension = ".application";

        private const string ClickOnceFileExtension = ".deploy";

        private readonly FileDownloader fileDownloader;

        public WebApplicationActivator()
        {
            this.fileDownloader = new FileDownloader();
        }

        protected override async Task<DeploymentManifest> DownloadDeploymentManifest(string applicationUri, string applicationName, CancellationToken cancellationToken)
        {
            var manifestFileName = $"{applicationName}{DeploymentManifestFileExtension}";
            var localManifestPath = FoldersHelper.TemporaryFolderPath + manifestFileName;
            // Plain concatenation: base ".../app/" with name "Studio" gives
            // ".../app/Studio.application", so the base URI must end with a slash.
            var downloadManifestUri = new Uri(applicationUri + manifestFileName);

            var result = await this.fileDownloader
                .DownloadFileAsync(downloadManifestUri, localManifestPath, cancellationToken)
                .ConfigureAwait(false);

            // HttpStatusCode values compare numerically, so this covers every 4xx and 5xx status.
            if (result.StatusCode >= HttpStatusCode.BadRequest)
            {
                throw new InvalidOperationException(result.ErrorResponse);
            }

            return DeploymentManifestParser.ParseFile(localManifestPath);
        }

        protected override async Task<ApplicationManifest> DownloadApplicationManifest(string applicationPath, DeploymentManifest deploymentManifest, CancellationToken cancellationToken)
        {
            // Segments.Last() is the final path segment of the URI, so
            // ".../1.0/Studio.exe.manifest" is saved locally as "Studio.exe.manifest".
            var localApplicationManifestPath = FoldersHelper.TemporaryFolderPath + deploymentManifest.ApplicationManifestUri.Segments.Last();

            var result = await this.fileDownloader
                .DownloadFileAsync(deploymentManifest.ApplicationManifestUri, localApplicationManifestPath, cancellationToken)
                .ConfigureAwait(false);

            if (result.StatusCode >= HttpStatusCode.BadRequest)
            {
                throw new InvalidOperationException(result.ErrorResponse);
            }

            return ApplicationManifestParser.ParseFile(deploymentManifest.ApplicationManifestUri, localApplicationManifestPath);
        }

        protected override async Task<DirectoryInfo> DownloadApplicationFiles(string applicationPath, ApplicationManifest applicationManifest, CancellationToken cancellationToken, bool mapFileExtensions = false, bool replaceExisting = false)
        {
            foreach (var file in applicationManifest.ApplicationFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // file.Key is the path relative to the version folder and is appended directly to
                // it.
                var filePath = applicationPath + file.Key;
                // Throws before anything is created or deleted if the key resolves outside the
                // folder, for example a key starting with "..\\".
                EnsurePathInsideFolder(applicationPath, filePath);

                // Missing file: create its parent folder and download. Existing file: delete and
                // download again only when replaceExisting is set; otherwise keep it and move to
                // the next entry.
                if (!File.Exists(filePath))
                {
                    // Cuts the path at its last backslash to get the parent folder.
                    var folderPath = filePath.Remove(filePath.LastIndexOf('\\'));
                    Directory.CreateDirectory(folderPath);
                }
                else if (replaceExisting)
                {
                    File.Delete(filePath);
                }
                else
                {
                    continue;
                }

                // With mapping on, ".../bin/App.dll" is requested as ".../bin/App.dll.deploy" but
                // still saved locally under the unmapped name.
                var downloadingFileUri = mapFileExtensions
                    ? new Uri(file.Value.Uri + ClickOnceFileExtension)
                    : file.Value.Uri;

                var result = await this.fileDownloader
                    .DownloadFileAsync(downloadingFileUri, filePath, cancellationToken)
                    .ConfigureAwait(false);

                // The first failing file ends the loop; files already downloaded stay on disk.
                if (result.StatusCode >= HttpStatusCode.BadRequest)
                {
                    throw new InvalidOperationException(result.ErrorResponse);
                }
            }

            // Returned even when every file was skipped as already present.
            return new DirectoryInfo(applicationPath);
        }

        /// <summary>
        /// An empty folder path is treated as the current directory. The separator appended to the
        /// base stops a sibling such as "C:\\v10\\a.dll" from passing as inside "C:\\v1". The
        /// prefix comparison ignores case.
        /// </summary>
        private static void EnsurePathInsideFolder(string folderPath, string filePath)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Application file path '{filePath}' is outside of the application folder.");
            }
        }
    }
}
