using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to write data to a file opened in the given file system.
    /// </summary>
    public delegate void SolFSFileWriteEvent
        (
        SolFSStorage Sender,
        UInt32 FileHandle,
        Int64 Offset,
        byte[] buffer,
        UInt32 Count,
        ref Int32 Result
        );
}
