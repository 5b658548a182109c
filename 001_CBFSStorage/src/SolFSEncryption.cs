namespace CBFS_Storage
{
    /// <summary>
    /// This enumeration defines available ways to encrypt data in disk files.
    /// </summary>
    public enum SolFSEncryption
    {
        /// <summary>Do not encrypt data</summary>
        ecNoEncryption = 0,
        /// <summary>Use the default encryption method (it is ecXTS_AES256_PBKDF2_HMAC_SHA256 now)</summary>
        ecDefault = 1,
        /// <summary> Internal default XTS encryption method with key derivation. In this mode, the user-supplied password is treated as a string and converted into a cryptographic key suitable for encryption with AES.</summary>
        ecXTS_AES256_PBKDF2_HMAC_SHA256 = 2,
        /// <summary>Use CustomKeyDerive(256-bit key), SHA-256 digest, and PKCS#5 v2 key derivation functions</summary>
        ecCustom256_PBKDF2_HMAC_SHA256 = 3,
        /// <summary>Use CustomKeyDerive(512-bit key), SHA-256 digest, and PKCS#5 v2 key derivation functions</summary>
        ecCustom512_PBKDF2_HMAC_SHA256 = 4,
        /// <summary>Use CustomKeyDerive(1024-bit key), SHA-256 digest, and PKCS#5 v2 key derivation functions</summary>
        ecCustom1024_PBKDF2_HMAC_SHA256 = 5,

        /// <summary>Use NIST-based key derivation function with CustomKeyDerive and SHA-256 digest. No PKCS#5 v2, KDF context remains same for same key index in storage</summary>
        ecCustom256_CustomKeyDerive = 35,
        /// <summary>Use NIST-based key derivation function with CustomKeyDerive and SHA-256 digest. No PKCS#5 v2, KDF context remains same for same key index in storage</summary>
        ecCustom512_CustomKeyDerive = 36,
        /// <summary>Use NIST-based key derivation function with CustomKeyDerive and SHA-256 digest. No PKCS#5 v2, KDF context remains same for same key index in storage</summary>
        ecCustom1024_CustomKeyDerive = 37,

        /// <summary>Use user-supplied 256-bit encryption key directly. At least 260-bit long passwords should be used.</summary>
        ecCustom256_DirectKey = 67,
        /// <summary>Use user-supplied 512-bit encryption key directly. At least 516-bit long passwords should be used.</summary>
        ecCustom512_DirectKey = 68,
        /// <summary>Use user-supplied 1024-bit encryption key directly. At least 1028-bit long passwords should be used.</summary>
        ecCustom1024_DirectKey = 69,

        /// <summary>Returned by SolFSStorage.Encryption get accessor in case of a unknown cipher</summary>
        ecUnknown = 255
    };
}
