/*
 * Shows a clickable boot-chain map for a chosen SoC vendor and storage medium, drawn as rounded
 * boxes joined by arrows. Chain builds the reference steps for the two combo selections. With no
 * dump, LoadReference shows the steps unfilled. SetRegions stores a dump's region list, and
 * Rebuild claims regions for steps by keyword in chain order. It then appends up to six leftover
 * regions. OnPaint lays out _stages and records each box in _boxes at the same index, so a mouse
 * click maps back to a stage and raises RegionPicked with that stage's region name.
 */
namespace AtlasDecompiler;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Peta tahap boot per-partisi yang bisa di-klik.
/// Memakai referensi vendor untuk SEMUA SoC yang dikenal
/// (MediaTek, Qualcomm, Spreadtrum/Unisoc, Bionic/Apple) sebagai peta acuan
/// (selalu tampil), lalu memakai DUMP NYATA untuk META: tahap mana yang benar-
/// benar ketemu di dump itu — sehingga pengguna tahu di mana posisinya.
/// </summary>
public class BootMap : Panel
{
    /// <summary>
    /// Index-aligned with _boxes; rebuilt in full by Rebuild or LoadReference, never edited in
    /// place.
    /// </summary>
    private readonly List<Stage> _stages = new();      // urutan tetap referensi
    /// <summary>
    /// Screen rectangles from the most recent paint, one per stage in the same order; the click
    /// handler depends on this pairing.
    /// </summary>
    private readonly List<Rectangle> _boxes = new();
    /// <summary>
    /// Set by SetRegions to whether the region list is non-empty; it decides whether a combo change
    /// re-matches the dump or only redraws the reference chain.
    /// </summary>
    private bool _hasData;
    private readonly ComboBox _cmbSoc;
    private readonly ComboBox _cmbStor;
    private readonly Label _note;
    private readonly Button _zoom;
    private static readonly Color Bg = Color.FromArgb(24, 24, 28);
    private static readonly Color Found = Color.FromArgb(35, 90, 75);
    private static readonly Color FoundEdge = Color.FromArgb(78, 201, 176);
    private static readonly Color Missing = Color.FromArgb(40, 40, 46);
    private static readonly Color MissEdge = Color.FromArgb(80, 80, 88);

    /// <summary>
    /// Raised only for stages whose Region is non-empty, meaning regions matched to a step or
    /// leftover regions; virtual and missing steps carry "" and ignore clicks.
    /// </summary>
    public event Action<string>? RegionPicked;

    public BootMap()
    {
        Dock = DockStyle.Fill;
        BackColor = Bg;
        DoubleBuffered = true;
        // The 56-pixel top strip holds the controls; OnPaint starts the boxes at y = 64 to clear
        // it.
        var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Bg };
        _cmbSoc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbSoc.SetBounds(10, 5, 170, 24);
        _cmbSoc.Items.AddRange(new object[] { "MEDIATEK", "QUALCOMM", "SPREADTRUM/UNISOC", "BIONIC (APPLE/iPhone)" });
        _cmbSoc.SelectedIndex = 0;
        _cmbStor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbStor.SetBounds(190, 5, 110, 24);
        _cmbStor.Items.AddRange(new object[] { "eMMC", "UFS", "NAND FLASH" });
        _cmbStor.SelectedIndex = 0;
        _note = new Label { AutoSize = false, Height = 20, ForeColor = Color.FromArgb(110, 120, 140), Font = new Font("Segoe UI", 8.5f) };
        _note.SetBounds(310, 8, 700, 20);
        _note.Text = "peta referensi boot — terisi dump nyata setelah ANALYZE";
        _zoom = new Button { Text = "PERBESAR", Width = 104, Height = 24, FlatStyle = FlatStyle.Flat,
            BackColor = FoundEdge, ForeColor = Color.Black, Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
        _zoom.FlatAppearance.BorderColor = Color.FromArgb(30, 130, 110);
        _zoom.SetBounds(1020, 4, 104, 24);
        var lbl = new Label { Text = "media", Left = 190, Top = 32, AutoSize = true, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 7.5f) };
        top.Controls.Add(_cmbSoc); top.Controls.Add(_cmbStor); top.Controls.Add(_note);
        top.Controls.Add(lbl); top.Controls.Add(_zoom);
        Controls.Add(top);
        _cmbSoc.SelectedIndexChanged += OnComboChanged;
        _cmbStor.SelectedIndexChanged += OnComboChanged;
        _zoom.Click += (_, _) => Zoom();
        // A left double-click on the empty part of the top strip toggles zoom, the same as the
        // button.
        top.MouseDown += (_, e) => { if (e.Clicks == 2 && e.Button == MouseButtons.Left) Zoom(); };
        LoadReference();
        // Keeps the zoom button against the right edge but never left of x = 320, and lets the
        // note fill the gap. Example: Width 1200 gives zoom.Left = 1200 − 104 − 10 = 1086 and note
        // width 1086 − 332 = 754.
        Resize += (_, _) => { _zoom.Left = Math.Max(320, Width - _zoom.Width - 10); _note.Width = Math.Max(200, _zoom.Left - 320 - 12); Invalidate(); };
        MouseClick += (_, e) =>
        {
            // Both counts bound the loop because _boxes only changes on paint, so right after a
            // Rebuild it can hold a different number of entries than _stages.
            for (int i = 0; i < _boxes.Count && i < _stages.Count; i++)
                if (_boxes[i].Contains(e.Location))
                    if (_stages[i].Region != "") RegionPicked?.Invoke(_stages[i].Region);
        };
    }

    private void Zoom()
    {
        // The title is built from the two current combo texts at the moment of the toggle.
        SheetZoom.Toggle(this, "BOOT MAP — " + _cmbSoc.SelectedItem + " / " + _cmbStor.SelectedItem, _zoom);
    }

    /// Isi dari dump nyata; otomatis memilih SoC/media sesuai peta ANALYZE.
    public void SetRegions(List<(string Name, long Size, string Kind, string Fs, string Detail)> regions, VendorDetect.Result? guess = null)
    {
        // An empty list also sends the panel back to the reference map, which resets _regions
        // itself.
        _regions = regions;
        _guess = guess;
        _hasData = regions.Count > 0;
        if (!_hasData) { LoadReference(); return; }
        // The guessed vendor number is used directly as a combo index, so out-of-range values
        // leave the SoC selection untouched. Storage is matched by exact display text such as
        // "UFS".
        if (guess != null && guess.Vendor >= 0 && guess.Vendor < _cmbSoc.Items.Count)
        {
            SetCombo(_cmbSoc, guess.Vendor);
            if (guess.Storage != "")
                for (int i = 0; i < _cmbStor.Items.Count; i++)
                    if (_cmbStor.Items[i]!.ToString() == guess.Storage) SetCombo(_cmbStor, i);
        }
        // manual: false keeps the note in its "detected" colour without the override tag.
        Rebuild(manual: false);
    }

    /// <summary>
    /// Selects an item without running OnComboChanged. Otherwise an automatic selection would
    /// rebuild a second time and be labelled as a manual override.
    /// </summary>
    private void SetCombo(ComboBox c, int i)
    {
        if (c.SelectedIndex == i) return;
        c.SelectedIndexChanged -= OnComboChanged;
        c.SelectedIndex = i;
        c.SelectedIndexChanged += OnComboChanged;
    }

    /// <summary>
    /// Only real user selections arrive here, because SetCombo detaches this handler. With dump
    /// data the rebuild is flagged manual, so the note shows "[override manual]" when a detected
    /// vendor exists.
    /// </summary>
    private void OnComboChanged(object? s, EventArgs e)
    {
        if (_hasData) Rebuild(manual: true);
        else LoadReference();
    }

    /// SoC display string from the SoC profile (e.g. "MT6735", "Tiger T606").
    public void SetVendorFromChip(string chip)
    {
        // A negative result means the chip string gave no vendor, and the call changes nothing.
        int v = VendorDetect.VendorOfSoc(chip);
        if (v < 0) return;
        // A detection result is created on demand. When the vendor changes, its score is raised to
        // at least 30, and an existing SocModel is kept.
        _guess ??= new VendorDetect.Result();
        if (_guess.Vendor != v)
        {
            _guess.Vendor = v;
            _guess.Score = Math.Max(_guess.Score, 30);
        }
        if (_guess.SocModel == "") _guess.SocModel = chip;
        // The SoC combo is only moved when dump data is present; without it the reference chain is
        // reloaded for the current selection.
        if (_hasData) { SetCombo(_cmbSoc, v); Rebuild(false); }
        else LoadReference();
    }

    private List<(string Name, long Size, string Kind, string Fs, string Detail)> _regions = new();
    private VendorDetect.Result? _guess;

    /// Urutan boot per vendor + media.
    private static Step[] Chain(int vendor, string stor)
    {
        // Storage only changes the wording of the first two loader steps and their keys. Any text
        // other than "UFS" or "NAND FLASH" is treated as eMMC.
        string mbr = stor switch { "UFS" => "LUN0/1", "NAND FLASH" => "NAND PAGE0", _ => "eMMC BOOT1" };
        string spl = stor switch { "UFS" => "LUN1", "NAND FLASH" => "NAND SPL", _ => "eMMC BOOT2" };
        // kunci area boot sesuai media
        string all = mbr == "LUN0/1" ? "lun,boot1,boot2,gpt" : mbr + "," + spl + ",boot1,boot2";
        // Step order matters. Rebuild walks it front to back and each region can be claimed once,
        // so when keys overlap, the earlier step wins. For example, on eMMC the MediaTek preloader
        // step claims a boot2 region before the LK step can.
        var L = new List<Step>();
        switch (vendor)
        {
            case VendorDetect.MediaTek:
                L.Add(new("POWER ON", "PMIC memberi daya\nSoC + storage", "", true));
                L.Add(new("BOOTROM", "mask ROM MTK di dalam SoC\n(brom / dl_mode) — tidak ikut terdump", "", true));
                L.Add(new(mbr + " → PRELOADER", "pl.bin dieksekusi SRAM,\ninit DRAM lalu pindah ke LK", "preloader," + all + ",dbf", false));
                L.Add(new(spl + " → LK", "little kernel: tampil logo,\nmuat boot.img", "lk,lk1,boot2,uboot,lk_a", false));
                L.Add(new("TEE / SECCFG", "TrustZone + konfig keamanan\n(OTP/kkeyminder)", "tee,tee1,tee2,gz,seccfg,sspm,sml", false));
                L.Add(new("BOOT.IMG", "kernel + ramdisk\n(android_boot image)", "boot,boot_a,recovery,vendor_boot,init_boot", false));
                L.Add(new("DTB / DTBO", "device tree MTK\n(layout ALPS)", "dtbo,dtb", false));
                L.Add(new("SYSTEM / SUPER", "super: system+vendor\n+product (dynamic)", "super,system,vendor,product,odm,system_ext", false));
                L.Add(new("NVRAM / PRODNV", "kalibrasi radio & NV\n(khas vendor)", "nvram,prodnv,persist,para,fixnv,runtimenv", false));
                L.Add(new("USERDATA", "data pengguna\nf2fs/ext4 terenkripsi", "userdata,user_area,user_part", false));
                L.Add(new("UI ANDROID", "bionic libc → init\n→ zygote → launcher", "", true));
                break;
            case VendorDetect.Qualcomm:
                L.Add(new("POWER ON", "PMIC + RPM\nsupply rail", "", true));
                L.Add(new("PBL (BOOTROM)", "primary bootloader di SoC\nEDL 9008 bila gagal", "", true));
                L.Add(new(mbr + " → XBL/SBL", "extented boot loader,\ninit DDR + TrustZone", "xbl,sbl1," + all + ",xbl_config,bl2", false));
                L.Add(new("TF-A / TZ / HYP", "secure monitor + hypervisor\n(mpn/modem stack)", "tz,hyp,qwesi,devcfg,cmnlib,qupfw,storsec,tzacnt", false));
                L.Add(new(spl + " → ABL", "android bootloader (UEFI)\nfastboot + AVB", "abl,sbl2,tianocore,featenabler", false));
                L.Add(new("BOOT / VND_BOOT", "kernel + vendor ramdisk\nGKI split", "boot,boot_a,vendor_boot,init_boot,dtbo,recovery", false));
                L.Add(new("SUPER", "system+vendor+odm\ndynamic partitions", "super,system,vendor,product,odm", false));
                L.Add(new("PERSIST / FSG", "kalibrasi & MPSS NV\n(QC pakai fsg/fsc)", "persist,fsg,fsc,qdss,modem,efs,dsp", false));
                L.Add(new("USERDATA", "f2fs + FBE/ICE\nkeymaster lock", "userdata,user_area,user_part", false));
                L.Add(new("UI ANDROID", "init.rc → zygote\n→ systemui", "", true));
                break;
            case VendorDetect.Unisoc: // Spreadtrum/Unisoc
                L.Add(new("POWER ON", "SC27xx PMIC\nrail naik", "", true));
                L.Add(new("BOOTROM", "BROM Spreadtrum/Unisoc\n(sprd_diag / loader) — di SoC", "", true));
                L.Add(new(mbr + " → SPL/srecord", "secondary program loader,\ninit DDR", "splloader,spl,srecord," + all, false));
                L.Add(new(spl + " → LK / U-BOOT", "uboot/lk: splash,\npilih slot A/B", "uboot,lk,boot2,uboot_log,splash", false));
                L.Add(new("TEE / TRUSTY", "sml + trustos (keymaster\nUnisoc trusty)", "sml,trustos,teecfg,tee,trusty", false));
                L.Add(new("BOOT.IMG", "kernel + dtb\n(DHTB bila dibungkus)", "boot,boot_a,recovery,vendor_boot,init_boot", false));
                L.Add(new("DTB / DTBO", "device tree sharkl\natau UMS", "dtbo,dtb", false));
                L.Add(new("SYSTEM / SUPER", "sering ext4 monolit\natau super kecil", "super,system,vendor,product,odm", false));
                L.Add(new("NVITEM / PRODNV", "nvitem/nvdata + kalibrasi\n(CALIBRASI radio)", "nvitem,nvdata,prodnv,calinv,persist,sysdumpdb,fixnv,runtimenv", false));
                L.Add(new("USERDATA", "data pengguna\n+ partisi log vendor", "userdata,user_area,user_part", false));
                L.Add(new("UI ANDROID", "go-edition umum\ninit → launcher", "", true));
                break;
            case VendorDetect.Apple: // Bionic/Apple
                L.Add(new("POWER ON", "PMU Apple\nrail + SEP siaga", "", true));
                L.Add(new("SECUREROM", "BootROM Apple (S5L/series)\ndfu/recovery mode", "", true));
                L.Add(new("NAND → LLB/IBSS", "low level bootloader\nim4p di NAND/NVMe", "llb,ibss,ibot", false));
                L.Add(new("iBoot", "stage-2 bootloader\nrestore/recovery", "iboot,restore", false));
                L.Add(new("XNU KERNEL", "kernelcache.im4p\nAPFS + KTRR/AMCC", "kernelcache,devicetree,firmware", false));
                L.Add(new("APFS VOLUME", "system sealed (SSV)\n+ data volume", "apfs,system,sysdata", false));
                L.Add(new("SEP / BASEBAND", "secure enclave OS\nfaceid/passcode gate", "sep,basebandfirmware", false));
                L.Add(new("SPRINGBOARD", "launchd → springboard\nUI iOS", "", true));
                break;
            // Any vendor number that matches none of the four cases gets this generic chain.
            default: // vendor belum tertentu — referensi generik
                L.Add(new("POWER ON", "VCC/VCCQ naik", "", true));
                L.Add(new("BOOTROM", "kode di SoC (mask ROM)\ntidak ada di dump", "", true));
                L.Add(new("BOOT LOADER 1", "preloader/SBL/SPL — stage awal", "preloader,sbl1,xbl,spl,boot1,dbb,lk,splloader,srecord,uboot,abl,boot2", false));
                L.Add(new("BOOT LOADER 2", "lk / u-boot / abl", "lk,uboot,u-boot,abl,sbl2", false));
                L.Add(new("KERNEL", "boot / recovery / vendor_boot", "boot,recovery,vendor_boot,init_boot,dtbo,dtb", false));
                L.Add(new("ANDROID", "system / vendor / super", "system,super,vendor,product,odm", false));
                L.Add(new("USER DATA", "userdata / user_area", "userdata,user_area,user_part", false));
                L.Add(new("MENU / UI", "Android tampil", "", true));
                break;
        }
        return L.ToArray();
    }

    /// potong nama jadi potongan lowercase alnum ("p0-i5pv+g" → p0,i5pv,g)
    private static IEnumerable<string> Tokens(string name)
    {
        // Splits on every character that is not a letter or digit, so "boot_a" yields "boot" and
        // "a". Runs of separators produce no empty tokens.
        var sb = new System.Text.StringBuilder();
        var lower = name.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else { if (sb.Length > 0) yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    // nama dg ≤4 huruf hanya cocok SEBAGAI TOKEN (hindari "x" di mana-mana)
    private static bool Matches(string region, string keys)
    {
        // Virtual steps have empty keys, so they can never claim a region.
        if (keys == "") return false;
        var tok = Tokens(region).ToList();
        var full = region.ToLowerInvariant();
        foreach (var k in keys.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
        {
            // Example: the key "boot" matches "boot_a" through its token "boot", but the key "lk"
            // does not match "bulk". The key "preloader" matches "preloader_a" by substring.
            if (k.Length <= 4) { if (tok.Contains(k)) return true; continue; }
            if (full.Contains(k, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private void Rebuild(bool manual)
    {
        // Falls back to eMMC wording when no storage item is selected.
        var stor = _cmbStor.SelectedItem?.ToString() ?? "eMMC";
        // Combo indexes 0–3 pass through as vendor numbers; anything else becomes
        // VendorDetect.Unknown.
        int vendor = _cmbSoc.SelectedIndex switch { 0 => 0, 1 => 1, 2 => 2, 3 => 3, _ => VendorDetect.Unknown };
        var chain = Chain(vendor, stor);
        // Case-insensitive, so once a region name is claimed, every other region with the same
        // name ignoring case is skipped as well, both here and in the leftover list.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _stages.Clear();
        foreach (var s in chain)
        {
            if (s.Virtual) { _stages.Add(new(s.Label, s.Detail, true, "")); continue; }
            // FirstOrDefault on a value tuple returns a default tuple with a null Name when
            // nothing matches, which the next check relies on.
            var r = _regions.FirstOrDefault(x => !used.Contains(x.Name) && Matches(x.Name, s.Keys));
            if (r.Name != null)
            {
                used.Add(r.Name);
                // Size takes precedence; the filesystem and kind are only shown for regions with no
                // positive size. A filesystem of "-" is treated as absent.
                string det = r.Size > 0 ? Human(r.Size) : "region ada" + (r.Fs != "" && r.Fs != "-" ? "  " + r.Fs : "") + (r.Kind != "" ? "  [" + r.Kind + "]" : "");
                // A detail line is appended only while the detail is still short, so the box text
                // stays within its area.
                if (r.Detail != "" && det.Length < 46) det += "\n" + Shorten(r.Detail);
                // The stage name gains a second line with the region name, and Region makes the
                // box clickable.
                _stages.Add(new($"{s.Label}\n↳ {r.Name}", det, true, r.Name));
            }
            else _stages.Add(new(s.Label, s.Detail + "\n— tidak ada di dump —", false, ""));
        }
        // region ekstra yang tidak cocok peta (max 6) dicantumkan apa adanya
        foreach (var r in _regions.Where(x => !used.Contains(x.Name) && x.Kind != "embedded").Take(6))
            _stages.Add(new($"REGION LAIN\n↳ {r.Name}", (r.Size > 0 ? Human(r.Size) : "") + (r.Fs != "" && r.Fs != "-" ? "  " + r.Fs : ""), true, r.Name));
        var g = _guess;
        bool hasV = g != null && g.Vendor >= 0;
        // Green only for an automatic rebuild with a detected vendor; user overrides and
        // undetected cases use the grey note colour.
        _note.ForeColor = hasV && !manual ? Color.FromArgb(78, 201, 176) : Color.FromArgb(110, 120, 140);
        // The note holds the vendor name with its confidence and any chip model, then the override
        // tag, then at most two pieces of evidence.
        _note.Text = (hasV ? "SoC hasil deteksi dump: " + VendorDetect.Name(g!.Vendor) + " (" + g.ConfidencePct + "% keyakinan" + (g.SocModel != "" ? " — chip " + g.SocModel : "") + ")" : "vendor belum terdeteksi — rantai generik")
            + (manual && hasV ? "  [override manual]" : "")
            + (g != null && g.Evidence.Count > 0 ? "   bukti: " + string.Join(" | ", g.Evidence.Take(2)) : "");
        Invalidate();
    }

    private static string Shorten(string s)
    {
        // Line breaks become spaces so the detail stays on one line.
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Details are flattened to one line and cut at 60 characters plus an ellipsis.
        return s.Length > 60 ? s[..60] + "…" : s;
    }

    private void LoadReference()
    {
        // Clearing the regions here makes later clicks and rebuilds see no dump data.
        _regions = new();
        var stor = _cmbStor.SelectedItem?.ToString() ?? "eMMC";
        int vendor = _cmbSoc.SelectedIndex switch { 0 => 0, 1 => 1, 2 => 2, 3 => 3, _ => VendorDetect.Unknown };
        _stages.Clear();
        foreach (var s in Chain(vendor, stor))
            _stages.Add(new(s.Label, s.Detail, s.Virtual, ""));
        _note.ForeColor = Color.FromArgb(110, 120, 140);
        _note.Text = "peta referensi boot " + _cmbSoc.SelectedItem + " / " + stor + " — jalankan ANALYZE untuk mengisi dari dump nyata";
        Invalidate();
    }

    /// <summary>
    /// Uses powers of two. Under 1,048,576 bytes the raw count is shown. Example: 5,242,880 /
    /// 1,048,576 gives "5.0 MiB", and 3,221,225,472 / 1,073,741,824 gives "3.0 GiB".
    /// </summary>
    private static string Human(long b) => b < 1 << 20 ? $"{b} B" : b < 1 << 30 ? $"{b / 1.048576e6:F1} MiB" : $"{b / 1.073741824e9:F1} GiB";

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        _boxes.Clear();
        int n = _stages.Count;
        // With no stages, no boxes are recorded and no legend is drawn.
        if (n == 0) return;
        // Aims at up to six boxes per row, but never narrower than 168. Example: Width 1200 and n
        // = 11 gives w = 1160 / 6 = 193, then cols = 1176 / 193 = 6 and rows = 2.
        int w = Math.Max(168, (Width - 40) / Math.Min(n, 6));   // lebih lebar agar label tak terpotong
        int cols = Math.Max(1, (Width - 24) / w);
        int rows = (n + cols - 1) / cols;
        // Height is shared among the rows, below the 64-pixel top and the 34-pixel legend band,
        // and clamped to 108–220. Example: Height 600 with two rows gives 502 / 2 − 24 = 227,
        // capped at 220.
        int h = Math.Min(220, Math.Max(108, (Height - 64 - 34) / rows - 24));
        int x = 12, y = 64;
        using var arrow = new Font("Segoe UI", 14f, FontStyle.Bold);
        for (int i = 0; i < n; i++)
        {
            // Wrapping is decided by position rather than by cols. With w = 193, the seventh box
            // would end at 1170 + 193, past 1188, so it starts a new row.
            if (x + w > Width - 12) { x = 12; y += h + 24; }
            // Each box is 30 pixels narrower than its column, leaving room for the arrow drawn to
            // its right.
            var r = new Rectangle(x, y, w - 30, h);
            x += w;
            _boxes.Add(r);
            var s = _stages[i];
            using var fill = new SolidBrush(s.Found ? Found : Missing);
            using var edge = new Pen(s.Found ? FoundEdge : MissEdge, s.Found ? 2 : 1);
            g.FillRoundedRectangle(fill, r, new Size(10, 10));
            g.DrawRoundedRectangle(edge, r, new Size(10, 10));
            using var nameFont = new Font("Segoe UI", 8.2f, FontStyle.Bold);
            g.DrawString(s.Name, nameFont, s.Found ? Brushes.White : Brushes.Gray, new RectangleF(r.X + 8, r.Y + 5, r.Width - 14, 40));
            using var detFont = new Font("Segoe UI", 7.8f);
            g.DrawString(s.Detail, detFont, s.Found ? Brushes.LightGray : Brushes.DimGray, new RectangleF(r.X + 8, r.Y + 46, r.Width - 14, r.Height - 52));
            // An arrow follows every box except the last, including boxes at the end of a row.
            if (i < n - 1) g.DrawString("→", arrow, Brushes.Gray, r.Right + 2, r.Y + r.Height / 2 - 14);
        }
        using var legend = new Font("Segoe UI", 8.5f);
        using var foundB = new SolidBrush(FoundEdge);
        using var missB = new SolidBrush(MissEdge);
        g.DrawString("■ ditemukan di dump", legend, foundB, 14, Height - 24);
        g.DrawString("□ tidak ada/tidak terdeteksi", legend, missB, 180, Height - 24);
        g.DrawString("klik kotak → INFO region", legend, Brushes.DimGray, 390, Height - 24);
    }

    /// <summary>
    /// Found picks the colours, and an empty Region means the box does not respond to clicks.
    /// </summary>
    public record Stage(string Name, string Detail, bool Found, string Region);
    /// <summary>
    /// Keys is a comma-separated match list for Matches. Virtual steps are never matched against
    /// the dump and always count as found in Rebuild.
    /// </summary>
    private record Step(string Label, string Detail, string Keys, bool Virtual);
}
