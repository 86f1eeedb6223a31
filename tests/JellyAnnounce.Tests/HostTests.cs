/*
 * Checks the plugin's effect on the host: its script and stylesheet tags in the data folder's
 * index.html, their removal on uninstall, its anonymous web files and its configuration round
 * trip. A restart is simulated by a second host started on the same data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace JellyAnnounce.Tests;

/// <summary>What the plugin does in the host: the index.html patch, its page and its configuration.</summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// The host answers 404 on this path unless the guid equals the plugin's Id.
    /// </summary>
    private const string PluginPath = "/Plugins/fa1b2c3d-e4f5-6789-abcd-ef0123456789";

    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// This is the copy in the host's data folder, which the plugin patches, not the one shipped
    /// with the build.
    /// </summary>
    private string IndexHtml => File.ReadAllText(Path.Combine(_host.DataDir, "web", "index.html"));

    /// <summary>
    /// Splitting on the part gives one more piece than there are matches. For example,
    /// "a&lt;x&gt;b&lt;x&gt;" splits into three pieces, giving 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void Start_TagsIndexHtmlOnce_AndARestartAddsNone()
    {
        Assert.Equal(1, Count(IndexHtml, "<script plugin=\"JellyAnnounce\" src=\"/JellyAnnounce/jellyannounce.js\" defer></script>"));
        Assert.Equal(1, Count(IndexHtml, "<link plugin=\"JellyAnnounce\" rel=\"stylesheet\" href=\"/JellyAnnounce/jellyannounce.css\">"));

        // The second host finds its tags already present, so the count stays at two: one script,
        // one link.
        using var restarted = _host.Start();

        Assert.Equal(2, Count(IndexHtml, "plugin=\"JellyAnnounce\""));
    }

    [Fact]
    public async Task Uninstall_DropsTheTagsAndLeavesTheRestOfIndexHtml()
    {
        var response = await _host.As("admin").DeleteAsync(PluginPath);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        // The host copies the shipped index.html only where none exists, so after uninstall the
        // file must equal that original exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "web", "index.html")), IndexHtml);

        // A minified page has its content on the line of </body>.
        const string minified = "<html><body><div id=\"app\">Loading</div></body></html>";
        // This file now exists, so the restarted host keeps it instead of copying the shipped one.
        File.WriteAllText(Path.Combine(_host.DataDir, "web", "index.html"), minified);
        using var restarted = _host.Start();
        Assert.Contains("plugin=\"JellyAnnounce\"", IndexHtml);

        await _host.As("admin").DeleteAsync(PluginPath);

        Assert.Equal(minified, IndexHtml);
    }

    [Theory]
    [InlineData("/JellyAnnounce/jellyannounce.js", "application/javascript", "notifications/")]
    [InlineData("/JellyAnnounce/jellyannounce.css", "text/css", ".jellyannounce-banner")]
    [InlineData("/web/ConfigurationPage?name=JellyAnnounceConfig", "text/html", "data-role=\"page\"")]
    public async Task WebFiles_AreServedAnonymously(string url, string contentType, string content)
    {
        var response = await _host.As(null).GetAsync(url);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(contentType, response.Content.Headers.ContentType!.MediaType);
        Assert.Contains(content, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PollInterval_SavedByTheAdmin_IsReadByAnyUser()
    {
        var admin = _host.As("admin");

        // The body names only PollIntervalSeconds. The host reads it with web defaults, which
        // match names case-insensitively.
        var saved = await admin.PostAsJsonAsync(PluginPath + "/Configuration", new { PollIntervalSeconds = 42 });
        var config = await admin.GetFromJsonAsync<JsonElement>(PluginPath + "/Configuration");
        var forAlice = await _host.As("alice").GetFromJsonAsync<JsonElement>("/JellyAnnounce/config");

        Assert.True(saved.IsSuccessStatusCode);
        Assert.Equal(42, config.GetProperty("PollIntervalSeconds").GetInt32());
        // The plugin's own config route returns the camel-case name, unlike the host's
        // configuration route.
        Assert.Equal(42, forAlice.GetProperty("pollIntervalSeconds").GetInt32());
        // Any signed-in user can read the interval, but the raw configuration needs the
        // Administrator role.
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.As("alice").GetAsync(PluginPath + "/Configuration")).StatusCode);
    }
}
