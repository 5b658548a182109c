namespace CBFS_Storage
{
    /// <summary>
    /// Options for how to open an existing or new storage volume.
    /// </summary>
    public enum StorageOpenMode
    {
        /// <summary>Create a new storage file in the parent file system. The call returns an error if the file already exists.</summary>
        somCreateNew,
        /// <summary>Always create a new storage file. The call overwrites the existing file if it already exists.</summary>
        somCreateAlways,
        /// <summary>Open an existing storage file. The call returns an error if the file does not exist.</summary>
        somOpenExisting,
        /// <summary>Open the storage file; creates a new storage file if the file does not exist.</summary>
        somOpenAlways
    }
}
