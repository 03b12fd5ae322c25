/*
 * Keeps twenty RSA public keys as base64 CSP blobs and hands one out by id as RSAParameters. A
 * caller passes an id from 0 to 19. The method picks the matching blob in an if-else chain,
 * imports it into a throwaway RSACryptoServiceProvider and exports only the public values.
 * KeysForEncryptionCount gives the size of that range and is also the upper bound the method
 * checks.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    internal class PublicKeyStorage
    {
        /// <summary>
        /// Builds a fresh provider per call and disposes it before returning, so no key state is
        /// kept between calls; two calls with the same id import the same blob twice.
        /// </summary>
        public RSAParameters GetKeyForEncryptionById(int keyId)
        {
            // Ids of 20 or more fail here with a message; for example, 20 throws, while 19 reaches
            // the last branch.
            if (keyId >= KeysForEncryptionCount) { throw new InvalidOperationException("Key is out of keys supported range!"); }
            using (var provider = new RSACryptoServiceProvider())
            {
                // Starts as null, so an id with no branch, such as -1, which passes the
                // upper-bound check, falls through to the null test below.
                string keyPart = null;
                if(keyId == 0)
                {
                    // Each branch holds one literal; the id is only a position in the chain, and
                    // the blob text is used exactly as stored.
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQB94jcfVC0cgrYzzVrO8U1PcoeyHva3SHNpIfuSbpLC/6pqzNeL3+4cFVvmayzzln3/Htlu8VwJwel27QVoe2HJpeNwkvNYrkOQLqD1NY7kc/vEuLrsGjnsUivq41WrSg0zadJRHZK7/CE5pwcN9eber5dAMk3ln7iDM02om4FYrA==";
                } else if (keyId == 1)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQC/gCRtdw3T6x/QiZSaENbdBFpVn9GhnEPoaetHgVoLZ2tbkKiCwg/L1lE5FsAHfZ1BUwtbCwhQjvxwwksdb06+4J6vzLnOF+d5nRe7WAEKoGxYQuNfqi616dUjhaulgStqr/LCENrJb6AlwMDTISIKTLNgX31Z8YYfHeuYuGHCpg==";
                } else if (keyId == 2)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQCZB9jnx/pnK9Tg1SGCNlORpAv/l0f3YNkC9P05KpftgnuL5catnnAdfBtEh9/fklmjri7hNc27TRMVQV9vL7LHIu58aSnmz4n/lJsJZdjmef/4clft0jRr7BNkON4bg0VnMlR5DqO1nh4kPTPNmE1eAjgbLpsED3zzBWJbCc+Xsw==";
                } else if (keyId == 3)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBjw+lZ+Z3FlovkpmZn4k4+4j3Ins5nMwXh3EK3Z2Y/1lOS/UvdT1eoNoPdZbbm7IvDxU7hf3ft9RKjODQyxr0ekYM6pk5bU7071IG4bv4HYZCYZG73zRYXXIXit/65qO2lxB9OvJTBdU34ATYMdzITZ4eLKCxGTKqebZrLKViTtg==";
                } else if (keyId == 4)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBnY3bKkA200aMMZjpp6mfxXHNfReWzI4RYyxSeIupLznybRxlWwjrAsBOxlHNraanK+iZDJrdxgn6AScxcpt6lM28oa8RzlJi+kevyY3elCllO2rPe6sLJ7LbVd9GbIgyiNi1Kr2LaBVwr/GrP/kzjLDpAgiHtChXn8X/JTXAj0Q==";
                } else if (keyId == 5)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBxwUVnmRSJgXe6xI7+k/G2zGmI3oYWqb5QeM593WhVvxGZJ3uP075O0ec532YgHJaMdKqZaGuYPmf7hNbBGlS5ZhMR0y7qAJELL1axKf26y5OyiXqAQn2ti25HO3EbPP59sm9BT+eoBGNSaPwaA2C2iRkdw9k6E6F5kYiZEDLysQ==";
                } else if (keyId == 6)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQCB/gA2//bOnLVbm2kiAet/IdJNjxbvu8IqtGZ97bI8E1e+cqJcpjGtI1Qxk/4hgRnHmcapKAl+YSe6+veCGb3ubW3uG6JwicJcCIgLmsP8KlaNMqYJwzrEO3D280VrLfcEp9/E9Xzg7xUnWh7PS/3qq+duf/Cd56qt2cGqBuMtzw==";
                } else if (keyId == 7)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQDRM4ydkArMS2cG2gproB2HupSYUOAMyV/clflwQbo76IEMwwmdHW6U10rTSnJQf9jZe8/wTJQ2RRwxjz4FGwBjMP4tgJVOYAIMiC5AYCimxE35jfDn/rKjPV08G8qXNy7mIKoQ++VFve0uRy1N1CDyuafR2ZhSiiWZKjIBzVUx5g==";
                } else if (keyId == 8)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQB7Q6W+BgQNj4JdBvRVyELFuhyLeu4JEiLg4kGDCU81hReI0ps909Pvj6utCvhokDMbluBWHCDXjZs4HnlUpElPgc+WgY/rAuHu12d6XTzG7X/7+I4v4G4Plqt0DANyz3+WNIQEUA0xJsjN/dqota1FTPehLGWlgL57Os/mccmTpA==";
                } else if (keyId == 9)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQD1NT7dVy5SC48hCTYVt2wSzPSKQx/77BZcyyeIK8SLPRj2ctpKhypGeLgFifqRiGKEuLysMjOzOGQBZ5z8b9vFTiz56bJCtTJ4GjoIpk2i7HUuKZle6UueUPH4/3Ak8A6kArOal4yvsPulILQBHNVXD/1AwFCHwmM/N5VRgvSCyw==";
                } else if (keyId == 10)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBfNM9xq4h/MViMgmsTaZ2beEx/ayJGXwpMX/s1qqRWSy68h1f1rHyQOEF+FyuBVKDtd8blU4/oPAw1Pi+1eMperTNBhdhu/KWe/rM1DDwp9Es1Q3VyQN5kXi3aEjfMzhuC5pFmJBJcq71kW/lii6X9tYynCO6RIvSxrKp3rLEr+A==";
                } else if (keyId == 11)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBRAnKNBE7iCLsomQFkx21hxblnqxfxi89eX+pCetmxV+if1/BHWb4MAZo+REMtDhQcHPNJsFjJtyu5Y04ubQRZw4FBG2Vhw6OERHREKF5NKElxyvUbUimbOGbIfX833H+40XfFUYhZqUxVhX8ZXqOHNuKh+a+ROZ79Mk57syjfkA==";
                } else if (keyId == 12)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBz8CzuqLIjNVXsViWNeLD8jBDvUftzBQleWRyS5i8uV2KVBZ1yvaOT5nTukCeo/U5kBZ2hJg84oBSVr43HPj8xCqTEusMD4ryuoJbtXRu2pPtU1zROZBpNDP13mB3Lj3MIlr6WAu1cEf4DZpzO+8AKibPSPC/HP/8/YOLoUUrnpQ==";
                } else if (keyId == 13)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQAhKCsVIYQS27ynMRdpXnWFKf00qV5Hsd7acHC0f554umo0TSCLmd4KESvMtS8My9YEaZVVhx6E+qYi384SwjDX1HH8ylGYuqpvjBtsTm7owaH8zGWD5Mb/hznltTTn2pMqb8GH8amo/ksktn5WiNUYXcxv2EioS3+pPH4cOIhz1g==";
                } else if (keyId == 14)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBRDjCHM12XRE0Y5tanCNI6qGnW4H9r7BHgqY5qYCSnKVU9dj792IvhijWjvS/Sy11SzEK2aGZ8/DN+lubB83YmPnLRjYNQBH4ljyMG/wUK1tDvfEr7Q736TyeGfkud0p0f5xjkIR2SKtQFSKNHmX/sb9BoLc7004DkF6bdmcYa2Q==";
                } else if (keyId == 15)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQD3Weq2y2nyYtnFcEhq7csPm+dmDJwENikIdGZj/7HcBz/NLxPrJiDztVIOBjCblG2h9WhG11vFxkH70ML6klm51RbN03rd97ByYkzBTF2dusDp7Ec1k3OCc2Yt45YT7kRRPcK71amK9cxbXeMTUR0iRFOUgtOth/CdK9Z/kK8Q0g==";
                } else if (keyId == 16)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQC5qrkQokY0XeotE4qYzpjA+vyvtWFVo24SOIK7E207P2ZCFHO/M9jNFoOAiXxipInf+iweLQW8oHuxjzcHkjMOGgcxj9nnp1WLOs1SkI+gfGiYQQRJaoMrwyiq2c28ewazdqH8LxPp0Z/fbQx+NKUBlzk9LmJC7s1Yn+wVyaENvA==";
                } else if (keyId == 17)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQChRtauVutKwk3gpRoOXxEMY6xqERL5GqYSkPrlnYJuwjql311puuR7YtNusC0ANRb0StOxC9/LXycRAVNgqwrlflqWrDpfDQkt6I8LYQ9LmR7Z/m/u4m4o+6YGITOL3oCZcomyEztSFQGZW0rD9WdTVKmUSXjriQ0U8mYwN5Afyw==";
                } else if (keyId == 18)
                {
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQDrjBS2BMGjHYpQ9x3aDN8kUtQJQ6cvzwUN+t+bLczR+pKmr8v41OaA0xoBqSFQvnTvEL728+TN+VKoLkzJpeBg+r1Fd7JQxHrWyMe4g2DdU8VE1G6BnF5dpjiOr6oXBhwu99hstA+oJ1n+UmCrwE7JAnnF1R/fcYl+8QcFzGVV3A==";
                }else if(keyId == 19)
                {
                    // This is the last branch. Adding a key means adding a branch here and raising
                    // KeysForEncryptionCount to match, or the range check rejects the new id.
                    keyPart = @"BgIAAACkAABSU0ExAAQAAAEAAQBn3Aa2OYri2Q2wW4TnSKBtIEHwlzQzdr3jp2U+wwrwzdCQYXGLzPLi3bTqYUbRN1Fl97oCd1/f/QNGIubNEljK6zkvRzMrc4TejzFUnJWgfb+vB9b6bYIfzNseBOLAQqeLgijfNO2Cn5qR4BwF5lGx/kji7ksPjdulovFPXcJO2w==";
                }
                // Reached only when no branch matched, which for ids under 20 means a negative id;
                // it throws without a message, unlike the range check.
                if (keyPart == null) { throw new InvalidOperationException(); }

                // Convert.FromBase64String throws FormatException on malformed text, and
                // ImportCspBlob throws CryptographicException if the bytes are not a blob the
                // provider accepts.
                provider.ImportCspBlob(Convert.FromBase64String(keyPart));
                // Passing false exports only the public values, Modulus and Exponent, so the
                // returned parameters carry no private fields.
                var exported = provider.ExportParameters(false);
                return exported;
            }
        }

        /// <summary>
        /// Must equal the number of branches above; callers can loop ids from 0 up to this value
        /// minus one.
        /// </summary>
        public int KeysForEncryptionCount => 20;
    }
}
