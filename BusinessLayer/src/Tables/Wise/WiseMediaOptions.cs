/*
 * Holds option, value and type rows for the WiseMediaOptions table, and adds them only for Wsi
 * packages.
 */
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Tables.Core;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    internal class WiseMediaOptions : IdentifierTable<WiseMediaOptionsRecord>
    {
        public override string TableName
        {
            get
            {
                return "WiseMediaOptions";
            }
        }

        /// <summary>
        /// For other package types it returns Identifier.NULL and adds nothing. Options longer than
        /// 70 characters are cut to their first 70, so a 75-character option keeps 70. The key
        /// built from the option is the row key and the Option column, and it is returned.
        /// </summary>
        public Identifier AddRecord(string option, string value, short type)
        {
            if (DB.PackageType != PackageType.Wsi)
            {
                return Identifier.NULL;
            }

            if (option.Length > 70)
            {
                option = option.Substring(0, 70);
            }

            var uniqueKey = NewUniqueKey(option);
            this[uniqueKey] = new WiseMediaOptionsRecord(uniqueKey, value, type);
            return uniqueKey;
        }
    }
}
