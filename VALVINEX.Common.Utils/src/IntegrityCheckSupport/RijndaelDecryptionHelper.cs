/*
 * Decrypts bytes to a string with Rijndael, using a 32-byte key and a 16-byte IV that are either
 * passed separately or split from one 48-byte array. The combined-array overload splits the array
 * and calls the three-argument overload, which does the decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    public static class RijndaelDecryptionHelper
    {
        private const int keySize = 256;
        private const int keyLength = 32;
        private const int IVLength = 16;        

        /// <summary>
        /// The argument dataToEncrypt holds the ciphertext; keyArray is the key followed by the IV,
        /// split as shown below.
        /// </summary>
        public static string DecryptData(byte[] dataToEncrypt, byte[] keyArray)
        {
            if (dataToEncrypt == null) { throw new ArgumentNullException(nameof(dataToEncrypt)); }
            if (keyArray == null) { throw new ArgumentNullException(nameof(keyArray)); }

            byte[] key;
            byte[] iv;
            CreateKeysFromArray(keyArray, out key, out iv);

            if (key.Length != keyLength) { throw new ArgumentOutOfRangeException(); }
            if (iv.Length != IVLength) { throw new ArgumentOutOfRangeException(); }

            return DecryptData(dataToEncrypt, key, iv);
        }

        private static void CreateKeysFromArray(byte[] keyArray, out byte[] key, out byte[] iv)
        {
            if (keyArray == null) { throw new ArgumentNullException(nameof(keyArray)); }
            // Must be exactly 48 bytes: bytes 0 to 31 become the key and bytes 32 to 47 the IV, so
            // 47 or 49 bytes throw ArgumentException.
            if (keyArray.Length != keyLength + IVLength) { throw new ArgumentException(nameof(keyArray)); }

            key = new byte[keyLength];
            iv = new byte[IVLength];

            Array.Copy(keyArray, key, keyLength);
            Array.Copy(keyArray, keyLength, iv, 0, IVLength);
        }

        public static string DecryptData(byte[] dataToEncrypt, byte[] key, byte[] iv)
        {
            if (dataToEncrypt == null) { throw new ArgumentNullException(nameof(dataToEncrypt)); }
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            if (iv == null) { throw new ArgumentNullException(nameof(iv)); }
            if (key.Length != keyLength) { throw new ArgumentOutOfRangeException(); }
            if (iv.Length != IVLength) { throw new ArgumentOutOfRangeException(); }

            string decryptedData = null;
            // RijndaelManaged defaults to CBC mode with PKCS7 padding and a 128-bit block, which
            // is why the IV is 16 bytes; a wrong key usually shows up as a CryptographicException
            // from the padding check during reading.
            using (var rijndael = new RijndaelManaged())
            {
                rijndael.Key = key;
                rijndael.IV = iv;
                var decryptor = rijndael.CreateDecryptor(rijndael.Key, rijndael.IV);
                using (var memoryStream = new MemoryStream(dataToEncrypt))
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader decodes the plaintext as UTF-8 unless a byte order mark
                        // says otherwise, and ReadToEnd drains the whole CryptoStream, so the full
                        // text comes back in one string.
                        using (var reader = new StreamReader(cryptoStream))
                        {
                            decryptedData = reader.ReadToEnd();
                        }
                    }
                }

            }
            return decryptedData;
        }
    }
}
