using MediaBrowser.Model.Plugins;

namespace JellyAnnounce.Configuration;

/// <summary>Plugin configuration (currently only the poll interval).</summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>
    /// Gets or sets the client-side poll interval in seconds.
    /// The frontend polls for new announcements at this frequency.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 300;
}
