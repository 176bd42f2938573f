/*
 * Holds one file's path, content hash and timestamps, recorded when its content first appears.
 */
using System;

namespace de_rentarix_dedundancio
{
    struct FileMemoryEntry
    {
        public String FileName;
        public String FileHash;
        public DateTime FileCreationTime;
        public DateTime FileLastAccessTime;
        public DateTime FileLastWriteTime;
    }
}
