/*
 * Validates and unpacks a de-masked license byte stream of at least 15 bytes. CheckHeaderWords
 * compares bytes 10 and 12 with an XOR fold of the other thirteen bytes, and CheckKeyChecksum
 * compares the low five bits of byte 11 with a fold of the key text. DecodePackedValue gathers
 * eight scattered bytes into a ulong guarded by a SHA-1 control byte at index 1. Each field
 * decoder calls it again and cuts out its own bit field.
 */
using System;
using System.Text;

using System.Security.Cryptography;

namespace App.SftEncoding
{
    internal static class LicenseFieldDecoder
    {
        /// <summary>
        /// Each of the 13 included bytes b adds b ^ 170 to the high byte and b ^ 85 to the low
        /// byte. Because the count is odd, the result is high = X ^ 170 and low = X ^ 85, where X
        /// is the XOR of those bytes; X = 0 gives 0xAA55.
        /// </summary>
        internal static byte[] ComputeChecksumBytes(byte[] stream)
        {
            byte[] forChecking = new byte[15];

            Buffer.BlockCopy(stream, 0, forChecking, 0, forChecking.Length);

            forChecking[10] = 0;
            forChecking[12] = 0;

            ushort xorReduction = 0;
            ushort xorReductionOrig = 0;
            ushort xorReductionController = 0;

            for (int i = 0; i < forChecking.Length; i++)
            {
                if (i == 10 || i == 12)
                {
                    continue;
                }

                xorReduction = (ushort)(((forChecking[i] ^ 170) << 8));
                xorReductionOrig = (ushort)(forChecking[i] ^ 85);

                xorReductionController ^= xorReduction;
                xorReductionController ^= xorReductionOrig;
            }

            return BitConverter.GetBytes(xorReductionController);
        }

        /// <summary>
        /// On a little-endian machine stream[11] becomes the lowest byte of the result and
        /// stream[9] the highest. stream[1] stays outside the value because it holds the control
        /// byte.
        /// </summary>
        internal static ulong DecodePackedValue(byte[] stream)
        {
            byte[] postProcessed = new byte[8];

            postProcessed[0] = stream[11];
            postProcessed[1] = stream[13];
            postProcessed[2] = stream[5];
            postProcessed[3] = stream[3];
            postProcessed[4] = stream[7];
            postProcessed[5] = stream[4];
            postProcessed[6] = stream[0];
            postProcessed[7] = stream[9];

            var sha = SHA1.Create();
            var sum = sha.ComputeHash(postProcessed);

            byte controlByte = 0;

            foreach (var data in sum)
            {
                controlByte ^= data;
            }

            // A mismatch yields 0, so every field decoder then reads zero.
            if (controlByte != stream[1])
            {
                return 0;
            }

            return BitConverter.ToUInt64(postProcessed, 0);
        }

        public static DateTime DecodeExpiryDate(byte[] stream)
        {
            ulong number = DecodePackedValue(stream);

            // The field is bits 16 to 25, so 0 to 1023. Anything above 1000 means no expiry, while
            // 30 gives the issue date plus 30 days.
            ulong days = (number >> 16) & 1023;

            if (days > 1000) // Unlimited
            {
                return DateTime.MaxValue;
            }

            DateTime buildStart = DecodeIssueDate(stream);
            DateTime expirationDate = buildStart.AddDays(days);

            return expirationDate;
        }

        internal static DateTime DecodeIssueDate(byte[] stream)
        {
            ulong number = DecodePackedValue(stream);
            // The fields sit in bits 47 to 63 here, then 26 to 37, 42 to 46 and 38 to 41, and none
            // of them overlaps the day, level or flag fields.
            ulong second = (number >> 47) & 131071;
            ulong minute = (number >> 26) & 4095;
            ulong hour = (number >> 42) & 31;
            ulong month = (number >> 38) & 15;
            // The value named minute is passed as the year, month as the month and hour as the
            // day. Out-of-range values, including the zero from a failed control byte, make the
            // constructor throw ArgumentOutOfRangeException.
            DateTime randomStart = new DateTime((int)minute, (int)month, (int)hour, 0, 0, 0, 0);

            return randomStart.AddSeconds(second);
        }

        internal static byte DecodeLicenseLevel(byte[] stream)
        {
            ulong number = DecodePackedValue(stream);
            // Bits 13 to 15, so 0 to 7.
            ulong secondsSection = ((number >> 13) & 7);

            return Convert.ToByte(secondsSection);
        }

        internal static byte DecodeFeatureFlags(byte[] stream)
        {
            ulong number = DecodePackedValue(stream);
            // Bits 5 to 12, so Convert.ToByte cannot overflow.
            ulong secondary = (number >> 5) & 255;

            return Convert.ToByte(secondary);
        }

        static ushort BuildControllerInternal(byte[] stream)
        {
            byte[] postProcessed = new byte[2];

            postProcessed[0] = stream[10];
            postProcessed[1] = stream[12];

            return BitConverter.ToUInt16(postProcessed, 0);
        }

        static ushort BuildCalculatedController(byte[] stream)
        {
            byte[] calculatedFilter = ComputeChecksumBytes(stream);

            return BitConverter.ToUInt16(calculatedFilter, 0);
        }

        internal static bool CheckKeyChecksum(string key, byte[] stream)
        {
            // Keeps only the low five bits of stream[11], giving 0 to 31 to match the shifted key
            // fold below.
            ulong xor_part = stream[11];
            // Trim
            xor_part = xor_part << 59;
            xor_part = xor_part >> 59;

            ulong constData = 0;

            if (String.IsNullOrEmpty(key))
            {
                constData = 31;
            }
            else
            {
                byte controller = 0;

                uint currentStreamOctet = Convert.ToUInt32(key[0]);
                currentStreamOctet = currentStreamOctet << 24; // Trimming to 8 bits
                currentStreamOctet = currentStreamOctet >> 24;
                controller ^= Convert.ToByte(currentStreamOctet);

                if (key.Length > 1)
                {
                    for (int index = 1; index < key.Length; index++)
                    {
                        // Even positions mix in the character ANDed with key[0], and odd positions
                        // mix it in ORed with key[0].
                        if (index % 2 == 0)
                        {
                            currentStreamOctet ^= Convert.ToUInt32((key[index] & key[0]));
                        }
                        else
                        {
                            currentStreamOctet ^= Convert.ToUInt32((key[index] | key[0]));
                        }

                        currentStreamOctet = currentStreamOctet << 24; // Trimming to 8 bits
                        currentStreamOctet = currentStreamOctet >> 24;
                        controller ^= Convert.ToByte(currentStreamOctet);
                    }
                }

                constData = controller;
                // Drops three bits so the fold fits the five-bit field; for key "A" controller is
                // 0x41, and 0x41 >> 3 is 8.
                constData = constData >> 3;
            }

            return constData == xor_part;
        }

        internal static bool CheckHeaderWords(byte[] stream)
        {
            ushort controllerInternal = BuildControllerInternal(stream);
            ushort calculatedController = BuildCalculatedController(stream);

            // Both sides go through BitConverter, so the test means stream[10] equals the first
            // checksum byte and stream[12] the second, on either byte order.
            return controllerInternal == calculatedController;
        }

        internal static byte ComputeVerifierByte(ulong number, byte[] stream)
        {
            // Hashes the value's eight bytes in machine order followed by stream[0] to stream[3],
            // then XOR-folds the SHA-1 digest into one byte.
            byte[] number_ctr = new byte[12];

            Buffer.BlockCopy(BitConverter.GetBytes(number), 0, number_ctr, 0, 8);
            number_ctr[8] = stream[0];
            number_ctr[9] = stream[1];
            number_ctr[10] = stream[2];
            number_ctr[11] = stream[3];

            var sha = SHA1.Create();
            var sum = sha.ComputeHash(number_ctr);

            byte controlByte = 0;

            foreach (var data in sum)
            {
                controlByte ^= data;
            }

            return controlByte;
        }
    }
}
