/*
 * The two shapes a scan works with: one model as a delivery manifest describes it, and one .wum
 * file as the browser lists it, with the texts that the card, the side panel and the detail
 * window show for it.
 */
using System.Text.Json;

namespace WumBrowser;

/// <summary>
/// Paths are full paths, already resolved against the manifest's folder. Raw keeps the manifest's
/// whole model object.
/// </summary>
internal sealed class ModelManifestItem
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string? WumPath { get; init; }
    public string? SpecPath { get; init; }
    public int? AnalysisNodes { get; init; }
    public int? AnalysisElements { get; init; }
    public int? LoadCases { get; init; }
    public int? SolverStep { get; init; }
    public bool Validated { get; init; }
    public string? SourceUrl { get; init; }
    public string? StructuralSystem { get; init; }
    public string? Materials { get; init; }
    public JsonElement Raw { get; init; }
}

internal sealed class ModelEntry
{
    public string Path { get; init; } = "";
    public string Root { get; init; } = "";
    public string RootName { get; init; } = "";
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    /// <summary>
    /// Settable, because a card stores the thumbnail rendered after the scan here, where the side
    /// preview looks for it.
    /// </summary>
    public string ThumbnailPath { get; set; } = "";
    public string? SidecarPath { get; init; }
    public int NodeCount { get; init; }
    public int ElementCount { get; init; }
    public int? LoadCaseCount { get; init; }
    public int? SolverStep { get; init; }
    public bool Validated { get; init; }
    public bool ParseSucceeded { get; init; }
    public string? ParseError { get; init; }
    public string? SourceUrl { get; init; }
    public string? StructuralSystem { get; init; }
    public string? Materials { get; init; }
    public long FileBytes { get; init; }
    public DateTime Modified { get; init; }
    public string SearchText { get; init; } = "";

    /// <summary>
    /// The id is padded to three digits, as SearchText spells it, so "007" finds model 7.
    /// </summary>
    public string DisplayTitle => $"{Id:000}  {Name}";
    public string DisplaySubtitle => string.IsNullOrWhiteSpace(StructuralSystem) ? Category : $"{Category}  ·  {StructuralSystem}";
    public string StatusText => !ParseSucceeded
        ? $"WUM 文件异常：{ParseError}"
        : $"{NodeCount:N0} 节点  ·  {ElementCount:N0} 单元  ·  {(Validated ? "已验证" : "未验证")}" + (SolverStep is { } step ? $"  ·  求解步 {step}" : "");
}
