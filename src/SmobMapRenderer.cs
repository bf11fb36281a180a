/*
 * Produces a PNG of a territory map with one red circular marker and a text label, and removes the
 * intermediate image files it creates. The base map comes from game data: candidate texture paths
 * are derived by reflecting over the TerritoryType and Map sheet rows and probed in order, and the
 * first loadable texture is saved as PNG. A directory of "{territoryId}.png" files and a drawn
 * placeholder follow as fallbacks. The path that worked is cached per territory and probed first
 * next time. All System.Drawing work runs under DrawingLock, and generated files carry name
 * prefixes so they can be deleted after rendering or swept later by age.
 */
using Dalamud.Interface.Textures;
using Dalamud.Plugin.Services;
using System.Collections.Concurrent;
using System.Drawing;
using Lumina.Data.Files;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace HuntVoidWatcher;

internal static class SmobMapRenderer
{
    /// <summary>
    /// Both calibration constants shift every marker 24 px left and up, whether it is given as a
    /// normalized fraction or as raw pixels. The result is clamped afterwards, so a marker near the
    /// top-left corner lands on the 12 px inset rather than off the image.
    /// </summary>
    internal const int MapCalibrationOffsetX = -24;
    internal const int MapCalibrationOffsetY = -24;
    /// <summary>
    /// Holds, per territory id, the normalized game path (no leading slash) whose texture last
    /// exported. ExportTerritoryMapFromGameAsync moves it to the front of the candidate list.
    /// Renders can run at once, which is why it is a concurrent map. Entries are overwritten but
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, string> PreferredMapPathByTerritory = new();

    /// <summary>
    /// System.Drawing (libgdiplus off Windows) is not safe when several threads create fonts and
    /// draw text at once, so every map drawing runs behind this one lock.
    /// </summary>
    internal static readonly object DrawingLock = new();

    /// <summary>
    /// Resolves a base map, draws the marker on it and returns the path of the new "smob_" PNG,
    /// which this method does not delete. Sources are tried in this order: exported game texture,
    /// "{territoryId}.png" from the fallback directory, then a generated placeholder. Exceptions
    /// from drawing propagate, but the finally block still removes the intermediate source file.
    /// </summary>
    public static async Task<string> RenderMarkedMapAsync(
        IFramework framework,
        IDataManager dataManager,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        string? fallbackMapImageDirectory,
        uint territoryId,
        SmobMarkerDefinition marker,
        string outputDirectory,
        IPluginLog pluginLog,
        float labelFontSize = 20f)
    {
        // Created first because the export helpers and the placeholder all write their PNGs into
        // this directory.
        Directory.CreateDirectory(outputDirectory);

        var sourceMapPath = await ExportTerritoryMapFromGameAsync(
            framework,
            dataManager,
            textureProvider,
            textureReadbackProvider,
            territoryId,
            outputDirectory,
            pluginLog);
        // Export reports every failure as null rather than throwing, so a failed export reaches
        // the fallback directory.
        if (string.IsNullOrWhiteSpace(sourceMapPath))
        {
            sourceMapPath = ResolveFallbackMapPath(fallbackMapImageDirectory, territoryId);
        }

        // The exported path is rechecked for existence here too before a placeholder is generated.
        if (string.IsNullOrWhiteSpace(sourceMapPath) || !File.Exists(sourceMapPath))
        {
            pluginLog.Warning(
                "Map source not found for territory {TerritoryId}. Using placeholder map image for marker test.",
                territoryId);
            // Placeholder creation draws text with System.Drawing, so it takes the same lock as
            // rendering.
            lock (DrawingLock)
            {
                sourceMapPath = CreatePlaceholderMap(territoryId, outputDirectory);
            }
        }

        try
        {
            // The lock covers only the synchronous drawing; the awaits above stay outside it,
            // since a lock block cannot contain an await.
            lock (DrawingLock)
            {
                return RenderMarkedMap(sourceMapPath, territoryId, marker, outputDirectory, labelFontSize);
            }
        }
        finally
        {
            // Runs after RenderMarkedMap has disposed its Image, so the file is no longer held
            // open. Only generated names are deleted, so a "{territoryId}.png" taken from the
            // fallback directory survives.
            DeleteGeneratedMapFile(sourceMapPath, pluginLog);
        }
    }

    /// <summary>
    /// Deletes one file, but only when it exists and its name carries a generated prefix, so any
    /// other path passed in is left alone. Failures are logged as warnings and never thrown; blank
    /// paths and missing files return silently.
    /// </summary>
    public static void DeleteGeneratedMapFile(string path, IPluginLog? pluginLog = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var fileName = Path.GetFileName(path);
            if (!IsGeneratedMapFileName(fileName))
            {
                return;
            }

            File.Delete(path);
            pluginLog?.Debug("Deleted generated map file: {Path}", path);
        }
        catch (Exception ex)
        {
            pluginLog?.Warning(ex, "Failed to delete generated map file: {Path}", path);
        }
    }

    /// <summary>
    /// Sweeps generated files out of a directory. With olderThan set, only files last written at or
    /// before now minus that span are deleted. Example: with one hour at 12:00 UTC, a file written
    /// at 11:30 is kept and one written at 10:45 is removed. An exception during enumeration is
    /// logged and ends the sweep early.
    /// </summary>
    public static void DeleteGeneratedMapFilesInDirectory(
        string? directory,
        IPluginLog? pluginLog = null,
        bool recursive = false,
        TimeSpan? olderThan = null)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        // Computed once before the loop, so every file is judged against the same instant.
        DateTimeOffset? cutoff = olderThan.HasValue
            ? DateTimeOffset.UtcNow - olderThan.Value
            : null;

        try
        {
            foreach (var path in Directory.EnumerateFiles(
                         directory,
                         "*",
                         recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(path);
                if (!IsGeneratedMapFileName(fileName))
                {
                    continue;
                }

                if (cutoff.HasValue)
                {
                    var lastWrite = File.GetLastWriteTimeUtc(path);
                    if (lastWrite > cutoff.Value.UtcDateTime)
                    {
                        continue;
                    }
                }

                // Rechecks existence and name, and swallows per-file delete errors, so one locked
                // file does not stop the sweep.
                DeleteGeneratedMapFile(path, pluginLog);
            }
        }
        catch (Exception ex)
        {
            pluginLog?.Warning(ex, "Failed to clean generated map files in directory: {Directory}", directory);
        }
    }

    /// <summary>
    /// Matching is by prefix and ignores case; each name this class produces starts with "map_" or
    /// "smob_". Any other file in the folder that uses one of these prefixes counts as generated
    /// too.
    /// </summary>
    private static bool IsGeneratedMapFileName(string fileName)
    {
        return fileName.StartsWith("map_", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("map_tex_", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("map_placeholder_", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("smob_", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("ab_defeat_", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("trace_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries each candidate game path until one yields a PNG in outputDirectory, and returns that
    /// path or null. Each candidate first goes through Dalamud's shared texture. If no wrap comes
    /// back, the same path is tried by reading the raw TexFile. Any exception outside the
    /// per-candidate try, including one from candidate resolution, is logged and turns into null.
    /// </summary>
    private static async Task<string?> ExportTerritoryMapFromGameAsync(
        IFramework framework,
        IDataManager dataManager,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        uint territoryId,
        string outputDirectory,
        IPluginLog pluginLog)
    {
        try
        {
            var candidates = ResolveMapTextureCandidates(dataManager, territoryId, pluginLog);
            if (candidates.Count == 0)
            {
                pluginLog.Warning("No game map texture candidates resolved. territoryId={TerritoryId}", territoryId);
                return null;
            }

            // Example: a cached "ui/map/x1/x1.tex" removes both "ui/map/x1/x1.tex" and
            // "/ui/map/x1/x1.tex" from the list and reinserts the unslashed form at index 0.
            if (PreferredMapPathByTerritory.TryGetValue(territoryId, out var preferred) && !string.IsNullOrWhiteSpace(preferred))
            {
                candidates.RemoveAll(x => string.Equals(x.TrimStart('/'), preferred, StringComparison.OrdinalIgnoreCase));
                candidates.Insert(0, preferred);
            }

            // Picks the first encoder whose extensions mention png. Its ContainerGuid is reused
            // for every save in this call, including the TexFile route.
            var pngEncoder = textureReadbackProvider
                .GetSupportedImageEncoderInfos()
                .FirstOrDefault(x => x.Extensions.Any(ext => ext.Contains("png", StringComparison.OrdinalIgnoreCase)));

            if (pngEncoder is null)
            {
                pluginLog.Warning("No PNG encoder available in ITextureReadbackProvider.");
                return null;
            }

            foreach (var candidate in candidates)
            {
                // "/a/b.tex" and "a/b.tex" reduce to the same lookup path here, but GetFromGame
                // below receives the candidate as written.
                var normalizedCandidate = candidate.Trim().TrimStart('/');
                if (!dataManager.FileExists(normalizedCandidate))
                {
                    continue;
                }

                ISharedImmediateTexture? sharedTexture;
                Dalamud.Interface.Textures.TextureWraps.IDalamudTextureWrap? textureWrap;
                Exception? error;
                // GetFromGame and TryGetWrap run on the framework thread. The lambda returns a
                // tuple, so the shared texture, the wrap and any error come back together. An
                // exception thrown there skips to the next candidate.
                try
                {
                    (sharedTexture, textureWrap, error) =
                        await framework.RunOnFrameworkThread(() =>
                        {
                            var sharedTexture = textureProvider.GetFromGame(candidate);
                            Exception? error = null;
                            Dalamud.Interface.Textures.TextureWraps.IDalamudTextureWrap? textureWrap = null;
                            if (sharedTexture is not null)
                            {
                                // When this yields no wrap, with or without an error, the branch
                                // below tries the TexFile route for the same candidate.
                                sharedTexture.TryGetWrap(out textureWrap, out error);
                            }

                            return (sharedTexture, textureWrap, error);
                        });
                }
                catch (Exception ex)
                {
                    pluginLog.Debug(ex, "GetFromGame failed for map candidate {Path}", candidate);
                    continue;
                }

                if (sharedTexture is null || textureWrap is null)
                {
                    if (error is not null)
                    {
                        pluginLog.Debug(error, "Map texture is not available: {Path}", candidate);
                    }
                    else
                    {
                        pluginLog.Debug("Map texture unavailable without explicit error: {Path}", candidate);
                    }

                    var fallbackExported = await TryExportFromTexFileAsync(
                        framework,
                        dataManager,
                        textureProvider,
                        textureReadbackProvider,
                        pngEncoder.ContainerGuid,
                        candidate,
                        outputDirectory,
                        territoryId,
                        pluginLog);

                    if (!string.IsNullOrWhiteSpace(fallbackExported))
                    {
                        // The cache stores the normalized form even when the export came through
                        // the TexFile route.
                        PreferredMapPathByTerritory[territoryId] = normalizedCandidate;
                        return fallbackExported;
                    }

                    continue;
                }

                // The wrap is disposed once the save finishes or throws. The shared texture is not
                // disposed here.
                using var wrap = textureWrap;
                // The Guid keeps names unique across renders that run at once; the "map_" prefix is
                // what lets DeleteGeneratedMapFile remove this file later.
                var outputPath = Path.Combine(outputDirectory, $"map_{territoryId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}.png");
                await textureReadbackProvider.SaveToFileAsync(
                    wrap,
                    pngEncoder.ContainerGuid,
                    outputPath,
                    new Dictionary<string, object>(),
                    true,
                    CancellationToken.None);
                // Reached only after SaveToFileAsync completes. A save that throws is not caught
                // per candidate: it ends the whole loop through the outer catch, which returns
                // null and leaves the cache unchanged.
                PreferredMapPathByTerritory[territoryId] = normalizedCandidate;
                pluginLog.Debug(
                    "Exported game map texture from {Path} to {Output}",
                    candidate,
                    outputPath);
                return outputPath;
            }
        }
        catch (Exception ex)
        {
            pluginLog.Warning(ex, "Failed to export map from game resources for territory {TerritoryId}", territoryId);
        }

        return null;
    }

    /// <summary>
    /// Second route for one candidate. It reads the raw TexFile through the data manager, builds a
    /// texture from it on the framework thread and saves it as a "map_tex_" PNG. It returns null
    /// when the path is blank, absent or unreadable, or when no texture is created. Exceptions are
    /// logged at debug level and also yield null.
    /// </summary>
    private static async Task<string?> TryExportFromTexFileAsync(
        IFramework framework,
        IDataManager dataManager,
        ITextureProvider textureProvider,
        ITextureReadbackProvider textureReadbackProvider,
        Guid pngContainerGuid,
        string candidate,
        string outputDirectory,
        uint territoryId,
        IPluginLog pluginLog)
    {
        var normalized = candidate.Trim().TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        try
        {
            var exists = dataManager.FileExists(normalized);
            pluginLog.Debug(
                "TexFile fallback probe: path={Path}, exists={Exists}",
                normalized,
                exists);
            if (!exists)
            {
                return null;
            }

            var texFile = dataManager.GetFile<TexFile>(normalized);
            if (texFile is null)
            {
                pluginLog.Debug("TexFile fallback probe: GetFile<TexFile> returned null for {Path}", normalized);
                return null;
            }

            // CreateFromTexFile runs on the framework thread, like GetFromGame above.
            var wrap = await framework.RunOnFrameworkThread(() => textureProvider.CreateFromTexFile(texFile));
            if (wrap is null)
            {
                return null;
            }

            using var disposableWrap = wrap;
            var outputPath = Path.Combine(outputDirectory, $"map_tex_{territoryId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}.png");
            await textureReadbackProvider.SaveToFileAsync(
                disposableWrap,
                pngContainerGuid,
                outputPath,
                new Dictionary<string, object>(),
                true,
                CancellationToken.None);

            pluginLog.Debug(
                "Exported map texture via TexFile fallback from {Path} to {Output}",
                normalized,
                outputPath);
            return outputPath;
        }
        catch (Exception ex)
        {
            pluginLog.Debug(ex, "TexFile fallback failed for map candidate {Path}", normalized);
        }

        return null;
    }

    /// <summary>
    /// Builds the ordered list of game paths to probe for a territory. The TerritoryType row's Map
    /// member is read by reflection, so both reference-wrapped and plain row shapes work. Strings
    /// from it and from the Map sheet row looked up by id become raw values. Values containing a
    /// slash expand as paths and the rest as map ids. It returns an empty list when the territory
    /// row is missing or no usable strings exist. Getter exceptions propagate to the caller's
    /// catch.
    /// </summary>
    private static List<string> ResolveMapTextureCandidates(
        IDataManager dataManager,
        uint territoryId,
        IPluginLog pluginLog)
    {
        var candidates = new List<string>();
        var territorySheet = dataManager.GetExcelSheet<TerritoryType>();
        if (territorySheet is null || !territorySheet.TryGetRow(territoryId, out var territoryType))
        {
            return candidates;
        }

        // When the member is a reference, ValueNullable or Value gives the referenced row;
        // otherwise the Map value itself is treated as the row.
        var mapReference = TryGetPropertyValue(territoryType, "Map");
        var mapRow =
            TryGetPropertyValue(mapReference, "ValueNullable")
            ?? TryGetPropertyValue(mapReference, "Value")
            ?? mapReference;
        // With no Map property, RowId is read from the territory row itself, so the Map sheet
        // below is then probed with the territory's own id.
        var mapRowId = TryGetIntegralProperty(mapReference ?? territoryType, "RowId");

        pluginLog.Debug(
            "Map resolution probe. territoryId={TerritoryId}, mapRefType={MapRefType}, mapRowType={MapRowType}, mapRowId={MapRowId}",
            territoryId,
            mapReference?.GetType().FullName ?? "null",
            mapRow?.GetType().FullName ?? "null",
            mapRowId);
        if (mapRow is not null)
        {
            pluginLog.Debug("Map row dump. territoryId={TerritoryId}, dump={Dump}", territoryId, DumpObjectProperties(mapRow, 40));
        }

        var values = new List<string>();
        if (mapRow is not null)
        {
            values.AddRange(ExtractStringCandidates(mapRow));
            // Row-specific paths go straight into candidates ahead of any built from the generic
            // strings, so they are probed first.
            AddMapRowSpecificCandidates(mapRow, candidates);
        }
        if (mapRowId > 0)
        {
            try
            {
                var mapSheet = dataManager.GetExcelSheet<Map>();
                if (mapSheet is not null && mapSheet.TryGetRow((uint)mapRowId, out var mapExcelRow))
                {
                    values.AddRange(ExtractStringCandidates(mapExcelRow));
                }
            }
            catch (Exception ex)
            {
                pluginLog.Debug(ex, "Failed to resolve map sheet row from mapRowId={MapRowId}", mapRowId);
            }
        }

        // Trims, drops blanks and removes duplicates that differ only in case, so an id reported
        // by both the Map member and the Map sheet row expands once.
        values = values
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (values.Count == 0)
        {
            pluginLog.Debug(
                "No usable strings extracted from map row. territoryId={TerritoryId}, mapRowDump={MapRowDump}",
                territoryId,
                mapRow is null ? "null" : DumpObjectProperties(mapRow, 24));
            return candidates;
        }

        foreach (var raw in values)
        {
            // Example: "x1/01" contains a slash and goes through path expansion. "s1f1" does not,
            // so it expands as an id, provided IsLikelyMapId accepts it.
            if (raw.Contains('/', StringComparison.Ordinal) || raw.Contains('\\', StringComparison.Ordinal))
            {
                AddNormalizedTexturePaths(raw, candidates);
            }
            else
            {
                // Map sheets can store split IDs like "s1f1".
                AddMapIdTexturePaths(raw, candidates);
            }
        }

        // The counts logged here still include duplicates; they are removed only in the return
        // below.
        if (candidates.Count == 0)
        {
            pluginLog.Debug(
                "No map texture candidates could be resolved for territory {TerritoryId}. rawStrings=[{Raw}]",
                territoryId,
                string.Join(", ", values.Take(12)));
        }
        else
        {
            pluginLog.Debug(
                "Map raw string values. territoryId={TerritoryId}, values=[{Values}]",
                territoryId,
                string.Join(", ", values.Take(24)));
            pluginLog.Debug(
                "Resolved map texture candidates for territory {TerritoryId}. count={Count}, sample=[{Sample}]",
                territoryId,
                candidates.Count,
                string.Join(", ", candidates.Take(8)));
        }

        // Distinct keeps the first occurrence of each path, so the insertion order above is the
        // probing order. "/a" and "a" stay separate entries because only case is ignored.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Uses the row's Id and RowOffset properties if present. A two-part Id such as "x1/01" adds
    /// folder-and-suffix layouts under ui/map and ui/map2, e.g. "ui/map/x1/x101.tex",
    /// "ui/map/x1/x1_01.tex" and "ui/map/x1/01/01.tex". A RowOffset of 5 adds "ui/map/x1/5.tex" and
    /// "ui/map/x1/5/5.tex". Ids with any other part count get only the generic path expansion.
    /// </summary>
    private static void AddMapRowSpecificCandidates(object mapRow, List<string> output)
    {
        var idRaw = TryGetPropertyValue(mapRow, "Id")?.ToString()?.Trim();
        var rowOffsetRaw = TryGetPropertyValue(mapRow, "RowOffset")?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(idRaw))
        {
            return;
        }

        AddNormalizedTexturePaths(idRaw, output);
        var parts = idRaw.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            var folder = parts[0];
            var suffix = parts[1];
            AddPathWithPrefixes($"{folder}/{folder}{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{folder}_{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{folder}.{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{suffix}/{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{suffix}/{folder}{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{suffix}/{folder}_{suffix}", output, "ui/map", "ui/map2");

            if (!string.IsNullOrWhiteSpace(rowOffsetRaw))
            {
                AddPathWithPrefixes($"{folder}/{rowOffsetRaw}", output, "ui/map", "ui/map2");
                AddPathWithPrefixes($"{folder}/{rowOffsetRaw}/{rowOffsetRaw}", output, "ui/map", "ui/map2");
            }
        }
    }

    /// <summary>
    /// Lazily yields string-like values from every readable public property. Plain strings are
    /// yielded as they are. Wrapped values are yielded through their first non-null ValueNullable,
    /// Value, Path or Id member when that is a non-blank string. Otherwise the ToString output is
    /// yielded if it contains a slash or passes IsLikelyMapId. Getters that throw are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractStringCandidates(object mapRow)
    {
        var properties = mapRow.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (var property in properties)
        {
            object? value;
            try
            {
                value = property.GetValue(mapRow);
            }
            catch
            {
                continue;
            }

            if (value is null)
            {
                continue;
            }

            if (value is string text)
            {
                yield return text.Trim();
                continue;
            }

            // The ?? chain stops at the first non-null member. A non-null, non-string Value
            // therefore means Path and Id are never looked at, and the ToString test below
            // decides.
            var nested = TryGetPropertyValue(value, "ValueNullable")
                ?? TryGetPropertyValue(value, "Value")
                ?? TryGetPropertyValue(value, "Path")
                ?? TryGetPropertyValue(value, "Id");
            if (nested is string nestedText && !string.IsNullOrWhiteSpace(nestedText))
            {
                yield return nestedText.Trim();
                continue;
            }

            var valueText = value.ToString();
            // Skips ToString results that are just the type's name, so types without their own
            // ToString never become candidates.
            if (string.IsNullOrWhiteSpace(valueText)
                || valueText.Equals(value.GetType().FullName, StringComparison.Ordinal)
                || valueText.Equals(value.GetType().Name, StringComparison.Ordinal))
            {
                continue;
            }

            if (valueText.Contains('/', StringComparison.Ordinal)
                || valueText.Contains('\\', StringComparison.Ordinal)
                || IsLikelyMapId(valueText))
            {
                yield return valueText.Trim();
            }
        }
    }

    /// <summary>
    /// Expands one slash-containing value into many probe paths. Backslashes become slashes, and
    /// each path is added with and without a leading slash. Values without ".tex" also get ".tex",
    /// "_m.tex" and "_s.tex" forms, and unless they are already under "ui/map/" they are tried
    /// under ui/map and ui/map2. Example: "x1/01" yields "x1/01.tex", "/x1/01_m.tex",
    /// "ui/map/x1/01.tex" and "ui/map2/x1/01_s.tex". Because it has two segments, it also yields
    /// "ui/map/x1/x1_01.tex", "ui/map/x1/01/01.tex" and "ui/map/x1/x1.01.tex".
    /// </summary>
    private static void AddNormalizedTexturePaths(string raw, List<string> output)
    {
        var normalized = raw.Replace('\\', '/').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        output.Add(normalized);
        output.Add("/" + normalized.TrimStart('/'));

        // A value that already names a .tex file gets no suffix or prefix variants and returns
        // here.
        if (normalized.EndsWith(".tex", StringComparison.OrdinalIgnoreCase))
        {
            output.Add(normalized);
            output.Add("/" + normalized.TrimStart('/'));
            return;
        }

        output.Add(normalized + ".tex");
        output.Add("/" + normalized.TrimStart('/') + ".tex");
        output.Add(normalized + "_m.tex");
        output.Add("/" + normalized.TrimStart('/') + "_m.tex");
        output.Add(normalized + "_s.tex");
        output.Add("/" + normalized.TrimStart('/') + "_s.tex");

        var cleaned = normalized.TrimStart('/');
        if (!cleaned.StartsWith("ui/map/", StringComparison.OrdinalIgnoreCase))
        {
            AddPathWithPrefixes(cleaned, output, "ui/map", "ui/map2");
        }

        // The split uses the slash-trimmed value, so a leading slash does not change the segment
        // count. "ui/map/x1" has three segments and gets no two-part layouts.
        var parts = cleaned.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            var folder = parts[0];
            var suffix = parts[1];
            output.Add($"ui/map/{folder}/{folder}_{suffix}.tex");
            output.Add($"ui/map/{folder}/{folder}_{suffix}_m.tex");
            output.Add($"ui/map/{folder}/{folder}_{suffix}_s.tex");
            output.Add($"ui/map/{folder}/{suffix}/{suffix}.tex");
            output.Add($"ui/map/{folder}/{suffix}/{suffix}_m.tex");
            output.Add($"ui/map/{folder}/{suffix}/{suffix}_s.tex");
            output.Add($"/ui/map/{folder}/{folder}_{suffix}.tex");
            output.Add($"/ui/map/{folder}/{folder}_{suffix}_m.tex");
            output.Add($"/ui/map/{folder}/{folder}_{suffix}_s.tex");
            output.Add($"/ui/map/{folder}/{suffix}/{suffix}.tex");
            output.Add($"/ui/map/{folder}/{suffix}/{suffix}_m.tex");
            output.Add($"/ui/map/{folder}/{suffix}/{suffix}_s.tex");
            output.Add($"ui/map/{folder}/{folder}.{suffix}.tex");
            output.Add($"ui/map/{folder}/{folder}.{suffix}_m.tex");
            output.Add($"ui/map/{folder}/{folder}.{suffix}_s.tex");
            output.Add($"/ui/map/{folder}/{folder}.{suffix}.tex");
            output.Add($"/ui/map/{folder}/{folder}.{suffix}_m.tex");
            output.Add($"/ui/map/{folder}/{folder}.{suffix}_s.tex");
            AddPathWithPrefixes($"{folder}/{folder}_{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{suffix}/{suffix}", output, "ui/map", "ui/map2");
            AddPathWithPrefixes($"{folder}/{folder}.{suffix}", output, "ui/map", "ui/map2");
        }
    }

    /// <summary>
    /// Expands a bare id; values that IsLikelyMapId rejects add nothing. The lowercased id is tried
    /// as "ui/map/{id}/{id}" with no extension, plain ".tex", "_m.tex" and "_s.tex". An all-digit
    /// id of four or more characters also uses its first 2, 3 and 4 digits as folder names under
    /// ui/map and ui/map2. For example, "12345" adds "ui/map/12/12345.tex",
    /// "ui/map/123/12345_m.tex" and "ui/map2/1234/12345_s.tex", among others.
    /// </summary>
    private static void AddMapIdTexturePaths(string mapIdRaw, List<string> output)
    {
        var mapId = mapIdRaw.Trim().ToLowerInvariant();
        if (!IsLikelyMapId(mapId))
        {
            return;
        }

        output.Add($"ui/map/{mapId}/{mapId}");
        output.Add($"/ui/map/{mapId}/{mapId}");
        output.Add($"ui/map/{mapId}/{mapId}_m.tex");
        output.Add($"/ui/map/{mapId}/{mapId}_m.tex");
        output.Add($"ui/map/{mapId}/{mapId}_s.tex");
        output.Add($"/ui/map/{mapId}/{mapId}_s.tex");
        output.Add($"ui/map/{mapId}/{mapId}.tex");
        output.Add($"/ui/map/{mapId}/{mapId}.tex");

        // The length test matters because the slices below take four characters. A three-digit id
        // such as "123" passes IsLikelyMapId but gets only the basic forms above.
        if (mapId.All(char.IsDigit) && mapId.Length >= 4)
        {
            var prefix2 = mapId[..2];
            var prefix3 = mapId[..3];
            var prefix4 = mapId[..4];
            output.Add($"ui/map/{prefix2}/{mapId}.tex");
            output.Add($"ui/map/{prefix2}/{mapId}_m.tex");
            output.Add($"ui/map/{prefix2}/{mapId}_s.tex");
            output.Add($"/ui/map/{prefix2}/{mapId}.tex");
            output.Add($"/ui/map/{prefix2}/{mapId}_m.tex");
            output.Add($"/ui/map/{prefix2}/{mapId}_s.tex");
            output.Add($"ui/map/{prefix3}/{mapId}.tex");
            output.Add($"ui/map/{prefix3}/{mapId}_m.tex");
            output.Add($"ui/map/{prefix3}/{mapId}_s.tex");
            output.Add($"/ui/map/{prefix3}/{mapId}.tex");
            output.Add($"/ui/map/{prefix3}/{mapId}_m.tex");
            output.Add($"/ui/map/{prefix3}/{mapId}_s.tex");
            output.Add($"ui/map/{prefix4}/{mapId}.tex");
            output.Add($"ui/map/{prefix4}/{mapId}_m.tex");
            output.Add($"ui/map/{prefix4}/{mapId}_s.tex");
            output.Add($"/ui/map/{prefix4}/{mapId}.tex");
            output.Add($"/ui/map/{prefix4}/{mapId}_m.tex");
            output.Add($"/ui/map/{prefix4}/{mapId}_s.tex");

            output.Add($"ui/map2/{prefix3}/{mapId}.tex");
            output.Add($"ui/map2/{prefix3}/{mapId}_m.tex");
            output.Add($"ui/map2/{prefix3}/{mapId}_s.tex");
            output.Add($"/ui/map2/{prefix3}/{mapId}.tex");
            output.Add($"/ui/map2/{prefix3}/{mapId}_m.tex");
            output.Add($"/ui/map2/{prefix3}/{mapId}_s.tex");
            output.Add($"ui/map2/{prefix2}/{mapId}.tex");
            output.Add($"ui/map2/{prefix2}/{mapId}_m.tex");
            output.Add($"ui/map2/{prefix2}/{mapId}_s.tex");
            output.Add($"/ui/map2/{prefix2}/{mapId}.tex");
            output.Add($"/ui/map2/{prefix2}/{mapId}_m.tex");
            output.Add($"/ui/map2/{prefix2}/{mapId}_s.tex");
            output.Add($"ui/map2/{prefix4}/{mapId}.tex");
            output.Add($"ui/map2/{prefix4}/{mapId}_m.tex");
            output.Add($"ui/map2/{prefix4}/{mapId}_s.tex");
            output.Add($"/ui/map2/{prefix4}/{mapId}.tex");
            output.Add($"/ui/map2/{prefix4}/{mapId}_m.tex");
            output.Add($"/ui/map2/{prefix4}/{mapId}_s.tex");
        }
    }

    /// <summary>
    /// Adds eight entries per prefix: ".tex", "_m.tex", "_s.tex" and the bare relative path, each
    /// with and without a leading slash. With the ui/map and ui/map2 pair used throughout, one call
    /// adds 16 paths; "x1/01" gives "ui/map/x1/01.tex" through "/ui/map2/x1/01".
    /// </summary>
    private static void AddPathWithPrefixes(string relative, List<string> output, params string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            output.Add($"{prefix}/{relative}.tex");
            output.Add($"/{prefix}/{relative}.tex");
            output.Add($"{prefix}/{relative}_m.tex");
            output.Add($"/{prefix}/{relative}_m.tex");
            output.Add($"{prefix}/{relative}_s.tex");
            output.Add($"/{prefix}/{relative}_s.tex");
            output.Add($"{prefix}/{relative}");
            output.Add($"/{prefix}/{relative}");
        }
    }

    /// <summary>
    /// After lowercasing, accepts 3 to 16 characters that are only lowercase letters, digits and
    /// underscores, with at least one digit. Examples: "s1f1", "x_01" and "ab1" pass. "abc" fails
    /// for lacking a digit, and "a/1" fails the pattern.
    /// </summary>
    private static bool IsLikelyMapId(string value)
    {
        value = value.Trim().ToLowerInvariant();
        if (value.Length < 3 || value.Length > 16)
        {
            return false;
        }

        if (value.Contains(' ') || value.Contains(':') || value.Contains('(') || value.Contains(')'))
        {
            return false;
        }

        if (!Regex.IsMatch(value, "^[a-z0-9_]+$"))
        {
            return false;
        }

        return value.Any(char.IsDigit);
    }

    /// <summary>
    /// Builds debug text from the first maxProperties public properties as "Name=value" pairs
    /// joined by "; ". A throwing getter shows as "&lt;err:ExceptionType&gt;", and values over 80
    /// characters are cut to 80 plus "...", which keeps log lines bounded.
    /// </summary>
    private static string DumpObjectProperties(object value, int maxProperties)
    {
        var items = new List<string>();
        foreach (var p in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Take(maxProperties))
        {
            object? propertyValue;
            try
            {
                propertyValue = p.GetValue(value);
            }
            catch (Exception ex)
            {
                items.Add($"{p.Name}=<err:{ex.GetType().Name}>");
                continue;
            }

            var displayValue = propertyValue?.ToString() ?? "null";
            if (displayValue.Length > 80)
            {
                displayValue = displayValue[..80] + "...";
            }

            items.Add($"{p.Name}={displayValue}");
        }

        return string.Join("; ", items);
    }

    /// <summary>
    /// Returns null for a null instance or a missing public property; exceptions thrown by the
    /// getter are not caught here.
    /// </summary>
    private static object? TryGetPropertyValue(object? instance, string propertyName)
    {
        if (instance is null)
        {
            return null;
        }

        var property = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        return property?.GetValue(instance);
    }

    /// <summary>
    /// Returns -1 when the property is missing or its value is not one of the listed integral
    /// types, so callers test for greater than zero. Unsigned and long values are cast, which in
    /// the default unchecked context wraps. For example, 3000000000u becomes -1294967296 and is
    /// then skipped by that test.
    /// </summary>
    private static int TryGetIntegralProperty(object value, string propertyName)
    {
        var property = value.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property is null)
        {
            return -1;
        }

        var propertyValue = property.GetValue(value);
        return propertyValue switch
        {
            byte b => b,
            short s => s,
            int i => i,
            uint ui => (int)ui,
            long l => (int)l,
            ulong ul => (int)ul,
            _ => -1,
        };
    }

    /// <summary>
    /// Looks only for "{territoryId}.png" directly inside the directory; territory 134 maps to
    /// "134.png". Returns null when the directory or the file is missing.
    /// </summary>
    private static string? ResolveFallbackMapPath(string? mapImageDirectory, uint territoryId)
    {
        if (string.IsNullOrWhiteSpace(mapImageDirectory) || !Directory.Exists(mapImageDirectory))
        {
            return null;
        }

        var mapPath = Path.Combine(mapImageDirectory, $"{territoryId}.png");
        if (!File.Exists(mapPath))
        {
            return null;
        }

        return mapPath;
    }

    /// <summary>
    /// Draws onto a copy of the source image and saves it as a new PNG. Normalized coordinates
    /// scale to this image's size, while raw pixel coordinates only get the calibration offset. The
    /// centre is then clamped 12 px inside each edge so the 24 px circle stays on the image. Called
    /// under DrawingLock, as is all System.Drawing work here.
    /// </summary>
    private static string RenderMarkedMap(
        string sourcePath,
        uint territoryId,
        SmobMarkerDefinition marker,
        string outputDirectory,
        float labelFontSize)
    {
        // The millisecond time and managed thread id set the name apart from other renders. The
        // "smob_" prefix lets the cleanup sweep find it.
        var outputPath = Path.Combine(
            outputDirectory,
            $"smob_{territoryId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Environment.CurrentManagedThreadId}.png");

        // Image.FromFile keeps the file open until disposed. Drawing happens on the Bitmap copy,
        // and both are disposed when this method returns, before the caller deletes the source.
        using var source = Image.FromFile(sourcePath);
        using var bitmap = new Bitmap(source);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var resolvedX = marker.NormalizedX.HasValue
            ? ToRenderedPixelX(bitmap.Width, marker.NormalizedX.Value)
            : marker.PixelX + MapCalibrationOffsetX;
        var resolvedY = marker.NormalizedY.HasValue
            ? ToRenderedPixelY(bitmap.Height, marker.NormalizedY.Value)
            : marker.PixelY + MapCalibrationOffsetY;
        // Math.Max keeps the upper bound from falling below 12 on images narrower than 24 px,
        // since Math.Clamp throws when min exceeds max. Example: with width 1024, a resolvedX of
        // 1030 gives 1012 and a resolvedX of -24 gives 12.
        var x = Math.Clamp(resolvedX, 12, Math.Max(12, bitmap.Width - 12));
        var y = Math.Clamp(resolvedY, 12, Math.Max(12, bitmap.Height - 12));

        using var markerBrush = new SolidBrush(Color.FromArgb(220, 255, 56, 56));
        using var markerPen = new Pen(Color.White, 3f);
        using var labelBrush = new SolidBrush(Color.White);
        using var labelShadowBrush = new SolidBrush(Color.FromArgb(160, 0, 0, 0));
        // The caller's size is held to 10–48 points.
        var fontSize = Math.Clamp(labelFontSize, 10f, 48f);
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold);

        graphics.FillEllipse(markerBrush, x - 12, y - 12, 24, 24);
        graphics.DrawEllipse(markerPen, x - 12, y - 12, 24, 24);

        var text = marker.Label;
        var textSize = graphics.MeasureString(text, font);
        // The label starts 20 px right of the centre (12 px radius plus an 8 px gap) and is
        // centred vertically on the marker.
        var labelX = x + 12 + 8;
        var labelY = y - (int)(textSize.Height / 2);
        // The label is pulled back left when the text would run past the right edge, leaving at
        // least 12 px; the bottom margin is 10 px. Math.Max pins labels wider or taller than the
        // image at 4 so the bounds stay valid.
        labelX = Math.Clamp(labelX, 4, Math.Max(4, bitmap.Width - (int)Math.Ceiling(textSize.Width) - 12));
        labelY = Math.Clamp(labelY, 4, Math.Max(4, bitmap.Height - (int)Math.Ceiling(textSize.Height) - 10));

        // A semi-transparent backdrop, padded 5 px left and right and 3 px top and bottom around
        // the measured text. It is drawn before the text so it sits behind it.
        graphics.FillRectangle(
            labelShadowBrush,
            labelX - 5,
            labelY - 3,
            textSize.Width + 10,
            textSize.Height + 6);
        graphics.DrawString(text, font, labelBrush, labelX, labelY);
        bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
        return outputPath;
    }

    /// <summary>
    /// Clamps the fraction to 0..1, scales by width - 1 so 1.0 hits the last pixel, rounds, then
    /// adds the offset. Example: width 1024 and 0.5 give 0.5 × 1023 = 511.5, which MathF.Round
    /// takes to even as 512, and 512 - 24 = 488. A fraction of 0 gives -24, which RenderMarkedMap
    /// later clamps to 12.
    /// </summary>
    internal static int ToRenderedPixelX(int width, float normalizedX)
        => (int)MathF.Round(Math.Clamp(normalizedX, 0f, 1f) * (width - 1)) + MapCalibrationOffsetX;

    /// <summary>
    /// Same calculation on the vertical axis, using the height and the Y offset.
    /// </summary>
    internal static int ToRenderedPixelY(int height, float normalizedY)
        => (int)MathF.Round(Math.Clamp(normalizedY, 0f, 1f) * (height - 1)) + MapCalibrationOffsetY;

    /// <summary>
    /// Draws a fixed 1024x1024 dark image with the territory id written at (40, 40). The
    /// "map_placeholder_" prefix means RenderMarkedMapAsync deletes it once the marker is drawn.
    /// Called under DrawingLock.
    /// </summary>
    private static string CreatePlaceholderMap(uint territoryId, string outputDirectory)
    {
        var outputPath = Path.Combine(outputDirectory, $"map_placeholder_{territoryId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}.png");
        using var bitmap = new Bitmap(1024, 1024);
        using var graphics = Graphics.FromImage(bitmap);
        using var backgroundBrush = new SolidBrush(Color.FromArgb(255, 24, 28, 36));
        using var textBrush = new SolidBrush(Color.FromArgb(220, 210, 210, 210));
        using var font = new Font("Segoe UI", 28f, FontStyle.Bold);

        graphics.FillRectangle(backgroundBrush, 0, 0, bitmap.Width, bitmap.Height);
        graphics.DrawString($"No map source ({territoryId})", font, textBrush, 40f, 40f);
        bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
        return outputPath;
    }
}
