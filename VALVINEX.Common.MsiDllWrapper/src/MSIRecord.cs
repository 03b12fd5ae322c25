/*
 * Copies one native record into a dictionary keyed by column name. Each field is read as a string
 * or an integer, according to its column description, and wrapped in an IMSIValue. Field indexes
 * follow the order of the keys in the column dictionary, so that order must match the column order
 * of the record.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALVINEX.Common.MsiDllWrapper
{
    public class MSIRecord : Dictionary<string, IMSIValue>
    {
        public MSIRecord(IntPtr hRecord, Dictionary<string, MSIColumnInfo> fields)
        {
            // A zero handle gives an empty dictionary instead of an error.
            if (hRecord != IntPtr.Zero)
            {
                uint fieldIndex = 0;
                foreach (var fieldName in fields.Keys)
                {
                    // Native fields are numbered from 1, so the counter is raised before use and
                    // the first key reads field 1.
                    fieldIndex++;
                    var colType = fields[fieldName].Type;
                    switch (colType)
                    {
                        case MSIColumnInfo.ColumnType.String:
                        case MSIColumnInfo.ColumnType.StringLocalizable:
                            {
                                this[fieldName] = new MSIValueString(ReadString(hRecord, fieldIndex), fields[fieldName]);
                                break;
                            }
                        case MSIColumnInfo.ColumnType.Integer:
                            {
                                // A null integer comes back as MSI_NULL_INTEGER and is stored as
                                // null.
                                var data = MSIAPI.MsiRecordGetInteger(hRecord, fieldIndex);
                                this[fieldName] = new MSIValueInt(data == MSIAPI.MSI_NULL_INTEGER ? (int?)null : data, fields[fieldName]);
                                break;
                            }
                        // Binary and Undefined columns get a null entry: the key exists but holds
                        // no value object.
                        default:
                            {
                                this[fieldName] = null;
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the string in two calls. The first call passes no buffer and size 0, and returns
        /// the length without the terminator. The second call fills a buffer one larger, so a
        /// 5-character value gives size 5, then 6. A null field or a failed call returns null.
        /// </summary>
        private string ReadString(IntPtr recordHandle, uint field)
        {
            if (MSIAPI.MsiRecordIsNull(recordHandle, field)) return null; // null value

            uint size = 0;
            if (MSIAPI.MsiRecordGetString(recordHandle, field, null, ref size) != MSIERROR.ERROR_SUCCESS) return null; // error

            size++; // add 1 char for the null terminator
            var buffer = new StringBuilder((int)size);
            return MSIAPI.MsiRecordGetString(recordHandle, field, buffer, ref size) != MSIERROR.ERROR_SUCCESS ? null : buffer.ToString();
        }  
    }
}
