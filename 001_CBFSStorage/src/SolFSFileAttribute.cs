using System;
using System.Linq;

namespace CBFS_Storage
{
    /// <summary>
    /// Possible values for the Attributes field in a file properties structure, belonging to the file or folder.<br />
    /// attrCompressed, attrEncrypted and attrArchive are read only in UNIX (Linux) storage versions and in the GetTag method.<br />
    /// attrSymLink is read only through the Finding/GetTag methods and cannot be set/removed through the SetTag method. If the attrSymLink
    /// attribute is set on a file, then the SymLinkPath, TargetPath and - optionally - TargetStorage fields in the properties must be set appropriately.<br />
    /// attrDataTree is read only through the GetTag method and cannot be set/removed through the SetTag method<br />
    /// All remaining attributes can be read through all methods and can be set/removed through the SetTag method<br />
    /// On storage version running under Linux, attrReadOnly, attrHidden, attrSystem, attrHidden are copied from permission
    /// mode of the respective file and attrFile or attrDirectory from the type of the file.
    /// </summary>
    public struct SolFSFileAttribute
    {
        /// <summary>Just a file. If this bit is not set in the Attributes field in the file properties structure, then the Size, MetadataSize and TagsSize fields must have a zero value.</summary>
        public const UInt32 attrFile = 1;
        /// <summary>Just a folder (aka directory/subdirectory)</summary>
        public const UInt32 attrDirectory = 2;
        /// <summary>Data stream tree (this file is excluded as shown by a Finding method if neither ffNeedMetadataSize nor ffNeedTagMetadataSize flag is set in the respective ffFlags)</summary>
        public const UInt32 attrDataTree = 4;
        /// <summary>Compressed file</summary>
        public const UInt32 attrCompressed = 8;
        /// <summary>Encrypted file</summary>
        public const UInt32 attrEncrypted = 16;
        /// <summary>Symbolic link to another file, possibly on another storage</summary>
        public const UInt32 attrSymLink = 32;
        /// <summary>Read-only</summary>
        public const UInt32 attrReadOnly = 64;
        /// <summary>Archive</summary>
        public const UInt32 attrArchive = 128;
        /// <summary>Hidden</summary>
        public const UInt32 attrHidden = 256;
        /// <summary>Operating system's file</summary>
        public const UInt32 attrSystem = 512;
        /// <summary>Temporary file or folder</summary>
        public const UInt32 attrTemporary = 1024;
        /// <summary>Delete file or folder on closing; note that not all folders can be deleted on
        /// closing. See the method description for more information.</summary>
        public const UInt32 attrDeleteOnClose = 2048;
        /// <summary>Secret file or folder: it is hidden and cannot be shown in the file listing</summary>
        public const UInt32 attrSecret = 4096;
        /// <summary>File or folder contains extended attributes; EA support depends
        /// on the storage version. This constant is not supported in the current version.</summary>
        public const UInt32 attrExtAttr = 8192;

        /// <summary>
        /// All 32 bits are set, so this value matches every attribute combination. It is meant as a
        /// search mask, not as an attribute to store.
        /// </summary>
        public const UInt32 attrAnyFile = 0xFFFFFFFF;
    }
}
