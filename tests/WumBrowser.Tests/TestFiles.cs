/*
 * Builds the files the tests read (WUM models, manifests, spec files) in scratch folders, and
 * reaches into the forms the way a user's clicks would, pumping the Windows Forms queue until the
 * program has answered.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WumBrowser.Tests;

internal static class TestFiles
{
    public static readonly (double X, double Y, double Z)[] FrameNodes =
        [(0, 0, 0), (6, 0, 0), (6, 4, 0), (0, 4, 0), (0, 0, 3.5), (6, 0, 3.5), (6, 4, 3.5), (0, 4, 3.5)];
    /// <summary>
    /// Four columns (11), four beams (12) and one slab (22) over the top corners.
    /// </summary>
    public static readonly (int Code, int[] Nodes)[] FrameElements =
        [(11, [0, 4]), (11, [1, 5]), (11, [2, 6]), (11, [3, 7]), (12, [4, 5]), (12, [5, 6]), (12, [6, 7]), (12, [7, 4]), (22, [4, 5, 6, 7])];

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "wum-viewer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes a WUM 1.0 file; capacities above the counts leave unused records, and cut drops
    /// that many bytes from the end.
    /// </summary>
    public static string WriteWum(string path, (double X, double Y, double Z)[] nodes, (int Code, int[] Nodes)[] elements, int extraCapacity = 0, int cut = 0)
    {
        var nodeCapacity = nodes.Length + extraCapacity;
        var elementCapacity = elements.Length + extraCapacity;
        var bytes = new byte[40 + nodeCapacity * 32 + elementCapacity * 144];
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(0), BitConverter.DoubleToInt64Bits(1.0));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), 1464225073UL);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), nodeCapacity);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), elementCapacity);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(32), nodes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(36), elements.Length);
        for (var i = 0; i < nodes.Length; i++)
        {
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(40 + i * 32), BitConverter.DoubleToInt64Bits(nodes[i].X));
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(48 + i * 32), BitConverter.DoubleToInt64Bits(nodes[i].Y));
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(56 + i * 32), BitConverter.DoubleToInt64Bits(nodes[i].Z));
        }
        for (var i = 0; i < elements.Length; i++)
        {
            var start = 40 + nodeCapacity * 32 + i * 144;
            var fields = new[] { elements[i].Code }.Concat(elements[i].Nodes).Concat(Enumerable.Repeat(-1, 35 - elements[i].Nodes.Length)).ToArray();
            for (var f = 0; f < 36; f++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(start + f * 4), fields[f]);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes.Take(bytes.Length - cut).ToArray());
        return path;
    }

    public static string WriteFrame(string path, int cut = 0) => WriteWum(path, FrameNodes, FrameElements, 0, cut);

    /// <summary>
    /// A library of four listed models: a framed model with a manifest entry and a spec file, a
    /// truss that the manifest places elsewhere (matched by file name), a file that is no WUM, and
    /// a model without manifest; plus copies in backup folders that must stay out.
    /// </summary>
    public static string WriteLibrary()
    {
        var root = NewFolder();
        WriteFrame(Path.Combine(root, "frame_001_参考模型.wum"));
        WriteWum(Path.Combine(root, "sub", "truss_002.wum"), Enumerable.Range(0, 10).Select(i => ((double)i, 0.0, (double)(i % 2))).ToArray(),
            Enumerable.Range(0, 9).Select(i => (15, new[] { i, i + 1 })).ToArray(), extraCapacity: 2);
        WriteFrame(Path.Combine(root, "plain_005_x.wum"));
        File.WriteAllText(Path.Combine(root, "bad_006.wum"), "not a WUM file");
        WriteFrame(Path.Combine(root, "backup", "frame_001_参考模型.wum"));
        WriteFrame(Path.Combine(root, "sub", "Backups", "old_004.wum"));
        File.WriteAllText(Path.Combine(root, "delivery-manifest.json"), """
            {"models": [
              {"id": 1, "name": "框架_参考模型", "category": "框架", "wum_path": "frame_001_参考模型.wum", "analysis_nodes": 8,
               "analysis_elements": 9, "load_cases": 2, "solver_step": 3, "validated": true,
               "source": {"url": "https://example.invalid/1"}, "assumptions": {"structural_system": "框架结构", "materials": "C30"}},
              {"id": 2, "name": "桁架", "category": "桁架", "wum_path": "elsewhere/truss_002.wum"}
            ]}
            """);
        // A few numbers are written as strings; they read as 0 or as missing.
        File.WriteAllText(Path.Combine(root, "frame_001_参考模型.json"), """
            {"nodes": [{"id": 0, "x": 0, "y": 0, "z": 0}, {"id": 1, "x": 6, "y": 0, "z": 0}],
             "elements": [{"id": 5, "type": "beam", "dead": 1.5, "live": 2}], "load_cases": 2,
             "restraints": [{"node": 0, "dof": [1, 2, "3"]}, {"node": 1, "dof": [1, 2, 3, 4, 5, 6]}],
             "loads": {"nodal": [{"node": 4, "case": 1, "forces": [10, "0", -5]}],
                       "surface": [{"element": 8, "case": 2, "type": 1, "direction": 3, "value": "-2.5", "face": "1"}]},
             "materials": [{"id": 1, "kind": "C30", "grade": 30}], "sections": [{"id": 1, "width": 0.3, "height": 0.6}]}
            """);
        return root;
    }

    /// <summary>
    /// The per-user settings.json that the viewer loads at start.
    /// </summary>
    public static void WriteUserSettings(string root, string? solvoro = null)
    {
        Directory.CreateDirectory(AppStorage.Root);
        File.WriteAllText(Path.Combine(AppStorage.Root, "settings.json"),
            System.Text.Json.JsonSerializer.Serialize(new { Roots = new[] { root }, SolvoroExecutable = solvoro }));
    }

    /// <summary>
    /// The Solvoro stand-in from stubs/, copied into a scratch folder so its log lands there.
    /// </summary>
    public static string CopySolvoroStub()
    {
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "stubs", "solvoro"))) directory = Path.GetDirectoryName(directory)!;
        var target = Path.Combine(NewFolder(), "solvoro");
        File.Copy(Path.Combine(directory, "stubs", "solvoro"), target);
        Process.Start("chmod", $"+x \"{target}\"")!.WaitForExit();
        return target;
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(target)!;

    public static object? Call(object target, string method, params object?[] arguments) =>
        (target as Type ?? target.GetType()).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(target is Type ? null : target, arguments);

    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Mono posts every Windows Forms continuation to the thread that made the first
    /// WindowsFormsSynchronizationContext, so all window tests run on that one thread.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void OnUiThread(Action test)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { test(); }
            catch (Exception exception) { error = ExceptionDispatchInfo.Capture(exception); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    public static void PumpUntil(Func<bool> condition, int milliseconds = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Opens the viewer on one library and waits for its first scan to fill the list.
    /// </summary>
    public static BrowserForm OpenViewer(string root, string? startupModel = null, string? solvoro = null)
    {
        WriteUserSettings(root, solvoro);
        var form = new BrowserForm(startupModel);
        form.Show();
        PumpUntil(() => Get<Label>(form, "_status").Text.StartsWith("显示"));
        return form;
    }

    public static ModelCard[] Cards(BrowserForm form) => Get<FlowLayoutPanel>(form, "_cards").Controls.OfType<ModelCard>().ToArray();
}
