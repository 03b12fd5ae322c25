using System.Linq;

namespace VALVINEX.Common.MsiDllWrapper
{
    #region METHODS

    // MSI view flags
    #region VIEW ENUMS
    // reference http://msdn.microsoft.com/en-us/library/windows/desktop/aa371974(v=vs.85).aspx
    // MSICOLINFO
    public enum MSICOLINFO
    {
        /// <summary>
        /// Selects whether MsiViewGetColumnInfo returns the column names or the column type
        /// strings.
        /// </summary>
        MSICOLINFO_NAMES = 0,
        MSICOLINFO_TYPES = 1
    }

    // MSIMODIFY
    public enum MSIMODIFY
    {
        /// <summary>
        /// Refreshes the record and positions on the matching row.
        /// </summary>
        MSIMODIFY_SEEK = -1,    
        /// <summary>
        /// Refreshes the record data from the database.
        /// </summary>
        MSIMODIFY_REFRESH = 0,    
        /// <summary>
        /// Inserts a new record.
        /// </summary>
        MSIMODIFY_INSERT = 1,    
        /// <summary>
        /// Updates an existing record.
        /// </summary>
        MSIMODIFY_UPDATE = 2,    
        /// <summary>
        /// Removes an existing record.
        /// </summary>
        MSIMODIFY_DELETE = 6,    
        /// <summary>
        /// Inserts a temporary record.
        /// </summary>
        MSIMODIFY_INSERT_TEMPORARY = 7,    
        /// <summary>
        /// Validates a record.
        /// </summary>
        MSIMODIFY_VALIDATE = 8,    
        /// <summary>
        /// Validates a new record.
        /// </summary>
        MSIMODIFY_VALIDATE_NEW = 9,    
        /// <summary>
        /// Validates the fields of a record.
        /// </summary>
        MSIMODIFY_VALIDATE_FIELD = 10,    
        /// <summary>
        /// Validates a record prior to its deletion.
        /// </summary>
        MSIMODIFY_VALIDATE_DELETE = 11        
    }
    #endregion VIEW ENUMS

    #endregion METHODS   
}
