/*
 * Drives the announcement routes over HTTP through TestHost, where each test gets a fresh host and
 * data folder, so every test starts with no announcements. A client from As carries the user's
 * name as its MediaBrowser token: admin holds the Administrator role, while alice and bob are
 * plain users. The helpers send as admin, read one user's pending titles, list everything and look
 * up ids. Tests then check who sees what after sending, dismissing, deactivating and deleting, and
 * which status codes the rules give.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace JellyAnnounce.Tests;

/// <summary>The announcement jobs through JellyAnnounceApiController, as admin, alice and bob.</summary>
public sealed class ApiTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every message is the title plus " text", so it is never blank. The parsed reply is returned
    /// so a test can read the new announcement's Id.
    /// </summary>
    private async Task<JsonElement> Send(string title, string targetType = "all", params string[] userIds)
    {
        var response = await _host.As("admin").PostAsJsonAsync("/JellyAnnounce/notifications",
            new { title, message = title + " text", targetType, userIds });
        // A refused send throws here instead of letting a later assertion fail for an unrelated
        // reason.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Only titles are kept, in the order the route returns them, so tests can compare whole
    /// arrays.
    /// </summary>
    private async Task<string[]> Pending(string user) =>
        (await _host.As(user).GetFromJsonAsync<JsonElement>("/JellyAnnounce/pending"))
            .EnumerateArray().Select(n => n.GetProperty("Title").GetString()!).ToArray();

    private async Task<JsonElement> List() =>
        await _host.As("admin").GetFromJsonAsync<JsonElement>("/JellyAnnounce/notifications");

    /// <summary>
    /// The id is taken from the users route as the plugin reports it. It is not rebuilt from the
    /// MD5 of the name that the host uses.
    /// </summary>
    private async Task<string> UserId(string name) =>
        (await _host.As("admin").GetFromJsonAsync<JsonElement>("/JellyAnnounce/users")).EnumerateArray()
            .Single(u => u.GetProperty("username").GetString() == name).GetProperty("userId").GetString()!;

    // ── Jobs ──────────────────────────────────────────────────────────────────

    [Fact]
    public async Task SendToAllAndToAliceAlone_EachReachesItsUsers()
    {
        await Send("Everyone");
        await Send("Alice only", "specific", await UserId("alice"));

        // Alice gets both announcements in the order they were sent, and bob gets only the one
        // sent to all.
        Assert.Equal(new[] { "Everyone", "Alice only" }, await Pending("alice"));
        Assert.Equal(new[] { "Everyone" }, await Pending("bob"));
    }

    [Fact]
    public async Task List_ShowsSenderNameAndDismissCount()
    {
        var sent = await Send("Everyone");
        // A dismissal by bob, who is not the sender, is what makes the count 1.
        await _host.As("bob").PostAsync($"/JellyAnnounce/notifications/{sent.GetProperty("Id")}/dismiss", null);

        var listed = (await List()).EnumerateArray().Single();
        Assert.Equal("admin", listed.GetProperty("CreatedByUsername").GetString());
        Assert.Equal(1, listed.GetProperty("DismissCount").GetInt32());
    }

    [Fact]
    public async Task Delete_RemovesTheAnnouncement()
    {
        var id = (await Send("Everyone")).GetProperty("Id");

        var response = await _host.As("admin").DeleteAsync($"/JellyAnnounce/notifications/{id}");

        // Delete answers 200, not 204. The announcement also leaves the admin list and bob's
        // pending banner.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(0, (await List()).GetArrayLength());
        Assert.Empty(await Pending("bob"));
    }

    [Fact]
    public async Task DeactivateAndReactivate_HideAndShowTheBanner()
    {
        var url = $"/JellyAnnounce/notifications/{(await Send("Everyone")).GetProperty("Id")}/active";
        var admin = _host.As("admin");

        // Deactivating keeps the announcement in the list, with IsActive false, but takes it off
        // every pending list until it is reactivated.
        await admin.PatchAsJsonAsync(url, new { isActive = false });
        Assert.Empty(await Pending("bob"));
        Assert.False((await List())[0].GetProperty("IsActive").GetBoolean());

        await admin.PatchAsJsonAsync(url, new { isActive = true });
        Assert.Equal(new[] { "Everyone" }, await Pending("bob"));
    }

    [Fact]
    public async Task Dismiss_HidesItForThatUserAndListsThemAsDismisser()
    {
        var id = (await Send("Everyone")).GetProperty("Id");

        // The dismissal is per user: alice stops seeing it, bob still does.
        await _host.As("alice").PostAsync($"/JellyAnnounce/notifications/{id}/dismiss", null);

        Assert.Empty(await Pending("alice"));
        Assert.Equal(new[] { "Everyone" }, await Pending("bob"));
        var dismissals = await _host.As("admin").GetFromJsonAsync<JsonElement>($"/JellyAnnounce/notifications/{id}/dismissals");
        var alice = dismissals.EnumerateArray().Single();
        Assert.Equal("alice", alice.GetProperty("username").GetString());
        // The dismisser's id must equal the one the users route gives for the same name.
        Assert.Equal(await UserId("alice"), alice.GetProperty("userId").GetString());
    }

    [Fact]
    public async Task Users_ListsEveryUserByNameWithNFormIds()
    {
        var users = await _host.As("admin").GetFromJsonAsync<JsonElement>("/JellyAnnounce/users");

        Assert.Equal(new[] { "admin", "alice", "bob" }, users.EnumerateArray().Select(u => u.GetProperty("username").GetString()));
        // Ids are in the 32-character lower-case hex form that Guid.ToString("N") writes, with no
        // dashes.
        Assert.All(users.EnumerateArray(), u => Assert.Matches("^[0-9a-f]{32}$", u.GetProperty("userId").GetString()));
    }

    // ── Rules ─────────────────────────────────────────────────────────────────

    [Fact]
    public async Task AdminRoutes_RefuseOtherUsers_AndClientRoutesRefuseTheSignedOut()
    {
        var alice = _host.As("alice");
        // Alice is signed in but lacks the Administrator role, so admin routes answer 403 rather
        // than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await alice.GetAsync("/JellyAnnounce/notifications")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await alice.GetAsync("/JellyAnnounce/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await alice.PostAsJsonAsync("/JellyAnnounce/notifications", new { title = "t", message = "m" })).StatusCode);

        // With no Authorization header the handler gives no result, so protected routes challenge
        // with 401.
        var signedOut = _host.As(null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await signedOut.GetAsync("/JellyAnnounce/pending")).StatusCode);
        // Id 1 may not exist, but authentication fails before the action runs, so the answer is
        // 401, not 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await signedOut.PostAsync("/JellyAnnounce/notifications/1/dismiss", null)).StatusCode);
    }

    [Fact]
    public async Task Create_RefusesAnEmptyMessage_AndSpecificWithoutUsers()
    {
        var admin = _host.As("admin");

        // A message of only spaces counts as empty.
        var empty = await admin.PostAsJsonAsync("/JellyAnnounce/notifications", new { title = "t", message = "  " });
        // "specific" without userIds is refused, and nothing is stored for either request.
        var noUsers = await admin.PostAsJsonAsync("/JellyAnnounce/notifications", new { title = "t", message = "m", targetType = "specific" });

        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noUsers.StatusCode);
        Assert.Equal(0, (await List()).GetArrayLength());
    }

    [Fact]
    public async Task UnknownId_IsNotFound()
    {
        var admin = _host.As("admin");

        // No announcement was sent in this fresh host, so 99 names nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/JellyAnnounce/notifications/99")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound,
            (await admin.PatchAsJsonAsync("/JellyAnnounce/notifications/99/active", new { isActive = false })).StatusCode);
    }

    [Fact]
    public async Task AdminPrefixedRoutes_RequireElevation()
    {
        // The Admin-prefixed routes follow the same split as the others: 403 for a plain user, 401
        // for no user.
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.As("alice").GetAsync("/JellyAnnounce/Admin/Notifications")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.As(null).GetAsync("/JellyAnnounce/Admin/Users")).StatusCode);
    }

    [Fact]
    public async Task AdminPrefixedRoutes_SpecificFromTheUserPicker_ReachesItsUser()
    {
        var admin = _host.As("admin");
        // The picker route names its fields name and id, where the users route uses username and
        // userId.
        var picked = (await admin.GetFromJsonAsync<JsonElement>("/JellyAnnounce/Admin/Users")).EnumerateArray()
            .Single(u => u.GetProperty("name").GetString() == "bob").GetProperty("id").GetString();

        var response = await admin.PostAsJsonAsync("/JellyAnnounce/Admin/Notifications",
            new { title = "Bob only", message = "m", targetType = "specific", userIds = new[] { picked } });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(new[] { "Bob only" }, await Pending("bob"));
        Assert.Empty(await Pending("alice"));
    }
}
