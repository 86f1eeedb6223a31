using System;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// Plugin.Instance is static, so the hosts of two tests must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyAnnounce.Tests;

/// <summary>The stand-in Jellyfin host with the plugin loaded, on a data folder of its own.</summary>
public sealed class TestHost : IDisposable
{
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "jellyannounce-tests", Guid.NewGuid().ToString("N"));

    private readonly WebApplicationFactory<Program> _factory;

    public TestHost() => _factory = Start();

    /// <summary>Starts another host on the same data folder, as a restart of the server.</summary>
    public WebApplicationFactory<Program> Start()
    {
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("data", DataDir));
        _ = factory.Server;
        return factory;
    }

    /// <summary>A client signed in as the named user, as the web client signs in; null for none.</summary>
    public HttpClient As(string? user)
    {
        var client = _factory.CreateClient();
        if (user is not null)
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
                $"MediaBrowser Client=\"tests\", Device=\"tests\", DeviceId=\"tests\", Version=\"1\", Token=\"{user}\"");
        return client;
    }

    public void Dispose()
    {
        _factory.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
