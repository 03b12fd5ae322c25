using System;

namespace VALVINEX.Common.ThinAppBuilder.Core {
	/// <summary>
	/// Carries a status message and, optionally, the current progress status.
	/// </summary>
	public sealed class StatusEventArgs : System.EventArgs
	{
        /// <summary>
        /// Creates event data that carries only a message.
        /// </summary>
        /// <param name="message">Message to be passed</param>
        public StatusEventArgs(string message)
		{
			// The message is stored as given; null is not rejected.
			this.Message = message;
		}

        /// <summary>
        /// Creates event data that carries both a message and a progress status.
        /// </summary>
        /// <param name="message">Message to be passed</param>
        /// <param name="progressStatus">Current progress status of the task</param>
        public StatusEventArgs(string message, BuildStatus progressStatus)
        {
            this.Message = message;
            this.ProgressStatus = progressStatus;
        }

        public string Message { get; private set; }

        /// <summary>
        /// Left at default(BuildStatus) by the message-only constructor, so handlers cannot tell an
        /// unset status from one passed with that value.
        /// </summary>
        public BuildStatus ProgressStatus { get; private set; }
    }
}
