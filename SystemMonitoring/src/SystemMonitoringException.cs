using System;

namespace SystemMonitoring
{
    /// <summary>
    /// A failure of the system monitoring (drivers, services, queue).
    /// </summary>
    public class SystemMonitoringException : Exception
    {
        public SystemMonitoringException(string message) : base(message)
        {
        }

        public SystemMonitoringException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
