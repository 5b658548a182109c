using System;
using System.Linq;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to read from a file opened in the given file system.
    /// </summary>
    public delegate void SolFSFileReadEvent
        (
        SolFSStorage Sender,
        UInt32 FileHandle,
        Int64 Offset,
        byte[] buffer,
        UInt32 Count,
        ref Int32 Result
        );
}
