/*
 * Runs the main window of a model-library browser: it scans the configured folders on a worker
 * thread, filters the results by text, category and folder, and shows each match as a card with a
 * side panel for the selected model. ScanAsync fills _allEntries and then calls PopulateFilters
 * and ApplyFilter. ApplyFilter narrows the list into _visibleEntries and calls RenderCards, which
 * rebuilds the cards, keeps or resets the selection and starts a cancellable, one-by-one thumbnail
 * job. A new scan or a new filter cancels the work of the previous one through its own
 * CancellationTokenSource. The selected entry drives the side panel and both header and panel
 * command buttons.
 */
namespace WumBrowser;

sealed class BrowserForm : Form
{
    internal static readonly Color Navy = Color.FromArgb(24, 53, 82);
    private static readonly Color Blue = Color.FromArgb(31, 78, 121);
    internal static readonly Color Orange = Color.FromArgb(201, 111, 31);
    internal static readonly Color Canvas = Color.FromArgb(242, 246, 250);

    /// <summary>
    /// Loaded once in the constructor and shared with ModelLibrary, DetailForm and the Solvoro
    /// launch; AddRoot changes its Roots list and saves it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly string? _startupModel;
    private readonly TextBox _search = new();
    private readonly ComboBox _category = new();
    private readonly ComboBox _rootFilter = new();
    private readonly Label _status = new();
    private readonly Label _selectionTitle = new();
    private readonly Label _selectionInfo = new();
    private readonly PictureBox _selectionPreview = new();
    private readonly FlowLayoutPanel _cards = new();
    /// <summary>
    /// Debounce timer for the search box: filtering happens 220 ms after the last keystroke rather
    /// than on every character.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer = new() { Interval = 220 };
    /// <summary>
    /// Result of the latest completed scan. The status totals are always taken from this full list,
    /// never from the filtered one.
    /// </summary>
    private IReadOnlyList<ModelEntry> _allEntries = Array.Empty<ModelEntry>();
    /// <summary>
    /// Subset of _allEntries that passes the current filters, in scan order; RenderCards builds
    /// exactly one card per item.
    /// </summary>
    private List<ModelEntry> _visibleEntries = new();
    /// <summary>
    /// Entries are matched to cards and to the preview by Path, not by reference, so a selection
    /// can be looked up again after cards are rebuilt.
    /// </summary>
    private ModelEntry? _selected;
    /// <summary>
    /// Each scan cancels the token of the one before it, so only the newest scan goes on to fill
    /// the lists.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Replaced on every RenderCards call, which stops thumbnail work for cards that have just been
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _thumbnailCancellation;

    public BrowserForm(string? startupModel = null)
    {
        _settings = AppSettings.Load();
        _startupModel = startupModel;
        Text = "WUM Viewer Free 1.0";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 720);
        Size = new Size(1520, 930);
        BackColor = Canvas;
        Font = new Font("Microsoft YaHei UI", 9.5F);
        DoubleBuffered = true;
        BuildLayout();
        Shown += BrowserForm_Shown;
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Navy, Padding = new Padding(24, 15, 24, 12) };
        var title = new Label
        {
            Text = "WUM Viewer Free",
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 21F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 15)
        };
        var subtitle = new Label
        {
            Text = "WUM 模型查看器·免费版  ·  模型库、约束条件、荷载与原生计算状态",
            ForeColor = Color.FromArgb(190, 210, 226),
            Font = new Font("Microsoft YaHei UI", 9.5F),
            AutoSize = true,
            Location = new Point(28, 61)
        };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        var headerCommands = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 324,
            Height = 58,
            BackColor = Navy,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 15, 20, 0)
        };
        var headerSolvoro = CreateCommandButton("在 Solvoro 中打开", Orange, 142);
        headerSolvoro.Click += (_, _) => OpenSelectedInSolvoro();
        headerCommands.Controls.Add(headerSolvoro);
        var headerDetail = CreateCommandButton("查看约束与荷载", Color.FromArgb(54, 101, 137), 142);
        headerDetail.Click += (_, _) => OpenSelectedDetail();
        headerCommands.Controls.Add(headerDetail);
        header.Controls.Add(headerCommands);

        var toolbar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = Color.White,
            Padding = new Padding(18, 10, 18, 10)
        };
        toolbar.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(218, 225, 233));
            e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
        };

        _search.PlaceholderText = "搜索编号、项目名称、类别或文件名";
        _search.Location = new Point(18, 14);
        _search.Width = 330;
        _search.Height = 30;
        // The two handlers run in order on each keystroke, stop then start, so the 220 ms wait
        // restarts every time and only a pause in typing lets the Tick fire.
        _search.TextChanged += (_, _) => _searchTimer.Stop();
        _search.TextChanged += (_, _) => _searchTimer.Start();
        toolbar.Controls.Add(_search);

        _category.DropDownStyle = ComboBoxStyle.DropDownList;
        _category.Width = 145;
        _category.Location = new Point(360, 14);
        _category.SelectedIndexChanged += (_, _) => ApplyFilter();
        toolbar.Controls.Add(_category);

        _rootFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _rootFilter.Width = 250;
        _rootFilter.Location = new Point(517, 14);
        _rootFilter.SelectedIndexChanged += (_, _) => ApplyFilter();
        toolbar.Controls.Add(_rootFilter);

        var addRoot = CreateCommandButton("添加目录", Color.FromArgb(76, 97, 116), 92);
        addRoot.Location = new Point(780, 12);
        addRoot.Height = 32;
        addRoot.Click += (_, _) => AddRoot();
        toolbar.Controls.Add(addRoot);

        var rescan = CreateCommandButton("重新扫描", Blue, 92);
        rescan.Location = new Point(882, 12);
        rescan.Height = 32;
        // Awaited here, unlike in AddRoot. A click during a running scan cancels that scan and
        // starts a fresh one.
        rescan.Click += async (_, _) => await ScanAsync();
        toolbar.Controls.Add(rescan);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Canvas,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(0)
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 350));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var cardsHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 8, 12), BackColor = Canvas };
        var detailHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 12, 16, 12), BackColor = Canvas };
        _cards.Dock = DockStyle.Fill;
        _cards.AutoScroll = true;
        _cards.WrapContents = true;
        _cards.BackColor = Canvas;
        _cards.Padding = new Padding(4);
        cardsHost.Controls.Add(_cards);

        var detailPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(16)
        };
        detailPanel.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(218, 225, 233));
            e.Graphics.DrawRectangle(pen, 0, 0, detailPanel.Width - 1, detailPanel.Height - 1);
        };
        _selectionPreview.Dock = DockStyle.Top;
        _selectionPreview.Height = 230;
        _selectionPreview.SizeMode = PictureBoxSizeMode.Zoom;
        _selectionPreview.BackColor = Color.FromArgb(247, 249, 251);
        detailPanel.Controls.Add(_selectionPreview);
        _selectionTitle.Dock = DockStyle.Top;
        _selectionTitle.Height = 62;
        _selectionTitle.Padding = new Padding(2, 15, 2, 3);
        _selectionTitle.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold);
        _selectionTitle.ForeColor = Navy;
        detailPanel.Controls.Add(_selectionTitle);
        _selectionInfo.Dock = DockStyle.Fill;
        _selectionInfo.Padding = new Padding(2, 6, 2, 8);
        _selectionInfo.ForeColor = Color.FromArgb(66, 78, 90);
        _selectionInfo.Font = new Font("Microsoft YaHei UI", 9.3F);
        detailPanel.Controls.Add(_selectionInfo);
        // Docking is laid out from the back of the z-order, so the Fill label is brought to the
        // front to fill only what the title, the preview and the buttons leave.
        _selectionInfo.BringToFront();
        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 82,
            ColumnCount = 1,
            RowCount = 2
        };
        var detailAction = CreateCommandButton("查看约束与荷载", Blue, 260);
        detailAction.Dock = DockStyle.Fill;
        detailAction.Click += (_, _) => OpenSelectedDetail();
        var openAction = CreateCommandButton("在 Solvoro 中打开三维模型", Orange, 260);
        openAction.Dock = DockStyle.Fill;
        openAction.Click += (_, _) => OpenSelectedInSolvoro();
        actions.Controls.Add(detailAction, 0, 0);
        actions.Controls.Add(openAction, 0, 1);
        detailPanel.Controls.Add(actions);
        detailHost.Controls.Add(detailPanel);
        content.Controls.Add(cardsHost, 0, 0);
        content.Controls.Add(detailHost, 1, 0);

        Controls.Add(content);
        Controls.Add(toolbar);
        Controls.Add(header);

        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(232, 238, 244), Padding = new Padding(16, 6, 16, 3) };
        _status.AutoSize = true;
        _status.ForeColor = Color.FromArgb(67, 83, 97);
        statusBar.Controls.Add(_status);
        Controls.Add(statusBar);
        statusBar.BringToFront();

        // The handler stops the timer before filtering, so one pause in typing produces exactly
        // one ApplyFilter call.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ApplyFilter();
        };
        _cards.Resize += (_, _) => ReflowCards();
    }

    /// <summary>
    /// Async void because it is an event handler. The startup model can only be looked up once the
    /// first scan has filled _allEntries. Paths are compared in full form and ignoring case, and a
    /// file that is not inside any scanned folder is silently not shown.
    /// </summary>
    private async void BrowserForm_Shown(object? sender, EventArgs e)
    {
        await ScanAsync();
        if (!string.IsNullOrWhiteSpace(_startupModel))
        {
            var target = _allEntries.FirstOrDefault(item =>
                string.Equals(item.Path, Path.GetFullPath(_startupModel), StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                ShowDetail(target);
            }
        }
    }

    /// <summary>
    /// Cancellation of an older scan is swallowed by the empty catch, so only the newest call
    /// updates the lists. Any other failure is reported in a message box and the previous
    /// _allEntries stays in place and is shown again. The cards are cleared before scanning, so the
    /// card area stays empty while the scan runs.
    /// </summary>
    private async Task ScanAsync()
    {
        _scanCancellation?.Cancel();
        _scanCancellation = new CancellationTokenSource();
        _cards.SuspendLayout();
        // A disposed card leaves the collection at once, so a copy is walked.
        foreach (Control control in _cards.Controls.Cast<Control>().ToArray())
        {
            control.Dispose();
        }
        _cards.Controls.Clear();
        _cards.ResumeLayout();
        _status.Text = "正在扫描 WUM 模型库...";
        UseWaitCursor = true;
        try
        {
            var library = new ModelLibrary(_settings);
            // ModelLibrary.Scan runs on the thread pool so the window stays responsive; the code
            // after the await resumes on the UI thread and may touch controls directly.
            _allEntries = await Task.Run(() => library.Scan(_scanCancellation.Token), _scanCancellation.Token);
            PopulateFilters();
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ApplyFilter();
            MessageBox.Show(this, "扫描模型目录失败：\n" + exception.Message, "WUM Viewer Free",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Rebuilds both drop-downs from the new scan. The first item of each is the "all" entry that
    /// ApplyFilter recognises by its exact text. Setting SelectedIndex raises SelectedIndexChanged
    /// and so runs ApplyFilter, which ScanAsync then runs once more.
    /// </summary>
    private void PopulateFilters()
    {
        _category.Items.Clear();
        _category.Items.Add("全部类别");
        // Blank categories get no item of their own, and duplicates are merged and sorted using
        // the current culture's rules.
        foreach (var category in _allEntries.Select(entry => entry.Category).Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCulture).OrderBy(value => value, StringComparer.CurrentCulture))
        {
            _category.Items.Add(category);
        }
        _category.SelectedIndex = 0;

        _rootFilter.Items.Clear();
        _rootFilter.Items.Add("全部目录");
        // Only folders that still exist are offered, although all saved roots stay in the
        // settings.
        foreach (var root in _settings.Roots.Where(Directory.Exists))
        {
            _rootFilter.Items.Add(root);
        }
        _rootFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// All three filters must pass. An empty query, a null selection or the "all" item disables its
    /// filter. The query is trimmed, lower-cased and matched ordinally, so a match needs the same
    /// lowercase text inside SearchText. The root filter compares whole folder paths ignoring case.
    /// </summary>
    private void ApplyFilter()
    {
        var query = _search.Text.Trim().ToLowerInvariant();
        var category = _category.SelectedItem as string;
        var root = _rootFilter.SelectedItem as string;
        _visibleEntries = _allEntries
            .Where(entry => query.Length == 0 || entry.SearchText.Contains(query, StringComparison.Ordinal))
            .Where(entry => category == null || category == "全部类别" || entry.Category == category)
            .Where(entry => root == null || root == "全部目录" || string.Equals(entry.Root, root, StringComparison.OrdinalIgnoreCase))
            .ToList();
        RenderCards();
        // The totals cover every scanned entry. For example, with 40 scanned models of which 3
        // match the search, the status begins "显示 3 / 40".
        var valid = _allEntries.Count(entry => entry.ParseSucceeded);
        _status.Text = $"显示 {_visibleEntries.Count} / {_allEntries.Count} 个模型  ·  有效 WUM {valid} 个  ·  " +
            $"节点合计 {_allEntries.Sum(entry => entry.NodeCount):N0}  ·  " +
            $"单元合计 {_allEntries.Sum(entry => entry.ElementCount):N0}";
    }

    /// <summary>
    /// Disposes and recreates every card on each filter change, then starts thumbnail generation
    /// for the new cards. The current selection is kept only if its path is still visible;
    /// otherwise the first visible entry is selected. When nothing matches, the side panel is
    /// cleared and its old image is disposed.
    /// </summary>
    private void RenderCards()
    {
        _cards.SuspendLayout();
        // A disposed card leaves the collection at once, so a copy is walked.
        foreach (Control control in _cards.Controls.Cast<Control>().ToArray())
        {
            control.Dispose();
        }
        _cards.Controls.Clear();
        foreach (var entry in _visibleEntries)
        {
            // A kept selection stays highlighted on its new card.
            var card = new ModelCard(entry) { IsSelected = entry.Path == _selected?.Path };
            // SelectEntry runs on a plain selection and ShowDetail on activation, so activating a
            // card opens a separate DetailForm.
            card.EntrySelected += SelectEntry;
            card.EntryActivated += ShowDetail;
            _cards.Controls.Add(card);
        }

        _thumbnailCancellation?.Cancel();
        _thumbnailCancellation = new CancellationTokenSource();
        var cards = _cards.Controls.OfType<ModelCard>().ToArray();
        // Fire and forget: the task is not awaited, and cancelling the token on the next render is
        // its only way to stop.
        if (cards.Length > 0) _ = GenerateThumbnailsAsync(cards, _thumbnailCancellation.Token);
        _cards.ResumeLayout();
        ReflowCards();

        if (_visibleEntries.Count == 0)
        {
            _selected = null;
            _selectionTitle.Text = "没有匹配的模型";
            _selectionInfo.Text = "调整搜索条件，或点击“添加目录”加入其他 WUM 模型库。";
            _selectionPreview.Image?.Dispose();
            _selectionPreview.Image = null;
        }
        else if (_selected == null || _visibleEntries.All(entry => entry.Path != _selected.Path))
        {
            SelectEntry(_visibleEntries[0]);
        }
        else
        {
            // A rescan makes new entries, so the kept selection moves to the one for its path.
            var current = _visibleEntries.First(entry => entry.Path == _selected.Path);
            if (current != _selected) SelectEntry(current);
        }
    }

    /// <summary>
    /// Works through the cards one at a time. ThumbnailCache.Ensure runs on the thread pool, and
    /// the result is passed back to the UI thread with BeginInvoke. Cards disposed by a newer
    /// render are skipped both before and inside the posted callback, because the card may be
    /// disposed between the two checks. A failure on one card moves on to the next, while
    /// cancellation ends the whole loop.
    /// </summary>
    private async Task GenerateThumbnailsAsync(IReadOnlyList<ModelCard> cards, CancellationToken cancellationToken)
    {
        foreach (var card in cards)
        {
            if (cancellationToken.IsCancellationRequested) return;
            try
            {
                var path = await Task.Run(() => ThumbnailCache.Ensure(card.Entry, cancellationToken), cancellationToken);
                if (card.IsDisposed || !IsHandleCreated) continue;
                BeginInvoke(() =>
                {
                    if (card.IsDisposed) return;
                    card.SetThumbnail(path);
                    // Refreshes the side preview too when this thumbnail belongs to the selected
                    // model, so a selection made before its thumbnail existed gets the real image.
                    if (_selected?.Path == card.Entry.Path) SetPreview(_selectionPreview, card.Entry);
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Sizes cards to fill whole columns. For example, a client width of 1020 gives 1000 usable
    /// pixels and 1000 / 252 = 3 columns, so each card gets 1000 / 3 − 10 = 323 pixels. A client
    /// width of 250 still counts as 280 usable pixels, giving 1 column of 270 pixels.
    /// </summary>
    private void ReflowCards()
    {
        if (_cards.Controls.Count == 0)
        {
            return;
        }
        var availableWidth = Math.Max(280, _cards.ClientSize.Width - 20);
        const int targetCardWidth = 252;
        var columns = Math.Max(1, availableWidth / targetCardWidth);
        // The card is never made narrower than 218 pixels, even when many columns would fit.
        var cardWidth = Math.Max(218, availableWidth / columns - 10);
        foreach (var card in _cards.Controls.OfType<ModelCard>())
        {
            card.Width = cardWidth;
        }
    }

    /// <summary>
    /// Highlights only the card with a matching path and rewrites the side panel. The last info
    /// line depends on whether the entry has a SidecarPath.
    /// </summary>
    private void SelectEntry(ModelEntry entry)
    {
        _selected = entry;
        foreach (var card in _cards.Controls.OfType<ModelCard>())
        {
            card.IsSelected = card.Entry.Path == entry.Path;
        }
        _selectionTitle.Text = entry.DisplayTitle;
        _selectionInfo.Text =
            $"{entry.DisplaySubtitle}\r\n" +
            $"状态：{entry.StatusText}\r\n" +
            $"模型库：{entry.RootName}\r\n" +
            $"文件：{FormatBytes(entry.FileBytes)}  ·  {entry.Modified:yyyy-MM-dd HH:mm}\r\n" +
            (string.IsNullOrWhiteSpace(entry.SidecarPath)
                ? "约束与荷载：原生 WUM 模型，建议在 Solvoro 中查看完整属性。"
                : "约束与荷载：已发现结构化旁车数据。");
        SetPreview(_selectionPreview, entry);
    }

    /// <summary>
    /// Disposes the old image before replacing it. The thumbnail file is copied into a new Bitmap
    /// and the loaded image is disposed at once, because an image from Image.FromFile keeps its
    /// file locked while it is alive. Without a thumbnail file a placeholder of at least 500×320 is
    /// drawn, with its text chosen by ParseSucceeded.
    /// </summary>
    private static void SetPreview(PictureBox box, ModelEntry entry)
    {
        box.Image?.Dispose();
        box.Image = null;
        if (!string.IsNullOrWhiteSpace(entry.ThumbnailPath) && File.Exists(entry.ThumbnailPath))
        {
            using var image = Image.FromFile(entry.ThumbnailPath);
            box.Image = new Bitmap(image);
            return;
        }

        box.Image = ThumbnailRenderer.Placeholder(entry.ParseSucceeded ? "生成缩略图" : "WUM 文件异常",
            Math.Max(500, box.Width), Math.Max(320, box.Height));
    }

    private void OpenSelectedDetail()
    {
        if (_selected == null)
        {
            return;
        }
        ShowDetail(_selected);
    }

    private void ShowDetail(ModelEntry entry)
    {
        // Opens a non-modal window owned by this form; each call creates a new one, so the same
        // model can be open more than once.
        new DetailForm(entry, _settings).Show(this);
    }

    private void OpenSelectedInSolvoro()
    {
        if (_selected == null)
        {
            return;
        }
        OpenInSolvoro(this, _settings, _selected.Path);
    }

    /// <summary>
    /// Shared with DetailForm's button. A false return is reported as a missing executable; the
    /// settings path and the model path are passed through unchanged.
    /// </summary>
    internal static void OpenInSolvoro(IWin32Window owner, AppSettings settings, string modelPath)
    {
        if (!SolvoroLauncher.Open(settings.SolvoroExecutable, modelPath))
        {
            MessageBox.Show(owner, "未找到 Solvoro 可执行文件。请确认 Solvoro 已安装。",
                "WUM Viewer Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void AddRoot()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "选择包含 .wum 模型的目录",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The folder is added and saved without checking whether it is already listed. The rescan
        // is started without being awaited.
        _settings.Roots.Add(dialog.SelectedPath);
        _settings.Save();
        _ = ScanAsync();
    }

    internal static Button CreateCommandButton(string text, Color color, int width)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 38,
            FlatStyle = FlatStyle.Flat,
            BackColor = color,
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 9.3F, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest unit is reached, so 1536
    /// gives "1.5 KB". Values beyond the GB range stay in GB, for example 2 TiB shows as "2048 GB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.##} {units[index]}";
    }
}
