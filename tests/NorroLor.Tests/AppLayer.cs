/*
 * Builds a dependency-injection container holding the app's core services as singletons and offers
 * a polling wait for asynchronous conditions. Because each type is registered once as a singleton,
 * services resolved from one provider that depend on each other share the same instances.
 */
using Microsoft.Extensions.DependencyInjection;
using NorroLor.Services;

namespace NorroLor.Tests;

/// <summary>The app's services joined as App.ConfigureServices joins them (the non-WPF part).</summary>
internal static class AppLayer
{
    public static ServiceProvider Build() => new ServiceCollection()
        .AddSingleton<LogService>()
        .AddSingleton<EncryptionService>()
        .AddSingleton<SettingsService>()
        .AddSingleton<FeatureGateService>()
        .AddSingleton<SIPService>()
        .AddSingleton<LicenseService>()
        .AddSingleton<UsageStatsService>()
        .AddSingleton<ProvisioningService>()
        .AddSingleton<PresenceService>()
        .AddSingleton<FeedbackService>()
        .BuildServiceProvider();

    /// <summary>Waits until the condition holds; fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // The deadline is checked only after the condition has failed, so a condition that
            // already holds returns at once even with a timeout of zero.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(20);
        }
    }
}
