namespace BusinessLayer.Common
{
    /// <summary>
    /// Names of the registry roots as the capture model writes them.
    /// </summary>
    public static class GeneralConstants
    {
        public const string HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";
        public const string HKEY_CURRENT_USER = "HKEY_CURRENT_USER";
        public const string HKEY_USERS = "HKEY_USERS";
        public const string HKEY_CURRENT_USER_Classes = HKEY_CURRENT_USER + @"\Software\Classes";
    }
}
