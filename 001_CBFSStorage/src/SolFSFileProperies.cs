using System;


namespace CBFS_Storage
{
    /// <summary>
    /// A set of constants that identifies file properties
    /// </summary>
    public struct SolFSFileProperies
    {
        /// <summary>File attributes</summary>
        public const UInt32 fpAttributes = 0x00000001;
        /// <summary>File mode</summary>
        public const UInt32 fpMode = 0x00000002;
        /// <summary>File'e owner identifier</summary>
        public const UInt32 fpOwnerID = 0x00000004;
        /// <summary>File's group identifier</summary>
        public const UInt32 fpGroupID = 0x00000008;
        /// <summary>File's creation time</summary>
        public const UInt32 fpCreation = 0x00000010;
        /// <summary>File's modification time</summary>
        public const UInt32 fpModification = 0x00000020;
        /// <summary>File's last access time</summary>
        public const UInt32 fpLastAccess = 0x00000040;
        /// <summary>File's last change time</summary>
        public const UInt32 fpLastChange = 0x00000080;
        /// <summary>File's last archiving time</summary>
        public const UInt32 fpLastArchiving = 0x00000100;
        /// <summary>All the flags above combined</summary>
        public const UInt32 fpAll = 0x000001FF;
    }
}
