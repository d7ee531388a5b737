namespace Eldetec.StudioUpdater.Core.Automation
{
    /// <summary>
    /// Constants for scripts texts.
    /// </summary>
    public static class ScriptsConstants
    {
        /// <summary>
        /// Application files path parameter name.
        /// </summary>
        public const string ApplicationFilesPathParameterName = "ApplicationFilesPath";

        /// <summary>
        /// Capego application folder path parameter name.
        /// </summary>
        public const string CapegoApplicationFolderPathParameterName = "CapegoApplicationFolderPath";
    }
}
