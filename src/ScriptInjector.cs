/*
 * Makes Jellyfin's web client load the plugin's script and stylesheet, and undoes that on
 * uninstall. Inject first tries to register a small loader script with the JavaScript Injector
 * plugin, which it reaches only through reflection over the loaded assemblies. If that assembly,
 * Newtonsoft.Json, or a true result from RegisterScript is missing, it falls back to editing
 * index.html on disk. Tags written to index.html carry a plugin attribute holding the plugin name,
 * which both the duplicate check on later starts and Remove search for. Remove tries both paths
 * independently and swallows any error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace JellyAnnounce;

/// <summary>
/// Injects a loader script into Jellyfin's index.html to bootstrap the plugin's
/// client-side JavaScript.
///
/// Strategy:
///   1. Try JavaScript Injector plugin first — cleanest, version-proof.
///   2. Fall back to direct index.html patching with a graceful-failure guard.
/// </summary>
public static class ScriptInjector
{
    /// <summary>Inject the plugin UI loader into Jellyfin's index.html.</summary>
    public static void Inject(
        string pluginName,
        string pluginId,
        string scriptSrc,
        string? cssSrc,
        IApplicationPaths appPaths,
        ILogger logger)
    {
        // The loader is built up front but only the JS Injector path uses it; the fallback writes
        // plain tags instead.
        var loaderScript = BuildLoaderScript(pluginName, scriptSrc, cssSrc);

        if (TryRegisterWithJsInjector(pluginName, pluginId, loaderScript, logger))
        {
            logger.LogInformation("[{Plugin}] Registered via JavaScript Injector plugin.", pluginName);
            return;
        }

        TryPatchIndexHtml(pluginName, scriptSrc, cssSrc, appPaths, logger);
    }

    // ── JS Injector ──────────────────────────────────────────────────────────

    private static bool TryRegisterWithJsInjector(
        string pluginName, string pluginId, string loaderScript, ILogger logger)
    {
        try
        {
            // Searches every assembly load context, matching a case-insensitive substring of each
            // assembly's full name.
            var jsAsm = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains(
                    "Jellyfin.Plugin.JavaScriptInjector",
                    StringComparison.OrdinalIgnoreCase) == true);

            var piType = jsAsm?.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface");
            // A missing assembly or interface type makes this return false, which sends Inject to
            // the index.html fallback.
            if (piType is null) return false;

            // The id is the plugin id plus a "-loader" suffix, which gives this registration the
            // same identity on every startup.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                id              = pluginId + "-loader",
                name            = pluginName + " loader",
                script          = loaderScript,
                enabledInQuickConnect = true,
                enabledInPlayback     = false,
                pluginId        = pluginId,
                pluginName      = pluginName,
                pluginVersion   = "1.0.0.0"
            });

            // Deserialise into a JObject that the JS Injector expects directly
            var newtonsoftAsm = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.StartsWith(
                    "Newtonsoft.Json",
                    StringComparison.OrdinalIgnoreCase) == true);

            if (newtonsoftAsm is null) return false;

            var jObjectType = newtonsoftAsm.GetType("Newtonsoft.Json.Linq.JObject");
            var parse = jObjectType?.GetMethod("Parse", new[] { typeof(string) });
            var jObj  = parse?.Invoke(null, new object[] { json });
            if (jObj is null) return false;

            var result = piType.GetMethod("RegisterScript")?.Invoke(null, new[] { jObj });
            // Only a boxed true counts as success; null, a non-bool value or false all send Inject
            // to the fallback.
            return result is bool success && success;
        }
        catch (Exception ex)
        {
            // Logged only at debug level, since a failure here just selects the fallback path.
            logger.LogDebug(ex, "[{Plugin}] JS Injector registration failed.", pluginName);
            return false;
        }
    }

    // ── index.html patch fallback ─────────────────────────────────────────────

    private static void TryPatchIndexHtml(
        string pluginName, string scriptSrc, string? cssSrc,
        IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            // A null WebPath becomes an empty string, which leaves the bare relative path
            // index.html.
            var indexPath = Path.Combine(appPaths.WebPath ?? "", "index.html");

            if (!File.Exists(indexPath))
            {
                logger.LogWarning("[{Plugin}] index.html not found.", pluginName);
                return;
            }

            var content = File.ReadAllText(indexPath);

            // The marker attribute makes patching idempotent: a restart finds the tags from an
            // earlier run and leaves the file untouched.
            if (content.Contains($"plugin=\"{pluginName}\""))
            {
                logger.LogInformation("[{Plugin}] Already patched.", pluginName);
                return;
            }

            // With the name JellyAnnounce, for example, this gives a deferred script tag whose
            // plugin attribute reads JellyAnnounce, which is the marker checked above and the one
            // Remove matches.
            var scriptTag = $"<script plugin=\"{pluginName}\" src=\"{scriptSrc}\" defer></script>";
            var cssTag    = string.IsNullOrEmpty(cssSrc)
                ? ""
                : $"<link plugin=\"{pluginName}\" rel=\"stylesheet\" href=\"{cssSrc}\">";

            // Replace is case-insensitive and acts on every occurrence of </body>, placing the
            // stylesheet tag before the script tag.
            content = content.Replace(
                "</body>",
                (cssTag.Length > 0 ? cssTag + "\n" : "") + scriptTag + "\n</body>",
                StringComparison.OrdinalIgnoreCase);

            File.WriteAllText(indexPath, content);

            // Delete stale pre-compressed copies of index.html so they are not
            // served in place of the patched file.
            foreach (var ext in new[] { ".gz", ".br" })
            {
                var compressed = indexPath + ext;
                if (File.Exists(compressed))
                {
                    File.Delete(compressed);
                    logger.LogInformation("[{Plugin}] Deleted stale {File}.",
                        pluginName, Path.GetFileName(compressed));
                }
            }

            logger.LogInformation("[{Plugin}] Patched index.html.", pluginName);
        }
        catch (UnauthorizedAccessException)
        {
            // A permission error is logged without its exception; either catch keeps the failure
            // from leaving this method.
            logger.LogError("[{Plugin}] Permission denied patching index.html.", pluginName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Plugin}] Failed to patch index.html.", pluginName);
        }
    }

    // ── Remove on uninstall ───────────────────────────────────────────────────

    /// <summary>Remove injection for a plugin from the JS Injector or index.html.</summary>
    public static void Remove(string pluginName, string pluginId, IApplicationPaths appPaths, ILogger logger)
    {
        try
        {
            // Uses the same assembly search as registration; the null-conditional chain makes an
            // absent injector a no-op.
            var jsAsm = System.Runtime.Loader.AssemblyLoadContext.All
                .SelectMany(c => c.Assemblies)
                .FirstOrDefault(a => a.FullName?.Contains(
                    "Jellyfin.Plugin.JavaScriptInjector",
                    StringComparison.OrdinalIgnoreCase) == true);

            jsAsm?.GetType("Jellyfin.Plugin.JavaScriptInjector.PluginInterface")
                ?.GetMethod("UnregisterAllScriptsFromPlugin")
                ?.Invoke(null, new object[] { pluginId });
        }
        catch { /* best-effort */ }

        // Runs even after the injector step, so tags left by an earlier fallback patch are also
        // cleared.
        try
        {
            var indexPath = Path.Combine(appPaths.WebPath ?? "", "index.html");
            if (!File.Exists(indexPath)) return;

            var content = File.ReadAllText(indexPath);
            // Drops each tag carrying the marker with the line break the patch put after it, so
            // content that shared a line with "</body>" stays.
            var cleaned = Regex.Replace(content, $"<(?:script|link) plugin=\"{Regex.Escape(pluginName)}\"[^>]*>(?:</script>)?\n?", "");
            // The file is rewritten even when no tag matched.
            File.WriteAllText(indexPath, cleaned);
        }
        catch { /* best-effort */ }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string BuildLoaderScript(string pluginName, string scriptSrc, string? cssSrc)
    {
        // In these verbatim interpolated strings, doubled braces become literal braces and doubled
        // quotes become a single quote in the emitted JavaScript.
        var cssLoader = string.IsNullOrEmpty(cssSrc) ? "" : $@"
        if(!document.querySelector('link[data-plugin=""{pluginName}""]')){{
            var l=document.createElement('link');l.rel='stylesheet';
            l.href='{cssSrc}';l.setAttribute('data-plugin','{pluginName}');
            document.head.appendChild(l);
        }}";

        // The emitted function returns early if a script with this data-plugin value is already in
        // the page, so running the loader again adds no second copy; the stylesheet has its own
        // guard.
        return $@"(function(){{
        if(document.querySelector('script[data-plugin=""{pluginName}""]'))return;
        {cssLoader}
        var s=document.createElement('script');s.src='{scriptSrc}';s.defer=true;
        s.setAttribute('data-plugin','{pluginName}');document.head.appendChild(s);
    }})();";
    }
}
