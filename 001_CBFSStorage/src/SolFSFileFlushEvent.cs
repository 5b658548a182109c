using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to flush the file's buffers.
    /// </summary>
    public delegate void SolFSFileFlushEvent
        (
        SolFSStorage Sender,
        UInt32 FileHandle,
        ref Int32 Result
        );
}
