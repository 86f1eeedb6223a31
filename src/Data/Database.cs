/*
 * Stores announcements, their per-user targets and per-user dismissals in a SQLite file under the
 * Jellyfin data directory, and answers admin and client queries about them. The constructor
 * creates the folder and schema once. After that, every public method opens its own short-lived
 * connection through Open() and disposes it before returning, so no connection is shared between
 * calls. Multi-row writes, such as creating with targets or deleting with targets and dismissals,
 * each run inside one transaction. A notification reaches a user when it is active, targets either
 * all users or lists that user in notification_targets, and has no dismissal row for that user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JellyAnnounce.Models;
using MediaBrowser.Common.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace JellyAnnounce.Data;

/// <summary>
/// SQLite data layer for JellyAnnounce.
///
/// Tables:
///   notifications         — broadcast announcements
///   notification_targets  — which users a notification targets (when targetType='specific')
///   notification_dismissals — per-user dismissals
/// </summary>
public class Database
{
    /// <summary>
    /// Full path of the SQLite file, fixed in the constructor; every connection opens this file.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<Database> _logger;

    /// <summary>Initialises the database at the Jellyfin plugin data path.</summary>
    public Database(IApplicationPaths paths, ILogger<Database> logger)
    {
        _logger = logger;
        // The file lives in its own jellyannounce folder under the server data path;
        // CreateDirectory does nothing if the folder already exists.
        var dataDir = Path.Combine(paths.DataPath, "jellyannounce");
        Directory.CreateDirectory(dataDir);
        _dbPath = Path.Combine(dataDir, "jellyannounce.db");
        // Must run after _dbPath is assigned, because InitSchema opens a connection through it.
        InitSchema();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection("Data Source=" + _dbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private void InitSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on each startup leaves existing
        // tables and rows alone and never alters the columns of an existing table. createdAt and
        // dismissedAt hold Unix seconds from strftime('%s','now'), which the INTEGER column stores
        // as a number that readers fetch with GetInt64.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS notifications (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                title      TEXT    NOT NULL DEFAULT '',
                message    TEXT    NOT NULL DEFAULT '',
                createdAt  INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                createdBy  TEXT    NOT NULL DEFAULT '',
                targetType TEXT    NOT NULL DEFAULT 'all',
                isActive   INTEGER NOT NULL DEFAULT 1
            );
            CREATE INDEX IF NOT EXISTS idx_notif_active ON notifications(isActive);

            CREATE TABLE IF NOT EXISTS notification_targets (
                notificationId INTEGER NOT NULL,
                userId         TEXT    NOT NULL,
                PRIMARY KEY (notificationId, userId)
            );

            CREATE TABLE IF NOT EXISTS notification_dismissals (
                notificationId INTEGER NOT NULL,
                userId         TEXT    NOT NULL,
                dismissedAt    INTEGER NOT NULL DEFAULT (strftime('%s','now')),
                PRIMARY KEY (notificationId, userId)
            );
            CREATE INDEX IF NOT EXISTS idx_dism_notif ON notification_dismissals(notificationId);
            CREATE INDEX IF NOT EXISTS idx_dism_user  ON notification_dismissals(userId);
        ";
        cmd.ExecuteNonQuery();
        _logger.LogInformation("[JellyAnnounce] Database ready at {Path}", _dbPath);
    }

    // ── Create ────────────────────────────────────────────────────────────────

    /// <summary>Creates a new notification and returns it.</summary>
    public Notification CreateNotification(
        string createdBy, string title, string message,
        string targetType, List<string> userIds)
    {
        using var conn = Open();
        // The notification row and its target rows commit together; if any insert throws, the
        // transaction is disposed uncommitted and rolled back, so no notification is left without
        // its targets.
        using var tx   = conn.BeginTransaction();

        int id;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction  = tx;
            // The INSERT and SELECT run as one command on the same connection, so
            // last_insert_rowid() returns this row's id, and ExecuteScalar reads it from the
            // SELECT, the only statement that yields a row.
            cmd.CommandText = @"
                INSERT INTO notifications (title, message, createdAt, createdBy, targetType, isActive)
                VALUES ($t, $m, strftime('%s','now'), $by, $tt, 1);
                SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t",  title.Trim());
            cmd.Parameters.AddWithValue("$m",  message.Trim());
            cmd.Parameters.AddWithValue("$by", createdBy);
            // Anything but the exact string "specific" is stored as "all"; for example, "Specific"
            // or an empty string both become "all".
            cmd.Parameters.AddWithValue("$tt", targetType == "specific" ? "specific" : "all");
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Uses the same case-sensitive test as the stored value, so target rows are written
        // exactly when the stored row says specific.
        if (targetType == "specific")
        {
            foreach (var userId in userIds)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction  = tx;
                // The (notificationId, userId) primary key plus OR IGNORE collapses a repeated
                // user id into a single target row.
                cmd.CommandText =
                    "INSERT OR IGNORE INTO notification_targets (notificationId, userId) VALUES ($n, $u)";
                cmd.Parameters.AddWithValue("$n", id);
                cmd.Parameters.AddWithValue("$u", userId);
                cmd.ExecuteNonQuery();
            }
        }

        tx.Commit();

        // Built from the inputs rather than read back: CreatedAt comes from the .NET clock, not
        // the stored column, and DismissCount stays 0 for a new row.
        return new Notification
        {
            Id         = id,
            Title      = title.Trim(),
            Message    = message.Trim(),
            CreatedAt  = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            CreatedBy  = createdBy,
            TargetType = targetType,
            IsActive   = true,
            TargetUserIds = userIds,
        };
    }

    // ── Retrieve ──────────────────────────────────────────────────────────────

    /// <summary>All notifications with dismiss counts.</summary>
    public List<Notification> GetAllNotifications()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The correlated subquery counts dismissals per notification and gives 0 when there are
        // none; the newest notifications come first.
        cmd.CommandText = @"
            SELECT n.id, n.title, n.message, n.createdAt, n.createdBy, n.targetType, n.isActive,
                   (SELECT COUNT(*) FROM notification_dismissals d WHERE d.notificationId = n.id) AS dismissCount
            FROM notifications n
            ORDER BY n.createdAt DESC";

        var list = new List<Notification>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Notification
            {
                Id           = r.GetInt32(0),
                Title        = r.GetString(1),
                Message      = r.GetString(2),
                CreatedAt    = r.GetInt64(3),
                CreatedBy    = r.GetString(4),
                TargetType   = r.GetString(5),
                IsActive     = r.GetInt32(6) != 0,
                DismissCount = r.GetInt32(7),
            });
        }

        // Targets are loaded after all rows have been read. Each specific notification costs one
        // more query on a separate connection opened by GetTargetUserIds, while all-user
        // notifications keep an empty list.
        foreach (var n in list)
        {
            if (n.TargetType == "specific")
                n.TargetUserIds = GetTargetUserIds(n.Id);
        }

        return list;
    }

    /// <summary>Delete a notification and all its dismissals.</summary>
    public bool DeleteNotification(int id)
    {
        using var conn = Open();
        // Child rows are deleted first, and all three deletes commit together.
        using var tx   = conn.BeginTransaction();

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM notification_targets    WHERE notificationId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM notification_dismissals WHERE notificationId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM notifications WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            var rows = cmd.ExecuteNonQuery();
            tx.Commit();
            // Deleting targets and dismissals for an unknown id removes nothing, so the result
            // depends only on whether a notifications row was deleted.
            return rows > 0;
        }
    }

    /// <summary>Toggle active state.</summary>
    public bool SetActive(int id, bool isActive)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Only the flag changes and dismissals are kept, so a user who dismissed before
        // deactivation still does not get the notification from GetPendingForUser after it is
        // reactivated.
        cmd.CommandText = "UPDATE notifications SET isActive=$a WHERE id=$id";
        cmd.Parameters.AddWithValue("$a",  isActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>All user IDs that have dismissed a notification.</summary>
    public List<string> GetDismissalUserIds(int notificationId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Most recent dismissals come first; an unknown id yields an empty list.
        cmd.CommandText = "SELECT userId FROM notification_dismissals WHERE notificationId=$id ORDER BY dismissedAt DESC";
        cmd.Parameters.AddWithValue("$id", notificationId);

        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    // ── Client queries ────────────────────────────────────────────────────────

    /// <summary>
    /// Active notifications targeted at userId that they have not yet dismissed.
    /// </summary>
    public List<Notification> GetPendingForUser(string userId)
    {
        // $u is bound once and used in both subqueries. Example: an active 'all' notification with
        // no dismissal row for user U is returned for U; once U dismisses it, the NOT EXISTS check
        // drops it. Results run oldest first.
        const string sql = @"
            SELECT n.id, n.title, n.message, n.createdAt, n.createdBy, n.targetType
            FROM notifications n
            WHERE n.isActive = 1
              AND (
                n.targetType = 'all'
                OR EXISTS (
                    SELECT 1 FROM notification_targets nt
                    WHERE nt.notificationId = n.id AND nt.userId = $u
                )
              )
              AND NOT EXISTS (
                SELECT 1 FROM notification_dismissals d
                WHERE d.notificationId = n.id AND d.userId = $u
              )
            ORDER BY n.createdAt ASC";

        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$u", userId);

        var list = new List<Notification>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Only active rows reach this point, so IsActive is set without reading the column;
            // targets and the dismiss count stay at their defaults.
            list.Add(new Notification
            {
                Id         = r.GetInt32(0),
                Title      = r.GetString(1),
                Message    = r.GetString(2),
                CreatedAt  = r.GetInt64(3),
                CreatedBy  = r.GetString(4),
                TargetType = r.GetString(5),
                IsActive   = true,
            });
        }
        return list;
    }

    /// <summary>Record a user's dismissal of a notification.</summary>
    public void DismissForUser(int notificationId, string userId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // OR IGNORE with the composite primary key turns a repeat dismissal into a no-op that
        // keeps the first dismissedAt.
        cmd.CommandText = @"
            INSERT OR IGNORE INTO notification_dismissals (notificationId, userId, dismissedAt)
            VALUES ($n, $u, strftime('%s','now'))";
        cmd.Parameters.AddWithValue("$n", notificationId);
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.ExecuteNonQuery();
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private List<string> GetTargetUserIds(int notificationId)
    {
        // Opens its own connection, so it can run while the caller still holds another connection
        // open.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT userId FROM notification_targets WHERE notificationId=$id";
        cmd.Parameters.AddWithValue("$id", notificationId);

        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }
}
