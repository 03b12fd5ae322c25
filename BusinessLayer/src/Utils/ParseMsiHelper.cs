using MsiDataModel;
using System;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Placeholder utility tools to handle some selected lower level MSI issues
    /// </summary>
    public static class ParseMsiHelper
    {
        /// <summary>
        /// Get an MSI table row cell value as int.
        /// </summary>
        /// <param name="row">MSI table row</param>
        /// <param name="column">Current cell</param>
        /// <returns>Cell value as int</returns>
        public static int GetInteger(this MsiRow row, MsiColumn column)
        {
            if (column.DataType.Type == typeof(int))
            {
                // The cell is unboxed to its exact stored type, so the column's declared type has
                // to match the boxed value.
                return (int)row[column];
            }
            else if (column.DataType.Type == typeof(short))
            {
                // A short value is widened to int without loss.
                return (short)row[column];
            }
            else
            {
                throw new System.ArgumentException("Item has a wrong type. Should be int or short.");
            }
        }

        /// <summary>
        /// Get an MSI table row cell value as System.Nullable&lt;int&gt;.
        /// </summary>
        /// <param name="row">MSI table row</param>
        /// <param name="column">Current cell</param>
        /// <returns>Cell value as System.Nullable&lt;int&gt;</returns>
        public static int? GetNullableInteger(this MsiRow row, MsiColumn column)
        {
            // Only optional columns may return null. For required columns, a null cell makes the
            // cast throw.
            if (!column.DataType.IsRequired)
            {
                // the cell may be null
                if (column.DataType.Type == typeof(int))
                {
                    return row[column] as int?;
                }
                else if (column.DataType.Type == typeof(short))
                {
                    // The 'as' operator gives null for a null cell, and the short? result is
                    // widened to int?.
                    return row[column] as short?;
                }
            }
            else
            {
                // the cell can NOT be null
                if (column.DataType.Type == typeof(int))
                {
                    return (int)row[column];
                }
                else if (column.DataType.Type == typeof(short))
                {
                    return (short)row[column];
                }
            }
            throw new System.ArgumentException("Item has a wrong type. Should be int or short or nullable equivalent.");
        }
    }
}
