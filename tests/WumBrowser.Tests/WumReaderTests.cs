/*
 * Reading WUM files for thumbnails and details (job 4): the header checks, the geometry records,
 * and the cached thumbnail rendered from them.
 */
namespace WumBrowser.Tests;

/// <summary>
/// These tests build WUM files with TestFiles.WriteWum and WriteFrame and check what
/// WumReader.ReadGeometry and ReadHeader make of them. The geometry checks cover node counts,
/// counts per element code, the bounding box, and sample lines capped by the second argument.
/// Damaged files are made by cutting bytes off the end or by flipping header bytes.
/// ThumbnailCache.Ensure is then checked on entries that ModelLibrary.Scan returns.
/// </summary>
public class WumReaderTests
{
    [Fact]
    public void GeometryOfAFrameGivesItsNodesTypesExtentAndLines()
    {
        var path = TestFiles.WriteFrame(Path.Combine(TestFiles.NewFolder(), "frame.wum"));

        // A cap of 3000 is far above the frame's 12 lines, so none are dropped.
        var geometry = WumReader.ReadGeometry(path, 3000);

        Assert.Equal(8, geometry.Nodes.Count);
        Assert.Equal(new Dictionary<int, int> { [11] = 4, [12] = 4, [22] = 1 }, geometry.TypeCounts);
        Assert.Equal((0, 0, 0), geometry.Min);
        Assert.Equal((6, 4, 3.5), geometry.Max);
        // Columns and beams give a line each; the slab gives its closed outline.
        WumElementLine[] expected =
        [
            new(0, 4, 11), new(1, 5, 11), new(2, 6, 11), new(3, 7, 11),
            new(4, 5, 12), new(5, 6, 12), new(6, 7, 12), new(7, 4, 12),
            new(4, 5, 22), new(5, 6, 22), new(6, 7, 22), new(7, 4, 22)
        ];
        // The slab over nodes 4–7 gives four edges, with the last one closing 7 back to 4.
        Assert.Equal(expected, geometry.SampleLines);
        Assert.Equal(new FileInfo(path).Length, geometry.FileBytes);
        // A cap of 5 returns exactly 5 lines.
        Assert.Equal(5, WumReader.ReadGeometry(path, 5).SampleLines.Count);
    }

    [Fact]
    public void UnusedCapacityIsSkippedAndOutOfRangeNodesEndAnElement()
    {
        // With an extra capacity of 3, there are 5 node slots and 6 element slots; the slots past
        // the counts stay zero.
        var path = TestFiles.WriteWum(Path.Combine(TestFiles.NewFolder(), "m.wum"),
            [(0, 0, 0), (1, 0, 0)], [(12, [0, 1]), (1012, [1, 7]), (4, [0])], extraCapacity: 3);

        var geometry = WumReader.ReadGeometry(path, 100);

        Assert.Equal(2, geometry.Nodes.Count);
        // Only 0–1 becomes a line. Code 1012 refers to node 7, but only two nodes exist, and code
        // 4 has a single node.
        Assert.Equal([new WumElementLine(0, 1, 12)], geometry.SampleLines);
        // Type counts still include all three elements, even those that draw no line.
        Assert.Equal(new Dictionary<int, int> { [12] = 1, [1012] = 1, [4] = 1 }, geometry.TypeCounts);
    }

    [Fact]
    public void DamagedFilesRaiseInvalidData()
    {
        var folder = TestFiles.NewFolder();
        // Cutting 10 bytes shortens the last element record, which is past what the header
        // promises.
        var truncated = TestFiles.WriteFrame(Path.Combine(folder, "cut.wum"), cut: 10);
        Assert.Throws<InvalidDataException>(() => WumReader.ReadGeometry(truncated, 10));

        var wrongMagic = TestFiles.WriteFrame(Path.Combine(folder, "magic.wum"));
        var bytes = File.ReadAllBytes(wrongMagic);
        // Offset 8 is where WriteWum puts the magic number, and flipping its low bit breaks it.
        bytes[8] ^= 1;
        File.WriteAllBytes(wrongMagic, bytes);
        Assert.Throws<InvalidDataException>(() => WumReader.ReadHeader(wrongMagic));

        var overCapacity = TestFiles.WriteFrame(Path.Combine(folder, "count.wum"));
        bytes = File.ReadAllBytes(overCapacity);
        // Offset 32 is the low byte of the node count. Setting it to 9 exceeds the frame's node
        // capacity of 8.
        bytes[32] = 9;
        File.WriteAllBytes(overCapacity, bytes);
        Assert.Throws<InvalidDataException>(() => WumReader.ReadHeader(overCapacity));
    }

    [Fact]
    public void ThumbnailIsRenderedOnceIntoTheCacheUnlessTheModelHasOne()
    {
        var entry = new ModelLibrary(new AppSettings { Roots = [TestFiles.WriteLibrary()] }).Scan()[0];

        var rendered = ThumbnailCache.Ensure(entry);

        Assert.Equal(Path.Combine(AppStorage.Root, "thumbnails"), Path.GetDirectoryName(rendered));
        using (var image = Image.FromFile(rendered)) Assert.Equal(new Size(640, 420), image.Size);
        var written = File.GetLastWriteTimeUtc(rendered);
        Assert.Equal(rendered, ThumbnailCache.Ensure(entry));
        // An unchanged write time shows the second call reused the cached file instead of
        // rendering it again.
        Assert.Equal(written, File.GetLastWriteTimeUtc(rendered));

        var own = Path.Combine(Path.GetDirectoryName(entry.Path)!, "001.png");
        File.Copy(rendered, own);
        // After a PNG is copied next to the model and the folder is scanned again, Ensure returns
        // that file instead of the cached one.
        Assert.Equal(own, ThumbnailCache.Ensure(new ModelLibrary(new AppSettings { Roots = [Path.GetDirectoryName(entry.Path)!] }).Scan()[0]));
    }
}
