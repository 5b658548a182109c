using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to close a file opened on the given file system. Note that the event handler should not close the parent's handle as the framework will do that.
    /// </summary>
    public delegate void SolFSFileCloseEvent
        (
        SolFSStorage Sender,
        ref UInt32 FileHandle,
        ref Int32 Result
        );
}
