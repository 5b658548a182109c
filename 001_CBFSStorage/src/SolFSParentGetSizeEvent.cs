using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to get a size of a file system. 
    /// 
    /// </summary>
    /// <example>
    /// void SolFSStorage_OnParentGetSize(object sender, System.IO.FileStream file, IntPtr fileHandle, out ulong freeSize, ref int result)
    /// {
    /// freeSize = (ulong)file.Length;
    /// result = 0;
    /// }
    /// 
    ///</example>
    public delegate void SolFSParentGetSizeEvent
        (
        SolFSStorage sender,
        String filePath,
        UInt32 fileHandle,
        out UInt64 freeSize,
        ref Int32 result
        );
}
