/*
 * Starts the StubServer web app once per test class and exposes its services and address. Port 0
 * lets the system pick a free port, which is read back after start from IServerAddressesFeature.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using StubServer;
using Xunit;

namespace BeltaVex.Tests;

/// <summary>Hosts stubs/StubServer in-process on a free loopback port.</summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    /// <summary>The server's address, ending in '/'.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        App = StubHost.Build(["--urls", "http://127.0.0.1:0"]);
        await App.StartAsync();
        var addresses = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
        // Ends in exactly one slash, so relative request paths such as app/auth/login resolve
        // under the address.
        BaseUrl = addresses.Addresses.First().TrimEnd('/') + "/";
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}
