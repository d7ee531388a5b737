/*
 * Immutable record of one file to download: its remote URI, the manifest's digest string and the
 * hash algorithm that digest uses.
 */
using System;

namespace Eldetec.StudioUpdater.Core.Parsers
{
    public class FileEntry
    {
        public FileEntry(Uri uri, string hash, HashTypeEnum hashType)
        {
            Uri = uri;
            Hash = hash;
            HashType = hashType;
        }

        public Uri Uri { get; private set; }
        public string Hash { get; private set; }
        public HashTypeEnum HashType { get; private set; }
    }
}
