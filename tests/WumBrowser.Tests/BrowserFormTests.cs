/*
 * The viewer's window as a user drives it: the first scan fills the list (job 1), search and
 * filters narrow it (job 2), a card is selected (job 3) or opened (jobs 3 and 5), thumbnails
 * arrive (job 4), a rescan replaces a running one (job 8) and a model named at start opens (job 9).
 */
using static WumBrowser.Tests.TestFiles;

namespace WumBrowser.Tests;

public class BrowserFormTests
{
    [Fact]
    public void FirstScanShowsOneCardPerModelAndTheTotals() => OnUiThread(() =>
    {
        using var form = OpenViewer(WriteLibrary());

        Assert.Equal(4, Cards(form).Length);
        Assert.Equal("显示 4 / 4 个模型  ·  有效 WUM 3 个  ·  节点合计 26  ·  单元合计 27", Get<Label>(form, "_status").Text);
        Assert.True(Cards(form)[0].IsSelected);
    });

    [Fact]
    public void SearchCategoryAndFolderNarrowTheCards() => OnUiThread(() =>
    {
        var root = WriteLibrary();
        using var form = OpenViewer(root);
        var search = Get<TextBox>(form, "_search");
        var before = Cards(form);

        search.Text = "TRUSS";
        PumpUntil(() => Cards(form).Length == 1);
        Assert.All(before, card => Assert.True(card.IsDisposed));
        Assert.Equal("truss_002.wum", Path.GetFileName(Cards(form)[0].Entry.Path));
        Assert.StartsWith("显示 1 / 4", Get<Label>(form, "_status").Text);

        search.Text = "no such model";
        PumpUntil(() => Cards(form).Length == 0);
        Assert.Equal("没有匹配的模型", Get<Label>(form, "_selectionTitle").Text);
        AssertInfoShows(form, "调整搜索条件");

        search.Text = "";
        PumpUntil(() => Cards(form).Length == 4);
        Get<ComboBox>(form, "_category").SelectedItem = "桁架";
        Assert.Equal("桁架", Assert.Single(Cards(form)).Entry.Category);
        Get<ComboBox>(form, "_category").SelectedIndex = 0;
        Get<ComboBox>(form, "_rootFilter").SelectedItem = root;
        Assert.Equal(4, Cards(form).Length);
    });

    [Fact]
    public void ClickingACardSelectsItAndFillsTheSidePanel() => OnUiThread(() =>
    {
        using var form = OpenViewer(WriteLibrary());
        var truss = Cards(form)[1];

        Call(truss, "OnClick", EventArgs.Empty);

        Assert.Equal([false, true, false, false], Cards(form).Select(card => card.IsSelected));
        Assert.Equal("002  桁架", Get<Label>(form, "_selectionTitle").Text);
        AssertInfoShows(form, "状态：10 节点  ·  9 单元  ·  未验证");
        Assert.NotNull(Get<PictureBox>(form, "_selectionPreview").Image);
    });

    [Fact]
    public void ThumbnailsAreRenderedCachedAndShownOnCardsAndPreview() => OnUiThread(() =>
    {
        using var form = OpenViewer(WriteLibrary());

        PumpUntil(() => Cards(form).Take(3).All(card => File.Exists(card.Entry.ThumbnailPath)));

        Assert.All(Cards(form).Take(3), card => Assert.StartsWith(Path.Combine(AppStorage.Root, "thumbnails"), card.Entry.ThumbnailPath));
        // The file that is no WUM keeps its placeholder.
        Assert.Equal("", Cards(form)[3].Entry.ThumbnailPath);
        var preview = Get<PictureBox>(form, "_selectionPreview").Image!;
        Assert.Equal(new Size(640, 420), preview.Size);
    });

    [Fact]
    public void DoubleClickingACardOpensItsDetail() => OnUiThread(() =>
    {
        using var form = OpenViewer(WriteLibrary());

        Call(Cards(form)[1], "OnDoubleClick", EventArgs.Empty);

        Assert.Equal("002  桁架 - 约束与荷载", Assert.IsType<DetailForm>(Assert.Single(form.OwnedForms)).Text);
    });

    [Fact]
    public void RescanReplacesARunningScan() => OnUiThread(() =>
    {
        var root = WriteLibrary();
        using var form = OpenViewer(root);
        WriteFrame(Path.Combine(root, "new_007.wum"));
        var before = Cards(form);

        var first = (Task)Call(form, "ScanAsync")!;
        var second = (Task)Call(form, "ScanAsync")!;
        PumpUntil(() => first.IsCompleted && second.IsCompleted);

        Assert.Equal(5, Cards(form).Length);
        Assert.StartsWith("显示 5 / 5", Get<Label>(form, "_status").Text);
        Assert.All(before, card => Assert.True(card.IsDisposed));
    });

    [Fact]
    public void ModelNamedAtStartOpensItsDetailAfterTheScan() => OnUiThread(() =>
    {
        var root = WriteLibrary();
        using var form = OpenViewer(root, Path.Combine(root, "sub", "truss_002.wum"));

        PumpUntil(() => form.OwnedForms.Length == 1);

        Assert.Equal("002  桁架 - 约束与荷载", form.OwnedForms[0].Text);
    });

    /// <summary>
    /// The info lines must be on screen: below the preview and title, above the buttons.
    /// </summary>
    private static void AssertInfoShows(BrowserForm form, string text)
    {
        var info = Get<Label>(form, "_selectionInfo");
        Assert.Contains(text, info.Text);
        Assert.True(info.Top >= Get<PictureBox>(form, "_selectionPreview").Bottom && info.Top >= Get<Label>(form, "_selectionTitle").Bottom);
        Assert.True(info.Height > 100);
    }
}
