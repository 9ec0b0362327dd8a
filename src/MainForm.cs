using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasDecompiler;

/// GUI penyusun — belajar decompile firmware lewat Ghidra headless.
public class MainForm : Form
{
    /// <summary>
    /// Read-only summary of the filled slots, rewritten by RefreshFileLabel; AiAnalyzeAsync also
    /// sends this text to the AI as the dump name.
    /// </summary>
    private readonly TextBox _img = new() { PlaceholderText = "ringkasan file terpilih", ReadOnly = true };
    /// <summary>
    /// Editable, so a region can be typed as well as picked; a non-empty trimmed value becomes
    /// --region for the tool and also selects a single file in InspectAsync when _regionFile knows
    /// it.
    /// </summary>
    private readonly ComboBox _region = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDown, ForeColor = Txt, BackColor = Panel };
    /// <summary>
    /// Slot name to dump path, case-insensitive on the slot name; filled by the per-slot buttons or
    /// the folder scan. Paths are not checked here; ChosenFiles drops any that no longer exist.
    /// </summary>
    private readonly Dictionary<string, string> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by CollectRegions during FillRegionsAsync. When two dumps report the same region
    /// name, the first file keeps it.
    /// </summary>
    private readonly Dictionary<string, string> _regionFile = new(StringComparer.OrdinalIgnoreCase); // region → file dump
    /// <summary>
    /// Passed to the tool as --base exactly as typed, only when not blank; no parsing or range
    /// check is done here.
    /// </summary>
    private readonly TextBox _base = new() { Width = 110, PlaceholderText = "base 0x8000" };
    /// <summary>
    /// Passed as --entry under the same rule as _base; the help text treats it as required for RAW
    /// blobs.
    /// </summary>
    private readonly TextBox _entry = new() { Width = 110, PlaceholderText = "entry 0x8000" };
    private readonly TextBox _out = new() { PlaceholderText = "folder output" };
    /// <summary>
    /// Passed as --ghidra only while the folder exists; otherwise no Ghidra path is passed at all.
    /// </summary>
    private readonly TextBox _ghidra = new() { Width = 260, Text = @"E:\ghidra" };
    /// <summary>
    /// Editable list; the "auto" item, or a blank value, means no --arch option is passed.
    /// </summary>
    private readonly ComboBox _arch = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 140 };
    /// <summary>
    /// These four boxes become the comma-separated --kinds value built by Kinds; RAW starts
    /// unchecked.
    /// </summary>
    private readonly CheckBox _kElf = new() { Text = "ELF", Checked = true, ForeColor = Txt };
    private readonly CheckBox _kDhtb = new() { Text = "DHTB", Checked = true, ForeColor = Txt };
    private readonly CheckBox _kBoot = new() { Text = "BOOT.IMG", Checked = true, ForeColor = Txt };
    private readonly CheckBox _kRaw = new() { Text = "RAW", ForeColor = Txt };
    /// <summary>
    /// Rows come from ParseScanJson (scan-style JSON on stdout) and LoadReport (report.json);
    /// RunAsync clears it once per run, so rows from every slot pile up.
    /// </summary>
    private readonly ListView _targets = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BackColor = Panel, ForeColor = Txt, GridLines = true };
    /// <summary>
    /// File nodes carry their full path in Tag; folder nodes carry none, which is how the
    /// AfterSelect handler tells them apart.
    /// </summary>
    private readonly TreeView _files = new() { Dock = DockStyle.Fill, BackColor = Panel, ForeColor = Txt };
    private readonly RichTextBox _src = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.Color.FromArgb(20, 20, 24), ForeColor = System.Drawing.Color.FromArgb(212, 212, 212), Font = new System.Drawing.Font("Consolas", 10f), WordWrap = false };
    private readonly RichTextBox _log = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.Color.FromArgb(16, 16, 20), ForeColor = System.Drawing.Color.FromArgb(180, 220, 180), Font = new System.Drawing.Font("Consolas", 9f) };
    private readonly RichTextBox _ins = new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.Color.FromArgb(16, 16, 20), ForeColor = System.Drawing.Color.FromArgb(200, 200, 255), Font = new System.Drawing.Font("Consolas", 9.5f) };
    /// <summary>
    /// Child views for the BOOT MAP, HAL, BOX SIMULATOR, VISUALISASI and PENGATURAN tabs; their
    /// events are wired in the constructor.
    /// </summary>
    private readonly BootMap _boot = new();
    private readonly SpecSheet _spec = new();
    private readonly HalMap _hal = new();
    private readonly BoxSimulator _box = new() { Dock = DockStyle.Fill };
    private readonly VisualTab _vis = new() { Dock = DockStyle.Fill };
    private readonly SettingsTab _set = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Region rows from the last analyze; FillRegionsAsync replaces the whole list and then hands
    /// it to the boot map and VendorDetect.
    /// </summary>
    private readonly List<(string name, long size, string kind, string fs, string detail)> _regions = [];
    /// <summary>
    /// Marquee bar shown while a job runs and hidden when RunAsync, InspectAsync or AiAnalyzeAsync
    /// finish.
    /// </summary>
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Bottom, Height = 6, Style = ProgressBarStyle.Marquee, Visible = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 34, ForeColor = System.Drawing.Color.Silver, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    /// <summary>
    /// Output root chosen by the last RunAsync; LoadCFiles falls back to it when no per-slot folder
    /// is given or its c subfolder is absent.
    /// </summary>
    private string _outDir = "";
    /// <summary>
    /// The one child process ExecAsync is running, or null; RunAsync and InspectAsync test
    /// HasExited to refuse a second job, and STOP and FormClosing kill its process tree.
    /// </summary>
    private Process? _proc;

    // UI theme
    private static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(24, 24, 28);
    /// <summary>
    /// Static readonly colours, so they are set before any instance exists; the field initializers
    /// above that read Panel and Txt depend on that.
    /// </summary>
    private static readonly System.Drawing.Color Panel = System.Drawing.Color.FromArgb(34, 34, 40);
    private static readonly System.Drawing.Color Acc = System.Drawing.Color.FromArgb(78, 201, 176);
    private static readonly System.Drawing.Color Txt = System.Drawing.Color.FromArgb(230, 230, 235);

    /// <summary>
    /// Builds every panel, then adds them to Controls in a fixed order, since both the docking
    /// layout and the Controls[0] lookup in InspectAsync depend on that order.
    /// </summary>
    public MainForm()
    {
        // Application.ProductVersion comes from the assembly's version attributes, so the title
        // follows the build.
        Text = $"ATLAS DECOMPILER v{Application.ProductVersion} — emmc-dump-toolkit + Ghidra  |  ATLAS ACADEMY";
        Width = 1280; Height = 800; BackColor = Bg; ForeColor = Txt;
        Font = new System.Drawing.Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterScreen;

        // Fixed-height top row holding the slot buttons, folder picker, region box, output folder
        // and the slot summary.
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(8, 6, 8, 0), BackColor = Bg };
        _img.Width = 300; _out.Width = 260;
        // One button per entry in Slots; each lambda captures its own slot name s, which is also
        // the filter label in the dialog. A chosen file replaces that slot's path and refreshes
        // the summary.
        foreach (var (s, _) in Slots)
            top.Controls.Add(MkBtn(s, (_, _) =>
            {
                using var d = new OpenFileDialog { Filter = $"{s}|*.*" };
                if (d.ShowDialog() == DialogResult.OK) { _slots[s] = d.FileName; RefreshFileLabel(); }
            }));
        // Item 0 is "auto", which BaseArgs turns into no --arch option.
        _arch.Items.AddRange(new object[] { "auto", "arm", "armv7", "arm64", "aarch64", "cortex", "mips", "mips64", "x86", "x86_64" });
        _arch.SelectedIndex = 0;
        top.Controls.AddRange([MkBtn("PILIH FOLDER", (_, _) =>
        {
            // Auto-fill handler: every file in the chosen folder is matched against the Slots name
            // fragments.
            using var d = new FolderBrowserDialog { Description = "Folder berisi boot1/boot2/ext_csd/user_area/user_part (bin/img)" };
            if (d.ShowDialog() != DialogResult.OK) return;
            // Clearing first means a folder pick replaces all earlier choices, including ones made
            // with the per-slot buttons.
            _slots.Clear();
            foreach (var f in Directory.GetFiles(d.SelectedPath))
            {
                // Matching is on the lowercased name with Contains. A slot keeps the first file
                // that matches it, in the order Directory.GetFiles returns them. One file can fill
                // several slots: "user_area.bin" contains both "user_area" and "user", so it lands
                // in USER_AREA and USER_PART.
                var n = Path.GetFileName(f).ToLowerInvariant();
                foreach (var (slot, keys) in Slots)
                    if (keys.Any(k => n.Contains(k)) && !_slots.ContainsKey(slot)) _slots[slot] = f;
            }
            // Fallback when no fragment matched: the first file with a .bin, .img, .dump or .raw
            // extension, compared case-insensitively, becomes USER_AREA. If none qualifies, no
            // slot is set.
            if (_slots.Count == 0)
            {
                var any = Directory.GetFiles(d.SelectedPath).FirstOrDefault(x => Path.GetExtension(x).ToLowerInvariant() is ".bin" or ".img" or ".dump" or ".raw");
                if (any != null) _slots["USER_AREA"] = any;
            }
            RefreshFileLabel();
        }),
        Lbl("region"), _region, Lbl("out"), _out,
            MkBtn("OUTPUT", (_, _) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog() == DialogResult.OK) _out.Text = d.SelectedPath; }),
        _img]);

        // Second row holds the target kinds, the raw-blob parameters and the numbered pipeline
        // buttons. Each handler discards the returned task, so the click returns at once and the
        // busy check inside RunAsync keeps runs from overlapping.
        var mid = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 3, 8, 5), BackColor = Bg };
        // STOP kills the whole child tree so that helper processes started by the tool end too;
        // any exception, such as the process having just exited, is ignored.
        mid.Controls.AddRange([
            _kElf, _kDhtb, _kBoot, _kRaw,
            Lbl("arch"), _arch, Lbl("base"), _base, Lbl("entry"), _entry, Lbl("ghidra"), _ghidra,
            MkBtn("① SCAN", (_, _) => _ = RunAsync("scan"), accent: true),
            MkBtn("② DECOMPILE", (_, _) => _ = RunAsync("decompile"), accent: true),
            MkBtn("③ EXPORT GHIDRA", (_, _) => _ = RunAsync("export")),
            MkBtn("⏹ STOP", (_, _) => { try { _proc?.Kill(entireProcessTree: true); } catch { } }),
            MkBtn("CARA KERJA", (_, _) => ShowHelp()),
        ]);

        // Third row: each button passes its text, lowercased, as the tool's subcommand through
        // InspectAsync; ANALISA FILE instead sends the INSPECT text to the AI server.
        var dump = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8, 3, 8, 5), BackColor = Bg };
        dump.Controls.AddRange([
            MkBtn("ANALYZE", (_, _) => _ = InspectAsync("analyze")),
            MkBtn("INFO", (_, _) => _ = InspectAsync("info")),
            MkBtn("LS", (_, _) => _ = InspectAsync("ls")),
            MkBtn("TREE", (_, _) => _ = InspectAsync("tree")),
            MkBtn("STRINGS", (_, _) => _ = InspectAsync("strings")),
            MkBtn("UNPACK-BOOT", (_, _) => _ = InspectAsync("unpack-boot")),
            MkBtn("EXPLAIN", (_, _) => _ = InspectAsync("explain")),
            MkBtn("SPLIT", (_, _) => _ = InspectAsync("split")),
            MkBtn("ANALISA FILE", (_, _) => _ = AiAnalyzeAsync(), accent: true),
        ]);

        // Column order matches the five-element rows built in ParseScanJson and LoadReport: path,
        // arch, size, base, kind or status.
        _targets.Columns.Add("FILE", 260); _targets.Columns.Add("ARCH", 80); _targets.Columns.Add("SIZE", 90); _targets.Columns.Add("BASE", 100); _targets.Columns.Add("KIND", 70);
        var targetsBox = new GroupBox { Text = "TARGET TERDEKOMPILASI", Dock = DockStyle.Fill, ForeColor = Acc, Padding = new Padding(6) };
        targetsBox.Controls.Add(_targets);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var srcTab = new TabPage("C SOURCE");
        var split = new SplitContainer { Dock = DockStyle.Fill, Panel1MinSize = 160 };
        // Only file nodes with an existing path load into the source view; a read error is ignored
        // and the previous text stays.
        _files.AfterSelect += (_, e) => { if (e.Node?.Tag is string p && File.Exists(p)) { try { _src.Text = File.ReadAllText(p); } catch { } } };
        split.Panel1.Controls.Add(_files);
        split.Panel2.Controls.Add(_src);
        // Left pane starts 230 pixels wide, above its 160-pixel minimum.
        split.SplitterDistance = 230;
        srcTab.Controls.Add(split); tabs.TabPages.Add(srcTab);
        var logTab = new TabPage("LOG"); logTab.Controls.Add(_log); tabs.TabPages.Add(logTab);
        var learnTab = new TabPage("BELAJAR");
        // Static teaching text shown read-only in the BELAJAR tab.
        learnTab.Controls.Add(new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Bg, ForeColor = Txt, BorderStyle = BorderStyle.None, Font = new System.Drawing.Font("Segoe UI", 10.5f), Text = LearnText });
        tabs.TabPages.Add(learnTab);
        var insTab = new TabPage("INSPECT"); insTab.Controls.Add(_ins); tabs.TabPages.Add(insTab);
        var bootTab = new TabPage("BOOT MAP");
        // Boot diagram on top, spec sheet below, with minimum heights of 180 and 150 pixels.
        var bootSplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Bg,
            SplitterWidth = 6, Panel1MinSize = 180, Panel2MinSize = 150,
        };
        bootSplit.Panel1.Controls.Add(_boot);        // diagram
        bootSplit.Panel2.Controls.Add(_spec);        // spesifikasi teknis ponsel
        bootTab.Controls.Add(bootSplit);
        tabs.TabPages.Add(bootTab);
        // bagi 60% diagram / 40% spesifikasi saat jendela dibuka & diubah ukurannya
        bootSplit.SizeChanged += (_, _) =>
        {
            // The try is needed because the 60% split can break the pane minimums on short
            // windows. At height 300 it asks for 180, but the lower pane needs 150 plus the
            // 6-pixel splitter, leaving at most 144, so the setter rejects the value and the catch
            // keeps the resize going.
            try { bootSplit.SplitterDistance = (int)(bootSplit.Height * 0.6); } catch { }
        };
        var halTab = new TabPage("HAL");
        halTab.Controls.Add(_hal);
        tabs.TabPages.Add(halTab);
        var boxTab = new TabPage("BOX SIMULATOR");
        boxTab.Controls.Add(_box);
        tabs.TabPages.Add(boxTab);
        var visTab = new TabPage("VISUALISASI");
        visTab.Controls.Add(_vis);
        tabs.TabPages.Add(visTab);
        var setTab = new TabPage("PENGATURAN");
        setTab.Controls.Add(_set);
        tabs.TabPages.Add(setTab);
        // A changed key forces a fresh spec fetch instead of trusting the cache.
        _set.KeyChanged += () => FillSpecAsync(force: true);
        // Identifies the device from the first slot file that still exists, the same
        // file-selection rule FillSpecAsync uses.
        _vis.IdentifyRequested += async () =>
        {
            var p = _slots.Values.FirstOrDefault(File.Exists);
            if (p is null) { Status("Pilih file dump dulu."); return; }
            await DetectDeviceAsync(p);
        };
        // A region picked on the diagram goes into the region box, then INFO runs; InspectAsync
        // then uses _regionFile to open only the dump that holds that region.
        _boot.RegionPicked += reg => { _region.Text = reg; _ = InspectAsync("info"); };
        _spec.FetchRequested += () => FillSpecAsync(force: true);
        // The spec is refetched only when AiKeyForm.Show returns true.
        _spec.KeyRequested += () => { if (AiKeyForm.Show(this)) FillSpecAsync(force: true); };
        // Main area: the target list on the left, all tabs on the right. It is added to Controls
        // first, so it stays Controls[0], which InspectAsync relies on to find the tab control.
        var mainSplit = new SplitContainer { Dock = DockStyle.Fill, BackColor = Bg, BorderStyle = BorderStyle.FixedSingle };
        mainSplit.Panel1.Controls.Add(targetsBox); mainSplit.Panel2.Controls.Add(tabs);
        Controls.Add(mainSplit);
        // The splitter distance and minimum sizes are set after the split is added to the form,
        // once it has a real width to check them against.
        mainSplit.SplitterDistance = 560;
        mainSplit.Panel1MinSize = 220; mainSplit.Panel2MinSize = 320;

        // WinForms docks the last-added control first. So _status takes the bottom edge, _bar sits
        // above it, top takes the top edge, then mid and dump stack below it, and mainSplit fills
        // what is left.
        Controls.Add(dump);
        Controls.Add(mid);
        Controls.Add(top);
        Controls.Add(_bar);
        Controls.Add(_status);

        // Closing the window kills any tool still running, together with its children, so none
        // outlive the form.
        FormClosing += (_, _) => { try { _proc?.Kill(true); } catch { } };
        Status("Siap — pilih file dump lalu SCAN.");
        // Logs the tool path FindEmmctool resolves, so a fallback to the bare command name shows
        // up at startup.
        Log($"ATLAS DECOMPILER siap.\r\nemmctool: {FindEmmctool()}\r\nghidra: {_ghidra.Text}\r\n");
    }

    /// <summary>
    /// The leading space and 7-pixel top padding line the small labels up with the 40-pixel buttons
    /// in the flow rows.
    /// </summary>
    private static Label Lbl(string t) => new() { Text = " " + t, AutoSize = true, ForeColor = System.Drawing.Color.Silver, Padding = new Padding(10, 7, 0, 0) };

    /// <summary>
    /// Shared button factory: accent buttons get a teal background with black bold text, others a
    /// dark grey with light text; every button gets a teal border and the given click handler.
    /// </summary>
    private Button MkBtn(string t, EventHandler h, bool accent = false)
    {
        // Lebar tombol tidak dikunci — AutoSize supaya teks panjang tidak terpotong.
        var b = new Button
        {
            Text = t, AutoSize = true,
            Height = 40, Margin = new Padding(4, 2, 4, 2)
        };
        b.FlatStyle = FlatStyle.Flat; b.ForeColor = accent ? System.Drawing.Color.Black : Txt;
        b.BackColor = accent ? Acc : System.Drawing.Color.FromArgb(55, 55, 62);
        b.Font = new System.Drawing.Font("Segoe UI", 9f, accent ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
        b.FlatAppearance.BorderColor = Acc;
        b.Click += h;
        return b;
    }

    /// <summary>
    /// Slot file dump beserta potongan nama file untuk auto-deteksi saat PILIH FOLDER.
    /// </summary>
    private static readonly (string slot, string[] keys)[] Slots = {
        ("BOOT1", new[] { "boot1", "lun0", "lun_0", "preloader" }),
        ("BOOT2", new[] { "boot2", "lun1", "lun_1", "lk.", "u-boot", "uboot" }),
        ("EXT_CSD", new[] { "ext_csd", "extcsd", "descriptor", "attributes", "geometry" }),
        ("USER_AREA", new[] { "user_area", "userdata", "userarea", "lun2", "lun_2", "sysimg", "system." }),
        ("USER_PART", new[] { "user_part", "userpart", "user", "lun3", "lun_3", "rpmb", "syscfg", "nvram", "nvdata", "logo", "nand" }),
    };

    /// <summary>Tabel hardcode: potongan kode model → nama pasaran, resolusi layar, chip.</summary>
    private static readonly (string[] keys, string name, int w, int h, string soc)[] SpecTable = {
        (new[] { "v2333", "pd2327" }, "Vivo Y03", 720, 1600, "MT6761"),
        (new[] { "v2318", "pd2330" }, "Vivo Y18", 720, 1612, "MT6765"),
        (new[] { "v2337", "pd2336" }, "Vivo Y28", 720, 1612, "MT6765"),
        (new[] { "v2213", "pd2228" }, "Vivo Y02", 720, 1600, "MT6761"),
        (new[] { "v2419", "pd2420" }, "Vivo Y19s 4G", 720, 1608, "T612"),
        (new[] { "v2507", "pd2507" }, "Vivo Y19s Pro", 720, 1608, "T612"),
        (new[] { "v2236", "pd2236d" }, "Vivo Y21d", 720, 1612, "T612"),
        (new[] { "sm-a032" }, "Samsung Galaxy A03 Core", 720, 1600, "SC9863A"),
        (new[] { "sm-a035" }, "Samsung Galaxy A03", 720, 1600, "SC9863A"),
        (new[] { "sm-a045" }, "Samsung Galaxy A04", 720, 1600, "MT6765"),
        (new[] { "sm-a055" }, "Samsung Galaxy A05", 720, 1600, "MT6765"),
        (new[] { "sm-a115" }, "Samsung Galaxy A11", 720, 1560, "SD450"),
        (new[] { "sm-a125" }, "Samsung Galaxy A12", 720, 1600, "MT6765"),
        (new[] { "sm-g991", "sm-g996", "sm-g998" }, "Samsung Galaxy S21", 1080, 2400, "SD888"),
        (new[] { "cph1803", "a3s" }, "Oppo A3s", 720, 1520, "SD450"),
        (new[] { "cph2185" }, "Oppo A15", 720, 1600, "MT6765"),
        (new[] { "cph2269" }, "Oppo A16", 720, 1600, "MT6765"),
        (new[] { "cph2471" }, "Oppo A57", 720, 1612, "MT6765"),
        (new[] { "rmx3231" }, "Realme C21Y", 720, 1600, "SC9863A"),
        (new[] { "rmx3261" }, "Realme C11 2021", 720, 1600, "SC9863A"),
        (new[] { "x6816" }, "Infinix Hot 20", 720, 1612, "MT6768"),
        (new[] { "x6825" }, "Infinix Hot 30", 720, 1640, "MT6768"),
        (new[] { "x665e", "x665" }, "Infinix Note 30", 1080, 2460, "MT6768"),
        (new[] { "bf7", "tecno bf7" }, "Tecno Spark 8C", 720, 1612, "SC9863A"),
        (new[] { "m2004", "m2006" }, "Xiaomi Redmi 9", 1080, 2340, "MT6768"),
        (new[] { "m2010" }, "Xiaomi Poco M3", 1080, 2340, "SD662"),
        (new[] { "220233" }, "Xiaomi Redmi 10C", 720, 1650, "SD680"),
    };

    /// <summary>
    /// Shown by ShowHelp in a separate window.
    /// </summary>
    private const string HelpText =
@"CARA KERJA ATLAS DECOMPILER
================================

ALUR UTAMA (ikuti nomornya):

1. PILIH FOLDER — tunjuk folder berisi file dump.
   Program otomatis mengisi slot:
   BOOT1 / BOOT2 / EXT_CSD / USER_AREA / USER_PART
   (atau klik tiap tombol untuk memilih file satu-satu)

2. ANALYZE — memetakan isi SETIAP file:
   ukuran, entropy (terenkripsi?), region, magic, partisi.
   Hasil tampil di tab INSPECT, dipisah per file.

3. Setelah ANALYZE → dropdown [region] terisi nama-nama
   region yang ditemukan (boot1, preloader, boot, super, ...).
   Tab BOOT MAP menggambar rantai power-on → menu.

4. Pilih region → INFO / EXPLAIN untuk membaca isinya.

5. SCAN ① → daftar executable yang bisa didecompile.
   DECOMPILE ② → Ghidra menghasilkan C source (tab C SOURCE).
   EXPORT GHIDRA ③ → siapkan file untuk GUI Ghidra.

6. 🤖 AI ANALISA — ATLAS AI SERVER menjelaskan isi dump
   (butuh SBR atau ATLAS AI SERVER berjalan; provider di PENGATURAN).

FUNGSI TIAP TOMBOL
------------------
PILIH FOLDER ....... pilih folder; auto-deteksi 5 slot dump
BOOT1..USER_PART ... pilih file slot secara manual
ANALYZE ............ peta struktur semua file dump
INFO ............... detail satu region (superblock/header)
LS / TREE .......... daftar file di dalam filesystem region
STRINGS ............ teks yang bisa dibaca di dalam region
UNPACK-BOOT ........ pecah boot.img → kernel + ramdisk + dtb
EXPLAIN ............ baca field demi field (terbaik untuk kelas)
SPLIT .............. tulis tiap partisi ke file terpisah
① SCAN ............. temukan executable (ELF/DHTB/BOOT/RAW)
② DECOMPILE ........ ubah executable → C source via Ghidra
③ EXPORT GHIDRA .... siapkan berkas untuk dibuka di Ghidra
⏹ STOP ............. hentikan proses yang berjalan
🤖 AI ANALISA ...... AI menjelaskan hasil inspeksi
❓ CARA KERJA ...... panduan ini

FIELD
-----
region ............ pilih region dari dropdown (terisi otomatis
                    setelah ANALYZE) — dipakai INFO/LS/TREE/dst.
out / OUTPUT ...... folder hasil (decompiled, split, export)
arch/base/entry ... untuk blob RAW tanpa header:
                    arch = cpu (arm/arm64/...), base = load addr,
                    entry = alamat fungsi awal (wajib utk RAW)
ghidra ............ folder instalasi Ghidra (E:\ghidra)
ELF/DHTB/BOOT/RAW . jenis target yang dicari saat SCAN

TAB
---
C SOURCE .......... hasil decompile — klik file .c di kiri
LOG ............... log mentah emmctool (jika ada gagal)
BELAJAR ........... penjelasan pipeline untuk pengajaran
INSPECT ........... output ANALYZE/INFO/dst + jawaban AI
BOOT MAP .......... rantai boot power-on → menu (klik kotak)
HAL ............... lapisan aplikasi → hardware (klik lapisan)
BOX SIMULATOR ..... kode → biner → transfer eMMC/UFS/NAND (klik DECODE)

PERTANYAAN UMUM
---------------
Q: dari mana mulai?
A: PILIH FOLDER → ANALYZE → buka tab BOOT MAP.

Q: region apa yang ada di boot1?
A: pilih slot BOOT1 (file boot1.bin) → ANALYZE → region
   preloader/SBL — kode boot tahap awal.

Q: kenapa DECOMPILE kosong?
A: file blob mentah butuh arch+base+entry diisi manual.
   Mulai dari executable ELF (yang sudah ada header).";

    /// <summary>
    /// Shown read-only in the BELAJAR tab.
    /// </summary>
    private const string LearnText =
@"CARA KERJA PIPELINE INI (untuk pengajaran)
===============================================

① SCAN — emmctool memindai dump/partisi dan menemukan executable:
   • ELF     — binary Linux/firmware standar (ada header)
   • DHTB    — tabel binary khas dump eMMC/MediaTek
   • BOOT.IMG— ramdisk/kernel di dalam boot image
   • RAW     — blob tanpa header (perlu arch/base/entry manual)

② DECOMPILE — tiap target diekstrak ke file sendiri, lalu
   Ghidra headless (analyzeHeadless di E:\ghidra) menganalisisnya:
   • -loader BinaryLoader untuk blob mentah, dengan -loader-baseAddr
   • -processor ARM:LE:32:v7 dsb. menentukan bahasa CPU
   • SeedEntry.java (preScript) membuat fungsi di entry point —
     blob mentah tanpa entry tidak menghasilkan fungsi apa pun
   • hasil: C source per fungsi di <out>\c\, manifest JSON, log per target

③ EXPORT GHIDRA — hanya menyiapkan file + script runner supaya
   bisa dibuka manual di GUI Ghidra.

TIPS
• Blob mentah tanpa --entry → 0 fungsi. Tentukan entry dari
  boot vector / base address datasheet.
• --max-functions membatasi analisis untuk dump besar.
• Log tiap target di <out>\logs — baca kalau ada yang gagal.";

    /// <summary>
    /// Checks two fixed install locations in order and returns the first that exists; otherwise
    /// returns the bare name and leaves lookup to process start. If that start fails, ExecAsync
    /// reports it. The method runs again for every command.
    /// </summary>
    private static string FindEmmctool()
    {
        foreach (var d in new[] { @"E:\emmc-dump-toolkit\dist\emmctool.exe", @"E:\emmc-dump-toolkit\.venv\Scripts\emmctool.exe" })
            if (File.Exists(d)) return d;
        return "emmctool";
    }

    /// <summary>
    /// Builds the --kinds value in a fixed order from the checkboxes. The defaults give
    /// "elf,dhtb,boot"; with nothing checked it returns "" and BaseArgs leaves --kinds out.
    /// </summary>
    private string Kinds()
    {
        var l = new List<string>();
        if (_kElf.Checked) l.Add("elf");
        if (_kDhtb.Checked) l.Add("dhtb");
        if (_kBoot.Checked) l.Add("boot");
        if (_kRaw.Checked) l.Add("raw");
        return string.Join(",", l);
    }

    private List<string> BaseArgs()
    {
        var a = new List<string>();
        if (_region.Text.Trim() != "") { a.Add("--region"); a.Add(_region.Text.Trim()); }
        if (Kinds() != "") { a.Add("--kinds"); a.Add(Kinds()); }
        if (_arch.Text.Trim() != "" && _arch.Text != "auto") { a.Add("--arch"); a.Add(_arch.Text.Trim()); }
        if (_base.Text.Trim() != "") { a.Add("--base"); a.Add(_base.Text.Trim()); }
        if (_entry.Text.Trim() != "") { a.Add("--entry"); a.Add(_entry.Text.Trim()); }
        if (_ghidra.Text.Trim() != "" && Directory.Exists(_ghidra.Text.Trim())) { a.Add("--ghidra"); a.Add(_ghidra.Text.Trim()); }
        return a;
    }

    /// <summary>
    /// Refreshes the summary line, rebinds each existing slot file to the VISUALISASI view, and
    /// derives a storage hint from the file names.
    /// </summary>
    private void RefreshFileLabel()
    {
        // Two slots give e.g. "BOOT1 + USER_AREA  (2 file)"; with no slots the box is emptied.
        _img.Text = _slots.Count == 0 ? "" : string.Join(" + ", _slots.Keys) + "  (" + _slots.Count + " file)";
        // Slot yang benar-benar dipilih ke modul VISUALISASI.
        foreach (var (slot, path) in _slots)
            if (File.Exists(path)) _vis.BindSlot(slot, path);
        // Hint penyimpanan dari NAMA FILE dump: "lun"/"ufs" = UFS,
        // syscfg/nvram/nvdata/nand = NAND, selain itu tanpa hint.
        var names = string.Join(" ", _slots.Values.Select(Path.GetFileName)).ToLowerInvariant();
        // Because all file names are joined first, one name like "boot1_lun0.bin" marks the whole
        // set as UFS, and UFS wins when NAND words also appear.
        bool ufs = names.Contains("lun") || names.Contains("ufs");
        bool nandSlot = names.Contains("syscfg") || names.Contains("nvram") || names.Contains("nvdata") || names.Contains("nand");
        _vis.SetStorageHint(ufs ? "ufs" : nandSlot ? "nand" : null);
    }

    /// <summary>Cache properti build.prop yang tersampel dari file dump, per path.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _propsOf = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _propsOf so that concurrent Task.Run callers scan a given path only once.
    /// </summary>
    private readonly object _propsLock = new();

    /// <summary>
    /// Cari nilai ro.product.* (dan kunci milik VendorDetect) yang tertanam di dump,
    /// per blok 4 MB; berhenti setelah 12 kunci ditemukan.
    /// </summary>
    private static Dictionary<string, string> SniffDumpProps(string path, long maxScan = long.MaxValue)
    {
        // Case-insensitive, so keys from VendorDetect that differ only in case from the built-in
        // list share an entry.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Fixed product-property names; VendorDetect.PropKeys adds its own to the same search.
        var keys = new List<string>
        {
            "ro.product.brand", "ro.product.manufacturer", "ro.product.model", "ro.product.device", "ro.product.name",
            "ro.build.product", "ro.product.vendor.brand", "ro.product.vendor.model", "ro.product.system.brand",
            "ro.product.system.model", "ro.product.odm.brand", "ro.product.odm.model", "ro.boot.em.model",
            "ro.product.vendor.device", "ro.semc.product.name",
        };
        keys.AddRange(VendorDetect.PropKeys);
        try
        {
            // FileShare.ReadWrite lets the scan open a dump that another process still holds open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is 256 bytes of carry-over followed by up to 4 MiB of new data. A
            // "key=value" that starts 10 bytes before the end of one block is copied to the
            // carry-over area and is read whole in the next block.
            const int overlap = 256;
            var buf = new byte[(4 << 20) + overlap];
            long total = 0;
            int n;
            // maxScan is tested before each block, after the read, so the limit is checked against
            // bytes already processed; long.MaxValue reads to end of file.
            while ((n = fs.Read(buf, overlap, 4 << 20)) > 0 && total < maxScan)
            {
                // ASCII decoding yields one char per byte, with bytes above 127 becoming '?'. The
                // carry-over area is zero-filled on the first pass and decodes as '\0'.
                string blob = Encoding.ASCII.GetString(buf, 0, n + overlap);
                foreach (var key in keys)
                {
                    if (found.ContainsKey(key)) continue;
                    // Only the first occurrence in a block is tried. Once a key has an accepted
                    // value it is skipped in later blocks, so the earliest accepted value wins.
                    int at = blob.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);
                    if (at < 0) continue;
                    int from = at + key.Length + 1;
                    int end = blob.IndexOfAny(new[] { '\n', '\r', '\0' }, from);
                    // With no terminator in the block the value is capped at 60 chars and at the
                    // blob's end; Math.Min below also keeps the Substring inside the blob when end
                    // is found far away.
                    if (end < 0) end = Math.Min(from + 60, blob.Length);
                    // The value runs from just after "=" to the line, carriage-return or NUL
                    // terminator, cut to 60 chars and trimmed.
                    string val = blob.Substring(from, Math.Min(60, end - from)).Trim();
                    // A value of one char or with control characters is rejected, and the key may
                    // still match in a later block.
                    if (val.Length > 1 && val.All(c => c < 128 && !char.IsControl(c))) found[key] = val;
                }
                // The 12-key stop counts keys from the combined list, so it can end before all
                // product keys are seen.
                total += n;
                if (found.Count >= 12) break;
                // ekor blok ini ikut dibaca di blok berikutnya
                Buffer.BlockCopy(buf, n, buf, 0, overlap);
            }
        }
        catch { }
        // After an open or read error the catch returns whatever was gathered before it, possibly
        // nothing.
        return found;
    }

    /// <summary>
    /// Memoizes SniffDumpProps per path, case-insensitively. Empty results are cached too, so a
    /// dump without properties is not rescanned.
    /// </summary>
    private Dictionary<string, string> PropsOf(string path)
    {
        lock (_propsLock)
        {
            if (_propsOf.TryGetValue(path, out var d)) return d;
            // The whole file is scanned on a cache miss, which can block the caller for a long
            // time on large dumps while the lock is held, so callers on the UI thread run it in
            // Task.Run.
            d = SniffDumpProps(path, long.MaxValue);
            _propsOf[path] = d;
            return d;
        }
    }

    /// <summary>
    /// Minta AI (SpecFetcher.AskAsync) menerjemahkan kode model perangkat
    /// (mis. "V2414") menjadi nama pasarannya (mis. "Vivo Y19s").
    /// Hanya jawaban satu baris yang berupa nama perangkat yang diterima; selain itu null.
    /// </summary>
    private static async Task<string?> LookupMarketNameAsync(string query)
    {
        // SpecFetcher.AskAsync returns the answer text; "" or the unknown marker both mean no
        // name.
        string a = await SpecFetcher.AskAsync(
            $"Kode model smartphone: {query}. Apa nama pasaran perangkat ini " +
            "(merk + tipe, mis. 'Vivo Y19s')? Jawab HANYA nama perangkatnya, satu " +
            "baris, tanpa penjelasan. Kalau benar-benar tidak diketahui jawab: TIDAK TAHU");
        if (a == "" || a.Contains("TIDAK TAHU", StringComparison.OrdinalIgnoreCase))
            return null;
        // Surrounding quotes, periods and colons are trimmed, then only 4 to 48 characters are
        // accepted.
        var b = a.Trim().Trim('"', '.', ':');
        if (b.Length < 4 || b.Length > 48) return null;
        // Kode-kode berikut hampir pasti bukan nama pasaran — biasanya nomor model
        // internal ("V2414", "PD2313", "CPH2185", "SM-G998"). Ditolak di sini
        // supaya tidak disimpan jadi profil perangkat.
        if (System.Text.RegularExpressions.Regex.IsMatch(
                b, @"\b(V\d{4,5}|PD\d{4}|CPH\d{4}|SM-[A-Z0-9]+|RMX\d{4})\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(b, @"[A-Za-z]{3,}\s+[A-Za-z0-9]"))
            return null;
        // For example, a bare "V2333" is rejected, but "Brand Y03 (V2333)" passes because "Brand
        // Y" satisfies the second pattern of three letters, a space and another letter or digit.
        return b;
    }

    /// <summary>
    /// Hitung kemunculan nama merk di dalam dump (maks. maxScan byte) dan kembalikan
    /// merk yang paling sering muncul, atau "" bila tidak ada.
    /// </summary>
    private static string SniffBrands(string path, long maxScan = 1L << 30)
    {
        // Fixed lowercase brand words counted by substring, so one word can also be part of a
        // longer string.
        var brands = new[] { "vivo", "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "infinix", "tecno", "itel", "asus", "nokia", "huawei" };
        var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[4 << 20];
            long total = 0;
            int n;
            // Blocks are read without overlap, so a brand word split across two 4 MiB blocks is
            // not counted. By default the read stops once 1 GiB has been processed.
            while ((n = fs.Read(buf, 0, buf.Length)) > 0 && total < maxScan)
            {
                // Lowercasing the block lets an ordinal search match any case of the brand words.
                string blob = Encoding.ASCII.GetString(buf, 0, n).ToLowerInvariant();
                foreach (var b in brands)
                {
                    int from = -1;
                    // Each match restarts the search one char later. Counting for a brand stops
                    // within a block once its total passes 40, so a common word cannot dominate
                    // through sheer volume.
                    while ((from = blob.IndexOf(b, from + 1, StringComparison.Ordinal)) >= 0)
                    {
                        cnt[b] = cnt.GetValueOrDefault(b) + 1;
                        if (cnt[b] > 40) break;
                    }
                }
                total += n;
            }
        }
        catch { }
        // The brand with the highest count wins; with no matches the dictionary is empty and "" is
        // returned.
        return cnt.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Identifikasi perangkat dari dump: properti build.prop yang tersampel, tabel
    /// hardcode, lalu satu pertanyaan ke AI (merk + tipe + resolusi layar).
    /// </summary>
    private async Task DetectDeviceAsync(string path)
    {
        // The starting hint is the file name plus its folder name, lowercased. For
        // "v2333_dump/user_area.bin" that is "user_area.bin v2333_dump", which already contains a
        // SpecTable key.
        string hint = (Path.GetFileName(path) + " " + Path.GetFileName(Path.GetDirectoryName(path) ?? "")).ToLowerInvariant();
        // Runs on the thread pool because a cache miss scans the whole dump.
        var p = await Task.Run(() => PropsOf(path));   // properti nyata yang TERSAMPEL di dalam file dump
        // The chip comes from the first property present, in the order ro.soc.model,
        // ro.board.platform, ro.product.board; "" if none is found.
        string chip = p.GetValueOrDefault("ro.soc.model", p.GetValueOrDefault("ro.board.platform", p.GetValueOrDefault("ro.product.board", "")));
        string sniffName = "";
        if (p.Count > 0)
        {
            // Brand and model each fall back through related keys. Brand "acme" with model "X1"
            // becomes sniffName "Acme X1", and the hint gains "acme x1".
            string brand = p.GetValueOrDefault("ro.product.brand", p.GetValueOrDefault("ro.product.manufacturer", ""));
            string model = p.GetValueOrDefault("ro.product.model", p.GetValueOrDefault("ro.product.device", p.GetValueOrDefault("ro.product.name", "")));
            string joined = (brand + " " + model).Trim();
            if (joined != "") { hint += " " + joined.ToLowerInvariant(); sniffName = char.ToUpperInvariant(joined[0]) + joined[1..]; }
            Ins("[sniff dump] " + string.Join(", ", p.Take(8).Select(kv => $"{kv.Key}={kv.Value}")));
        }
        else
            Ins("[sniff dump] ro.product.* tidak ditemukan di " + Path.GetFileName(path));
        // The brand-word count is a fallback used only when no property was found at all; it reads
        // at most the first 1 GiB.
        if (!p.Any())
        {
            string brandRaw = await Task.Run(() => SniffBrands(path, 1L << 30));
            if (brandRaw != "") { hint += " " + brandRaw; Ins("[sniff dump] merk mentah: " + brandRaw); }
        }

        // Kode model dikenal di tabel hardcode → langsung terapkan.
        foreach (var (keys, name, w, h, soc) in SpecTable)
            if (keys.Any(k => hint.Contains(k)))
            {
                // The first SpecTable row with any key in the hint is published on the UI thread,
                // and the method returns without asking the AI.
                BeginInvoke(() => PublishDevice(name, w, h, soc, "tabel hardcode"));
                Status($"Perangkat (hardcode): {name} — {w}×{h}");
                return;
            }

        // Kode model hasil sniff → nama pasaran lewat AI.
        if (sniffName != "") { string? market = await LookupMarketNameAsync(sniffName); if (!string.IsNullOrWhiteSpace(market)) { Ins($"[google ai] {sniffName} → {market}"); sniffName = market; } }
        // From here a sniffed name counts as identified even if the AI answer below gives nothing
        // usable.
        string devName = sniffName != "" ? sniffName.ToUpperInvariant() : "";
        bool found = sniffName != "";
        int resW = 0, resH = 0;
        // Asks for a single "NAME | WxH" line so the reply can be split at the bar.
        string q =
            $"Dump firmware HP dengan tanda: \"{hint}\". " +
            "Sebutkan MERK + TIPE pasaran perangkat itu (mis. 'Oppo A3s', 'Vivo Y19s') " +
            "dan resolusi layar dalam piksel. Jawab HANYA satu baris: MERK TIPE | WxH   " +
            "(contoh: Oppo A3s | 720x1520). Kalau resolusi tidak diketahui tulis 0x0; " +
            "kalau perangkat tidak dikenal jawab: TIDAK TAHU";
        // SpecFetcher.AskAsync is awaited directly; an empty answer has no bar and leaves the
        // sniffed result as it is.
        string ans = await SpecFetcher.AskAsync(q);
        int bar = ans.IndexOf('|');
        // Requires at least three characters before the bar; otherwise the whole answer is
        // ignored.
        if (bar > 2)
        {
            var nm = ans[..bar].Trim().Trim('"');
            // The AI name replaces the sniffed one only if it is 4 to 48 chars and not the unknown
            // marker.
            if (nm.Length is >= 4 and <= 48 && !nm.Contains("TIDAK TAHU", StringComparison.OrdinalIgnoreCase))
            {
                devName = nm.ToUpperInvariant();
                found = true;
            }
            // Takes the first 3- or 4-digit pair after the bar, joined by x or ×. "Brand Y03 |
            // 720x1600" yields 720 and 1600.
            var mRes = System.Text.RegularExpressions.Regex.Match(ans[Math.Max(bar, 0)..], @"(\d{3,4})\s*[x×]\s*(\d{3,4})");
            if (mRes.Success)
            {
                int aw = int.Parse(mRes.Groups[1].Value), ah = int.Parse(mRes.Groups[2].Value);
                // Only portrait sizes from 200 to 5000 on each side are kept. "1600x720" fails ah
                // >= aw, so the resolution stays 0×0.
                if (aw >= 200 && aw <= 5000 && ah >= 200 && ah <= 5000 && ah >= aw) { resW = aw; resH = ah; }
            }
        }
        if (found && devName != "")
        {
            string label = devName;
            // The source label depends only on whether a resolution was parsed, not on where the
            // name came from.
            BeginInvoke(() => PublishDevice(label, resW, resH, chip, resW > 0 ? "Google AI" : "build.prop dump"));
            Status($"Perangkat: {label}" + (resW > 0 ? $" — {resW}×{resH}" : " — resolusi belum diketahui"));
        }
        else
            Status("Identifikasi gagal — merk/tipe tidak ditemukan di dump.");
    }

    /// <summary>Terapkan perangkat terdeteksi: modul VISUALISASI + DIAGRAM BOOT + SPESIFIKASI + profil boot layar.</summary>
    private void PublishDevice(string name, int w, int h, string soc, string source)
    {
        // Pushes the device to the visual, spec and boot views. A non-forced spec fetch follows,
        // so a cached spec with enough items is reused.
        _vis.SetDevice(name, w, h, soc);
        _spec.SetDevice(name, source);
        if (soc != "") _boot.SetVendorFromChip(soc);      // chip → vendor (MTK/QCOM/…), cara asli ponsel
        FillSpecAsync(force: false);
    }

    /// <summary>
    /// Ambil spesifikasi teknis perangkat lewat SpecFetcher → tabel spesifikasi di BOOT MAP.
    /// Hasil disimpan di SpecCache; tanpa force, cache dengan minimal 8 item dipakai apa adanya.
    /// </summary>
    private async Task FillSpecAsync(bool force)
    {
        // The device name is whatever the spec sheet last received from PublishDevice; without
        // one, nothing is fetched.
        string dev = _spec.Device;
        if (dev == "") { Status("Belum ada perangkat teridentifikasi — jalankan ANALYZE."); return; }
        // Without force, a cached spec with 8 or more items is reused as it is, and no fetch is
        // made.
        if (!force && SpecCache.Load(dev).Count >= 8) return;

        _spec.SetBusy("mengambil spesifikasi " + dev + " ...");
        Status("Mengambil spesifikasi " + dev + " ...");
        // With no existing slot file the path is "", and PropsOf yields no properties for it
        // because opening fails inside the sniff.
        string first = _slots.Values.FirstOrDefault(File.Exists) ?? "";
        // Context is folder-and-file-name strings per slot, followed by sniffed property values;
        // only items over 2 chars are kept, capped at 6 in total. A slot at "dumps/user_area.bin"
        // gives the item "dumps user_area.bin".
        string context = string.Join(" ", _slots.Values.Select(v => Path.GetFileName(Path.GetDirectoryName(v)) + " " + Path.GetFileName(v))
            .Concat((await Task.Run(() => PropsOf(first))).Values)
            .Where(s => s.Length > 2).Take(6));
        var (vals, src) = await SpecFetcher.FetchAsync(dev, context);
        // No values: the source text explains why on the sheet, and the cache is left untouched.
        if (vals.Count == 0)
        {
            BeginInvoke(() => _spec.HintNoData(src));
            Ins("[spek] " + dev + ": " + src);
            return;
        }
        // The cache is saved before the sheet is updated, so the next non-forced call with 8 or
        // more items skips the fetch.
        SpecCache.Save(dev, vals, src);
        BeginInvoke(() =>
        {
            _spec.Apply(vals, src);
            Status("Spesifikasi " + dev + ": " + vals.Count + " item terisi");
        });
        // Ins marshals to the UI thread itself, so it is safe after the awaits.
        Ins("[spek] " + dev + " — " + vals.Count + "/" + SpecSheet.Items.Length + " item terisi");
    }

    private List<(string slot, string path)> ChosenFiles() =>
        _slots.Where(kv => File.Exists(kv.Value)).Select(kv => (kv.Key, kv.Value)).ToList();

    /// <summary>
    /// Runs one tool invocation per slot, in turn, under the chosen mode, and collects targets and
    /// C output into the shared views.
    /// </summary>
    private async Task RunAsync(string what)
    {
        // A child that is still running blocks a new run; STOP has to end it first.
        if (_proc is { HasExited: false }) { Status("Masih berjalan — STOP dulu."); return; }
        var files = ChosenFiles();
        if (files.Count == 0) { Status("Pilih file dump dulu (BOOT1/BOOT2/EXT_CSD/USER_AREA/USER_PART)."); return; }
        // Cleared once here and not per slot, so the list collects targets from every file.
        _targets.Items.Clear(); _files.Nodes.Clear();

        foreach (var (slot, img) in files)
        {
            _outDir = _out.Text.Trim();
            if (_outDir == "") _outDir = Path.Combine(Path.GetDirectoryName(img)!, "decompiled");
            _out.Text = _outDir;
            var od = Path.Combine(_outDir, slot);
            Directory.CreateDirectory(od);
            var args = new List<string>();
            if (what == "export") { args.Add("export-ghidra"); args.Add(img); args.Add("-o"); args.Add(od); args.AddRange(BaseArgs()); }
            else { args.Add("decompile"); args.Add(img); args.Add("-o"); args.Add(od); args.AddRange(BaseArgs()); }
            var report = Path.Combine(od, "report.json");
            // Scan only lists targets, which ParseScanJson reads from stdout; the other modes
            // write report.json for LoadReport.
            if (what == "scan") args.Add("--list");
            else { args.Add("--json"); args.Add(report); }

            Log($"\r\n=== {what.ToUpper()}  [{slot}] {Path.GetFileName(img)} ===\r\n");
            _bar.Visible = true; Status($"{what} {slot}...");
            // Awaited inside the loop, so slots run strictly one after another and _proc holds a
            // single process at a time.
            int rc = await ExecAsync(FindEmmctool(), args);
            // Report and C tree are loaded only after a zero exit code. LoadCFiles clears the tree
            // each time, so it ends showing the last successful slot.
            if (what != "scan" && rc == 0) { LoadReport(report); LoadCFiles(od); }
        }
        _bar.Visible = false;
        Status($"{what.ToUpper()} selesai — {_targets.Items.Count} target dari {ChosenFiles().Count} file.");
    }

    /// <summary>
    /// Runs an inspection subcommand on either the single file that holds the chosen region or on
    /// every chosen file, then after ANALYZE starts the region fill and device detection.
    /// </summary>
    private async Task InspectAsync(string cmd)
    {
        if (_proc is { HasExited: false }) { Status("Masih berjalan — STOP dulu."); return; }
        var files = ChosenFiles();
        if (files.Count == 0) { Status("Pilih file dump dulu."); return; }
        // Read once, so the local function below and the routing use the same value even if the
        // box changes mid-run.
        var reg = _region.Text.Trim();
        _ins.Clear(); _bar.Visible = true;
        // Region terpilih → buka HANYA file tempat region tsb berada.
        if (reg != "" && _regionFile.TryGetValue(reg, out var onlyPath))
        {
            // When the region maps to a file, only that file is inspected. Its label is the file
            // name without extension, uppercased: "boot1.bin" becomes BOOT1, which split uses as
            // its subfolder.
            Ins($"═══════ {cmd.ToUpper()} → {reg} di {Path.GetFileName(onlyPath)} ═══════");
            await ExecInspectAsync(Path.GetFileNameWithoutExtension(onlyPath).ToUpperInvariant(), onlyPath);
        }
        else
        {
            // A region typed but not in the map is still passed as --region to every file.
            foreach (var (slot, img) in files)
            {
                Ins($"\r\n╔═══ {slot} — {Path.GetFileName(img)} ═══\r\n");
                Status($"{cmd} {slot}...");
                await ExecInspectAsync(slot, img);
            }
        }
        _bar.Visible = false;
        Status($"{cmd} selesai — lihat tab INSPECT.");

        // Setelah ANALYZE → isi dropdown [region] dengan region-region nyata milik
        // file dump, gambar DIAGRAM BOOT, lalu identifikasi perangkat.
        if (cmd == "analyze") { _ = FillRegionsAsync(files); var first = files.FirstOrDefault(f => f.slot == "USER_AREA").path ?? files[0].path; _ = DetectDeviceAsync(first); }
        // buka tab INSPECT supaya hasil terlihat
        foreach (TabPage t in ((TabControl)((SplitContainer)Controls[0]).Panel2.Controls[0]).TabPages)
            if (t.Text == "INSPECT") { ((TabControl)((SplitContainer)Controls[0]).Panel2.Controls[0]).SelectedTab = t; break; }

        // Adds per-command options. analyze gets --tree, split gets -o pointing at a per-slot
        // folder, and the rest get --region when one is set. With an empty output box, split on
        // dumps\boot1.bin writes to dumps\split\BOOT1.
        Task<int> ExecInspectAsync(string slot, string img)
        {
            var args = new List<string> { cmd, img };
            switch (cmd)
            {
                case "analyze":
                    args.Add("--tree");
                    break;
                case "split":
                    var dir = _out.Text.Trim() != "" ? _out.Text.Trim() : Path.Combine(Path.GetDirectoryName(img)!, "split");
                    args.Add("-o"); args.Add(Path.Combine(dir, slot));
                    break;
                default:
                    if (reg != "") { args.Add("--region"); args.Add(reg); }
                    break;
            }
            // toInspect sends stdout to INSPECT instead of LOG; stderr still goes to LOG.
            return ExecAsync(FindEmmctool(), args, toInspect: true);
        }
    }

    /// <summary>Baca laporan analyze (JSON) → isi dropdown region + gambar DIAGRAM BOOT dgn vendor terdeteksi.</summary>
    private async Task FillRegionsAsync(List<(string slot, string path)> files)
    {
        // Any exception from the runs, JSON parsing or detection ends up in the catch at the
        // bottom and is reported in INSPECT.
        try
        {
            // One shared temp file is reused for every dump; it is deleted before each run, so a
            // dump the tool writes no report for adds no regions.
            var rj = Path.Combine(Path.GetTempPath(), "atlas-dec-analyze.json");
            // Sorted, case-insensitive names for the dropdown, so duplicates differing only in
            // case are listed once.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var regs = new List<(string name, long size, string kind, string fs, string detail)>();
            // Cleared first, so the map reflects only this analyze.
            _regionFile.Clear();
            foreach (var (_, img) in files)
            {
                // File.Delete does nothing when the file is missing.
                File.Delete(rj);
                // Started directly rather than through ExecAsync, so it does not occupy _proc and
                // its output is not shown.
                var r = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FindEmmctool()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, ArgumentList = { "analyze", img, "--json", rj } })!;
                var so = r.StandardOutput.ReadToEndAsync(); var se = r.StandardError.ReadToEndAsync();
                // Both streams are drained while waiting, so a full pipe cannot stall the child
                // before it exits.
                await Task.WhenAll(so, se, r.WaitForExitAsync());
                if (File.Exists(rj)) CollectRegions(rj, img, names, regs);
            }
            // Replaced as a whole, so regions from an earlier analyze do not linger.
            _regions.Clear(); _regions.AddRange(regs);     // tabel region nyata untuk diagram
            Status("Mendeteksi vendor SoC dari isi dump...");
            // Per-run totals across all files: mark counts, chip counts, and the first value seen
            // for each property.
            var marks = new Dictionary<int, int>();
            var chips = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // ro.* eksak dari dump
            await Task.Run(() =>
            {
                foreach (var (slot, img) in files)
                {
                    // Boot partitions and EXT_CSD are scanned whole; other slots only up to their
                    // first 400 MiB.
                    long lim = slot is "BOOT1" or "BOOT2" or "EXT_CSD" ? long.MaxValue : 400L << 20;
                    var scanned = VendorDetect.ScanMarks(img, lim, out var _, out var cs);
                    // Mark counts are added across files, so evidence from several dumps
                    // reinforces the same mark.
                    foreach (var mk in scanned)
                        marks[mk.Key] = marks.GetValueOrDefault(mk.Key) + mk.Value;
                    foreach (var kv in cs) chips[kv.Key] = chips.GetValueOrDefault(kv.Key) + kv.Value;
                    // Property values come from the PropsOf cache; the first file to supply a key
                    // keeps it.
                    foreach (var kv in PropsOf(img)) if (!props.ContainsKey(kv.Key)) props[kv.Key] = kv.Value;
                }
            });
            // Chip counts, properties, marks, regions and the joined file names all go to
            // VendorDetect, whose answer drives the boot map.
            var chip = VendorDetect.BestChip(chips);
            var devBlob = string.Join(" ", files.Select(f => Path.GetFileName(f.path)));
            var guess = VendorDetect.Detect(_regions, props, marks, chip, devBlob);
            // At most six evidence strings are logged after the guess and chip.
            Ins("[vendor] " + guess + "  ·  chip: " + (chip == "" ? "-" : chip) + "  ·  " + string.Join("  ||  ", guess.Evidence.Take(6)));
            BeginInvoke(() =>
            {
                // A leading empty item lets the user clear the region. The previous text is kept
                // as the selection if it is still listed, or left as free text otherwise.
                var keep = _region.Text; _region.Items.Clear(); _region.Items.Add("");
                foreach (var nm in names) _region.Items.Add(nm);
                if (_region.Items.Contains(keep)) _region.SelectedItem = keep; else _region.Text = keep;
                // Regions and vendor guess reach the boot map together on the UI thread.
                _boot.SetRegions(_regions, guess);   // region + vendor terdeteksi → profil boot
                Status("BOOT MAP terisi: " + VendorDetect.Name(guess.Vendor) + (guess.SocModel != "" ? " (" + guess.SocModel + ")" : "") + " — " + _regions.Count + " region.");
            });
        }
        catch (Exception e) { Ins("[region] gagal dibaca: " + e.Message); }
    }

    /// <summary>
    /// Walks the analyze JSON and takes any object that carries a usable name as a region, no
    /// matter where it sits in the tree.
    /// </summary>
    private void CollectRegions(string rj, string img, SortedSet<string> names, List<(string name, long size, string kind, string fs, string detail)> regs)
    {
        void Walk(JsonElement el, int depth)
        {
            // Recursion stops below depth 8, so deeper objects are never examined.
            if (depth > 8) return;
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    // The name is taken from "name", then "label", then "part", and only when the
                    // value is a JSON string.
                    string? nm = null; string kind = "", fs = "", detail = ""; long size = 0;
                    if (el.TryGetProperty("name", out var nv) && nv.ValueKind == JsonValueKind.String) nm = nv.GetString();
                    if (nm == null && el.TryGetProperty("label", out var lv) && lv.ValueKind == JsonValueKind.String) nm = lv.GetString();
                    if (nm == null && el.TryGetProperty("part", out var pv) && pv.ValueKind == JsonValueKind.String) nm = pv.GetString();
                    // Names must be 1 to 39 characters; longer strings are skipped as region
                    // names, but their children are still walked.
                    if (nm is { Length: > 0 and < 40 })
                    {
                        names.Add(nm);
                        // Size is read only when it is a JSON number. kind, fs and detail call
                        // GetString, which throws for non-string values, and that aborts the whole
                        // region fill through FillRegionsAsync's catch.
                        if (el.TryGetProperty("size", out var sz)) size = sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0;
                        if (el.TryGetProperty("kind", out var kv)) kind = kv.GetString() ?? "";
                        if (el.TryGetProperty("fs", out var fv)) fs = fv.GetString() ?? "";
                        if (el.TryGetProperty("detail", out var dv)) detail = dv.GetString() ?? "";
                        // Duplicates keep the first row, and _regionFile is set only with it, so
                        // the first file that reports a name owns that region.
                        if (regs.All(r => r.name != nm)) { regs.Add((nm, size, kind, fs, detail)); _regionFile[nm] = img; }
                    }
                    // Every property is walked, including the ones just read, so nested regions
                    // inside a region are also collected.
                    foreach (var prop in el.EnumerateObject()) Walk(prop.Value, depth + 1);
                    break;
                case JsonValueKind.Array:
                    foreach (var item in el.EnumerateArray()) Walk(item, depth + 1);
                    break;
            }
        }
        // The whole report is read into memory and parsed in one go; malformed JSON throws into
        // FillRegionsAsync's catch.
        Walk(JsonDocument.Parse(File.ReadAllText(rj)).RootElement, 0);
    }

    /// <summary>
    /// Kirim hasil ANALYZE/INFO/... (tab INSPECT) ke ATLAS AI SERVER untuk
    /// dianalisa dan dijelaskan mendalam — pengajaran teknisi.
    /// </summary>
    private async Task AiAnalyzeAsync()
    {
        // Works from whatever is in the INSPECT tab, including earlier AI answers that were
        // appended there.
        string data = _ins.Text.Trim();
        if (data == "") { Status("Jalankan ANALYZE/INFO/dst. dulu — AI membaca tab INSPECT."); return; }
        // Text over 18000 chars is cut and marked as truncated before being sent.
        if (data.Length > 18000) data = data[..18000] + "\n... [dipotong]";
        // The summary contains no path separators in the usual case, so this is the whole slot
        // summary line.
        string dump = Path.GetFileName(_img.Text.Trim());
        _bar.Visible = true; Status("AI menganalisa...");
        try
        {
            // A three-minute timeout allows for long answers; a timeout lands in the general
            // catch.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            // Sends the question with the inspection text, a "chat" command and a system prompt
            // that tells the model to answer in Indonesian and only from the given data.
            string body = JsonSerializer.Serialize(new
            {
                q = $"File dump: {dump}\n\nBerikut hasil inspeksi struktur dump eMMC " +
                    $"(analyze/info/tree). Analisa untuk pengajaran teknisi:\n" +
                    $"1. Apa isi dump ini — arsitektur, partisi, filesystem, boot chain?\n" +
                    $"2. Region mana yang penting & apa isinya?\n" +
                    $"3. Apa yang layak didecompile/dicarve selanjutnya?\n\n" + data,
                cmd = "chat",
                system = "You are ATLAS — a senior firmware & eMMC forensics instructor. Explain dump " +
                         "structures (GPT/MBR, eMMC boot1/boot2/ext_csd/user_area, sparse images, ext4/" +
                         "squashfs/erofs/f2fs/fat, boot.img, DHTB) clearly for technician students, in " +
                         "Indonesian. Ground answers ONLY in the inspection output given — say 'tidak " +
                         "terlihat di data' when unsure."
            });
            // Posts to a local AI server; if it cannot be reached, HttpRequestException is raised
            // and handled by the first catch.
            using var r = await http.PostAsync("http://localhost:8095/ai", new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // A reply with neither "answer" nor "error" changes nothing, and the status keeps its
            // in-progress text.
            if (doc.RootElement.TryGetProperty("answer", out var ans))
            {
                Ins("\r\n═══════════ AI ANALISA ═══════════\r\n" + ans.GetString());
                Status("AI selesai — lihat tab INSPECT.");
            }
            else if (doc.RootElement.TryGetProperty("error", out var err))
                Status("AI error: " + err.GetString());
        }
        catch (System.Net.Http.HttpRequestException)
        {
            // Connection failures get a specific hint to start the local server; other errors fall
            // through to the general message.
            Status("ATLAS AI SERVER tidak jalan — buka E:\\ATLAS AI SERVER\\AtlasAiServer.exe dulu (API :8095).");
        }
        catch (Exception e) { Status("AI gagal: " + e.Message); }
        // Runs after both the success and the error paths, since every exception is caught above.
        _bar.Visible = false;
    }

    /// <summary>
    /// Starts a tool process, streams its stdout to LOG or INSPECT and its stderr to LOG, then
    /// returns the exit code, or -1 if it could not start.
    /// </summary>
    private async Task<int> ExecAsync(string exe, List<string> args, bool toInspect = false)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // _proc is set before reading, so STOP and the busy checks see this process while it runs.
        // A tool that cannot be started is reported like its error output, and the run goes on.
        try { _proc = Process.Start(psi); }
        catch (Exception e) { var m = "[err] " + exe + ": " + e.Message; if (toInspect) Ins(m); else Log(m); return -1; }
        // stdout is also buffered, because the stream is used up by the reader and ParseScanJson
        // needs the full text afterwards.
        var stdoutBuf = new System.Text.StringBuilder();
        // stdout and stderr are read on separate tasks, so neither pipe can fill up and block the
        // child.
        var read = Task.Run(async () =>
        {
            string? line;
            while ((line = await _proc!.StandardOutput.ReadLineAsync()) != null)
            {
                stdoutBuf.AppendLine(line);
                if (toInspect) Ins(line); else Log(line);
            }
        });
        // stderr always goes to LOG with an [err] prefix, even for inspection commands.
        var err = Task.Run(async () => { string? line; while ((line = await _proc!.StandardError.ReadLineAsync()) != null) Log("[err] " + line); });
        // Waiting for both readers as well as the exit ensures every line is shown before the exit
        // code is read.
        await Task.WhenAll(read, err, _proc!.WaitForExitAsync());
        // Every command's stdout is checked for a targets list; output without one adds nothing.
        ParseScanJson(stdoutBuf.ToString());
        // _proc is cleared before returning so the busy checks let the next job start.
        int rc = _proc.ExitCode; _proc = null; return rc;
    }

    /// <summary>
    /// Baca daftar target (JSON "targets") dari stdout emmctool, tampilkan di panel atas.
    /// Pakai stdout yang DISIMPAN (bukan 2x baca stream yg sudah habis).
    /// </summary>
    private void ParseScanJson(string stdout)
    {
        // Parses from the first "{" to the end of the text. "scanning...\n{"targets":[...]}"
        // parses, but any text after the JSON makes Parse throw and the catch adds no rows.
        try
        {
            int start = stdout.IndexOf('{'); if (start < 0) return;
            if (!JsonDocument.Parse(stdout[start..]).RootElement.TryGetProperty("targets", out var arr)) return;
            foreach (var t in arr.EnumerateArray())
            {
                // The label is path, else name, else "?". size and base use ToString, so numbers
                // and strings both show.
                string path = t.TryGetProperty("path", out var pv) ? pv.GetString() ?? "?" : t.TryGetProperty("name", out var n) ? n.GetString() ?? "?" : "?";
                string arch = t.TryGetProperty("arch", out var av) ? av.GetString() ?? "" : "";
                string size = t.TryGetProperty("size", out var sv) ? sv.ToString() : "";
                string basea = t.TryGetProperty("base", out var bv) ? bv.ToString() : "";
                string kind = t.TryGetProperty("kind", out var kv) ? kv.GetString() ?? "" : "";
                _targets.Items.Add(new ListViewItem([path, arch, size, basea, kind]));
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds one row per report target with only the name and the status; the status fills the KIND
    /// column.
    /// </summary>
    private void LoadReport(string report)
    {
        if (!File.Exists(report)) return;
        try
        {
            var doc = JsonDocument.Parse(File.ReadAllText(report));
            if (doc.RootElement.TryGetProperty("targets", out var arr))
                foreach (var t in arr.EnumerateArray())
                {
                    // Report rows are named by "target", else "path", else "?".
                    string path = t.TryGetProperty("target", out var n) ? n.GetString() ?? "?" : t.TryGetProperty("path", out var pv) ? pv.GetString() ?? "?" : "?";
                    string status = t.TryGetProperty("status", out var sv) ? sv.GetString() ?? "" : "";
                    _targets.Items.Add(new ListViewItem([path, "", "", "", status]));
                }
        }
        catch { }
    }

    /// <summary>
    /// Shows the c subfolder of the given output folder, or the output root if there is none; it
    /// does nothing when neither exists.
    /// </summary>
    private void LoadCFiles(string? od = null)
    {
        _files.Nodes.Clear();
        var c = Path.Combine(od ?? _outDir, "c");
        if (!Directory.Exists(c)) c = _outDir;
        if (!Directory.Exists(c)) return;
        var root = _files.Nodes.Add(Path.GetFileName(c));
        AddDir(root, c);
        root.Expand();
    }

    /// <summary>
    /// Adds subfolders first, recursively, then the .c, .h and .json files of this folder. Only
    /// file nodes get a Tag path; an unreadable folder is left partly filled.
    /// </summary>
    private void AddDir(TreeNode n, string dir)
    {
        try
        {
            foreach (var d in Directory.GetDirectories(dir)) { var sn = n.Nodes.Add(Path.GetFileName(d)); AddDir(sn, d); }
            foreach (var f in Directory.GetFiles(dir, "*.c").Concat(Directory.GetFiles(dir, "*.h")).Concat(Directory.GetFiles(dir, "*.json")))
                n.Nodes.Add(Path.GetFileName(f)).Tag = f;
        }
        catch { }
    }

    /// <summary>
    /// Sets the label directly without marshalling; the try swallows any exception from setting it.
    /// </summary>
    private void Status(string s) { try { _status.Text = s; } catch { } }
    /// <summary>
    /// Calls from other threads are queued to the UI thread with BeginInvoke and re-enter this
    /// method there, so lines keep the order they were queued in.
    /// </summary>
    private void Log(string s) { if (_log.InvokeRequired) { _log.BeginInvoke(() => Log(s)); return; } _log.AppendText(s + "\r\n"); _log.ScrollToCaret(); }
    /// <summary>
    /// Same marshalling as Log, but writes to the INSPECT box.
    /// </summary>
    private void Ins(string s) { if (_ins.InvokeRequired) { _ins.BeginInvoke(() => Ins(s)); return; } _ins.AppendText(s + "\r\n"); _ins.ScrollToCaret(); }

    /// <summary>
    /// Opens a new modeless help window on every click; the main form stays usable.
    /// </summary>
    private void ShowHelp()
    {
        var f = new Form { Text = "CARA KERJA — ATLAS DECOMPILER", Width = 900, Height = 720, StartPosition = FormStartPosition.CenterParent, BackColor = Bg };
        f.Controls.Add(new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Bg, ForeColor = Txt, BorderStyle = BorderStyle.None, Font = new System.Drawing.Font("Segoe UI", 8.7f), Text = HelpText });
        f.Show();
    }
}
