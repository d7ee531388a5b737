namespace Eldetec.StudioUpdater.Core.Parsers
{
    /// <summary>
    /// A list of known hash type enumeration.
    /// </summary>
    public enum HashTypeEnum
    {
        /// <summary>
        /// Signifies the type is <see cref="System.Security.Cryptography.SHA1"/>
        /// </summary>
        Sha1,

        /// <summary>
        /// Signifies the type is <see cref="System.Security.Cryptography.SHA256"/>
        /// </summary>
        Sha256
    }
}
