using System.Linq;

namespace CBFS_Storage
{
    /// <summary>
    /// This event is raised to perform key derivation with user-supplied custom KDF function. Key derivation functions can take an arbitrary ASCII/Unicode string and derive a cryptographic keys from this string. Thus, user can set a different key derivation functions to use more sophisticated key derivation algorithms (for example, PKCS#5 v2 or the more modern bcrypt) to derive a decryption key from the user-supplied password.
    /// </summary>
    public delegate void SolFSKeyDeriveEvent
        (
      SolFSStorage Sender,
      byte[] password,
      byte[] salt,
      byte[] key,
      ref int result
        );
}
