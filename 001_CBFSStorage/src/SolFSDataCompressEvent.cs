using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to compress data with the given data compression algorithm.
    /// 
    /// </summary>
    /// <example>
    /// private void SolFSStorage_OnDataCompress(object sender,
    /// ref byte[] inData,
    /// ref byte[] outData,
    /// out int outSize,
    /// uint compressionLevel,
    /// ref int result)
    /// {
    /// int err;
    /// ulong outSz;
    /// err = ZLib.Z_OK;
    /// try
    /// {
    /// byte[] buffer = new byte[outData.Length];
    /// outSz = (ulong)buffer.Length;
    /// err = ZCompress(buffer, ref outSz, inData, (uint)inData.Length, (int)compressionLevel);
    /// if (err == ZLib.Z_OK)
    /// {
    /// outData = buffer;
    /// }
    /// }
    /// finally
    /// {
    /// uint e = (uint)err;
    /// if ((e != 0) &&(e <= ZLib.Z_NEED_DICT))
    /// result = SolFSErrorCode.errInternalError - (int)(e);
    /// else
    /// result = (int)e;
    /// outSize = (int)outSz;
    /// }
    /// }
    /// </example>
    public delegate void SolFSDataCompressEvent
        (
        SolFSStorage Sender,
        byte[] inData,
        byte[] outData,
        out Int32 outSize,
        UInt32 compressionLevel,
        ref Int32 result
        );
}
