/*
 * Reads a ClickOnce deployment manifest from disk into an immutable DeploymentManifest. The parser
 * deserializes the XML and passes its raw fields to the constructor. The constructor derives the
 * application manifest URI by resolving the dependency codebase against the folder of the provider
 * URI, the same way application files are resolved against their manifest.
 */
using System.IO;
using System.Xml.Serialization;
using System;

namespace Eldetec.StudioUpdater.Core.Parsers
{
    /// <summary>
    /// Holds the version data and the derived application manifest URI of a deployment manifest.
    /// </summary>
    public class DeploymentManifest
    {
        public DeploymentManifest(Version version, Version minimumRequiredVersion, Uri deploymentManifestUri, string applicationManifestCodebase, bool mapFileExtensions)
        {
            Version = version;
            MinimumRequiredVersion = minimumRequiredVersion;
            DeploymentManifestUri = deploymentManifestUri;
            MapFileExtensions = mapFileExtensions;
            var deploymentManifestUriString = deploymentManifestUri.ToString();
            var applicationManifestUriString =
                deploymentManifestUriString.Remove(deploymentManifestUriString.LastIndexOf("/",
                    StringComparison.InvariantCulture)) + "/" +
                applicationManifestCodebase.Replace('\\', '/');
            ApplicationManifestUri = new Uri(applicationManifestUriString);
        }

        public Version Version { get; private set; }
        public Version MinimumRequiredVersion { get; private set; }
        public Uri DeploymentManifestUri { get; private set; }
        public Uri ApplicationManifestUri { get; private set; }
        public bool MapFileExtensions { get; private set; }
    }

    public static class DeploymentManifestParser
    {
        /// <summary>
        /// Throws if the provider codebase, minimum required version or dependency is missing,
        /// because each is dereferenced or parsed without a check.
        /// </summary>
        public static DeploymentManifest ParseFile(string filePath)
        {
            using (var textReader = new StreamReader(filePath))
            {
                var serializer = new XmlSerializer(typeof(DeploymentManifestInfo));
                var deploymentManifestInfo = (DeploymentManifestInfo)serializer.Deserialize(new NamespaceIgnorantXmlTextReader(textReader));

                // The base URI is the deployment provider codebase, not filePath, so the
                // application manifest is fetched relative to the provider address even when the
                // file was read locally.
                return new DeploymentManifest(
                    new Version(deploymentManifestInfo.AssemblyIdentity.Version),
                    new Version(deploymentManifestInfo.Deployment.MinimumRequiredVersion),
                    new Uri(deploymentManifestInfo.Deployment.DeploymentProvider.Codebase),
                    deploymentManifestInfo.Dependency.DependentAssembly.Codebase,
                    deploymentManifestInfo.Deployment.MapFileExtensions);
            }
        }
    }
}
