using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to delete a file on the given file system.
    /// </summary>
    public delegate void SolFSFileDeleteEvent
        (
        SolFSStorage Sender,
        String FileName,
        ref Int32 Result
        );
}
