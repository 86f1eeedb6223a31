// Stand-in for the Jellyfin server, not Jellyfin itself: a small ASP.NET Core program that does
// the host's part for the JellyAnnounce plugin and no more. It keeps its files under a data folder
// (--data DIR), has three users (admin, alice, bob), signs a request in by the user name given as
// its MediaBrowser token, starts the plugin as the server does, serves the web client's folder at
// /web/ and the plugin's page and configuration. It listens on 127.0.0.1:8096 unless --urls says
// otherwise.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using JellyAnnounce;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:8096");

var paths = new AppPaths(Path.GetFullPath(builder.Configuration["data"] ?? "jellyfin-data"));
builder.Services.AddSingleton<IApplicationPaths>(paths);
builder.Services.AddSingleton<IXmlSerializer, XmlFileSerializer>();
builder.Services.AddSingleton(UserStore.CreateManager());
builder.Services.AddSingleton<Plugin>();

// The server hands each registrator its application host; this plugin's registrator does not use it.
new PluginServiceRegistrator().RegisterServices(builder.Services, null!);

builder.Services.AddAuthentication("MediaBrowser")
    .AddScheme<AuthenticationSchemeOptions, TokenAuthHandler>("MediaBrowser", null);
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("RequiresElevation", p => p.RequireRole("Administrator"));
builder.Services.AddControllers()
    .AddApplicationPart(typeof(Plugin).Assembly)
    .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();

// The web client's folder: the stand-in's files are laid where absent, before the plugin patches index.html.
Directory.CreateDirectory(paths.WebPath);
foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "web")))
{
    var target = Path.Combine(paths.WebPath, Path.GetFileName(file));
    if (!File.Exists(target)) File.Copy(file, target);
}

var plugin = app.Services.GetRequiredService<Plugin>();

app.UseAuthentication();
app.UseAuthorization();
app.UseFileServer(new FileServerOptions
{
    FileProvider = new PhysicalFileProvider(paths.WebPath),
    RequestPath  = "/web",
});
app.MapControllers();

app.MapGet("/web/ConfigurationPage", (string name) =>
{
    var page = plugin.GetPages().FirstOrDefault(p => p.Name == name);
    var stream = page is null ? null : plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
    return stream is null ? Results.NotFound() : Results.Stream(stream, "text/html");
});

var pluginRoutes = app.MapGroup("/Plugins/{pluginId:guid}").RequireAuthorization("RequiresElevation");
pluginRoutes.MapGet("/Configuration", (Guid pluginId) =>
    pluginId == plugin.Id ? Results.Json<object>(plugin.Configuration) : Results.NotFound());
pluginRoutes.MapPost("/Configuration", async (Guid pluginId, HttpRequest request) =>
{
    if (pluginId != plugin.Id) return Results.NotFound();
    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    var config = await JsonSerializer.DeserializeAsync(request.Body, plugin.ConfigurationType, options);
    plugin.UpdateConfiguration((MediaBrowser.Model.Plugins.BasePluginConfiguration)config!);
    return Results.NoContent();
});
pluginRoutes.MapDelete("", (Guid pluginId) =>
{
    if (pluginId != plugin.Id) return Results.NotFound();
    plugin.OnUninstalling();
    return Results.NoContent();
});

app.Run();

/// <summary>Entry point, public so that tests can host the program.</summary>
public partial class Program;

/// <summary>Every folder the server names, under one data folder.</summary>
public class AppPaths(string root) : IApplicationPaths
{
    public string ProgramDataPath => root;
    public string WebPath => Path.Combine(root, "web");
    public string ProgramSystemPath => root;
    public string DataPath => Path.Combine(root, "data");
    public string ImageCachePath => Path.Combine(CachePath, "images");
    public string PluginsPath => Path.Combine(root, "plugins");
    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
    public string LogDirectoryPath => Path.Combine(root, "log");
    public string ConfigurationDirectoryPath => Path.Combine(root, "config");
    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");
    public string CachePath => Path.Combine(root, "cache");
    public string TempDirectory => Path.Combine(CachePath, "temp");
    public string VirtualDataPath => "%AppDataPath%";
    public string TrickplayPath => Path.Combine(DataPath, "trickplay");
    public string BackupPath => Path.Combine(DataPath, "backups");

    public void MakeSanityCheckOrThrow() { }

    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false) { }
}

/// <summary>Reads and writes XML files with System.Xml.Serialization.</summary>
public class XmlFileSerializer : IXmlSerializer
{
    private static System.Xml.Serialization.XmlSerializer For(Type type) => new(type);

    public object? DeserializeFromStream(Type type, Stream stream) => For(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => For(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}

/// <summary>The server's users: admin (an administrator), alice and bob, whose ids come from their names.</summary>
public static class UserStore
{
    public static readonly IReadOnlyList<User> Users = new[] { "admin", "alice", "bob" }.Select(name =>
    {
        var user = new User(name, "Default", "Default") { Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))) };
        user.SetPermission(PermissionKind.IsAdministrator, name == "admin");
        return user;
    }).ToList();

    /// <summary>An IUserManager that answers the members the plugin calls, GetUsers and GetUserById.</summary>
    public static IUserManager CreateManager() => DispatchProxy.Create<IUserManager, UserManagerProxy>();

    public class UserManagerProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
        {
            nameof(IUserManager.GetUsers)    => Users,
            nameof(IUserManager.GetUserById) => Users.FirstOrDefault(u => u.Id == (Guid)args![0]!),
            _ => throw new NotSupportedException(method?.Name + " is not part of the stand-in host."),
        };
    }
}

/// <summary>Signs a request in from its MediaBrowser authorization header, whose token is the user's name.</summary>
public class TokenAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = Regex.Match(Request.Headers.Authorization.ToString(), "Token=\"([^\"]*)\"").Groups[1].Value;
        if (token.Length == 0) return Task.FromResult(AuthenticateResult.NoResult());

        var user = UserStore.Users.FirstOrDefault(u => u.Username == token);
        if (user is null) return Task.FromResult(AuthenticateResult.Fail("Unknown token"));

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, user.HasPermission(PermissionKind.IsAdministrator) ? "Administrator" : "User"),
            new Claim("Jellyfin-UserId", user.Id.ToString("N")),
        }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
