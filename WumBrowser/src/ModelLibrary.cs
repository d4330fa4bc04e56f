/*
 * Scans the configured roots for .wum model files and turns each one into a browsable entry,
 * sorted by id, then name, then path. Delivery manifests in each root are read first and indexed
 * by full path and by bare file name. Each file is matched against the path index, then the name
 * index. Its entry merges the manifest data with the file header, a spec file and a thumbnail.
 * Unreadable manifests, folders and headers are skipped or recorded so that one bad item does not
 * hide the rest.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WumBrowser;

internal sealed class ModelLibrary
{
    /// <summary>
    /// Matches one to three digits that are not preceded by a digit and are followed by an
    /// underscore. For example, "frame_012_a" yields 12, while "1234_a" does not match at all.
    /// </summary>
    private static readonly Regex LeadingNumber = new(@"(?<!\d)(\d{1,3})_", RegexOptions.Compiled);
    private readonly AppSettings _settings;

    public ModelLibrary(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Manifests must all be read before any file is enumerated, because both lookup tables are
    /// built from the combined list.
    /// </summary>
    public IReadOnlyList<ModelEntry> Scan(CancellationToken cancellationToken = default)
    {
        List<ModelManifestItem> manifestItems = [];
        string[] roots = _settings.Roots
            .Where(Directory.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (string root in roots)
        {
            manifestItems.AddRange(ReadManifest(root, cancellationToken));
        }

        // When several manifest items share a path, the first one wins. Root order and the
        // delivery-manifest.json-first ordering in ReadManifest therefore decide which item is
        // used.
        Dictionary<string, ModelManifestItem> byPath = manifestItems
            .Where(item => !string.IsNullOrWhiteSpace(item.WumPath))
            .GroupBy(item => NormalizePath(item.WumPath!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // This is a fallback index for files that moved away from the manifest's recorded path.
        // Two models with the same file name in different folders resolve to whichever item came
        // first.
        Dictionary<string, ModelManifestItem> byFile = manifestItems
            .Where(item => !string.IsNullOrWhiteSpace(item.WumPath))
            .GroupBy(item => Path.GetFileName(item.WumPath)!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<ModelEntry> entries = [];
        foreach (string root in roots)
        {
            IEnumerable<string> files;
            // A root is skipped if enumeration cannot start, so the other roots are still scanned.
            // Subfolders that cannot be read are skipped where the walk meets them. Hidden files
            // and folders are not skipped.
            try
            {
                files = Directory.EnumerateFiles(root, "*.wum", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            catch
            {
                continue;
            }

            foreach (string path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string fullPath = Path.GetFullPath(path);
                // Overlapping roots can reach the same file twice. It is kept once, under the
                // first root that reached it.
                if (!seen.Add(fullPath))
                {
                    continue;
                }

                // Separators are unified first, so backup folders are excluded whichever separator
                // the platform uses.
                string unifiedPath = fullPath.Replace('\\', '/');
                if (unifiedPath.Contains("/backup/", StringComparison.OrdinalIgnoreCase)
                    || unifiedPath.Contains("/backups/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string normalized = NormalizePath(fullPath);
                if (!byPath.TryGetValue(normalized, out ModelManifestItem? manifest))
                {
                    byFile.TryGetValue(Path.GetFileName(fullPath), out manifest);
                }

                entries.Add(BuildEntry(root, fullPath, manifest));
            }
        }

        return entries
            .OrderBy(entry => entry.Id)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCulture)
            .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// ParseId's fallback only matters when there is no manifest item, because displayId then
    /// prefers the manifest id. For example, without a manifest "beam_007_x" gets id 7, while a
    /// file with no matching number gets int.MaxValue and sorts last.
    /// </summary>
    private static ModelEntry BuildEntry(string root, string path, ModelManifestItem? manifest)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        int id = ParseId(fileName, manifest?.Id ?? int.MaxValue);
        int displayId = manifest?.Id ?? id;
        string cleanName = CleanName(manifest?.Name ?? fileName);

        WumHeader? header = null;
        string? parseError = null;
        // A header that fails to read leaves header null and keeps the message, so the entry is
        // still listed with ParseSucceeded false.
        try
        {
            header = WumReader.ReadHeader(path);
        }
        catch (Exception ex)
        {
            parseError = ex.Message;
        }

        // A manifest spec path takes precedence. Otherwise a .json file with the same base name
        // next to the model is used, if it exists.
        string? sidecarPath = manifest?.SpecPath;
        if (string.IsNullOrWhiteSpace(sidecarPath))
        {
            string neighbor = Path.ChangeExtension(path, ".json");
            if (File.Exists(neighbor))
            {
                sidecarPath = neighbor;
            }
        }

        string thumbnail = FindThumbnail(root, path, displayId);
        FileInfo info = new(path);
        // An empty or missing manifest category falls back to a fixed label.
        string category = string.IsNullOrWhiteSpace(manifest?.Category) ? "未分类" : manifest.Category;
        return new ModelEntry
        {
            Path = path,
            Root = root,
            RootName = Directory.GetParent(root)?.Name ?? Path.GetFileName(root),
            Id = displayId,
            Name = cleanName,
            Category = category,
            ThumbnailPath = thumbnail,
            SidecarPath = sidecarPath,
            NodeCount = manifest?.AnalysisNodes ?? header?.NodeCount ?? 0,
            ElementCount = manifest?.AnalysisElements ?? header?.ElementCount ?? 0,
            LoadCaseCount = manifest?.LoadCases,
            SolverStep = manifest?.SolverStep,
            Validated = manifest?.Validated ?? false,
            ParseSucceeded = header is not null && parseError is null,
            ParseError = parseError,
            SourceUrl = manifest?.SourceUrl,
            StructuralSystem = manifest?.StructuralSystem,
            Materials = manifest?.Materials,
            FileBytes = info.Length,
            Modified = info.LastWriteTime,
            SearchText = $"{displayId:000} {cleanName} {category} {Path.GetFileName(path)}".ToLowerInvariant()
        };
    }

    /// <summary>
    /// Candidates are tried in a fixed order and the first existing file wins. An empty string
    /// means no thumbnail. Ids above 999 format with more digits, so int.MaxValue looks for
    /// "2147483647.png".
    /// </summary>
    private static string FindThumbnail(string root, string wumPath, int id)
    {
        string[] candidates =
        [
            Path.Combine(root, "100案例形态总览", $"{id:000}.png"),
            Path.Combine(root, "thumbnails-final", $"{id:000}.png"),
            Path.Combine(root, "thumbnails-v2", $"{id:000}.png"),
            Path.Combine(Path.GetDirectoryName(wumPath)!, $"{id:000}.png"),
            Path.Combine(Path.GetDirectoryName(wumPath)!, Path.GetFileNameWithoutExtension(wumPath) + ".png")
        ];
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    private static IEnumerable<ModelManifestItem> ReadManifest(string root, CancellationToken cancellationToken)
    {
        // Only the root's top level is searched, not subfolders. A file must have "manifest" in
        // its name plus "delivery" or "100". delivery-manifest.json sorts first because true
        // orders before false when descending. A root that cannot be listed gives no manifests.
        string[] files = Directory.EnumerateFiles(root, "*manifest*.json", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 })
            .Where(path =>
            {
                string name = Path.GetFileName(path).ToLowerInvariant();
                return name.Contains("delivery") || name.Contains("100");
            })
            .OrderByDescending(path => Path.GetFileName(path).Equals("delivery-manifest.json", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        List<ModelManifestItem> items = [];
        foreach (string file in files)
        {
            try
            {
                // Relative wum_path and spec values are resolved against the manifest's own
                // folder.
                string directory = Path.GetDirectoryName(file) ?? AppContext.BaseDirectory;
                using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file));
                if (!document.RootElement.TryGetProperty("models", out JsonElement models)
                    || models.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (JsonElement model in models.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A model without a numeric id gets 0, and that 0 then becomes the entry's
                    // display id.
                    int id = TryInt(model, "id") ?? 0;
                    JsonElement? assumptions = TryObject(model, "assumptions");
                    JsonElement? source = TryObject(model, "source");
                    items.Add(new ModelManifestItem
                    {
                        Id = id,
                        Name = TryString(model, "name") ?? "",
                        Category = TryString(model, "category") ?? "",
                        WumPath = ResolveManifestPath(directory, TryString(model, "wum_path")),
                        SpecPath = ResolveManifestPath(directory, TryString(model, "spec")),
                        AnalysisNodes = TryInt(model, "analysis_nodes"),
                        AnalysisElements = TryInt(model, "analysis_elements"),
                        LoadCases = TryInt(model, "load_cases"),
                        SolverStep = TryInt(model, "solver_step"),
                        Validated = TryBool(model, "validated"),
                        SourceUrl = source.HasValue ? TryString(source.Value, "url") : null,
                        StructuralSystem = assumptions.HasValue ? TryString(assumptions.Value, "structural_system") : null,
                        Materials = assumptions.HasValue ? TryString(assumptions.Value, "materials") : null,
                        Raw = model.Clone()
                    });
                }
            }
            catch
            {
                // A damaged manifest should not hide valid .wum files in the same tree.
            }
        }

        return items;
    }

    private static string? ResolveManifestPath(string manifestDirectory, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Both branches return a full path, so comparisons with NormalizePath keys work either
        // way.
        return Path.IsPathRooted(path)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(manifestDirectory, path));
    }

    /// <summary>
    /// Strings, fractions and values outside the Int32 range all give null rather than throwing.
    /// </summary>
    private static int? TryInt(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int result)
            ? result
            : null;
    }

    private static bool TryBool(JsonElement element, string name)
    {
        // Only a literal JSON true counts, so false, a missing property and a "true" string are
        // all false.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }

    private static string? TryString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static JsonElement? TryObject(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Object ? value : null;
    }

    private static int ParseId(string name, int fallback)
    {
        Match match = LeadingNumber.Match(name);
        return match.Success && int.TryParse(match.Groups[1].Value, out int id) ? id : fallback;
    }

    /// <summary>
    /// Only the first matching suffix is removed, once. The suffixes compare ordinally.
    /// </summary>
    private static string CleanName(string name)
    {
        foreach (string suffix in new[] { "_参考模型", " 参考模型" })
        {
            if (name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return name[..^suffix.Length];
            }
        }

        return name;
    }

    /// <summary>
    /// Trailing separators are trimmed so that "C:\m\" and "C:\m" produce the same key.
    /// </summary>
    private static string NormalizePath(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');
}
