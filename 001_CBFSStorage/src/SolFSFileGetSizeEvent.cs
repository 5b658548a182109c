using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to query file's size.
    /// </summary>
    public delegate void SolFSFileGetSizeEvent
        (
        SolFSStorage Sender,
        UInt32 FileHandle,
        ref UInt64 Size,
        ref Int32 Result
        );
}
