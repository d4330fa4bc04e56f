/*
 * The scan of a library (job 1) and the rules it rests on: manifest matching, ids and names,
 * failed files, backup folders, and the texts each entry shows.
 */
namespace WumBrowser.Tests;

public class LibraryTests
{
    [Fact]
    public void ScanListsModelsMergedWithTheManifestSortedById()
    {
        var root = TestFiles.WriteLibrary();
        var entries = new ModelLibrary(new AppSettings { Roots = [root] }).Scan();

        Assert.Equal(["frame_001_参考模型.wum", "truss_002.wum", "plain_005_x.wum", "bad_006.wum"], entries.Select(entry => Path.GetFileName(entry.Path)));
        var frame = entries[0];
        Assert.Equal((1, "框架", "框架", 8, 2, true), (frame.Id, frame.Name, frame.Category, frame.NodeCount, frame.LoadCaseCount!.Value, frame.Validated));
        Assert.Equal(Path.Combine(root, "frame_001_参考模型.json"), frame.SidecarPath);
        // The manifest places the truss elsewhere, so it is matched by its file name.
        Assert.Equal((2, "桁架", "桁架"), (entries[1].Id, entries[1].Name, entries[1].Category));
        // Without a manifest the id comes from the file name and the category from the fallback.
        Assert.Equal((5, "plain_005_x", "未分类"), (entries[2].Id, entries[2].Name, entries[2].Category));
        var bad = entries[3];
        Assert.False(bad.ParseSucceeded);
        Assert.Equal(int.MaxValue, bad.Id);
        Assert.NotNull(bad.ParseError);
    }

    [Fact]
    public void BackupFoldersAreSkippedWhateverTheSeparator()
    {
        var root = TestFiles.NewFolder();
        TestFiles.WriteFrame(Path.Combine(root, "backup", "a_001.wum"));
        TestFiles.WriteFrame(Path.Combine(root, "sub", "Backups", "b_002.wum"));
        TestFiles.WriteFrame(Path.Combine(root, "backupx", "c_003.wum"));

        var entries = new ModelLibrary(new AppSettings { Roots = [root] }).Scan();

        Assert.Equal(["c_003.wum"], entries.Select(entry => Path.GetFileName(entry.Path)));
    }

    [Fact]
    public void DamagedManifestAndMissingRootDoNotHideModels()
    {
        var root = TestFiles.NewFolder();
        TestFiles.WriteFrame(Path.Combine(root, "a_001.wum"));
        File.WriteAllText(Path.Combine(root, "delivery-manifest.json"), "{ broken");

        var entries = new ModelLibrary(new AppSettings { Roots = [Path.Combine(root, "missing"), root] }).Scan();

        Assert.Equal("a_001", Assert.Single(entries).Name);
    }

    [Fact]
    public void ScanStopsWhenCancelled()
    {
        var root = TestFiles.WriteLibrary();
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();

        Assert.ThrowsAny<OperationCanceledException>(() => new ModelLibrary(new AppSettings { Roots = [root] }).Scan(cancellation.Token));
    }

    [Fact]
    public void EntryTextsShowIdNameCategorySystemAndStatus()
    {
        var entries = new ModelLibrary(new AppSettings { Roots = [TestFiles.WriteLibrary()] }).Scan();
        var frame = entries[0];

        Assert.Equal("001  框架", frame.DisplayTitle);
        Assert.Contains("001 框架", frame.SearchText);
        Assert.Equal("框架  ·  框架结构", frame.DisplaySubtitle);
        Assert.Equal("8 节点  ·  9 单元  ·  已验证  ·  求解步 3", frame.StatusText);
        Assert.Equal("桁架", entries[1].DisplaySubtitle);
        Assert.Equal("10 节点  ·  9 单元  ·  未验证", entries[1].StatusText);
        Assert.Contains(entries[3].ParseError!, entries[3].StatusText);
    }
}
