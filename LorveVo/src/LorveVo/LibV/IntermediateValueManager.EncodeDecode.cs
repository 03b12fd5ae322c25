using System;
using System.Collections.Generic;
using System.Text;

namespace LorveVo.LibV
{
    /// <summary>
    /// Intermediate values are placeholders that can be used inside compressed archives. These strings
    /// will be expanded on runtime to either physical host's actual paths and actions or virtual
    /// layer's paths and actions. 
    /// </summary>
    public partial class IntermediateValueManager
    {
        #region Internal and private members

        /// <summary>
        /// Encodes/inserts the system values to a given string. After updating all the system values with markup
        /// coding. It returns this encoded array and their corresponding value offset list that should be included
        /// within the encoded string.
        /// </summary>
        /// <param name="stringToEncode"> String to encode </param>
        /// <param name="mapForVfs"> Flag that indicates mapping for virtual file system </param>
        /// <param name="mapForVreg"> Flag that indicates mapping for virtual registry emulator </param>
        /// <param name="mapForVregData"> Flag that indicates mapping for registry emulator's data entries </param>
        /// <param name="mapForVregKeyOrValueName"> Flag that indicates mapping for registry key or value names; only the first match is mapped </param>
        /// <param name="valueOffsets"> Offsets of mapped values </param>
        /// <returns> Encoded string with intermediate value mapping </returns>
        internal string EncodeString(string stringToEncode,
            bool mapForVfs, bool mapForVreg, bool mapForVregData, bool mapForVregKeyOrValueName,
            out IList<int> valueOffsets)
        {
            // Both encode and decode need the mapping tables built at initialization.
            if (!_initialized)
            {
                throw new InvalidOperationException("Intermediate value mappings couldn't be created");
            }

            var valueOffsetList = new List<int>();
            var encodedStringBuilder = new StringBuilder(stringToEncode);

            var value = stringToEncode.ToLowerInvariant();
            var currentValueIndex = 0;
            var valueMapped = false;

            try
            {
                // Keys are visited in path order, so a longer path is replaced before a shorter
                // prefix of it can match.
                foreach (var sysValKey in _reverseValuesInPathOrder)
                {
                    currentValueIndex = value.IndexOf(_reverseValuesLC[sysValKey]);
                    while (currentValueIndex != -1)
                    {
                        var intermediateValueName = _reverseValues[sysValKey];
                        if (mapForVfs || mapForVregData)
                        {
                            if (IsMappedOnlyForVirtualRegistry(intermediateValueName))
                            {
                                break;
                            }
                        }

                        if (mapForVreg)
                        {
                            if (IsMappedOnlyForSystemVfs(intermediateValueName))
                            {
                                break;
                            }
                        }

                        encodedStringBuilder.Remove(currentValueIndex, sysValKey.Length);
                        encodedStringBuilder.Insert(currentValueIndex, "%" + intermediateValueName + "%");
                        // The lowercase copy must be rebuilt after each replacement so later
                        // IndexOf results are indices into the edited builder, not the original
                        // string.
                        value = encodedStringBuilder.ToString().ToLowerInvariant();
                        valueMapped = true;

                        // Offsets are byte positions in the UTF-16 form of the encoded string, two
                        // bytes per char. Replacing a 10-char path at char 3 with %WIN% (5 chars)
                        // records 6 and shifts later offsets by 10-20 = -10 bytes.
                        var tempPos = currentValueIndex * 2;
                        var skipLength = (intermediateValueName.Length * 2 + 4) - (sysValKey.Length * 2);
                        for (var valOffsetIndex = 0; valOffsetIndex < valueOffsetList.Count; valOffsetIndex++)
                        {
                            // Only tokens that lie after the new one move; strict greater-than
                            // keeps the offset of a token starting exactly here.
                            if (valueOffsetList[valOffsetIndex] > tempPos)
                            {
                                valueOffsetList[valOffsetIndex] = valueOffsetList[valOffsetIndex] + skipLength;
                            }
                        }
                        valueOffsetList.Add(tempPos);

                        // Key or value names map only the first occurrence and then stop the whole
                        // scan.
                        if (mapForVregKeyOrValueName)
                            break;

                        // The search restarts from index zero because the inserted token cannot
                        // contain the lowercase path, so no match is found twice.
                        currentValueIndex = value.IndexOf(_reverseValuesLC[sysValKey]);
                    }

                    if (mapForVregKeyOrValueName && valueMapped)
                        break;
                }

                // The MSI pass runs only for registry data holding "?\\"; it searches a fresh
                // lowercase copy of the input while edits go into the same builder.
                if (mapForVregData && encodedStringBuilder.ToString().Contains("?\\"))
                {
                    currentValueIndex = 0;
                    valueMapped = false;
                    // Searching the original input here means indices can point into text the
                    // first pass has already changed.
                    value = stringToEncode.ToLowerInvariant();

                    foreach (var msiValKey in _reverseMsiPathValuesInPathOrder)
                    {
                        currentValueIndex = value.IndexOf(_reverseMsiPathValuesLC[msiValKey]);
                        while (currentValueIndex != -1)
                        {
                            var msiIntermediateValueName = _reverseMsiPathValues[msiValKey];
                            if (IsMappedOnlyForVirtualRegistry(msiIntermediateValueName))
                            {
                                break;
                            }

                            if (mapForVreg)
                            {
                                if (IsMappedOnlyForSystemVfs(msiIntermediateValueName))
                                {
                                    break;
                                }
                            }

                            encodedStringBuilder.Remove(currentValueIndex, msiValKey.Length);
                            encodedStringBuilder.Insert(currentValueIndex, "%" + msiIntermediateValueName + "%");
                            value = encodedStringBuilder.ToString().ToLowerInvariant();
                            valueMapped = true;

                            var tempPos = currentValueIndex * 2;
                            var skipLength = (msiIntermediateValueName.Length * 2 + 4) - (msiValKey.Length * 2);
                            for (var valOffsetIndex = 0; valOffsetIndex < valueOffsetList.Count; valOffsetIndex++)
                            {
                                if (valueOffsetList[valOffsetIndex] > tempPos)
                                {
                                    valueOffsetList[valOffsetIndex] = valueOffsetList[valOffsetIndex] + skipLength;
                                }
                            }
                            valueOffsetList.Add(tempPos);

                            if (mapForVregKeyOrValueName)
                                break;

                            currentValueIndex = value.IndexOf(_reverseMsiPathValuesLC[msiValKey]);
                        }

                        if (mapForVregKeyOrValueName && valueMapped)
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Offsets are sorted ascending because the offset-based decoder walks them in order
            // and treats the last as running to the end.
            valueOffsetList.Sort();
            valueOffsets = valueOffsetList;
            return encodedStringBuilder.ToString();
        }

        /// <summary>
        /// Decodes the intermediate values from a given encoded string. Each intermediate value will 
        /// be replaced with it's real value at host operating system. They are encoded like: %FIVALUE%.
        /// </summary>
        /// <param name="encodedString"> String that includes intermediate values </param>
        /// <returns> Decoded string value </returns>
        public string DecodeString(string encodedString)
        {
            IDictionary<string, string> mappings;

            int valueStartIndex;
            int valueEndIndex;
            bool valueStartFound;
            int increment;
            StringBuilder decodedString;

            if (!_initialized)
            {
                throw new InvalidOperationException("Intermediate value mappings couldn't be created");
            }

            if (encodedString == null)
            {
                return null;
            }

            // Mapping keys include the surrounding '%' and are uppercase, hence the uppercasing of
            // the extracted text.
            mappings = Mappings;

            // check if there are any specific intermediate values
            if (encodedString.Length == 0 || !encodedString.Contains("%"))
            {
                return encodedString;
            }

            valueStartIndex = 0;
            valueEndIndex = 0;
            valueStartFound = true;

            increment = 0;

            decodedString = new StringBuilder(encodedString.Length);
            decodedString.Append(encodedString);

            // loop to find all %VALUE% markups
            while (true)
            {
                // find the next '%' character
                valueStartIndex = encodedString.IndexOf('%', valueStartIndex);
                if (valueStartIndex == -1)
                {
                    break;
                }
                else if (valueStartFound)
                {
                    // we have found the start of a value, remember the index
                    valueEndIndex = valueStartIndex;
                    valueStartFound = false;
                }
                else
                {
                    // we have a value, extract and replace it
                    var extractedValue = encodedString.Substring(valueEndIndex, valueStartIndex - valueEndIndex + 1);
                    var upperCaseExtractedValue = extractedValue.ToUpperInvariant();
                    if (mappings.ContainsKey(upperCaseExtractedValue))
                    {
                        // increment tracks how far the decoded builder has grown or shrunk,
                        // converting source indices to builder indices.
                        var offsetInDecodedVal = valueEndIndex + increment;
                        decodedString.Replace(extractedValue, mappings[upperCaseExtractedValue], offsetInDecodedVal, extractedValue.Length);
                        increment += (mappings[upperCaseExtractedValue].Length) - (extractedValue.Length);
                        // After a match the next '%' starts a new token rather than ending one.
                        valueStartFound = true;
                    }
                    else
                    {
                        // unknown value, this '%' may start the next one
                        valueEndIndex = valueStartIndex;
                    }
                }

                valueStartIndex++;
                if (valueStartIndex >= encodedString.Length)
                {
                    break;
                }
            }
            
            return decodedString.ToString();
        }

        /// <summary>
        /// Decodes the intermediate values from a given encoded string. Each intermediate value will
        /// be replaced with it's real value at host operating system. They are encoded like: %FIVALUE%.
        /// Intermediate values are given by their position at a seperate list
        /// </summary>
        /// <param name="encodedString"> String that includes intermediate values </param>
        /// <param name="valueOffsets"> Offsets of intermediate values </param>
        /// <returns> Decoded string value </returns>
        internal string DecodeString(string encodedString, IList<int> valueOffsets)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("Intermediate value mappings couldn't be created");
            }

            StringBuilder decodedString;

            if (encodedString == null)
            {
                return null;
            }

            // Without offsets nothing is decoded, even if the text contains '%' tokens.
            if (valueOffsets == null || valueOffsets.Count == 0)
            {
                return encodedString;
            }

            decodedString = new StringBuilder(encodedString.Length);

            var startIdx = 0;
            var endIdx = 0;
            var remainderIdx = 0;
            var encodedStringEnd = 0;

            var bytes = Encoding.Unicode.GetBytes(encodedString);

            var valueEnd = valueOffsets[valueOffsets.Count - 1];
            // Text before the first token is copied as-is; byte offsets are halved implicitly by
            // Unicode decoding.
            if (valueOffsets[0] > 0)
                decodedString.Append(System.Text.Encoding.Unicode.GetString(bytes, 0, valueOffsets[0]));

            for (var i = 0; i < valueOffsets.Count; i++)
            {
                var msiValueFound = false;

                startIdx = valueOffsets[i];
                // Only the last offset's segment runs to the end of the string; equal duplicate
                // offsets would end early there.
                if (startIdx == valueEnd)
                    encodedStringEnd = bytes.Length;
                else
                    encodedStringEnd = valueOffsets[i + 1];

                endIdx = 0;
                // Decoding skips the opening '%' (two bytes) and scans UTF-16 code units for the
                // closing one, comparing only the low byte.
                var startByte = startIdx + 2;

                while (startByte < encodedStringEnd)
                {
                    if (bytes[startByte] == '%')
                    {
                        // A closing "%%?%" marks an MSI-path token, which takes eight bytes to
                        // close instead of two.
                        if ((bytes.Length >= startByte + 8) &&
                            (bytes[startByte + 2] == '%') &&
                            (bytes[startByte + 4] == '?') &&
                            (bytes[startByte + 6] == '%'))
                        {
                            msiValueFound = true;
                        }

                        endIdx = startByte;
                        break;
                    }

                    startByte += 2;
                }

                // An offset with no closing '%' before the next offset throws instead of producing
                // a partial string.
                if (endIdx <= 0)
                    throw new ArgumentException("Intermediate values are not properly terminated by '%'", "encodedString");

                if (msiValueFound)
                    remainderIdx = endIdx + 8;
                else
                    remainderIdx = endIdx + 2;

                // Content excludes the leading '%' and the final closing character; for an MSI
                // token it keeps the "%?" inside, matching the MSI table keys.
                var content = new byte[remainderIdx - startIdx - 4];
                Buffer.BlockCopy(bytes, startIdx + 2, content, 0, content.Length);

                var encodeString = System.Text.Encoding.Unicode.GetString(content);

                if (msiValueFound)
                {
                    if (_msiPathValues.ContainsKey(encodeString))
                    {
                        decodedString.Append(_msiPathValues[encodeString]);
                        if (encodedStringEnd > remainderIdx)
                            decodedString.Append(System.Text.Encoding.Unicode.GetString(bytes, remainderIdx, encodedStringEnd - remainderIdx));
                    }
                    else
                    {
                        // An unknown token is copied unchanged along with the text up to the next
                        // offset.
                        if (encodedStringEnd > startIdx)
                            decodedString.Append(System.Text.Encoding.Unicode.GetString(bytes, startIdx, encodedStringEnd - startIdx));
                    }
                }
                else
                {
                    if (_intermediateValues.ContainsKey(encodeString))
                    {
                        decodedString.Append(_intermediateValues[encodeString]);
                        if (encodedStringEnd > remainderIdx)
                            decodedString.Append(System.Text.Encoding.Unicode.GetString(bytes, remainderIdx, encodedStringEnd - remainderIdx));
                    }
                    else
                    {
                        if (encodedStringEnd > startIdx)
                            decodedString.Append(System.Text.Encoding.Unicode.GetString(bytes, startIdx, encodedStringEnd - startIdx));
                    }
                }
            }

            return decodedString.ToString();
        }

        #endregion
    }
}
