using System.IO;
using System.Linq;
using System.Reflection;
using JellyAnnounce.Data;
using JellyAnnounce.Models;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace JellyAnnounce.Api;

/// <summary>Admin and client endpoints for JellyAnnounce.</summary>
[ApiController]
[Authorize]
[Route("JellyAnnounce")]
public class JellyAnnounceController : ControllerBase
{
    private readonly Database _db;
    private readonly IUserManager _userManager;

    /// <summary>Initialises a new instance of the controller.</summary>
    public JellyAnnounceController(Database db, IUserManager userManager)
    {
        _db          = db;
        _userManager = userManager;
    }

    // ── Admin endpoints ───────────────────────────────────────────────────────

    /// <summary>Lists all notifications with dismissal counts.</summary>
    [HttpGet("Admin/Notifications")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult GetNotifications() =>
        Ok(_db.GetAllNotifications());

    /// <summary>Creates a new announcement.</summary>
    [HttpPost("Admin/Notifications")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult CreateNotification([FromBody] CreateNotificationRequest req)
    {
        // Whitespace-only titles and messages are rejected here; the database layer trims the
        // stored values.
        if (string.IsNullOrWhiteSpace(req.Title) || string.IsNullOrWhiteSpace(req.Message))
            return BadRequest(new ErrorResponse { Error = "Title and message are required" });

        // An empty list with "all" is allowed, since targets are ignored for that type.
        if (req.TargetType == "specific" && (req.UserIds == null || req.UserIds.Count == 0))
            return BadRequest(new ErrorResponse { Error = "Select at least one user" });

        // Claim lookup order is Jellyfin-UserId, then NameIdentifier, with "unknown" as the last
        // fallback for the creator field.
        var adminId  = User.FindFirst("Jellyfin-UserId")?.Value
                    ?? User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                    ?? "unknown";

        var n = _db.CreateNotification(
            createdBy:  adminId,
            title:      req.Title,
            message:    req.Message,
            targetType: req.TargetType,
            userIds:    req.UserIds);

        return Ok(n);
    }

    /// <summary>Deletes an announcement by ID.</summary>
    [HttpDelete("Admin/Notifications/{id}")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult DeleteNotification(int id) =>
        _db.DeleteNotification(id)
            ? Ok(new StatusResponse { Status = "deleted" })
            : NotFound(new ErrorResponse { Error = "Not found" });

    /// <summary>Toggles an announcement active/inactive.</summary>
    [HttpPost("Admin/Notifications/{id}/SetActive")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult SetActive(int id, [FromBody] SetActiveRequest req) =>
        _db.SetActive(id, req.IsActive)
            ? Ok(new StatusResponse { Status = req.IsActive ? "activated" : "deactivated" })
            : NotFound(new ErrorResponse { Error = "Not found" });

    /// <summary>Gets the list of user IDs that have dismissed an announcement.</summary>
    [HttpGet("Admin/Notifications/{id}/Dismissals")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult GetDismissals(int id) =>
        Ok(_db.GetDismissalUserIds(id));

    /// <summary>Returns all Jellyfin users (id + display name) for the user-picker.</summary>
    [HttpGet("Admin/Users")]
    [Authorize(Policy = "RequiresElevation")]
    public IActionResult GetUsers()
    {
        // Ids are sent in "N" form, as the Jellyfin-UserId claim carries them; CreateNotification
        // stores whatever strings the picker returns, and pending lookups compare them exactly.
        var users = _userManager.GetUsers()
            .Select(u => new { id = u.Id.ToString("N"), name = u.Username })
            .OrderBy(u => u.name)
            .ToList();
        return Ok(users);
    }

    // ── Client endpoints ──────────────────────────────────────────────────────

    /// <summary>Records that the current user has dismissed an announcement.</summary>
    [HttpPost("Notifications/Dismiss/{id}")]
    public IActionResult DismissNotification(int id)
    {
        var userId = User.FindFirst("Jellyfin-UserId")?.Value
                  ?? User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userId)) return Unauthorized();

        // The id is not checked against existing notifications, and the result is always
        // "dismissed".
        _db.DismissForUser(id, userId);
        return Ok(new StatusResponse { Status = "dismissed" });
    }
}

/// <summary>
/// Serves the embedded JS and CSS files to the browser.
/// </summary>
[ApiController]
[Route("JellyAnnounce")]
public class JellyAnnounceAssetController : ControllerBase
{
    /// <summary>
    /// The manifest name depends on the root namespace and web folder; renaming either makes these
    /// endpoints return 404.
    /// </summary>
    private static Stream? GetResource(string name) =>
        Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"JellyAnnounce.web.{name}");

    /// <summary>Client-side announcement banner script.</summary>
    [HttpGet("jellyannounce.js")]
    [AllowAnonymous]
    public IActionResult GetScript()
    {
        // Anonymous access is required because the page loads this script through plain tags that
        // send no auth header.
        var stream = GetResource("jellyannounce.js");
        return stream is not null ? File(stream, "application/javascript") : NotFound();
    }

    /// <summary>Client-side announcement banner stylesheet.</summary>
    [HttpGet("jellyannounce.css")]
    [AllowAnonymous]
    public IActionResult GetCss()
    {
        var stream = GetResource("jellyannounce.css");
        return stream is not null ? File(stream, "text/css") : NotFound();
    }
}
