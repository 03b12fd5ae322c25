/*
 * Unmasks a license by XORing a copy of it with the SHA-1 digest of the key's UTF-16 bytes, then
 * hands the copy to one LicenseFieldDecoder routine. Each reader repeats the unmasking, and the
 * caller's array is left unchanged. ReadFeatureFlagsFromValue instead passes the license through
 * as given.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace App.SftEncoding
{
    internal static class LicenseFieldReader
    {
        /// <summary>
        /// The 20-byte digest repeats along the data, so byte 20 is masked with digest byte 0
        /// again. A null key is hashed as the empty string, so null and "" give the same mask.
        /// </summary>
        static byte[] EncodeLicenseWithInternalKey(byte[] rawData, string key)
        {
            byte[] data = new byte[rawData.Length];

            Buffer.BlockCopy(rawData, 0, data, 0, rawData.Length);

            if (key == null)
            {
                key = @"";
            }

            byte[] keyBytes = Encoding.Unicode.GetBytes(key);

            var sha = SHA1.Create();
            var keyHash = sha.ComputeHash(keyBytes);

            int hashIndex = 0;

            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= keyHash[hashIndex];
                hashIndex++;

                if (hashIndex >= keyHash.Length)
                {
                    hashIndex = 0;
                }
            }

            return data;
        }

        internal static bool VerifyKey(string key, byte[] license)
        {
            // The key both selects the mask and feeds the five-bit check, so a wrong key changes
            // both sides of the comparison.
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.CheckKeyChecksum(key, keyData);
        }

        internal static bool VerifyChecksum(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.CheckHeaderWords(keyData);
        }

        internal static ulong ReadPackedValue(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            // Returns 0 when the unmasked control byte does not match, which is also how a wrong
            // key shows up here.
            return LicenseFieldDecoder.DecodePackedValue(keyData);
        }

        public static DateTime ReadExpiryDate(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.DecodeExpiryDate(keyData);
        }

        internal static DateTime ReadIssueDate(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.DecodeIssueDate(keyData);
        }

        internal static byte ReadLicenseLevel(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.DecodeLicenseLevel(keyData);
        }

        internal static byte ReadFeatureFlags(string key, byte[] license)
        {
            byte[] keyData = EncodeLicenseWithInternalKey(license, key);

            return LicenseFieldDecoder.DecodeFeatureFlags(keyData);
        }

        internal static byte ReadFeatureFlagsFromValue(ulong licenseData, byte[] license)
        {
            return LicenseFieldDecoder.ComputeVerifierByte(licenseData, license);
        }
    }
}
