/*
 * Immutable pair of an activated application's entry-point path and its directory, both set once
 * by the constructor and exposed through private-setter properties.
 */
using System.IO;

namespace Eldetec.StudioUpdater.Core.Activators
{
    public class ApplicationActivationResult
    {
        public ApplicationActivationResult(string applicationEntryPointPath, DirectoryInfo applicationDirectory)
        {
            ApplicationEntryPointPath = applicationEntryPointPath;
            ApplicationDirectory = applicationDirectory;
        }

        public string ApplicationEntryPointPath { get; private set; }
        public DirectoryInfo ApplicationDirectory { get; private set; }
    }
}
