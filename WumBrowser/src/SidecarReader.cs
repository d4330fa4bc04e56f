/*
 * Reads a structural-model JSON file into a SidecarData for display, defaulting missing numeric
 * fields to zero and missing text to empty. Load first takes array counts, then builds a
 * node-id-to-coordinate map that the restraint rows read. It then walks nodal and surface loads,
 * element dead/live loads, materials and sections in that order. Every field access goes through
 * the small Try/Read helpers at the bottom. The records and NativeSummary at the end are the row
 * and summary shapes these results are held in.
 */
using System.Text.Json;

namespace WumBrowser;

internal sealed record SurfaceLoadRow(int Element, int Case, int Type, int Direction, double Value, int Face);
internal sealed record ElementLoadRow(int Element, string ElementType, double? Dead, double? Live);
internal sealed record NamedValue(string Name, string Value);

internal static class SidecarReader
{
    public static SidecarData Load(string path)
    {
        using var stream = File.OpenRead(path);
        // The document must outlive every element read below; using disposes it only when Load
        // returns, after all values are copied into rows.
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        // LoadCaseCount reads a plain integer field, while the other counts are array lengths, so
        // a missing or non-array key gives 0.
        var data = new SidecarData
        {
            NodeCount = Count(root, "nodes"),
            ElementCount = Count(root, "elements"),
            LoadCaseCount = TryInt(root, "load_cases") ?? 0,
            MaterialCount = Count(root, "materials"),
            SectionCount = Count(root, "sections"),
        };

        // ノード座標 (拘束行へ座標を添えるため先に引く)
        var nodes = new Dictionary<int, (double x, double y, double z)>();
        // Duplicate node ids keep the last entry, and a node without a usable id is stored under
        // 0.
        if (root.TryGetProperty("nodes", out var nodesEl) && nodesEl.ValueKind == JsonValueKind.Array)
            foreach (var n in nodesEl.EnumerateArray())
                nodes[TryInt(n, "id") ?? 0] = (TryDouble(n, "x") ?? 0, TryDouble(n, "y") ?? 0, TryDouble(n, "z") ?? 0);

        // 節点拘束条件 (sidecar は {node, dof:[…]} — node と dof(番号の並び) を出す)
        if (root.TryGetProperty("restraints", out var resEl) && resEl.ValueKind == JsonValueKind.Array)
            foreach (var r in resEl.EnumerateArray())
            {
                int node = TryInt(r, "node") ?? 0;
                // A dof array [1,2,3] becomes "1,2,3", and an entry that is not an integer is
                // written as 0.
                string dofText = r.TryGetProperty("dof", out var dofEl) && dofEl.ValueKind == JsonValueKind.Array
                    ? string.Join(",", dofEl.EnumerateArray().Select(ReadInt))
                    : "";
                // An unknown node id yields the default tuple, so its row shows coordinates
                // (0,0,0).
                var (x, y, z) = nodes.GetValueOrDefault(node);
                data.Constraints.Add(new ConstraintRow(node, x, y, z, dofText));
            }

        if (root.TryGetProperty("loads", out var loadsEl) && loadsEl.ValueKind == JsonValueKind.Object)
        {
            if (loadsEl.TryGetProperty("nodal", out var nodalEl) && nodalEl.ValueKind == JsonValueKind.Array)
                foreach (var n in nodalEl.EnumerateArray())
                {
                    // ElementAtOrDefault pads short arrays with 0 and ignores entries past six.
                    // For example, [10,0,-5] gives the three forces 10, 0 and -5 and three zero
                    // moments.
                    var forces = n.TryGetProperty("forces", out var fEl) && fEl.ValueKind == JsonValueKind.Array
                        ? fEl.EnumerateArray().Select(ReadDouble).ToArray()
                        : Array.Empty<double>();
                    data.NodalLoads.Add(new NodalLoadRow(
                        TryInt(n, "node") ?? 0, TryInt(n, "case") ?? 0,
                        forces.ElementAtOrDefault(0), forces.ElementAtOrDefault(1), forces.ElementAtOrDefault(2),
                        forces.ElementAtOrDefault(3), forces.ElementAtOrDefault(4), forces.ElementAtOrDefault(5)));
                }

            if (loadsEl.TryGetProperty("surface", out var surEl) && surEl.ValueKind == JsonValueKind.Array)
                foreach (var s in surEl.EnumerateArray())
                    data.SurfaceLoads.Add(new SurfaceLoadRow(
                        TryInt(s, "element") ?? 0, TryInt(s, "case") ?? 0, TryInt(s, "type") ?? 0,
                        TryInt(s, "direction") ?? 0, TryDouble(s, "value") ?? 0, TryInt(s, "face") ?? 0));
        }

        // 部材分布荷重 (sidecar の要素には dead/live が並ぶ)
        if (root.TryGetProperty("elements", out var elsEl) && elsEl.ValueKind == JsonValueKind.Array)
            foreach (var e in elsEl.EnumerateArray())
            {
                double? dead = TryDouble(e, "dead"), live = TryDouble(e, "live");
                // Elements carrying neither dead nor live are skipped. If only one is present, the
                // other stays null in the row.
                if (dead == null && live == null) continue;
                data.ElementLoads.Add(new ElementLoadRow(TryInt(e, "id") ?? 0, TryString(e, "type") ?? "", dead, live));
            }

        // 材料 / 断面 (なくても読める)
        if (root.TryGetProperty("materials", out var matEl) && matEl.ValueKind == JsonValueKind.Array)
            foreach (var m in matEl.EnumerateArray())
            {
                int id = TryInt(m, "id") ?? 0;
                string kind = TryString(m, "kind") ?? "";
                double? grade = TryDouble(m, "grade");
                // The grade is formatted with at most one decimal, so 235.0 shows as "235" and
                // 20.5 as "20.5". Without a grade, only the kind is shown.
                data.Materials.Add(new NamedValue($"材料 {id}", grade is { } g ? $"{kind}  {g:0.#}" : kind));
            }
        if (root.TryGetProperty("sections", out var secEl) && secEl.ValueKind == JsonValueKind.Array)
            foreach (var s in secEl.EnumerateArray())
            {
                int id = TryInt(s, "id") ?? 0;
                double? w = TryDouble(s, "width"), h = TryDouble(s, "height");
                data.Sections.Add(new NamedValue($"断面 {id}",
                    w is { } ww && h is { } hh ? $"{ww:0.###} × {hh:0.###} m" : ""));
            }

        return data;
    }

    private static int Count(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array ? el.GetArrayLength() : 0;
    /// <summary>
    /// TryGetInt32 fails on fractional or out-of-range numbers such as 1.5, and the result is then
    /// null rather than a truncated value. Both Try methods throw on anything but a number, so
    /// every numeric helper checks the kind first and a string or null reads as missing.
    /// </summary>
    private static int? TryInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : null;
    private static double? TryDouble(JsonElement element, string name)
        => element.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var v) ? v : null;
    /// <summary>
    /// A non-string field returns null.
    /// </summary>
    private static string? TryString(JsonElement element, string name)
        => element.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    /// <summary>
    /// ReadInt and ReadDouble serve array entries, which have no name to look up, and turn a failed
    /// read into zero.
    /// </summary>
    private static int ReadInt(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var v) ? v : 0;
    private static double ReadDouble(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var v) ? v : 0.0;
}

internal sealed record NativeRestraintSample(int Node, string DofText);
internal sealed record NativeMemberLoadSample(int Index, int Case, int Type, int Direction, string Values);

/// <summary>
/// The counts are init-only, while the two sample lists are get-only but can still be filled after
/// construction.
/// </summary>
internal sealed class NativeSummary
{
    public int Nodes { get; init; }
    public int Elements { get; init; }
    public int Materials { get; init; }
    public int Sections { get; init; }
    public int Restraints { get; init; }
    public int NodalLoadRecords { get; init; }
    public int MemberLoadRecords { get; init; }
    public int SurfaceLoadRecords { get; init; }
    public int LoadCases { get; init; }
    public List<NativeRestraintSample> RestraintSamples { get; } = new();
    public List<NativeMemberLoadSample> MemberLoadSamples { get; } = new();
}
