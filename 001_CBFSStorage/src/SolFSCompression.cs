namespace CBFS_Storage
{
    /// <summary>
    /// This enumeration defines available ways to compress data in disk files.
    /// </summary>
    public enum SolFSCompression
    {
        /// <summary>Do not compress data</summary>
        crNoCompression = 0,
        /// <summary>Use the default compression method (current default is ZLib)</summary>
        crDefault = 1,
        /// <summary>Use your own compression functions; specify them before accessing disk data</summary>
        crCustom = 2,
        /// <summary>Use the ZLib compression library for the standard compression/decompression functions</summary>
        crZLib = 3,
        /// <summary>Use the RLE (Run-Length encoding) to compress standard files</summary>
        crRLE = 4,

        /// <summary>Returned by SolFSStorage.Compression get accessor in case of a unknown chiper</summary>
        crUnknown = 255
    };
}
