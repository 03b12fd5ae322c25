namespace VALVINEX.Common.ThinAppBuilder.Exceptions
{
    /// <summary>
    /// Carries no inner exception. The failing project folder is kept for logging.
    /// </summary>
    public class ExecutableThinAppException : CommonThinAppExeption
    {

        /// <summary>
        /// A full path to project with error in thinapp.bat (or build.bat) logs. Needed for logging for quality
        /// </summary>
        public string FolderPath { get; private set; }

        public ExecutableThinAppException(string translationId, string folderPath)
            : base(translationId)
        {
            FolderPath = folderPath;
        }
    }
}
