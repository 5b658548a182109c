using System;

namespace CBFS_Storage
{
    /// <summary>
    /// The search in query flag can recursively return the contents of subdirectories.
    /// Furthermore, you can specify what you are looking for by using the following constants:
    /// </summary>
	public struct SolFSFindFileFlag
    {
        /// <summary>Allows to read the Name field in the file properties structure.
        /// If this bit is not set, then the field must be zero-filled.</summary>
		public const UInt32 ffNeedName = 0x1;
        /// <summary>Allows to read the FullName field in the file properties structure.
        /// If this bit is not set, then the field must be zero-filled.</summary>
		public const UInt32 ffNeedFullName = 0x2;
        /// <summary>Allows to read the Attributes field in the file properties structure.
        /// If this bit is not set, then the field must be zero-filled.</summary>
		public const UInt32 ffNeedAttributes = 0x4;
        /// <summary>Allows to read the Size field in the file properties structure.
        /// If this bit is not set, then the field must be zero-filled.</summary>
		public const UInt32 ffNeedSizes = 0x8;
        /// <summary>Allows to read the MetadataSize and TagsSize fields in the file properties
        /// structure. If this bit is not set, then the field must be zero-filled.</summary>
		public const UInt32 ffNeedMetadataSize = 0x10;
        /// <summary>Allows to read the CreationTime, ModificationTime, LastAccessTime, LastChangeTime
        /// and LastBackupTime fields in the file properties structure.
        /// If this bit is not set, then the fields must be zero-filled.</summary>
		public const UInt32 ffNeedTimes = 0x20;
        /// <summary>Allows to read the TargetPath field in the file properties structure.
        /// If this bit is not set, then the fields must be zero-filled.</summary>
		public const UInt32 ffNeedLinkDest = 0x40;
        /// <summary>Finding operations fill ANSI Name, FullName, and TargetPath instead
        /// of Unicode Name, FullName, and TargetPath fields</summary>
		public const UInt32 ffNeedAnsiStrings = 0x100;
        /// <summary>Trying to imitate the attributes of usual directories and files
        /// simulating available values</summary>
		public const UInt32 ffEmulateFAT = 0x1000;
        /// <summary> Recursively report subdirectories found in the search path of a directory listing</summary>
		public const UInt32 ffRecurseSubdir = 0x2000;
	}
}
