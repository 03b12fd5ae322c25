/*
 * Holds one row of the WiseRelease table in memory and writes it into an MSI database through its
 * handle. The constructor sets the Release key and the starting Attributes; callers fill the
 * remaining properties afterwards. GetString folds the row into one text, and WriteToMSIDB turns
 * each property into a column descriptor and passes the whole list, with the handle, to
 * DataHelper.SetData, whose MSIERROR it returns.
 */
using System;
using BusinessLayer.Common.Constants;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    /// <summary>
    ///     Represents the WiseRelease file record.
    /// </summary>
    internal class WiseReleaseRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Key of the row; WriteToMSIDB stores it as text through its ToString result, so its
        /// string form is what lands in the key column.
        /// </summary>
        public Identifier Release { get; set; }
        /// <summary>
        /// Like the other string properties, this one is passed to SetData exactly as set, null
        /// included.
        /// </summary>
        public string FileName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Stored in a numeric column as the integer value of the enum, not its name.
        /// </summary>
        public WiseReleaseAttributes Attributes { get; set; }
        /// <summary>
        /// Plain text, copied unchanged into the column of the same name.
        /// </summary>
        public string BaseRelease { get; set; }
        public string BaseMedia { get; set; }
        public string BaseLanguage { get; set; }
        /// <summary>
        /// Copied unchanged into the Password column as given, with no change of form before the
        /// write.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The URL and version properties that follow are carried through as text; no format check
        /// is made on them.
        /// </summary>
        public string MsiUrl { get; set; }
        public string InstMsiUrl { get; set; }
        public string InstMsiWUrl { get; set; }
        public string DotNetFXUrl { get; set; }
        public string InstMsiVersion { get; set; }
        public string InstMsiWVersion { get; set; }
        public string DotNetVersion { get; set; }
        public string DotNetFXUpdateUrl { get; set; }
        public string ProjectPath { get; set; }
        public string ProjectName { get; set; }
        public string ThemeType { get; set; }
        public string ReleaseType { get; set; }
        public string InstMsi3Version { get; set; }
        public string InstMsi3Url { get; set; }
        /// <summary>
        /// Written as a plain string column like its neighbours.
        /// </summary>
        public string SvsExcludes { get; set; }
        public string InstMsiVistaVersion { get; set; }
        /// <summary>
        /// Last column in both GetString and the descriptor list.
        /// </summary>
        public string InstMsiVistaUrl { get; set; }

        /// <summary>
        /// Only Release and Attributes are set here; every string property stays null until a
        /// caller assigns it.
        /// </summary>
        public WiseReleaseRecord(Identifier release)
        {
            Release = release;
            // Every new release starts with the Build attribute.
            Attributes = WiseReleaseAttributes.Build;
        }

        /// <summary>
        /// A null string property adds nothing to the result, because string concatenation treats
        /// null as empty; with only the constructor run, the result is just the text of Release.
        /// </summary>
        public override string GetString()
        {
            // Fields are joined with no separator, so different field values can give the same
            // string. Attributes is not part of it.
            return Release + FileName + Description + BaseRelease + BaseMedia + BaseLanguage + Password + MsiUrl + InstMsiUrl + InstMsiWUrl + DotNetFXUrl + InstMsiVersion + InstMsiWVersion + DotNetVersion + DotNetFXUpdateUrl + ProjectPath + ProjectName + ThemeType + ReleaseType + InstMsi3Version + InstMsi3Url + SvsExcludes + InstMsiVistaVersion + InstMsiVistaUrl;
        }

        
        /// <summary>
        /// Builds one SqlConstructor per table column and returns the status from SetData
        /// unchanged, so a failed write shows up only in the returned MSIERROR value.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Each descriptor pairs a column name with its type and text value. Str columns take
            // the property as is; the Num column takes the integer text of Attributes, so an
            // Attributes value of 0 would be written as "0".
            SqlConstructor[] sqlList = new SqlConstructor[]
            {
                new SqlConstructor {Field = ColumnNames.Release, IsKey = true,
                                    Type = DataTypes.Str, Value = Release.ToString()},
                new SqlConstructor {Field = ColumnNames.FileName, IsKey = false,
                                    Type = DataTypes.Str, Value = FileName},
                new SqlConstructor {Field = ColumnNames.Description, IsKey = false,
                                    Type = DataTypes.Str, Value = Description},
                new SqlConstructor {Field = ColumnNames.Attributes, IsKey = false,
                                    Type = DataTypes.Num, Value = ((int) Attributes).ToString()},
                new SqlConstructor {Field = ColumnNames.BaseRelease, IsKey = false,
                                    Type = DataTypes.Str, Value = BaseRelease},
                new SqlConstructor {Field = ColumnNames.BaseMedia, IsKey = false,
                                    Type = DataTypes.Str, Value = BaseMedia},
                new SqlConstructor {Field = ColumnNames.BaseLanguage, IsKey = false,
                                    Type = DataTypes.Str, Value = BaseLanguage},
                new SqlConstructor {Field = ColumnNames.Password, IsKey = false,
                                    Type = DataTypes.Str, Value = Password},
                new SqlConstructor {Field = ColumnNames.MsiUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = MsiUrl},
                new SqlConstructor {Field = ColumnNames.InstMsiUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiUrl},
                new SqlConstructor {Field = ColumnNames.InstMsiWUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiWUrl},
                new SqlConstructor {Field = ColumnNames.DotNetFXUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = DotNetFXUrl},
                new SqlConstructor {Field = ColumnNames.InstMsiVersion, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiVersion},
                new SqlConstructor {Field = ColumnNames.InstMsiWVersion, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiWVersion},
                new SqlConstructor {Field = ColumnNames.DotNetVersion, IsKey = false,
                                    Type = DataTypes.Str, Value = DotNetVersion},
                new SqlConstructor {Field = ColumnNames.DotNetFXUpdateUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = DotNetFXUpdateUrl},
                new SqlConstructor {Field = ColumnNames.ProjectPath, IsKey = false,
                                    Type = DataTypes.Str, Value = ProjectPath},
                new SqlConstructor {Field = ColumnNames.ProjectName, IsKey = false,
                                    Type = DataTypes.Str, Value = ProjectName},
                new SqlConstructor {Field = ColumnNames.ThemeType, IsKey = false,
                                    Type = DataTypes.Str, Value = ThemeType},
                new SqlConstructor {Field = ColumnNames.ReleaseType, IsKey = false,
                                    Type = DataTypes.Str, Value = ReleaseType},
                new SqlConstructor {Field = ColumnNames.InstMsi3Version, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsi3Version},
                new SqlConstructor {Field = ColumnNames.InstMsi3Url, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsi3Url},
                new SqlConstructor {Field = ColumnNames.SvsExcludes, IsKey = false,
                                    Type = DataTypes.Str, Value = SvsExcludes},
                new SqlConstructor {Field = ColumnNames.InstMsiVistaVersion, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiVistaVersion},
                new SqlConstructor {Field = ColumnNames.InstMsiVistaUrl, IsKey = false,
                                    Type = DataTypes.Str, Value = InstMsiVistaUrl}
            };

            // Release is the only key column. This is the only call here that passes the extra
            // true argument to SetData.
            return DataHelper.SetData(hDatabase, TableNames.WiseRelease, sqlList, true);
        }
    }
}
