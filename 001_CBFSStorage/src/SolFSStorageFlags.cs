using System;

namespace CBFS_Storage
{
    /// <summary>
    /// A set of constants that can be used to identify storage properties.
    /// </summary>
    public struct SolFSStorageFlags
    {
        /// <summary>Storage has a fixed size and cannot be extended than its original size</summary>
        public const UInt32 sfFixedSize = 0x00000001;
        /// <summary>The storage file has been corrupted due to a system error</summary>
        public const Int64 sfCorrupted = 0x00000002;
        /// <summary>Storage is read-only, any attempt to write will return an error</summary>
        public const UInt32 sfReadOnly = 0x00010000;
        /// <summary>File paths are case sensitive for this storage</summary>
        public const UInt32 sfCaseSensitive = 0x00020000;
        /// <summary>Storage will perform operations using transactions, when possible</summary>
        public const UInt32 sfUseTransactions = 0x00040000;
        /// <summary>The last access time is changed when a file gets accessed</summary>
        public const UInt32 sfUseAccessTime = 0x00080000;
        /// <summary>Storage will use the operating system cache for file operations</summary>
        public const UInt32 sfUseSystemCache = 0x00100000;
        /// <summary>Storage is opened and it is possible to read or write data to it</summary>
        public const UInt32 sfValidPasswordSet = 0x00200000;
        /// <summary>Can query a CBFSStorageGetParentSize event to get the correct number
        /// of a free space on the parent file system</summary>
        public const UInt32 sfUseParentSize = 0x00400000;
    }
}
