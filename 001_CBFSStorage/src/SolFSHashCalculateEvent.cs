using System.Linq;

namespace CBFS_Storage
{
    /// <summary>
    /// Occurs when calculating of an SHA-256 hash from the user-supplied salt and password. Custom hash functions can be used to implement faster or more secure hash or HMAC algorithms (for example, those implemented via hardware crypto chips). Note that the user should return either 20-byte(ASCII chars) or 32-byte(Unicode chars) array as hash result (not 100-byte as server version supports). 
    /// </summary>
    public delegate void SolFSHashCalculateEvent
        (
        SolFSStorage Sender,
        byte[] password,
        byte[] salt,
        byte[] hash,
        ref int result
        );
}
