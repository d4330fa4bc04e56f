/*
 * The non-modal "查看约束与荷载" window for one model: what the manifest and the file say of it, its
 * constraints and loads from the spec file or else from the precomputed native summary, and the
 * element types and extent read from the geometry. A part that fails to read shows its message in
 * place, so the window still opens with the rest.
 */
namespace WumBrowser;

sealed class DetailForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    public DetailForm(ModelEntry entry, AppSettings settings)
    {
        Text = $"{entry.DisplayTitle} - 约束与荷载";
        Size = new Size(1000, 720);
        MinimumSize = new Size(760, 520);
        BackColor = BrowserForm.Canvas;
        Font = new Font("Microsoft YaHei UI", 9.5F);

        var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = BrowserForm.Navy, Padding = new Padding(0, 24, 24, 24) };
        header.Controls.Add(new Label { Text = entry.DisplayTitle, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 12) });
        header.Controls.Add(new Label { Text = entry.DisplaySubtitle, ForeColor = Color.FromArgb(190, 210, 226), AutoSize = true, Location = new Point(25, 52) });
        var solvoro = BrowserForm.CreateCommandButton("在 Solvoro 中打开", BrowserForm.Orange, 142);
        solvoro.Dock = DockStyle.Right;
        solvoro.Click += (_, _) => BrowserForm.OpenInSolvoro(this, settings, entry.Path);
        header.Controls.Add(solvoro);

        var info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.None };
        var overview = new TabPage("模型信息") { Padding = new Padding(12), BackColor = Color.White };
        overview.Controls.Add(info);
        _tabs.TabPages.Add(overview);
        info.Text = string.Join("\r\n", DescribeEntry(entry).Concat([""]).Concat(DescribeLoads(entry)).Concat([""]).Concat(DescribeGeometry(entry)));

        Controls.Add(_tabs);
        Controls.Add(header);
    }

    private static IEnumerable<string> DescribeEntry(ModelEntry entry)
    {
        yield return $"状态：{entry.StatusText}";
        yield return $"类别：{entry.Category}";
        yield return $"结构体系：{entry.StructuralSystem ?? "—"}";
        yield return $"材料：{entry.Materials ?? "—"}";
        yield return $"节点：{entry.NodeCount:N0}  ·  单元：{entry.ElementCount:N0}  ·  荷载工况：{entry.LoadCaseCount?.ToString() ?? "—"}";
        yield return $"求解步：{entry.SolverStep?.ToString() ?? "—"}  ·  已验证：{(entry.Validated ? "是" : "否")}";
        yield return $"来源：{entry.SourceUrl ?? "—"}";
        yield return $"文件：{entry.Path}";
        yield return $"大小：{BrowserForm.FormatBytes(entry.FileBytes)}  ·  修改时间：{entry.Modified:yyyy-MM-dd HH:mm}";
    }

    /// <summary>
    /// The spec file wins; without one the precomputed native summary is used. Each list gets a
    /// table of its own.
    /// </summary>
    private List<string> DescribeLoads(ModelEntry entry)
    {
        List<string> lines = ["约束与荷载"];
        try
        {
            if (entry.SidecarPath is { } sidecarPath && File.Exists(sidecarPath))
            {
                var data = SidecarReader.Load(sidecarPath);
                lines.Add($"旁车数据：{sidecarPath}");
                lines.Add($"节点 {data.NodeCount}  ·  单元 {data.ElementCount}  ·  荷载工况 {data.LoadCaseCount}  ·  材料 {data.MaterialCount}  ·  断面 {data.SectionCount}");
                lines.Add($"约束 {data.RestraintCount}  ·  节点荷载 {data.NodalLoadCount}  ·  面荷载 {data.SurfaceLoadCount}  ·  单元荷载 {data.ElementAttributeLoadCount}");
                AddTable("约束", ["节点", "X", "Y", "Z", "约束自由度"], data.Constraints.Select(row => new object[] { row.Node, row.X, row.Y, row.Z, row.DofText }));
                AddTable("节点荷载", ["节点", "工况", "Fx", "Fy", "Fz", "Mx", "My", "Mz"], data.NodalLoads.Select(row => new object[] { row.Node, row.Case, row.Fx, row.Fy, row.Fz, row.Mx, row.My, row.Mz }));
                AddTable("面荷载", ["单元", "工况", "类型", "方向", "数值", "面"], data.SurfaceLoads.Select(row => new object[] { row.Element, row.Case, row.Type, row.Direction, row.Value, row.Face }));
                AddTable("单元荷载", ["单元", "类型", "恒载", "活载"], data.ElementLoads.Select(row => new object?[] { row.Element, row.ElementType, row.Dead, row.Live }));
                AddTable("材料", ["名称", "数值"], data.Materials.Select(row => new object[] { row.Name, row.Value }));
                AddTable("断面", ["名称", "数值"], data.Sections.Select(row => new object[] { row.Name, row.Value }));
            }
            else if (NativeSummaryReader.Load(entry) is { } summary)
            {
                lines.Add("原生计算摘要");
                lines.Add($"节点 {summary.Nodes}  ·  单元 {summary.Elements}  ·  荷载工况 {summary.LoadCases}  ·  材料 {summary.Materials}  ·  断面 {summary.Sections}");
                lines.Add($"约束 {summary.Restraints}  ·  节点荷载 {summary.NodalLoadRecords}  ·  杆件荷载 {summary.MemberLoadRecords}  ·  面荷载 {summary.SurfaceLoadRecords}");
                AddTable("约束样本", ["节点", "约束自由度"], summary.RestraintSamples.Select(row => new object[] { row.Node, row.DofText }));
                AddTable("杆件荷载样本", ["序号", "工况", "类型", "方向", "数值"], summary.MemberLoadSamples.Select(row => new object[] { row.Index, row.Case, row.Type, row.Direction, row.Values }));
            }
            else
            {
                lines.Add("原生 WUM 模型，建议在 Solvoro 中查看完整属性。");
            }
        }
        catch (Exception exception)
        {
            lines.Add($"读取约束与荷载失败：{exception.Message}");
        }
        return lines;
    }

    private static List<string> DescribeGeometry(ModelEntry entry)
    {
        List<string> lines = ["几何"];
        if (!entry.ParseSucceeded) return lines;
        try
        {
            // Only the type counts and the extent are shown, so no lines are sampled.
            var geometry = WumReader.ReadGeometry(entry.Path, 0);
            lines.Add($"WUM 版本 {geometry.Header.Version}  ·  节点容量 {geometry.Header.NodeCapacity:N0}  ·  单元容量 {geometry.Header.ElementCapacity:N0}");
            lines.Add($"范围：X {geometry.Min.X:0.###} ~ {geometry.Max.X:0.###}  ·  Y {geometry.Min.Y:0.###} ~ {geometry.Max.Y:0.###}  ·  Z {geometry.Min.Z:0.###} ~ {geometry.Max.Z:0.###}");
            lines.Add("单元类型：");
            lines.AddRange(geometry.TypeCounts.OrderBy(pair => pair.Key).Select(pair => $"    {WumReader.ElementTypeName(pair.Key)}：{pair.Value:N0}"));
        }
        catch (Exception exception)
        {
            lines.Add($"读取几何失败：{exception.Message}");
        }
        return lines;
    }

    /// <summary>
    /// Numbers show at most three decimals; a missing value shows as an empty cell.
    /// </summary>
    private void AddTable(string title, string[] columns, IEnumerable<object?[]> rows)
    {
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        foreach (var column in columns) list.Columns.Add(column, 110);
        foreach (var row in rows) list.Items.Add(new ListViewItem(row.Select(cell => string.Format("{0:0.###}", cell)).ToArray()));
        var page = new TabPage($"{title} ({list.Items.Count})");
        page.Controls.Add(list);
        _tabs.TabPages.Add(page);
    }
}
