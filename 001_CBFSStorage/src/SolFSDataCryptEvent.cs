namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to crypt file contents with the given data encryption algorithm. CryptData can be used to implement a custom encryption algorithm. The user should assign the appropriate event handler to use this callback. The event relates only to flags::ecCustom256_DirectKey, flags::ecCustom512_DirectKey and ::flags::ecCustom1024_DirectKey encryption modes. Custom256/Custom512/Custom1024 modes also use the key and key derivation functions.  
    /// </summary>
    public delegate void SolFSDataCryptEvent
        (
        SolFSStorage Sender,
        byte[] key,
        byte[] salt1,
        byte[] salt2,
        byte[] data,
        ref int result
        );
}
