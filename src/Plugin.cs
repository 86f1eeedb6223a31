using System;
using System.Collections.Generic;
using System.Text.Json;
using JellyAnnounce.Configuration;
using JellyAnnounce.Data;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JellyAnnounce;

/// <summary>
/// JellyAnnounce plugin — admin broadcast with per-user dismissal.
/// </summary>
public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    /// <summary>
    /// Set once by the constructor; null until the host has constructed the plugin.
    /// </summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "JellyAnnounce";

    /// <inheritdoc />
    public override Guid Id => Guid.Parse("fa1b2c3d-e4f5-6789-abcd-ef0123456789");

    /// <inheritdoc />
    public override string Description => "Admin broadcast announcements with per-user dismissal for Jellyfin.";

    /// <summary>
    /// Kept from the constructor for the removal on uninstall.
    /// </summary>
    private readonly ILogger<Plugin> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="Plugin"/> class.
    /// </summary>
    /// <param name="appPaths">Instance of the <see cref="IApplicationPaths"/> interface.</param>
    /// <param name="xmlSerializer">Instance of the <see cref="IXmlSerializer"/> interface.</param>
    /// <param name="logger">Instance of the <see cref="ILogger{Plugin}"/> interface.</param>
    public Plugin(IApplicationPaths appPaths, IXmlSerializer xmlSerializer, ILogger<Plugin> logger)
        : base(appPaths, xmlSerializer)
    {
        // Assigned before the injection call so that any code reaching Plugin.Instance during
        // startup sees this instance.
        Instance = this;
        _logger  = logger;

        // Inject the client-side script into Jellyfin's web index.html.
        // Tries JS Injector first (safe, survives updates); falls back to
        // direct index.html patching.
        ScriptInjector.Inject(
            pluginName: Name,
            pluginId: Id.ToString(),
            scriptSrc: "/JellyAnnounce/jellyannounce.js",
            cssSrc: "/JellyAnnounce/jellyannounce.css",
            appPaths: ApplicationPaths,
            logger: logger);
    }

    /// <inheritdoc />
    public override void OnUninstalling()
    {
        // Drops the JS Injector registration or the plugin's index.html tags, so the web client
        // stops loading the removed plugin's script.
        ScriptInjector.Remove(Name, Id.ToString(), ApplicationPaths, _logger);
        base.OnUninstalling();
    }

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        // The page Name is the identifier the configuration page is reached by; the resource path
        // must match the embedded file's manifest name, which is built from the namespace plus the
        // web folder.
        return new[]
        {
            new PluginPageInfo
            {
                // Renaming this changes the configuration page's address.
                Name = "JellyAnnounceConfig",
                EmbeddedResourcePath = GetType().Namespace + ".web.jellyannounce-config.html",
            },
        };
    }
}

/// <summary>
/// Registers plugin services — called by Jellyfin's DI container at startup.
/// </summary>
public class PluginServiceRegistrator : MediaBrowser.Controller.Plugins.IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(
        IServiceCollection serviceCollection,
        IServerApplicationHost applicationHost)
    {
        // Singleton database — one SQLite connection per operation via Open()
        serviceCollection.AddSingleton<Database>();
    }
}
