/*
 * Checks that turning on detailed logging before anything is written lets a debug line reach the
 * log text the service returns.
 */
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

[Collection("AppData")]
public class LogServiceTests
{
    [Fact]
    public void Detailed_logging_switched_on_before_the_log_is_opened_writes_debug_lines()
    {
        var log = new LogService();
        var line = "probe " + Guid.NewGuid().ToString("N");

        log.SetLoggingEnabled(true);
        log.Debug(line);

        Assert.Contains(line, log.GetLogSnippet());
        log.Shutdown();
    }
}
