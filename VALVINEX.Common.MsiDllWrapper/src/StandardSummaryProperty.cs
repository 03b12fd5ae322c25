namespace VALVINEX.Common.MsiDllWrapper
{
    /// <summary>
    /// Specifies the standard summary properties for setting and getting summary information
    /// </summary>
    public enum StandardSummaryProperty
    {
        /// <summary>
        /// The code page of the SummaryInformation Stream.
        /// </summary>
        PID_CODEPAGE = 0x01,
        /// <summary>
        /// The title.
        /// </summary>
        PID_TITLE = 0x02,
        /// <summary>
        /// The subject.
        /// </summary>
        PID_SUBJECT = 0x03,
        /// <summary>
        /// The author.
        /// </summary>
        PID_AUTHOR = 0x04,
        /// <summary>
        /// The keywords.
        /// </summary>
        PID_KEYWORDS = 0x05,
        /// <summary>
        /// The comments.
        /// </summary>
        PID_COMMENTS = 0x06,

        /// <summary>
        /// Installer property used as a data type.
        /// </summary>
        PID_TEMPLATE = 0x07, //Used by MSI as: type[,editions]
        /// <summary>
        /// Installer property used as a SchemaCLSID.
        /// </summary>
        PID_LASTAUTHOR = 0x08, //Used by MSI as: SchemaCLSID
        /// <summary>
        /// Installer property used as a Summary GUID.
        /// </summary>
        PID_REVNUMBER = 0x09, //Used by MSI as: Summary GUID
        /// <summary>
        /// The edit time.
        /// </summary>
        PID_EDITTIME = 0x0a,
        /// <summary>
        /// The last printed.
        /// </summary>
        PID_LASTPRINTED = 0x0b,
        /// <summary>
        /// Installer property used as a lastSave time stamp.
        /// </summary>
        PID_CREATE_DTM = 0x0c, //Used by MSI as: lastSave time stamp
        /// <summary>
        /// Installer property used as a last save DTM.
        /// </summary>
        PID_LASTSAVE_DTM = 0x0d, //Used by MSI as: last save DTM
        /// <summary>
        /// The page count.
        /// </summary>
        PID_PAGECOUNT = 0x0e,
        /// <summary>
        /// The word count.
        /// </summary>
        PID_WORDCOUNT = 0x0f,

        /// <summary>
        /// Installer property used as a Summary character count property.
        /// </summary>
        PID_CHARCOUNT = 0x10, //Used by MSI as: Character count
        /// <summary>
        /// The thumbnail.
        /// </summary>
        PID_THUMBNAIL = 0x11,
        /// <summary>
        /// The name of creator application for the package. This property is not written by the Windows Installer.
        /// </summary>
        PID_APPNAME = 0x12,

        /// <summary>
        /// Installer property used as a Summary source and txt/fieldSep.
        /// </summary>
        PID_MSISOURCE = 0x13,
        /// <summary>
        /// The value of this property can be used as a control mask for the Windows Installer file versioning rules.
        /// </summary>
        PID_MSIRESTRICT = 0x14,
    }
}
