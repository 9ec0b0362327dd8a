/*
 * Runs MainForm's dump commands against a GPT image that DumpFixture makes once for the class,
 * with the stubs folder first on PATH so tools started by name resolve there. WithDump opens a
 * window and records every status-line text in _seen. It binds the image to USER_AREA and points
 * the out folder at a fresh subfolder. Optionally it runs ANALYZE and waits for its BOOT MAP line,
 * then runs the test body. Each command is started by its button caption and judged by the status
 * texts seen, the inspect and log text, and the files written.
 */
using System.Reflection;

namespace AtlasDecompiler.Tests;

/// <summary>
/// IClassFixture has xUnit build one DumpFixture, and so one image, shared by every test in the
/// class and passed to the constructor.
/// </summary>
public class DumpJobTests : IClassFixture<DumpFixture>
{
    private readonly DumpFixture _dump;
    public DumpJobTests(DumpFixture dump) { _dump = dump; }

    private static Label Status(MainForm f) => Ui.Get<Label>(f, "_status");
    private static string Ins(MainForm f) => Ui.Get<RichTextBox>(f, "_ins").Text;

    /// <summary>Each text the status line showed: the spec fetch that ANALYZE starts may write over a job's last line.</summary>
    private readonly List<string> _seen = new();
    /// <summary>
    /// Waits through Ui.Pump until some recorded text begins with start. Texts recorded earlier
    /// count too, so callers clear _seen first.
    /// </summary>
    private bool Shown(string start) => Ui.Pump(() => _seen.Any(s => s.StartsWith(start)));

    /// <summary>Opens the main window with the dump in USER_AREA and the out folder set, runs the body.</summary>
    private void WithDump(Action<MainForm> body, bool analyze = true) => Ui.Run(() =>
    {
        using var f = new MainForm();
        f.Show();
        // Subscribed before any click, so the first job's messages are captured as well.
        Status(f).TextChanged += (_, _) => _seen.Add(Status(f).Text);
        Ui.Choose(f, ("USER_AREA", _dump.Image));
        // A random six-hex-digit name such as out-3f9a1c keeps each test's output apart under the
        // same dump folder.
        Ui.Get<TextBox>(f, "_out").Text = Path.Combine(_dump.Dir, "out-" + Guid.NewGuid().ToString("N")[..6]);
        if (analyze)
        {
            Ui.Click(f, "ANALYZE");
            // The BOOT MAP message marks ANALYZE as done. Tests passing analyze: false skip this
            // step.
            Assert.True(Shown("BOOT MAP terisi"), Status(f).Text);
        }
        body(f);
    });

    private void Run(MainForm f, string button, string done)
    {
        // Cleared so that a message from an earlier command cannot satisfy the wait for this one.
        _seen.Clear();
        Ui.Click(f, button);
        Assert.True(Shown(done), Status(f).Text);
    }

    [Fact]
    public void AnalyzeMapsTheDumpAndDrawsTheBootChain() => WithDump(f =>
    {
        Assert.Contains("GPT (512-byte sectors)", Ins(f));
        var regions = Ui.Get<ComboBox>(f, "_region").Items.Cast<object>().Select(o => o.ToString()).ToList();
        // An empty first entry, then the five regions in name order.
        Assert.Equal(new[] { "", "boot", "lk", "preloader", "system", "userdata" }, regions);
        var boot = Ui.Get<BootMap>(f, "_boot");
        // Ui.Get reads the private _stages list by its field name.
        var stages = Ui.Get<List<BootMap.Stage>>(boot, "_stages");
        Assert.Contains(stages, s => s.Found && s.Region == "preloader" && s.Name.Contains("PRELOADER"));
        Assert.Contains(stages, s => s.Found && s.Region == "boot" && s.Name.StartsWith("BOOT.IMG"));
        Assert.Matches(@"MEDIATEK \(\d+% keyakinan — chip", Ui.Get<Label>(boot, "_note").Text);
        // The exact message includes the vendor, the chip and the count of five regions.
        Assert.Contains("BOOT MAP terisi: MEDIATEK (mt6765) — 5 region.", _seen);
    });

    [Theory]
    [InlineData("INFO", "boot", "kernel_addr            0x40080000")]
    [InlineData("LS", "system", "build.prop")]
    [InlineData("STRINGS", "boot", "start_kernel")]
    [InlineData("UNPACK-BOOT", "boot", "kernel                744 B")]
    public void RegionCommandsRunOnTheChosenRegionOnly(string button, string region, string expect) => WithDump(f =>
    {
        // Setting the combo text picks the region the command runs on.
        Ui.Get<ComboBox>(f, "_region").Text = region;
        // The done prefix is the caption in lower case, e.g. UNPACK-BOOT waits for "unpack-boot
        // selesai".
        Run(f, button, button.ToLowerInvariant() + " selesai");
        Assert.Contains($"{button} → {region} di user_area.img", Ins(f));
        Assert.Contains(expect, Ins(f));
    });

    [Fact]
    public void ClickingAFoundStageRunsInfoOnItsRegion() => WithDump(f =>
    {
        var boot = Ui.Get<BootMap>(f, "_boot");
        Ui.Click(boot, "PERBESAR");                 // the diagram is painted in its own window
        // Waits until _boxes holds the stage rectangles, which appear only after PERBESAR is
        // clicked.
        Assert.True(Ui.Pump(() => Ui.Get<List<Rectangle>>(boot, "_boxes").Count > 0));
        var stages = Ui.Get<List<BootMap.Stage>>(boot, "_stages");
        // _boxes is indexed like _stages, so the system stage's index picks its rectangle.
        var box = Ui.Get<List<Rectangle>>(boot, "_boxes")[stages.FindIndex(s => s.Region == "system")];
        // OnMouseClick is protected, so it is invoked by reflection with a left click 5 px inside
        // the box.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(boot, new object[] { new MouseEventArgs(MouseButtons.Left, 1, box.X + 5, box.Y + 5, 0) });
        // Clicking a found stage selects its region and runs INFO on it.
        Assert.Equal("system", Ui.Get<ComboBox>(f, "_region").Text);
        Assert.True(Shown("info selesai"));
        Assert.Contains("[system] ext4 superblock", Ins(f));
        Ui.Click(boot, "TUTUP");
    });

    [Fact]
    public void SplitWritesEachRegionUnderTheOutFolder() => WithDump(f =>
    {
        // SPLIT needs no ANALYZE first. It writes one .img per region into a USER_AREA subfolder
        // of the out folder.
        Run(f, "SPLIT", "split selesai");
        var dir = Path.Combine(Ui.Get<TextBox>(f, "_out").Text, "USER_AREA");
        Assert.Equal(new[] { "boot.img", "lk.img", "preloader.img", "system.img", "userdata.img" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        // system.img must be exactly 4 MiB: 4L << 20 = 4,194,304 bytes.
        Assert.Equal(4L << 20, new FileInfo(Path.Combine(dir, "system.img")).Length);
    }, analyze: false);

    [Fact]
    public void ScanListsTheTargets() => WithDump(f =>
    {
        Run(f, "① SCAN", "SCAN selesai");
        // Single fails unless SCAN lists exactly one target. The columns are name, arch, size,
        // base and kind.
        var row = Ui.Get<ListView>(f, "_targets").Items.Cast<ListViewItem>().Single();
        Assert.Equal(new[] { "boot.kernel.elf", "arm64", "744", "0x80000", "boot" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
    }, analyze: false);

    [Fact]
    public void DecompileListsTheReportAndShowsTheCSource() => WithDump(f =>
    {
        Run(f, "② DECOMPILE", "DECOMPILE selesai");
        Assert.Equal("ok (1 fungsi)", Ui.Get<ListView>(f, "_targets").Items[0].SubItems[4].Text);
        var tree = Ui.Get<TreeView>(f, "_files");
        var node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "boot.kernel.elf.c");
        // Selecting the .c node loads that file into the _src view.
        tree.SelectedNode = node;
        Assert.Contains("void FUN_00080000(void)", Ui.Get<RichTextBox>(f, "_src").Text);
        Assert.Contains("extern void start_kernel(void);", Ui.Get<RichTextBox>(f, "_src").Text);
    }, analyze: false);

    [Fact]
    public void ExportGhidraWritesTargetsAndRunner() => WithDump(f =>
    {
        // Raw export in arm mode with base 0x200000 on region lk.
        Ui.Get<CheckBox>(f, "_kRaw").Checked = true;
        Ui.Get<ComboBox>(f, "_arch").Text = "arm";
        Ui.Get<TextBox>(f, "_base").Text = "0x200000";
        Ui.Get<ComboBox>(f, "_region").Text = "lk";
        Run(f, "③ EXPORT GHIDRA", "EXPORT selesai");
        var od = Path.Combine(Ui.Get<TextBox>(f, "_out").Text, "USER_AREA");
        // lk.raw.bin must be 1024 bytes long.
        Assert.Equal(1024, new FileInfo(Path.Combine(od, "lk.raw.bin")).Length);
        // arm becomes the processor ARM:LE:32:v7, and the base is passed on to BinaryLoader.
        Assert.Contains("-processor ARM:LE:32:v7 -loader BinaryLoader -loader-baseAddr 0x200000", File.ReadAllText(Path.Combine(od, "run_ghidra.sh")));
    }, analyze: false);

    [Fact]
    public void StopEndsARunningCommandAndASecondOneWaits() => WithDump(f =>
    {
        // An emmctool script that sleeps 60 s, placed first on PATH, keeps INFO running long
        // enough to test the busy check and STOP.
        var slow = Directory.CreateDirectory(Path.Combine(_dump.Dir, "slow")).FullName;
        File.WriteAllText(Path.Combine(slow, "emmctool"), "#!/bin/sh\nsleep 60\n");
        MakeExecutable(Path.Combine(slow, "emmctool"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", slow + Path.PathSeparator + path);
        try
        {
            Ui.Click(f, "INFO");
            // _proc becomes non-null once the tool process has started.
            Assert.True(Ui.Pump(() => Ui.Get<System.Diagnostics.Process?>(f, "_proc") != null));
            Ui.Click(f, "① SCAN");
            // A second command while one is running gets a "Masih berjalan" status instead of
            // starting.
            Assert.StartsWith("Masih berjalan", Status(f).Text);
            Ui.Click(f, "⏹ STOP");
            // After STOP the job still ends with its usual "info selesai" status, within 10 s.
            Assert.True(Ui.Pump(() => Status(f).Text.StartsWith("info selesai"), 10000));
            // A tool that cannot be started ends the run with its error in the LOG.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(slow, "none"));
            // With PATH pointing at a missing folder emmctool cannot start. SCAN still ends with
            // "SCAN selesai", and the start error goes to the log.
            Run(f, "① SCAN", "SCAN selesai");
            Assert.Contains("[err] emmctool: ", Ui.Get<RichTextBox>(f, "_log").Text);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }, analyze: false);

    /// <summary>
    /// chmod is awaited, so the script is executable before INFO starts it.
    /// </summary>
    private static void MakeExecutable(string file) => System.Diagnostics.Process.Start("chmod", "+x \"" + file + "\"")!.WaitForExit();

    [Fact]
    public void WithNoFileInspectAndRunAskForADump() => Ui.Run(() =>
    {
        using var f = new MainForm();
        f.Show();
        foreach (var b in new[] { "ANALYZE", "① SCAN" })
        {
            // Cleared so the wait can only pass on a message written by this click.
            Status(f).Text = "";
            Ui.Click(f, b);
            // Both buttons must answer within 3 s when no file is bound.
            Assert.True(Ui.Pump(() => Status(f).Text.StartsWith("Pilih file dump dulu"), 3000), b);
        }
    });
}
