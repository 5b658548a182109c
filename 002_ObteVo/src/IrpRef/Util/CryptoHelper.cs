/*
 * Encrypts and decrypts short strings such as passphrases with the public-key material of a
 * TElX509Certificate. EncryptPassphrase and DecryptPassphrase pass the certificate's algorithm
 * identifier and key material to AsymmetricCipherEncrypt and AsymmetricCipherDecrypt, which pick a
 * cipher class by that identifier. Every branch follows the same steps: convert the input to
 * bytes, call the cipher once to learn the output size, allocate that many bytes, call again to
 * fill them, and convert the output back to text. Encryption yields Base64 and decryption expects
 * it, so both sides have to use the same certificate and algorithm.
 */
using SBCryptoProv;
using SBECIESCrypto;
using SBPublicKeyCrypto;
using SBX509;
using System;
using System.Text;

namespace ObteVo.IrpRef.Util {
    public static class CryptoHelper {
        /// <summary>
        /// The result is Base64 text that DecryptPassphrase turns back into the same string when
        /// given matching key material.
        /// </summary>
        public static string EncryptPassphrase(string passphrase, TElX509Certificate escrowKeyCert) {
            var encPassphrase = AsymmetricCipherEncrypt(escrowKeyCert.PublicKeyAlgorithm, escrowKeyCert.KeyMaterial, passphrase);
            return encPassphrase;
        }

        /// <summary>
        /// Reverses EncryptPassphrase; an algorithm identifier that no branch handles throws.
        /// </summary>
        public static string DecryptPassphrase(string encPassphrase, TElX509Certificate escrowKeyCert) {
            var decPassphrase = AsymmetricCipherDecrypt(escrowKeyCert.PublicKeyAlgorithm, escrowKeyCert.KeyMaterial, encPassphrase);
            return decPassphrase;
        }

        /// <summary>
        /// Picks the cipher by the numeric algorithm identifier; any other value throws. Plain text
        /// is encoded as UTF-8.
        /// </summary>
        public static string AsymmetricCipherEncrypt(int PublicKeyAlgo, TElPublicKeyMaterial KeyMaterial, string PlainText) {
            if (PublicKeyAlgo == 0x15)
            {
                // ECIES
                TElECIESCrypto cipher = new TElECIESCrypto(0x7007, 0x7104, 0x7303, null);
                // In the ECIES branch the key material has to be a TElECKeyMaterial, or this cast
                // throws InvalidCastException.
                cipher.KeyMaterial = (TElECKeyMaterial)KeyMaterial;

                // Encoded as UTF-8 to match the UTF-8 decoding in AsymmetricCipherDecrypt, so
                // non-ASCII text round-trips.
                byte[] array1 = Encoding.UTF8.GetBytes(PlainText);
                // With size at 0 and an empty output array, the first Encrypt call is relied on
                // only to set size to the needed output length.
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                // The array is sized to the length just reported. The second call writes the
                // ciphertext and, through the ref parameter, sets size to the bytes written.
                array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                // Only the first size bytes are encoded; for example, 48 bytes of output become 64
                // Base64 characters.
                return Convert.ToBase64String(array2, 0, size);
            } else if (PublicKeyAlgo == 0x00)
              {
                // RSA
                TElRSAPublicKeyCrypto cipher = new TElRSAPublicKeyCrypto();
                // The same two-call sequence as in the ECIES branch, but the key material is used
                // as given without a cast.
                cipher.KeyMaterial = KeyMaterial;
                byte[] array1 = Encoding.UTF8.GetBytes(PlainText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Convert.ToBase64String(array2, 0, size);
            } else if (PublicKeyAlgo == 0x04)
              {
                // DSA
                TElDSAPublicKeyCrypto cipher = new TElDSAPublicKeyCrypto();

                cipher.KeyMaterial = KeyMaterial;

                byte[] array1 = Encoding.UTF8.GetBytes(PlainText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Convert.ToBase64String(array2, 0, size);
            } else if (PublicKeyAlgo == 0x06)
              {
                // ELGAMAL
                TElDHPublicKeyCrypto cipher = new TElDHPublicKeyCrypto();
                cipher.KeyMaterial = KeyMaterial;
                byte[] array1 = Encoding.UTF8.GetBytes(PlainText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Encrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Convert.ToBase64String(array2, 0, size);
            } else {
                // Any other identifier is rejected, and the message includes the value so the
                // unsupported algorithm can be seen in logs.
                throw new Exception("Unknown algorithm for encryption: " + PublicKeyAlgo);
            }
        }

        /// <summary>
        /// Mirror of the encryption routine: decodes Base64, sizes the buffer with a first call,
        /// decrypts with a second and reads the result as UTF-8. Invalid Base64 throws
        /// FormatException.
        /// </summary>
        public static string AsymmetricCipherDecrypt(int PublicKeyAlgo, TElPublicKeyMaterial KeyMaterial, string CipherText) {
            //ECIES
            if (PublicKeyAlgo == 0x15) {
                // Unlike the encrypting ECIES branch, this cipher is built with only the null
                // argument.
                TElECIESCrypto cipher = new TElECIESCrypto(null);
                // The same cast as on the encrypting side, so key material of another type throws
                // InvalidCastException.
                cipher.KeyMaterial = (TElECKeyMaterial)KeyMaterial;

                byte[] array1 = Convert.FromBase64String(CipherText);
                int size = 0;
                byte[] array2 = new byte[size];

                // As in encryption, the first call only reports the needed plaintext length in
                // size, and the second call fills the array that is then allocated.
                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                // Decodes only the first size bytes as UTF-8, undoing the encoding done by
                // AsymmetricCipherEncrypt.
                return Encoding.UTF8.GetString(array2, 0, size);
            } else if (PublicKeyAlgo == 0x00)
              {
                //RSA
                TElRSAPublicKeyCrypto cipher = new TElRSAPublicKeyCrypto();
                cipher.KeyMaterial = KeyMaterial;

                byte[] array1 = Convert.FromBase64String(CipherText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Encoding.UTF8.GetString(array2, 0, size);
            } else if (PublicKeyAlgo == 0x04)
              {
                //DSA
                TElDSAPublicKeyCrypto cipher = new TElDSAPublicKeyCrypto();
                cipher.KeyMaterial = KeyMaterial;

                byte[] array1 = Convert.FromBase64String(CipherText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Encoding.UTF8.GetString(array2, 0, size);
            } else if (PublicKeyAlgo == 0x06)
            {
                //ELGAMAL
                TElDHPublicKeyCrypto cipher = new TElDHPublicKeyCrypto();
                cipher.KeyMaterial = KeyMaterial;

                byte[] array1 = Convert.FromBase64String(CipherText);
                int size = 0;
                byte[] array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                array2 = new byte[size];

                cipher.Decrypt(array1, 0, array1.Length, ref array2, 0, ref size);

                return Encoding.UTF8.GetString(array2, 0, size);
            } else {
                throw new Exception("Unknown algorithm for decryption");
            }
        }
    }
}
