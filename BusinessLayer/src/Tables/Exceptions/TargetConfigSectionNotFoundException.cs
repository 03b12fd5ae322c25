using System;

namespace BusinessLayer.Tables.Exceptions
{
    /// <summary>
    /// TargetConfigSectionNotFound exception
    /// </summary>
    public class TargetConfigSectionNotFoundException : Exception
    {
        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public TargetConfigSectionNotFoundException()
            : base()
        { }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="diffFileName">string DiffFileName</param>
        public TargetConfigSectionNotFoundException(string diffFileName)
            : base()
        {
            DiffFileName = diffFileName;
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="diffFileName">string DiffFileName</param>
        /// <param name="message">string Message</param>
        /// <param name="innerException">Exception InnerException</param>
        public TargetConfigSectionNotFoundException(string diffFileName, string message, Exception innerException)
            : base(message, innerException)
        {
            DiffFileName = diffFileName;
        }

        /// <summary>
        /// DiffFileName
        /// </summary>
        public string DiffFileName { get; set; }
    }
}
