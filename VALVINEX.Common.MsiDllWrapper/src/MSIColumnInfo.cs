/*
 * Parses a column type string made of one letter and a number, such as "s72", "I2" or "V0", into a
 * kind, a length and a nullability flag, and records whether the column is part of the key. The
 * IMSIValue interface declared below gives integer and string views of one field. MSIRecord builds
 * those views from these column descriptions.
 */
using System;
using System.Text.RegularExpressions;

namespace VALVINEX.Common.MsiDllWrapper
{
    public class MSIColumnInfo
    {
        public enum ColumnType
        {
            Undefined = 0,  //Non-MSI type.
            String = 1,     //Strings are type S.
            StringLocalizable = 2,  //Strings localizable are type L.
            Integer = 3,     //Integers are type I. Integer is either 2 or 4.
            Binary = 4          //Binary field
        }

        /// <summary>
        /// A string that does not match the pattern throws FormatException. A string that matches
        /// but has an unsupported length is kept as Undefined with length 0.
        /// </summary>
        public MSIColumnInfo(string colInfo, bool isKey)
        {
            IsKey = isKey;
            Match match = rxIdtType.Match(colInfo);
            if (!match.Success) throw new FormatException("Wrong MSI column type format.");
            var typeLetter = match.Groups[1].Value[0];
            // An uppercase letter marks a nullable column, so "S72" is nullable and "s72" is not.
            IsNullable = Char.IsUpper(typeLetter);

            uint length = 0;
            // The pattern guarantees digits, but parsing still fails when the number does not fit
            // in a uint, for example "s99999999999".
            if (!UInt32.TryParse(match.Groups[2].Value, out length))
            {
                Type = ColumnType.Undefined;
                Length = 0;
            }
            else
            {
                switch (Char.ToLowerInvariant(typeLetter))
                {
                    case 's':
                        Type = ColumnType.String;
                        Length = length;
                        break;
                    case 'l':
                        Type = ColumnType.StringLocalizable;
                        Length = length;
                        break;
                    case 'i':
                        Type = ColumnType.Integer;
                        Length = length;
                        // Integer columns accept lengths 2 and 4, so "i3" ends up Undefined.
                        if (Length != 2 && Length != 4) // error if the col type is not "I2" "i2" or "I4"
                        {
                            Type = ColumnType.Undefined;
                            Length = 0;
                        }
                        break;
                    // Binary columns must be written with length 0, as in "v0" or "V0". Any other
                    // length becomes Undefined.
                    case 'v':
                        Length = length;
                        if (length != 0)
                        {
                            Type = ColumnType.Undefined;
                            Length = 0;
                        }
                        else
                        {
                            Type = ColumnType.Binary;
                        }
                        break;
                    default:
                        Type = ColumnType.Undefined;
                        Length = 0;
                        break;
                }
            }
        }

        private static readonly Regex rxIdtType = new Regex(@"^([slivSLIV])(\d+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        
        public bool IsNullable { get; private set; }
        public ColumnType Type { get; private set; }
        public uint Length { get; private set; }
        public bool IsKey { get; private set; }   
    }

    public interface IMSIValue
    {
        MSIColumnInfo ColumnInfo { get; }
        Int32? IntegerData { get; set; }
        string StringData { get; set; }
    }
}
