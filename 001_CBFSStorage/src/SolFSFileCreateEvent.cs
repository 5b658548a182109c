using System;
using System.Linq;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to create a file on the given file system. Note that the file handle returned by the event will be used to refer to the file from this point; if you use a native handle to refer to a file, you can return this reference through the FileHandle argument and further calls to event handlers will be made for this particular file with this given file handle. If you need to track file or folder deletion, be advised that either DeleteFileEvent or DeleteDirectoryEvent can be called for folder deletion.
    /// </summary>
    public delegate void SolFSFileCreateEvent
        (
        SolFSStorage Sender,
        String FileName,
        ref UInt32 FileHandle,
        bool Overwrite,
        ref Int32 Result
        );
}
