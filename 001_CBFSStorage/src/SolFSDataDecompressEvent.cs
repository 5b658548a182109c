using System;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to decompress data with the given data compression algorithm.
    /// 
    /// </summary>
    /// <example>
    /// private void SolFSStorage_OnDataDecompress(object sender,
    /// ref byte[] inData,
    /// ref byte[] outData,
    /// out int outSize,
    /// ref int result)
    /// {
    /// int err = ZLib.Z_OK;
    /// ulong outSz = 0;
    /// try
    /// {
    /// byte[] buffer = new byte[outData.Length];
    /// outSz = (ulong)buffer.Length;
    /// err = ZUncompress(buffer, ref outSz, inData, (uint)inData.Length);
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
    public delegate void SolFSDataDecompressEvent
        (
        SolFSStorage Sender,
        byte[] inData,
        byte[] outData,
        out Int32 outSize,
        ref Int32 result
        );
}
