/*
 * The "查看约束与荷载" window (job 5): spec tables, the native summary, the hint for a plain model,
 * an error in place, the geometry; and its "在 Solvoro 中打开" button on the stand-in (job 6).
 */
using static WumBrowser.Tests.TestFiles;

namespace WumBrowser.Tests;

public class DetailFormTests
{
    private static readonly string Summaries = Path.Combine(AppContext.BaseDirectory, "NativeSummaries");

    [Fact]
    public void SpecFileGivesConstraintAndLoadTablesBesideTheGeometry() => OnUiThread(() =>
    {
        var frame = new ModelLibrary(new AppSettings { Roots = [WriteLibrary()] }).Scan()[0];

        using var form = new DetailForm(frame, new AppSettings());

        var tabs = Tabs(form);
        Assert.Equal(["模型信息", "约束 (2)", "节点荷载 (1)", "面荷载 (1)", "单元荷载 (1)", "材料 (1)", "断面 (1)"], tabs.TabPages.Cast<TabPage>().Select(page => page.Text));
        Assert.Equal(["1", "6", "0", "0", "1,2,3,4,5,6"], Row(tabs.TabPages[1], 1));
        Assert.Equal(["4", "1", "10", "0", "-5", "0", "0", "0"], Row(tabs.TabPages[2], 0));
        Assert.Equal(["5", "beam", "1.5", "2"], Row(tabs.TabPages[4], 0));
        Assert.Equal(["断面 1", "0.3 × 0.6 m"], Row(tabs.TabPages[6], 0));
        var info = Info(form);
        Assert.Contains("约束 2  ·  节点荷载 1  ·  面荷载 1  ·  单元荷载 1", info);
        Assert.Contains("范围：X 0 ~ 6  ·  Y 0 ~ 4  ·  Z 0 ~ 3.5", info);
        Assert.Contains("柱：4", info);
        Assert.Contains("板：1", info);
        Assert.Contains("结构体系：框架结构", info);
    });

    [Fact]
    public void WithoutSpecTheNativeSummaryOrTheHintOrItsErrorIsShown() => OnUiThread(() =>
    {
        var plain = new ModelLibrary(new AppSettings { Roots = [WriteLibrary()] }).Scan()[2];
        Directory.CreateDirectory(Summaries);
        var summary = Path.Combine(Summaries, "005.json");
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Non-numbers read as 0 or blank, and a decimal-comma culture keeps the points.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            File.WriteAllText(summary, """
                {"summary": {"nodes": 8, "elements": 9, "restraints": 4, "load_cases": 3, "loads": 5, "materials": "2", "sections": null,
                  "restraint_samples": [{"node": 0, "dof": [1, 2, "x"]}],
                  "member_load_samples": [{"index": 4, "case": 1, "type": 2, "direction": 3, "values": [1.5, "a", 0.12345]}]}}
                """);
            using (var form = new DetailForm(plain, new AppSettings()))
            {
                Assert.Equal(["模型信息", "约束样本 (1)", "杆件荷载样本 (1)"], Tabs(form).TabPages.Cast<TabPage>().Select(page => page.Text));
                Assert.Equal(["0", "1,2,0"], Row(Tabs(form).TabPages[1], 0));
                Assert.Equal(["4", "1", "2", "3", "1.5,,0.123"], Row(Tabs(form).TabPages[2], 0));
                Assert.Contains("节点 8  ·  单元 9  ·  荷载工况 3  ·  材料 0  ·  断面 0", Info(form));
            }

            File.WriteAllText(summary, "{ broken");
            using (var form = new DetailForm(plain, new AppSettings()))
            {
                Assert.Contains("读取约束与荷载失败", Info(form));
                Assert.Contains("柱：4", Info(form));
            }

            File.Delete(summary);
            using (var form = new DetailForm(plain, new AppSettings()))
            {
                Assert.Contains("原生 WUM 模型，建议在 Solvoro 中查看完整属性。", Info(form));
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
            File.Delete(summary);
        }
    });

    [Fact]
    public void SolvoroButtonStartsTheConfiguredProgramOnTheModel() => OnUiThread(() =>
    {
        var frame = new ModelLibrary(new AppSettings { Roots = [WriteLibrary()] }).Scan()[0];
        var solvoro = CopySolvoroStub();
        var log = Path.Combine(Path.GetDirectoryName(solvoro)!, "solvoro-opened.log");

        using var form = new DetailForm(frame, new AppSettings { SolvoroExecutable = solvoro });
        form.Show();
        form.Controls[1].Controls.OfType<Button>().Single().PerformClick();

        PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
        Assert.Equal([frame.Path], File.ReadAllLines(log));
        // A setting that names no file is what BrowserForm and DetailForm warn about.
        WriteUserSettings(frame.Root, Path.Combine(frame.Root, "missing-solvoro"));
        Assert.False(SolvoroLauncher.Open(AppSettings.Load().SolvoroExecutable, frame.Path));
    });

    private static TabControl Tabs(Form form) => form.Controls.OfType<TabControl>().Single();
    private static string Info(Form form) => Tabs(form).TabPages[0].Controls[0].Text;
    private static string[] Row(TabPage page, int index) =>
        ((ListView)page.Controls[0]).Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text).ToArray();
}
