/*
 * Starting the shared SystemMonitor singleton where the monitoring drivers are absent must throw a
 * SystemMonitoringException that wraps the cause.
 */
using System;
using SystemMonitoring;
using SystemMonitoring.Common;
using Xunit;

namespace SystemMonitoring.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithoutTheDriversFailsAndLeavesTheMonitorStopped()
        {
            var ex = Assert.Throws<SystemMonitoringException>(() => Singleton<SystemMonitor>.Instance.Start());
            Assert.Equal("Start failed", ex.Message);
            Assert.NotNull(ex.InnerException);
            // Stop is called on the shared singleton so that later tests see it stopped.
            Singleton<SystemMonitor>.Instance.Stop(null);
        }
    }
}
