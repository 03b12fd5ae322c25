/*
 * Keeps a single process-wide LicenseInfo in Current. Any caller can replace its payload and key,
 * while tier, type and expiry can only be set inside the class.
 */
using System;

namespace App.SftEncoding
{
    internal static class LicenseHolder
    {
        internal static readonly LicenseInfo Current = new LicenseInfo();

        internal sealed class LicenseInfo
        {
            /// <summary>
            /// Payload stores the array reference it is given, so later changes to that array show
            /// through.
            /// </summary>
            byte[] decodedLicense;

            public byte[] Payload
            {
                get
                {
                    return decodedLicense;
                }
                set
                {
                    decodedLicense = value;
                }
            }

            public string Key
            {
                get;
                set;
            }

            public int Tier
            {
                get;
                private set;
            }

            public Lorvevo.LibV.LicenseType Type
            {
                get;
                private set;
            }

            public DateTime? Expiry
            {
                get;
                private set;
            }
        }
    }
}
