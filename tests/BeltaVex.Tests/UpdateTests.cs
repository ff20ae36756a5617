/*
 * Builds a small container with only configuration, logging and the update services, so
 * UpdateService and UpdateBackgroundService run without the rest of the program. The feed comes
 * from the App:UpdateFeedUrl setting. The theory checks that an empty or unusable feed gives no
 * update, no pending state and no UpdateReady event, and that the background service starts and
 * stops without throwing. UpdateRestartArgs is checked on its own for the argument that marks a
 * restart after an update.
 */
using BeltaVex.Services;
using BeltaVex.Services.Update;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BeltaVex.Tests;

public class UpdateTests
{
    private static ServiceProvider Services(string feed)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["App:UpdateFeedUrl"] = feed })
            .Build();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddHostedService<UpdateBackgroundService>();
        return services.BuildServiceProvider();
    }

    [Theory]
    [InlineData("")]                       // 피드 없음
    [InlineData("/tmp/beltavex-no-feed")]  // 피드는 있으나 설치본이 아님
    public async Task Without_a_feed_or_an_installed_copy_there_is_no_update_and_nothing_throws(string feed)
    {
        using var sp = Services(feed);
        var updates = sp.GetRequiredService<IUpdateService>();
        string? ready = null;
        updates.UpdateReady += v => ready = v;

        Assert.Null(await updates.CheckAsync());
        Assert.False(await updates.IsUpdateAvailableAsync());
        Assert.False(await updates.CheckAndDownloadUpdateAsync());
        Assert.False(updates.IsUpdatePending);

        // The hosted service is taken from the IHostedService registrations, as a host would see
        // it, and is started and stopped by hand because no host runs here.
        var background = sp.GetServices<IHostedService>().OfType<UpdateBackgroundService>().Single();
        await background.StartAsync(CancellationToken.None);
        await background.StopAsync(CancellationToken.None);
        Assert.Null(ready);
    }

    [Fact]
    public void Restart_arguments_are_recognised()
    {
        Assert.True(UpdateRestartArgs.IsAfterUpdate(["--after-update"]));
        // The flag counts in any letter case and after other arguments, but a shorter prefix does
        // not.
        Assert.True(UpdateRestartArgs.IsAfterUpdate(["x", "--AFTER-UPDATE"]));
        Assert.False(UpdateRestartArgs.IsAfterUpdate([]));
        Assert.False(UpdateRestartArgs.IsAfterUpdate(["--after"]));
    }
}
