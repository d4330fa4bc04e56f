/*
 * Reads and checks the fixed 40-byte little-endian header of a WUM file, and maps element type
 * codes to node references and display names. The file is opened with ReadWrite sharing, so it can
 * be read while another process holds it open for writing. Any identifier mismatch or count
 * outside its bounds raises InvalidDataException. The record-size constants are shared with the
 * other part of this partial class.
 */
using System.Buffers.Binary;

namespace WumBrowser;

/// <summary>
/// The properties follow the header's byte order: version, magic, epsilon, the two capacities, then
/// the two counts.
/// </summary>
internal sealed class WumHeader { public double Version { get; init; } public ulong Magic { get; init; } public double Epsilon { get; init; } public int NodeCapacity { get; init; } public int ElementCapacity { get; init; } public int NodeCount { get; init; } public int ElementCount { get; init; } }
internal sealed class WumNode { public int Index { get; init; } public double X { get; init; } public double Y { get; init; } public double Z { get; init; } public double Master { get; init; } }
internal sealed record WumElementLine(int A, int B, int TypeCode);
/// <summary>
/// ThumbnailRenderer treats the A and B of each SampleLines entry as positions in Nodes.
/// </summary>
internal sealed class WumGeometry { public required string Path { get; init; } public required WumHeader Header { get; init; } public required List<WumNode> Nodes { get; init; } public required Dictionary<int, int> TypeCounts { get; init; } public required List<WumElementLine> SampleLines { get; init; } public required (double X, double Y, double Z) Min { get; init; } public required (double X, double Y, double Z) Max { get; init; } public long FileBytes { get; init; } }

internal static partial class WumReader
{
    private const ulong WumMagic = 1464225073UL;
    private const int HeaderBytes = 40;
    private const int NodeBytes = 32;
    private const int ElementBytes = 144;

    public static WumHeader ReadHeader(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Span<byte> bytes = stackalloc byte[HeaderBytes];
        // A file shorter than 40 bytes makes ReadExactly throw EndOfStreamException.
        stream.ReadExactly(bytes);
        var version = BinaryPrimitives.ReadDoubleLittleEndian(bytes[..8]);
        var magic = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..16]);
        var epsilon = BinaryPrimitives.ReadDoubleLittleEndian(bytes[16..24]);
        var nodeCapacity = BinaryPrimitives.ReadInt32LittleEndian(bytes[24..28]);
        var elementCapacity = BinaryPrimitives.ReadInt32LittleEndian(bytes[28..32]);
        var nodeCount = BinaryPrimitives.ReadInt32LittleEndian(bytes[32..36]);
        var elementCount = BinaryPrimitives.ReadInt32LittleEndian(bytes[36..40]);
        if (magic != WumMagic) throw new InvalidDataException("不是有效的 WUM 1.0 文件");
        // Both checks require 0 <= count <= capacity <= 10,000,000. For example, count 5 with
        // capacity 3 throws, and so does count 0 with capacity 20,000,000.
        ValidateCount("节点", nodeCount, nodeCapacity, 10_000_000);
        ValidateCount("单元", elementCount, elementCapacity, 10_000_000);
        return new WumHeader { Version = version, Magic = magic, Epsilon = epsilon,
            NodeCapacity = nodeCapacity, ElementCapacity = elementCapacity, NodeCount = nodeCount, ElementCount = elementCount };
    }

    /// <summary>
    /// Returns up to arity node indices taken from fields[1] onward; fields[0] is never read.
    /// </summary>
    private static List<int> ConnectedNodes(int typeCode, Span<int> fields, int nodeCount)
    {
        // Sign and the thousands part are dropped, so -1012 and 2012 both resolve to code 12.
        // Unlisted codes fall to the default arity of 4.
        var code = Math.Abs(typeCode) % 1000;
        int arity = code switch
        {
            1 or 4 => 1,
            2 or 6 or 11 or 12 or 14 or 15 or 16 or 98 or 99 => 2,
            7 or 8 or 9 or 21 or 22 or 23 => 4,
            _ => 4
        };
        var nodes = new List<int>(arity);
        // The loop stops at the first index outside [0, nodeCount), so the list can be shorter
        // than the arity. For example, code 12 with fields [x, 5, -1] gives [5].
        for (var i = 1; i <= arity && i < fields.Length; i++)
        {
            var value = fields[i];
            if (value < 0 || value >= nodeCount) break;
            nodes.Add(value);
        }
        return nodes;
    }

    private static void ValidateCount(string label, int count, int capacity, int maximum)
    {
        if (count < 0 || capacity < 0 || count > capacity || capacity > maximum) throw new InvalidDataException($"WUM {label}数量无效");
    }

    /// <summary>
    /// This uses the same reduced code as ConnectedNodes, but the fallback label shows the original
    /// value, sign included.
    /// </summary>
    public static string ElementTypeName(int typeCode) => (Math.Abs(typeCode) % 1000) switch
    {
        1 => "节点", 2 => "线单元", 4 => "单节点单元", 7 => "四边形板壳",
        8 => "四边形膜", 9 => "四边形板", 11 => "柱", 12 => "梁", 14 => "线对象",
        15 => "杆", 16 => "索", 21 => "墙", 22 => "板", 23 => "壳", 42 => "三角形板",
        98 => "连接线", 99 => "辅助线", _ => $"类型 {typeCode}"
    };
}
