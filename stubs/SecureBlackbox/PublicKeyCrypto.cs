// RSA key-escrow padding: PKCS#1 v1.5 (RSAEncryptionPadding.Pkcs1); the app sets no scheme, so the default one.
// Stand-in for the public-key encryption part of the crypto library the app calls (namespaces
// SBPublicKeyCrypto, SBECIESCrypto, SBCryptoProv), handing on to .NET's RSA with a certificate's key.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SBCryptoProv
{
    /// <summary>Crypto provider slot of the ECIES constructors; the app only ever passes null.</summary>
    public class TElCryptoProvider { }
}

namespace SBPublicKeyCrypto
{
    /// <summary>A certificate's key: public, or private too once the certificate has one.</summary>
    public class TElPublicKeyMaterial
    {
        internal readonly X509Certificate2 Certificate;
        internal TElPublicKeyMaterial(X509Certificate2 certificate) => Certificate = certificate;
    }

    public class TElRSAPublicKeyCrypto
    {
        public TElPublicKeyMaterial KeyMaterial { get; set; }

        /// <summary>Two passes: an output too small only reports the size in outSize.</summary>
        public bool Encrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize)
        {
            using var rsa = KeyMaterial.Certificate.GetRSAPublicKey();
            return Put(rsa.KeySize / 8, () => rsa.Encrypt(input.AsSpan(inOffset, inCount).ToArray(), RSAEncryptionPadding.Pkcs1),
                ref output, outOffset, ref outSize);
        }

        /// <summary>Needs the certificate's private key; two passes as Encrypt. No job reaches it (DecryptPassphrase has no caller).</summary>
        public bool Decrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize)
        {
            using var rsa = KeyMaterial.Certificate.GetRSAPrivateKey()
                ?? throw new CryptographicException("The key material holds no private key");
            return Put(rsa.KeySize / 8, () => rsa.Decrypt(input.AsSpan(inOffset, inCount).ToArray(), RSAEncryptionPadding.Pkcs1),
                ref output, outOffset, ref outSize);
        }

        static bool Put(int maxSize, Func<byte[]> work, ref byte[] output, int outOffset, ref int outSize)
        {
            if (output == null || output.Length - outOffset < maxSize)
            {
                outSize = maxSize;
                return false;
            }
            var result = work();
            Buffer.BlockCopy(result, 0, output, outOffset, result.Length);
            outSize = result.Length;
            return true;
        }
    }

    // No job reaches DSA or ElGamal encryption (the server's escrow certificate is RSA): compile surface only.
    public class TElDSAPublicKeyCrypto
    {
        public TElPublicKeyMaterial KeyMaterial { get; set; }
        public bool Encrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("DSA encryption");
        public bool Decrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("DSA decryption");
    }

    public class TElDHPublicKeyCrypto
    {
        public TElPublicKeyMaterial KeyMaterial { get; set; }
        public bool Encrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("ElGamal encryption");
        public bool Decrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("ElGamal decryption");
    }
}

namespace SBECIESCrypto
{
    using SBCryptoProv;
    using SBPublicKeyCrypto;

    public class TElECKeyMaterial : TElPublicKeyMaterial
    {
        internal TElECKeyMaterial(X509Certificate2 certificate) : base(certificate) { }
    }

    // No job reaches ECIES (the server's escrow certificate is RSA): compile surface only.
    public class TElECIESCrypto
    {
        public TElECIESCrypto(int kdf, int cipher, int mac, TElCryptoProvider provider) { }
        public TElECIESCrypto(TElCryptoProvider provider) { }
        public TElECKeyMaterial KeyMaterial { get; set; }
        public bool Encrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("ECIES encryption");
        public bool Decrypt(byte[] input, int inOffset, int inCount, ref byte[] output, int outOffset, ref int outSize) => throw new NotSupportedException("ECIES decryption");
    }
}
