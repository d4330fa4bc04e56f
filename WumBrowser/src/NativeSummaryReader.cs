/*
 * Loads a precomputed summary for one model from a JSON file beside the executable, named after
 * the entry's Id, and maps it into a NativeSummary. A missing file or a missing "summary" object
 * gives null. Absent or non-integer counts become zero. Sample arrays are flattened into
 * comma-joined strings through the small element readers at the bottom.
 */
using System.Globalization;
using System.Text.Json;

namespace WumBrowser;

internal static class NativeSummaryReader
{
    public static NativeSummary? Load(ModelEntry entry)
    {
        // The "000" format pads to at least three digits, so Id 7 gives NativeSummaries/007.json,
        // while Id 1234 keeps all four digits.
        var path = Path.Combine(AppContext.BaseDirectory, "NativeSummaries", $"{entry.Id:000}.json");
        if (!File.Exists(path)) return null;
        // Malformed JSON makes Parse throw, and that exception reaches the caller.
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        if (!document.RootElement.TryGetProperty("summary", out var value)) return null;
        var result = new NativeSummary
        {
            Nodes = TryInt(value, "nodes") ?? 0, Elements = TryInt(value, "elements") ?? 0,
            Materials = TryInt(value, "materials") ?? 0, Sections = TryInt(value, "sections") ?? 0,
            Restraints = TryInt(value, "restraints") ?? 0, NodalLoadRecords = TryInt(value, "nodal_load_records") ?? 0, MemberLoadRecords = TryInt(value, "member_load_records") ?? 0, SurfaceLoadRecords = TryInt(value, "surface_load_records") ?? 0,
            LoadCases = TryInt(value, "load_cases") ?? 0
        };
        if (value.TryGetProperty("restraint_samples", out var restraints) && restraints.ValueKind == JsonValueKind.Array)
            foreach (var item in restraints.EnumerateArray())
            {
                var node = TryInt(item, "node") ?? 0;
                // Each non-integer dof entry becomes 0, so [1,2,"x"] yields "1,2,0". A missing or
                // non-array dof yields an empty string.
                var dof = item.TryGetProperty("dof", out var values) && values.ValueKind == JsonValueKind.Array
                    ? string.Join(",", values.EnumerateArray().Select(ReadInt)) : "";
                result.RestraintSamples.Add(new(node, dof));
            }
        if (value.TryGetProperty("member_load_samples", out var memberLoads) && memberLoads.ValueKind == JsonValueKind.Array)
            foreach (var item in memberLoads.EnumerateArray())
            {
                // Non-numeric entries become empty strings, so [1.5,"a",2] yields "1.5,,2".
                // Numbers keep at most three decimals, so 0.12345 becomes "0.123".
                var values = item.TryGetProperty("values", out var parameters) && parameters.ValueKind == JsonValueKind.Array
                    ? string.Join(",", parameters.EnumerateArray().Select(ReadDouble)) : "";
                result.MemberLoadSamples.Add(new(TryInt(item, "index") ?? 0, TryInt(item, "case") ?? 0, TryInt(item, "type") ?? 0, TryInt(item, "direction") ?? 0, values));
            }
        return result;
    }
    /// <summary>
    /// Yields null both when the property is absent and when it is not an Int32, such as 2.5, a
    /// string or null. Callers collapse either case to 0. TryGetInt32 throws on anything but a
    /// number, so the kind is checked first.
    /// </summary>
    private static int? TryInt(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null;
    private static int ReadInt(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value : 0;
    // The invariant culture keeps the decimal point a point, so it never mixes with the joining
    // commas.
    private static string ReadDouble(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var value) ? value.ToString("0.###", CultureInfo.InvariantCulture) : "";
}
