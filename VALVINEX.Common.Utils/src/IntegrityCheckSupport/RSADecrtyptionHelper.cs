/*
 * Offers two RSA operations on raw key material: checking a SHA-1 signature with imported
 * parameters, and raising data to a public exponent modulo a 128-byte modulus, then trimming the
 * result.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    public static class RSADecrtyptionHelper
    {
        private const int dLegth = 128;
        private const int eLength = 3;
        private const int modulusLength = 128;
        /// <summary>
        /// Although the argument is called privateKey, the imported parameters must hold public
        /// values only; any private part makes PublicOnly false, and the method throws.
        /// </summary>
        public static bool CheckSignature(byte[] dataToCheck, byte[] signature, RSAParameters privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                if (!rsa.PublicOnly) { throw new InvalidOperationException(); }
                var hashProvider = new SHA1CryptoServiceProvider();
                return rsa.VerifyData(dataToCheck, hashProvider, signature);
                
            }
        }

        /// <summary>
        /// Requires a 3-byte exponent and a 128-byte modulus, both big-endian. After ModPow, the
        /// little-endian result drops its last byte, then four more, and is reversed to big-endian;
        /// for example, a 40-byte result keeps 39 bytes, then 35.
        /// </summary>
        public static byte[] DecryptWithPublicKey(byte[] dataToDecrypt, byte[] e, byte[] modulus)
        {
            if (dataToDecrypt == null) { throw new ArgumentNullException(nameof(dataToDecrypt)); }
            if (e == null) { throw new ArgumentNullException(nameof(e)); }
            if (modulus == null) { throw new ArgumentNullException(nameof(modulus)); }
            if (e.Length != eLength) throw new ArgumentException();
            if (modulus.Length != modulusLength) throw new ArgumentException();
            var bigData = new BigInteger(dataToDecrypt);
            var bigE = GetBig(e);
            var bigModulus = GetBig(modulus);
            var decryptedData = BigInteger.ModPow(bigData, bigE, bigModulus);
            var decryptedAsArrray = decryptedData.ToByteArray();
            var decryptedwithoutPadding = new byte[decryptedAsArrray.Length - 1];
            Array.Copy(decryptedAsArrray, decryptedwithoutPadding, decryptedwithoutPadding.Length);
            decryptedwithoutPadding = RemovePadding(decryptedwithoutPadding);
            Array.Reverse(decryptedwithoutPadding);


            return decryptedwithoutPadding;
        }

        /// <summary>
        /// Reverses a big-endian array into BigInteger's little-endian order and appends a zero
        /// byte, so a high first byte cannot make the value negative; the caller's array is left
        /// untouched.
        /// </summary>
        private static BigInteger GetBig(byte[] data)
        {
            var cloned = (byte[])data.Clone();
            Array.Reverse(cloned);
            var newArray = new byte[cloned.Length + 1];
            Array.Copy(cloned, newArray, cloned.Length);
            return new BigInteger(newArray);
        }

        private static byte[] RemovePadding(byte[] data)
        {
            const int paddingSize = 4;
            var newArray = new byte[data.Length - paddingSize];
            Array.Copy(data, newArray, newArray.Length);
            return newArray;
        }
    }
}
