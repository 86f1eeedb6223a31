using System.Collections.Generic;

namespace JellyAnnounce.Models;

/// <summary>A broadcast announcement stored in the database.</summary>
public class Notification
{
    /// <summary>Gets or sets the database ID.</summary>
    public int Id { get; set; }

    /// <summary>Gets or sets the announcement title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Gets or sets the announcement body text.</summary>
    public string Message { get; set; } = "";

    /// <summary>Gets or sets the Unix timestamp of when it was created.</summary>
    public long CreatedAt { get; set; }

    /// <summary>Gets or sets the user ID of the admin who created it.</summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>Gets or sets the display name of the admin who created it.</summary>
    public string CreatedByUsername { get; set; } = "";

    /// <summary>Gets or sets the target type: "all" or "specific".</summary>
    public string TargetType { get; set; } = "all";

    /// <summary>Gets or sets a value indicating whether this announcement is active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Gets or sets the list of target user IDs (empty for "all").</summary>
    public List<string> TargetUserIds { get; set; } = new();

    /// <summary>Gets or sets the count of users who have dismissed it.</summary>
    public int DismissCount { get; set; }
}

/// <summary>Request body for creating an announcement.</summary>
public class CreateNotificationRequest
{
    /// <summary>Gets or sets the title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Gets or sets the message body.</summary>
    public string Message { get; set; } = "";

    /// <summary>Gets or sets the target type: "all" or "specific".</summary>
    public string TargetType { get; set; } = "all";

    /// <summary>Gets or sets the target user IDs (used when TargetType is "specific").</summary>
    public List<string> UserIds { get; set; } = new();
}

/// <summary>Request body for toggling active state.</summary>
public class SetActiveRequest
{
    /// <summary>Gets or sets a value indicating whether the announcement should be active.</summary>
    public bool IsActive { get; set; }
}

/// <summary>Generic error response.</summary>
public class ErrorResponse
{
    /// <summary>Gets or sets the error message.</summary>
    public string Error { get; set; } = "";
}

/// <summary>Generic status response.</summary>
public class StatusResponse
{
    /// <summary>Gets or sets the status string.</summary>
    public string Status { get; set; } = "";
}
