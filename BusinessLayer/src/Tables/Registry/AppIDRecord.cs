/*
 * Holds one row of the AppId table as settable properties and turns it into what the MSI database
 * layer writes. The constructor rejects a null identifier and copies every argument into its
 * property. GetString joins the text columns into one string. WriteToMSIDB builds a column
 * descriptor for each of seven columns, with AppId as the only key, and passes them to
 * DataHelper.SetData. The package type picks the SetData call, and only the transform call also
 * gets PersistAction.
 */
using System;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System.Globalization;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// One AppId table row; AppId is the key column, and __AppId is the identifier it is stored
    /// under.
    /// </summary>
    internal class AppIDRecord : RecordBase, IRecord
    {
        public AppIDRecord(
                     Identifier ___AppId,
                     string _AppId,
                     Formatted _RemoteServerName,
                     string _LocalService,
                     string _ServiceParameters,
                     string _DllSurrogate,
                     int _ActivateAtStorage,
                     int _RunAsInteractiveUser
            )
        {
            // Only the identifier is checked; the AppId column, marked not nullable, is not
            // checked here.
            if (___AppId == null) throw new ArgumentNullException("___AppId");

            __AppId = ___AppId;
            AppId = _AppId;
            RemoteServerName = _RemoteServerName;
            LocalService = _LocalService;
            ServiceParameters = _ServiceParameters;
            DllSurrogate = _DllSurrogate;
            ActivateAtStorage = _ActivateAtStorage;
            RunAsInteractiveUser = _RunAsInteractiveUser;
        }

        /// <summary>
        /// Unlike AppId, this identifier is not written as a column by WriteToMSIDB and takes no
        /// part in GetString.
        /// </summary>
        [NotNullable]
        public Identifier __AppId { get; set; }

        #region PrimaryKeys
        [NotNullable]
        public string AppId { get; set; }
        #endregion PrimaryKeys

        #region Values
        public Formatted RemoteServerName { get; set; }
        public string LocalService { get; set; }
        public string ServiceParameters { get; set; }
        public string DllSurrogate { get; set; }
        /// <summary>
        /// Both integer columns are written as Num through the invariant culture, so 1 becomes "1"
        /// whatever the current locale is.
        /// </summary>
        public int ActivateAtStorage { get; set; }
        public int RunAsInteractiveUser { get; set; }
        #endregion Values

        /// <summary>
        /// For example, AppId "A", a null RemoteServerName, LocalService "Svc" and null remaining
        /// strings give "ASvc". The two integer columns are left out, so rows that differ only in
        /// those columns give the same string.
        /// </summary>
        public override string GetString()
        {
            // Null values other than RemoteServerName add nothing to the concatenation, since
            // string concatenation treats null as empty.
            return AppId + ((RemoteServerName == null) ? string.Empty : RemoteServerName.ToString()) +
                LocalService + ServiceParameters + DllSurrogate;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Only a null RemoteServerName is turned into an empty string here; the other string
            // columns are passed on as they are, and may be null.
            SqlConstructor[] constructor = new SqlConstructor[]
			{
				new SqlConstructor {Field = "AppId", IsKey=true, Type="Str", Value=AppId},

				new SqlConstructor {Field="RemoteServerName", IsKey=false, Type="Str", Value=(RemoteServerName != null) ? RemoteServerName.ToString() : string.Empty},
                new SqlConstructor {Field="LocalService", IsKey=false, Type="Str", Value=LocalService},
				new SqlConstructor {Field="ServiceParameters", IsKey=false, Type="Str", Value=ServiceParameters},
                new SqlConstructor {Field="DllSurrogate", IsKey=false, Type="Str", Value=DllSurrogate},
                new SqlConstructor {Field="ActivateAtStorage", IsKey=false, Type="Num", Value = ActivateAtStorage.ToString(CultureInfo.InvariantCulture)},
                new SqlConstructor {Field="RunAsInteractiveUser", IsKey=false, Type="Num", Value = RunAsInteractiveUser.ToString(CultureInfo.InvariantCulture)}
			};

            // The plain-package call quotes the table name in backticks, the transform call does
            // not.
            return (DB.PackageType == PackageType.Mst) ?
                DataHelper.SetData(hDatabase, "AppId", constructor, PersistAction) :
                DataHelper.SetData(hDatabase, "`AppId`", constructor);
        }
    }
}
