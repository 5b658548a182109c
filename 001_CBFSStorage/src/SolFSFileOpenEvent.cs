using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to open a file on the given file system
    /// </summary>
    public delegate void SolFSFileOpenEvent
        (
        SolFSStorage Sender,
        String FileName,
        ref UInt32 FileHandle,
        ref Boolean ReadOnly,
        ref Int32 Result
        );
}
