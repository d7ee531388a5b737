/*
 * The parser test reads the sample manifests straight from disk, with no request to the server.
 * The script test runs a script written to a temporary file through ScriptExecutor and checks the
 * text Deployment finds in the system log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eldetec.StudioUpdater.Core.Automation;
using Eldetec.StudioUpdater.Core.Logging;
using Eldetec.StudioUpdater.Core.Parsers;
using Xunit;

namespace EldetecStudioUpdater.Tests
{
    /// <summary>
    /// The URIs and hash types the manifests give, and a script's errors deciding its result.
    /// </summary>
    public class ParserAndScriptTests
    {
        [Fact]
        public void ManifestsGiveTheApplicationManifestUriAndEveryShippedFileUri()
        {
            var deploymentManifest = DeploymentManifestParser.ParseFile(Path.Combine(Deployment.Sample, "SampleApp.application"));
            // The URI is resolved against Deployment.Url, and the space in 'Application Files'
            // shows up as %20 in AbsoluteUri.
            Assert.Equal(Deployment.Url + "Application%20Files/SampleApp_1_0_0_3/SampleApp.exe.manifest", deploymentManifest.ApplicationManifestUri.AbsoluteUri);

            var manifestPath = Path.Combine(Deployment.Sample, "Application Files/SampleApp_1_0_0_3/SampleApp.exe.manifest");
            // The manifest's own URI is passed in, and each file's URI is built relative to it:
            // the bin entry becomes .../SampleApp_1_0_0_3/bin/SampleApp.Lib.dll.
            var applicationManifest = ApplicationManifestParser.ParseFile(deploymentManifest.ApplicationManifestUri, manifestPath);
            // The keys keep the manifest's backslash paths, and Assert.Equal on the arrays also
            // requires the manifest's order.
            Assert.Equal(new[] { "SampleApp.exe", @"bin\SampleApp.Lib.dll", "SampleApp.exe.config" }, applicationManifest.ApplicationFiles.Keys.ToArray());
            Assert.Equal(Deployment.Url + "Application%20Files/SampleApp_1_0_0_3/bin/SampleApp.Lib.dll", applicationManifest.ApplicationFiles[@"bin\SampleApp.Lib.dll"].Uri.AbsoluteUri);
            Assert.All(applicationManifest.ApplicationFiles.Values, x => Assert.Equal(HashTypeEnum.Sha1, x.HashType));

            var sha256ManifestPath = Path.GetTempFileName();
            // Changing only the digest method name in a copy of the manifest changes every file's
            // hash type, which shows the type is read from the manifest.
            File.WriteAllText(sha256ManifestPath, File.ReadAllText(manifestPath).Replace("xmldsig#sha1", "xmldsig#sha256"));
            var sha256Manifest = ApplicationManifestParser.ParseFile(deploymentManifest.ApplicationManifestUri, sha256ManifestPath);
            Assert.All(sha256Manifest.ApplicationFiles.Values, x => Assert.Equal(HashTypeEnum.Sha256, x.HashType));
        }

        [Fact]
        public void ScriptThatWritesAnErrorFails()
        {
            Deployment.Reset();
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            // Write-Error does not stop the script, so 'completed' is still written; the false
            // result has to come from the error record alone.
            File.WriteAllText(script, "param([string]$Name)\nWrite-Error \"no $Name\"\nWrite-Output 'completed'");

            // Name binds to the param block, so the logged error reads 'no access'.
            Assert.False(ScriptExecutor.RunScript(script, new Dictionary<string, string> { { "Name", "access" } }, LogExtension.GetSystemLogger()));
            Assert.Contains("script execution error - ", Deployment.SystemLog);
            Assert.Contains("no access", Deployment.SystemLog);
        }
    }
}
