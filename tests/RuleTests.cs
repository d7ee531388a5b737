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
    /// The rules the jobs rest on: the URIs the manifests give, and a script's errors deciding its
    /// result.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ManifestsGiveTheApplicationManifestUriAndEveryShippedFileUri()
        {
            var deploymentManifest = DeploymentManifestParser.ParseFile(Path.Combine(Deployment.Sample, "SampleApp.application"));
            Assert.Equal(Deployment.Url + "Application%20Files/SampleApp_1_0_0_3/SampleApp.exe.manifest", deploymentManifest.ApplicationManifestUri.AbsoluteUri);

            var applicationManifest = ApplicationManifestParser.ParseFile(
                deploymentManifest.ApplicationManifestUri,
                Path.Combine(Deployment.Sample, "Application Files/SampleApp_1_0_0_3/SampleApp.exe.manifest"));
            Assert.Equal(new[] { "SampleApp.exe", @"bin\SampleApp.Lib.dll", "SampleApp.exe.config" }, applicationManifest.ApplicationFiles.Keys.ToArray());
            Assert.Equal(Deployment.Url + "Application%20Files/SampleApp_1_0_0_3/bin/SampleApp.Lib.dll", applicationManifest.ApplicationFiles[@"bin\SampleApp.Lib.dll"].Uri.AbsoluteUri);
        }

        [Fact]
        public void ScriptThatWritesAnErrorFails()
        {
            Deployment.Reset();
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            File.WriteAllText(script, "param([string]$Name)\nWrite-Error \"no $Name\"\nWrite-Output 'completed'");

            Assert.False(ScriptExecutor.RunScript(script, new Dictionary<string, string> { { "Name", "access" } }, LogExtension.GetSystemLogger()));
            Assert.Contains("script execution error - ", Deployment.SystemLog);
            Assert.Contains("no access", Deployment.SystemLog);
        }
    }
}
