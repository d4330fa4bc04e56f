/*
 * Holds the counts, constraint rows, load rows, materials and sections read from a model's spec
 * file.
 */
using System.Text.Json;

namespace WumBrowser;

internal sealed class SidecarData
{
    public int NodeCount { get; init; }
    public int ElementCount { get; init; }
    public int LoadCaseCount { get; init; }
    public int MaterialCount { get; init; }
    public int SectionCount { get; init; }
    /// <summary>
    /// These four counts are computed from their lists, so they always match them. The other counts
    /// are set on their own and can differ from the Materials and Sections lists.
    /// </summary>
    public int RestraintCount => Constraints.Count;
    public int NodalLoadCount => NodalLoads.Count;
    public int SurfaceLoadCount => SurfaceLoads.Count;
    public int ElementAttributeLoadCount => ElementLoads.Count;

    public List<ConstraintRow> Constraints { get; } = [];
    public List<NodalLoadRow> NodalLoads { get; } = [];
    public List<SurfaceLoadRow> SurfaceLoads { get; } = [];
    public List<ElementLoadRow> ElementLoads { get; } = [];
    public List<NamedValue> Materials { get; } = [];
    public List<NamedValue> Sections { get; } = [];
}

/// <summary>
/// DofText holds the restrained degrees of freedom as display text.
/// </summary>
internal sealed record ConstraintRow(int Node, double X, double Y, double Z, string DofText);
internal sealed record NodalLoadRow(int Node, int Case, double Fx, double Fy, double Fz, double Mx, double My, double Mz);
