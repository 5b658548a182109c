using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to set the new file size.
    /// </summary>
    public delegate void SolFSFileSetSizeEvent
        (
        SolFSStorage Sender,
        UInt32 FileHandle,
        UInt64 NewSize,
        ref Int32 Result
        );
}
