/*
 * Reads the node and element records that follow a WUM header: the nodes in use, how many
 * elements carry each type code, and up to maxLines element edges for a preview. The records sit
 * at fixed places the header's capacities give, so a file shorter than those raises
 * InvalidDataException, as the header's own errors do.
 */
using System.Buffers.Binary;

namespace WumBrowser;

internal static partial class WumReader
{
    public static WumGeometry ReadGeometry(string path, int maxLines, CancellationToken cancellationToken = default)
    {
        var header = ReadHeader(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var elementStart = HeaderBytes + (long)header.NodeCapacity * NodeBytes;
        if (stream.Length < elementStart + (long)header.ElementCapacity * ElementBytes) throw new InvalidDataException("WUM 文件长度不足");

        var buffer = new byte[ElementBytes];
        var nodes = new List<WumNode>(header.NodeCount);
        stream.Position = HeaderBytes;
        for (var index = 0; index < header.NodeCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.ReadExactly(buffer, 0, NodeBytes);
            nodes.Add(new WumNode
            {
                Index = index,
                X = BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(0, 8)),
                Y = BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(8, 8)),
                Z = BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(16, 8)),
                Master = BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(24, 8))
            });
        }

        var typeCounts = new Dictionary<int, int>();
        var lines = new List<WumElementLine>();
        Span<int> fields = stackalloc int[ElementBytes / 4];
        stream.Position = elementStart;
        for (var index = 0; index < header.ElementCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.ReadExactly(buffer, 0, ElementBytes);
            for (var field = 0; field < fields.Length; field++) fields[field] = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(field * 4, 4));
            typeCounts[fields[0]] = typeCounts.GetValueOrDefault(fields[0]) + 1;
            // Two nodes make one line; three or more make a closed outline back to the first.
            var connected = ConnectedNodes(fields[0], fields, header.NodeCount);
            var edges = connected.Count == 2 ? 1 : connected.Count > 2 ? connected.Count : 0;
            for (var edge = 0; edge < edges && lines.Count < maxLines; edge++)
                lines.Add(new WumElementLine(connected[edge], connected[(edge + 1) % connected.Count], fields[0]));
        }

        return new WumGeometry
        {
            Path = path,
            Header = header,
            Nodes = nodes,
            TypeCounts = typeCounts,
            SampleLines = lines,
            Min = nodes.Count == 0 ? (0, 0, 0) : (nodes.Min(node => node.X), nodes.Min(node => node.Y), nodes.Min(node => node.Z)),
            Max = nodes.Count == 0 ? (0, 0, 0) : (nodes.Max(node => node.X), nodes.Max(node => node.Y), nodes.Max(node => node.Z)),
            FileBytes = stream.Length
        };
    }
}
