/*
 * Exposes HTTP endpoints under the JellyAnnounce route for managing announcement notifications and
 * for letting each user fetch and dismiss the ones pending for them. Every action first derives
 * the caller id from the request claims. Admin actions then require the Jellyfin administrator
 * permission through the user manager, while the pending, dismiss and config actions only require
 * that an id was found. Storage goes through the shared Database, and usernames are looked up and
 * set on the returned notifications before each response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using JellyAnnounce.Data;
using JellyAnnounce.Models;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace JellyAnnounce.Api
{
    [ApiController]
    [Route("JellyAnnounce")]
    public class JellyAnnounceApiController : ControllerBase
    {
        private readonly Database _db;
        private readonly IUserManager _userManager;
        private readonly ILogger<JellyAnnounceApiController> _logger;

        public JellyAnnounceApiController(Database db, IUserManager userManager, ILogger<JellyAnnounceApiController> logger)
        {
            _db = db;
            _userManager = userManager;
            _logger = logger;
        }

        /// <summary>
        /// Prefers the Jellyfin-UserId claim and falls back to the standard name identifier. A Guid
        /// value is rewritten in the 32-digit form without dashes, so dashed and plain spellings of
        /// one user give the same id. A value that is not a Guid is returned unchanged. Any
        /// exception yields null, which callers treat as not authenticated.
        /// </summary>
        private string? GetCallerId()
        {
            try
            {
                var uid = User.FindFirst("Jellyfin-UserId")?.Value
                          ?? User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                if (uid == null) return null;
                return Guid.TryParse(uid, out var g) ? g.ToString("N") : uid;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the Jellyfin username, or "User_" plus at most the first 8 characters of the id
        /// when the user is unknown or the id is not a Guid. For example, "abc" gives "User_abc".
        /// </summary>
        private string ResolveUsername(string userId)
        {
            try { return _userManager.GetUserById(Guid.Parse(userId))?.Username ?? "User_" + userId[..Math.Min(8, userId.Length)]; }
            catch { return "User_" + userId[..Math.Min(8, userId.Length)]; }
        }

        // Returns true if the calling Jellyfin user has the IsAdministrator permission
        private bool IsServerAdmin(string? callerId)
        {
            if (string.IsNullOrEmpty(callerId)) return false;
            try
            {
                // A caller id kept in non-Guid form by GetCallerId can never count as an
                // administrator.
                if (!Guid.TryParse(callerId, out var guid)) return false;
                var user = _userManager.GetUserById(guid);
                return user?.HasPermission(PermissionKind.IsAdministrator) == true;
            }
            catch { return false; }
        }

        [HttpPost("notifications")]
        [ProducesResponseType(typeof(Notification), 200)]
        public IActionResult CreateNotification([FromBody] CreateNotificationRequest req)
        {
            var callerId = GetCallerId();
            // Permission is checked before the body is validated, so a non-admin gets 403 even
            // when the message is empty.
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });
            if (string.IsNullOrWhiteSpace(req.Message)) return BadRequest(new ErrorResponse { Error = "Message is required" });
            // Only the "specific" target type needs user ids. For any other type, a null list is
            // replaced by an empty one below.
            if (req.TargetType == "specific" && (req.UserIds == null || req.UserIds.Count == 0))
                return BadRequest(new ErrorResponse { Error = "userIds required when targetType is 'specific'" });

            // The caller id cannot be null here, because IsServerAdmin returns false for a null or
            // empty id.
            var n = _db.CreateNotification(callerId!, req.Title, req.Message, req.TargetType, req.UserIds ?? new List<string>());
            n.CreatedByUsername = ResolveUsername(callerId!);
            _logger.LogInformation("[JellyAnnounce] Admin {Admin} sent notification id={Id} target={Target}", n.CreatedByUsername, n.Id, n.TargetType);
            return Ok(n);
        }

        [HttpGet("notifications")]
        public IActionResult GetAllNotifications()
        {
            var callerId = GetCallerId();
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });
            var all = _db.GetAllNotifications();
            foreach (var n in all) n.CreatedByUsername = ResolveUsername(n.CreatedBy);
            return Ok(all);
        }

        [HttpDelete("notifications/{id:int}")]
        public IActionResult DeleteNotification(int id)
        {
            var callerId = GetCallerId();
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });
            // A false result from the database is reported as 404.
            if (!_db.DeleteNotification(id)) return NotFound(new ErrorResponse { Error = "Notification not found" });
            return Ok(new StatusResponse { Status = "deleted" });
        }

        [HttpPatch("notifications/{id:int}/active")]
        public IActionResult SetActive(int id, [FromBody] SetActiveRequest req)
        {
            var callerId = GetCallerId();
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });
            if (!_db.SetActive(id, req.IsActive)) return NotFound(new ErrorResponse { Error = "Notification not found" });
            return Ok(new StatusResponse { Status = req.IsActive ? "activated" : "deactivated" });
        }

        [HttpGet("notifications/{id:int}/dismissals")]
        public IActionResult GetDismissals(int id)
        {
            var callerId = GetCallerId();
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });
            // Each dismissing user id gets its own name lookup, and ids of users that no longer
            // exist show the "User_" fallback name.
            var rows = _db.GetDismissalUserIds(id)
                .Select(uid => new { userId = uid, username = ResolveUsername(uid) })
                .ToList();
            return Ok(rows);
        }

        [HttpGet("pending")]
        public IActionResult GetPending()
        {
            var callerId = GetCallerId();
            // Non-admin endpoints only check that some caller id exists. They do not look the user
            // up.
            if (callerId == null) return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            var pending = _db.GetPendingForUser(callerId);
            foreach (var n in pending) n.CreatedByUsername = ResolveUsername(n.CreatedBy);
            return Ok(pending);
        }

        [HttpPost("notifications/{id:int}/dismiss")]
        public IActionResult Dismiss(int id)
        {
            var callerId = GetCallerId();
            if (callerId == null) return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            // The result of the dismissal call is ignored, so the response says "dismissed"
            // whether or not a notification with this id exists.
            _db.DismissForUser(id, callerId);
            return Ok(new StatusResponse { Status = "dismissed" });
        }

        [HttpGet("config")]
        public IActionResult GetConfig()
        {
            var callerId = GetCallerId();
            // Jellyfin's plugin configuration route is for admins only, so the banner script reads
            // its poll interval here.
            if (callerId == null) return Unauthorized(new ErrorResponse { Error = "Not authenticated" });
            // Reads the live plugin configuration on each request, so a changed poll interval
            // reaches the banner script on its next call.
            return Ok(new { pollIntervalSeconds = Plugin.Instance!.Configuration.PollIntervalSeconds });
        }

        [HttpGet("users")]
        public IActionResult GetUsers()
        {
            var callerId = GetCallerId();
            if (!IsServerAdmin(callerId)) return StatusCode(403, new ErrorResponse { Error = "Server admin access required" });

            // Ids use the same 32-digit format that GetCallerId produces, and the list is ordered
            // by username.
            var users = _userManager.GetUsers()
                .Select(u => new { userId = u.Id.ToString("N"), username = u.Username })
                .OrderBy(u => u.username)
                .ToList();
            return Ok(users);
        }
    }
}
