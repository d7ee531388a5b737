/*
 * Reads a ClickOnce application manifest and turns it into the set of files to fetch.
 * ParseClickOnceManifestInfo deserializes the XML into the ApplicationManifestInfo class tree
 * through a reader that drops namespaces. ParseFile resolves every dependency codebase and file
 * name against the folder of the manifest's URI and returns the entry point name, the version and
 * a FileEntry map. The remaining attributed classes map further manifest and deployment-manifest
 * elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Eldetec.StudioUpdater.Core.Parsers
{
    /// <summary>
    /// Built by ParseFile; ApplicationFiles keys are the relative paths as written in the manifest,
    /// original backslashes included.
    /// </summary>
    public class ApplicationManifest
    {
        public ApplicationManifest(string entryPoint, Version version, Dictionary<string, FileEntry> applicationFiles)
        {
            EntryPoint = entryPoint;
            ApplicationFiles = applicationFiles;
            Version = version;
        }

        public string EntryPoint { get; private set; }
        public Dictionary<string, FileEntry> ApplicationFiles { get; private set; }
        public Version Version { get; private set; }
    }

    /// <summary>
    /// Turns a ClickOnce application manifest into a map from relative file path to download URI
    /// and hash, SHA-256 where the digest method names it and SHA-1 otherwise.
    /// </summary>
    public static class ApplicationManifestParser
    {
        public static ApplicationManifestInfo ParseClickOnceManifestInfo(string filePath)
        {
            // The namespace-dropping reader lets the serializer match elements such as
            // assemblyIdentity whatever namespace prefix the manifest puts on them, since the
            // class attributes declare no namespace.
            using (var textReader = new StreamReader(filePath))
            {
                var serializer = new XmlSerializer(typeof(ApplicationManifestInfo));
                return (ApplicationManifestInfo)serializer.Deserialize(new NamespaceIgnorantXmlTextReader(textReader));
            }
        }

        public static ApplicationManifest ParseFile(Uri applicationManifestUri, string filePath)
        {
            var applicationManifestInfo =
                ApplicationManifestParser.ParseClickOnceManifestInfo(filePath);

            var applicationManifestUriString = applicationManifestUri.ToString();
            // Cuts the URI after its last slash, so .../App_1_0_0_0/App.exe.manifest becomes
            // .../App_1_0_0_0/, the base that relative paths are appended to.
            var applicationManifestUriWithoutName = applicationManifestUriString.Remove(applicationManifestUriString.LastIndexOf("/", StringComparison.InvariantCulture)) + "/";

            var applicationFilesWithUri = new Dictionary<string, FileEntry>();

            // Dependencies with no dependentAssembly, such as OS requirements, or with no codebase
            // have nothing to download and are skipped.
            foreach (var dependencyInfo in applicationManifestInfo.Dependencies
                .Where(x => x.DependentAssembly != null && !string.IsNullOrEmpty(x.DependentAssembly.Codebase)))
            {
                // Backslashes become forward slashes only in the URI, so codebase bin\Lib.dll
                // yields base + bin/Lib.dll under the key bin\Lib.dll; every kept entry must carry
                // a hash with a DigestValue, and Dictionary.Add throws on a duplicate key,
                // including a file whose name repeats a dependency codebase.
                applicationFilesWithUri.Add(dependencyInfo.DependentAssembly.Codebase,
                    new FileEntry(
                        new Uri(applicationManifestUriWithoutName +
                                dependencyInfo.DependentAssembly.Codebase.Replace('\\', '/')),
                        dependencyInfo.DependentAssembly.Hash.DigestValue.Value, GetHashType(dependencyInfo.DependentAssembly.Hash)));
            }

            foreach (var fileInfo in applicationManifestInfo.Files
                .Where(x => !string.IsNullOrEmpty(x.Name)))
            {
                applicationFilesWithUri.Add(fileInfo.Name,
                    new FileEntry(
                        new Uri(applicationManifestUriWithoutName + fileInfo.Name.Replace('\\', '/')),
                        fileInfo.Hash.DigestValue.Value, GetHashType(fileInfo.Hash)));
            }

            // The entry point comes from entryPoint/assemblyIdentity and the version from the root
            // assemblyIdentity; System.Version throws unless that string has two to four numeric
            // parts.
            return new ApplicationManifest(applicationManifestInfo.EntryPoint.AssemblyIdentity.Name,
                                            new Version(applicationManifestInfo.AssemblyIdentity.Version),
                                            applicationFilesWithUri);
        }

        private static HashTypeEnum GetHashType(HashInfo hash)
        {
            // The match ignores case; the null-conditional chain turns a missing DigestMethod or
            // Algorithm into a comparison of null with true, which is false, so those cases fall
            // back to SHA-1.
            return hash.DigestMethod?.Algorithm?.EndsWith("#sha256", StringComparison.OrdinalIgnoreCase) == true
                ? HashTypeEnum.Sha256
                : HashTypeEnum.Sha1;
        }
    }

    /// <summary>
    /// Shape of a deployment manifest, whose root element is also named assembly; the serializer
    /// chooses the class by the type passed to it, not by the root name.
    /// </summary>
    [XmlRoot("assembly")]
    public class DeploymentManifestInfo
    {
        [XmlElement("assemblyIdentity")]
        public AssemblyIdentityInfo AssemblyIdentity { get; set; }

        [XmlElement("description")]
        public DescriptionInfo Description { get; set; }

        [XmlElement("deployment")]
        public DeploymentInfo Deployment { get; set; }

        /// <summary>
        /// Mapped as a single element, where the application manifest class takes a list.
        /// </summary>
        [XmlElement("dependency")]
        public DependencyInfo Dependency { get; set; }
    }

    public class AssemblyIdentityInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("publicKeyToken")]
        public string PublicKeyToken { get; set; }

        [XmlAttribute("language")]
        public string Language { get; set; }

        [XmlAttribute("processorArchitecture")]
        public string ProcessorArchitecture { get; set; }
    }

    public class DescriptionInfo
    {
        [XmlAttribute("publisher")]
        public string Publisher { get; set; }

        [XmlAttribute("product")]
        public string ProductName { get; set; }

        [XmlAttribute("iconFile")]
        public string IconFilePath { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class DeploymentInfo
    {
        /// <summary>
        /// Booleans are parsed in XML Schema form, so only true, false, 1 or 0 are accepted and
        /// other spellings fail deserialization.
        /// </summary>
        [XmlAttribute("install")]
        public bool Install { get; set; }

        [XmlAttribute("mapFileExtensions")]
        public bool MapFileExtensions { get; set; }

        [XmlAttribute("minimumRequiredVersion")]
        public string MinimumRequiredVersion { get; set; }

        [XmlAttribute("createDesktopShortcut")]
        public bool CreateDesktopShortcut { get; set; }

        [XmlElement("deploymentProvider")]
        public DeploymentProviderInfo DeploymentProvider { get; set; }
    }

    public class DeploymentProviderInfo
    {
        [XmlAttribute("codebase")]
        public string Codebase { get; set; }
    }

    public class DependencyInfo
    {
        [XmlElement("dependentAssembly")]
        public DependentAssemblyInfo DependentAssembly { get; set; }

        [XmlElement("dependentOS")]
        public DependentOS DependentOS { get; set; }
    }

    public class DependentAssemblyInfo
    {
        [XmlAttribute("dependencyType")]
        public string DependencyType { get; set; }

        [XmlAttribute("codebase")]
        public string Codebase { get; set; }

        [XmlAttribute("size")]
        public long Size { get; set; }

        [XmlElement("assemblyIdentity")]
        public AssemblyIdentityInfo AssemblyIdentity { get; set; }

        [XmlElement("hash")]
        public HashInfo Hash { get; set; }
    }

    [XmlRoot("assembly")]
    public class ApplicationManifestInfo
    {
        [XmlElement("assemblyIdentity")]
        public AssemblyIdentityInfo AssemblyIdentity { get; set; }

        [XmlElement("description")]
        public DescriptionInfo Description { get; set; }

        [XmlElement("entryPoint")]
        public EntryPointInfo EntryPoint { get; set; }

        /// <summary>
        /// XmlElement on a list collects each repeated dependency element directly under the root,
        /// with no wrapper element.
        /// </summary>
        [XmlElement("dependency")]
        public List<DependencyInfo> Dependencies { get; set; }

        [XmlElement("file")]
        public List<FileInfo> Files { get; set; }
    }

    public class EntryPointInfo
    {
        [XmlElement("assemblyIdentity")]
        public AssemblyIdentityInfo AssemblyIdentity { get; set; }

        [XmlElement("commandLine")]
        public CommandLineInfo CommandLine { get; set; }
    }

    public class CommandLineInfo
    {
        [XmlAttribute("file")]
        public string File { get; set; }

        [XmlAttribute("parameters")]
        public string Parameters { get; set; }
    }

    public class DependentOS
    {
        [XmlElement("osVersionInfo")]
        public OSVersionInfo OsVersionInfo { get; set; }
    }

    public class OSVersionInfo
    {
        [XmlElement("os")]
        public OSInfo OS { get; set; }
    }

    public class OSInfo
    {
        /// <summary>
        /// Attributes absent from the os element leave these ints at 0.
        /// </summary>
        [XmlAttribute("majorVersion")]
        public int MajorVersion { get; set; }

        [XmlAttribute("minorVersion")]
        public int MinorVersion { get; set; }

        [XmlAttribute("buildNumber")]
        public int BuildNumber { get; set; }

        [XmlAttribute("servicePackMajor")]
        public int ServicePackMajor { get; set; }
    }

    public class HashInfo
    {
        /// <summary>
        /// Transforms is a wrapper element whose Transform children become the array items.
        /// </summary>
        [XmlArray("Transforms")]
        [XmlArrayItem("Transform", typeof(TransformInfo))]
        public TransformInfo[] Transforms { get; set; }

        [XmlElement("DigestMethod")]
        public DigestMethodInfo DigestMethod { get; set; }

        [XmlElement("DigestValue")]
        public DigestValueInfo DigestValue { get; set; }
    }

    public class TransformInfo
    {
        [XmlAttribute("Algorithm")]
        public string Algorithm { get; set; }
    }

    public class DigestMethodInfo
    {
        /// <summary>
        /// With no name given, the attribute name is the property name, Algorithm.
        /// </summary>
        [XmlAttribute]
        public string Algorithm { get; set; }
    }

    public class DigestValueInfo
    {
        /// <summary>
        /// XmlText takes the element's text, the digest string exactly as written in the manifest,
        /// which FileEntry carries on.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    /// <summary>
    /// Inside this namespace, FileInfo refers to this class rather than System.IO.FileInfo, since
    /// types in the enclosing namespace win over using directives.
    /// </summary>
    public class FileInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("size")]
        public long Size { get; set; }

        [XmlElement("hash")]
        public HashInfo Hash { get; set; }
    }
}
