namespace VALVINEX.Common.MsiDllWrapper
{
    /// <summary>
    /// Negative values are error or status results from calls that return InstallState, not states
    /// of a component.
    /// </summary>
    public enum InstallState
    {
        NotUsed = -7,  // component disabled
        BadConfig = -6,  // configuration data corrupt
        Incomplete = -5,  // installation suspended or in progress
        SourceAbsent = -4,  // run from source, source is unavailable
        MoreData = -3,  // return buffer overflow
        InvalidArg = -2,  // invalid function argument
        Unknown = -1,  // unrecognized product or feature
        Broken = 0,  // broken
        Advertised = 1,  // advertised feature 
        /// <summary>
        /// Has the same value as Advertised, so converting 1 back to a name can give either name.
        /// </summary>
        Removed = Advertised,  // component being removed (action state, not settable)
        Absent = 2,  // uninstalled (or action state absent but clients remain)
        Local = 3,  // installed on local drive
        Source = 4,  // run from source, CD or net
        Default = 5,  // use default, local or source
    }    
}
