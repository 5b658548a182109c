using System;

namespace CBFS_Storage
{
    /// <summary>
    /// Used in the Format method
    /// </summary>
    public struct SolFSFormatFlag
    {
        /// <summary>Performs a fast format. All the data in the storage will be lost.</summary>
        public const Int32  ffFastFormat = 1;
    }
}
