using System;

namespace BusinessLayer.Tables.Exceptions
{
	/// <summary>
	/// An exception that is thrown when there is an problem with loading a diff file.
	/// </summary>
	public class DiffFileNotLoadedException : Exception
	{
		/// <summary>
		/// Creates an exception.
		/// </summary>
		public DiffFileNotLoadedException()
		{
		}

		/// <summary>
		/// Creates an exception with diff file path.
		/// </summary>
		/// <param name="diffFileName">Diff file path.</param>
		public DiffFileNotLoadedException(string diffFileName)
		{
			// This constructor sets no message, so only DiffFileName identifies the failing file.
			DiffFileName = diffFileName;
		}

		/// <summary>
		/// Creates an exception with diff file path.
		/// </summary>
		/// <param name="diffFileName">Diff file path.</param>
		/// <param name="message">A message string.</param>
		/// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
		public DiffFileNotLoadedException(string diffFileName, string message, Exception innerException)
			: base(message, innerException)
		{
			DiffFileName = diffFileName;
		}

		/// <summary>
		/// Holds the path passed to the constructor; it stays null when the parameterless
		/// constructor is used.
		/// </summary>
		public string DiffFileName { get; set; }
	}
}
