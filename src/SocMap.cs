/*
 * Draws a chip profile on a WinForms panel as rounded boxes joined by arrows, with spec lines
 * above and a framebuffer, compression and encryption line below. SetSoc turns a free-text hint
 * into a profile: it tries the longest Alias key found in the hint, then an exact Db key, then the
 * first Db key contained in the hint, and falls back to Generic. It then invalidates the panel so
 * OnPaint lays out again. Feed only adds to a byte counter, which drives the fill level in each
 * box. StorageOverride changes what StorageSpec reports, but not the profile's own storage text in
 * the first header line.
 */
namespace AtlasDecompiler;

using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// Visualisasi model layer-layer SoC dari .dec: boot ROM → preloader → AP → DDR →
/// GPU → MPU → ISP → display → storage → TEE/crypto, dengan aliran data.
/// Lookup nama SoC diurutkan panjang-dulu; alias via Dictionary.
/// </summary>
public class SocMap : Panel
{
    /// <summary>
    /// One box in the diagram: the name is drawn bold and the role below it. Array order is drawing
    /// order, and an arrow links each block to the next.
    /// </summary>
    private record Block(string Name, string Role);

    /// <summary>
    /// The string fields are printed verbatim in the header and footer lines, and Blocks alone
    /// decides how many boxes are laid out.
    /// </summary>
    private record Soc(
        string Name, string Cpu, string Gpu, string Ram, string Storage, string Display,
        string Format, string Compress, string Crypto, int BusBits, Block[] Blocks);

    /// <summary>
    /// Keys are matched case-insensitively and are the targets of Alias values. SetSoc's substring
    /// fallback takes the first entry in enumeration whose key the hint contains.
    /// </summary>
    private static readonly Dictionary<string, Soc> Db = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MT6761"]   = new("MT6761 Helio A22", "4× Cortex-A53 @2.0GHz", "PowerVR GE8320", "LPDDR4x 1600MHz", "eMMC 5.1", "MIPI-DSI HD+", "RGB888/A8", "ASTC/ETC2, RLE splash", "FBE AES-128-XTS (file-based)", 64,
            new[] { new Block("BOOTROM","boot1"), new Block("PRELOADER","sbl1"), new Block("CPU 4×A53","AP"), new Block("DDR4","mem"), new Block("GPU GE8320","gfx"), new Block("ISP","kamera"), new Block("MIPI-DSI","display") }),
        ["MT6765"]   = new("MT6765 Helio P35/G35", "8× Cortex-A53 @2.3GHz", "PowerVR GE8320", "LPDDR4x", "eMMC 5.1", "MIPI-DSI HD+", "RGB888", "ASTC/ETC2", "FBE AES-128-XTS", 64,
            new[] { new Block("BOOTROM","boot1"), new Block("CPU 8×A53","AP"), new Block("DDR4","mem"), new Block("GPU GE8320","gfx"), new Block("MIPI-DSI","display") }),
        ["MT6768"]   = new("MT6768/69 Helio G85/G99", "2×A75 + 6×A55", "Mali-G52/G57 MC2", "LPDDR4x", "eMMC 5.1/UFS 2.2", "MIPI-DSI FHD+", "RGB888", "ASTC", "FBE AES-128-XTS", 64,
            new[] { new Block("BOOTROM","boot1"), new Block("CPU 2×A75+6×A55","AP"), new Block("DDR4","mem"), new Block("GPU Mali-G5x","gfx"), new Block("MIPI-DSI","display") }),
        ["MT6762"]   = new("MT6762 Helio P22", "8× Cortex-A53 @2.0GHz", "PowerVR GE8320", "LPDDR3 / LPDDR4x", "eMMC 5.1", "MIPI-DSI FHD+", "RGB888", "ASTC/ETC2", "FBE AES-128-XTS", 64,
            new[] { new Block("BOOTROM","boot1"), new Block("PRELOADER","sbl1"), new Block("CPU 8×A53","AP"), new Block("DDR3/4","mem"), new Block("GPU GE8320","gfx"), new Block("ISP","kamera"), new Block("MIPI-DSI","display") }),
        ["MT6771"]   = new("MT6771 Helio P60", "4× Cortex-A73 + 4×A53 @2.0GHz", "Mali-G72 MP3", "LPDDR4x", "eMMC 5.1", "MIPI-DSI FHD+", "RGB888", "ASTC", "FBE AES-128-XTS (HW)", 64,
            new[] { new Block("BOOTROM","boot1"), new Block("PRELOADER","sbl1"), new Block("CPU 4×A73+4×A53","AP"), new Block("DDR4","mem"), new Block("GPU Mali-G72","gfx"), new Block("APU/MPU","ai"), new Block("MIPI-DSI","display") }),
        ["SC9863A"]  = new("Unisoc SC9863A", "8× Cortex-A55 @1.6GHz", "IMG GE8322", "LPDDR4x", "eMMC 5.1", "MIPI-DSI HD+", "RGB888", "ETC2", "FBE AES-XTS", 32,
            new[] { new Block("BROM","boot1"), new Block("CPU 8×A55","AP"), new Block("DDR4","mem"), new Block("GPU GE8322","gfx"), new Block("MIPI-DSI","display") }),
        ["T612"]     = new("Unisoc Tiger T612", "2× Cortex-A75 + 6×A55 @1.8GHz", "Mali-G57 MP1", "LPDDR4x", "eMMC 5.1", "MIPI-DSI HD+", "RGB888", "ASTC/ETC2", "FBE AES-128-XTS", 64,
            new[] { new Block("BROM","boot1"), new Block("SPL/srecord","boot2"), new Block("CPU 2×A75+6×A55","AP"), new Block("DDR4","mem"), new Block("GPU Mali-G57","gfx"), new Block("sml/trusty","tee"), new Block("MIPI-DSI","display") }),
        ["SD450"]    = new("Snapdragon 450", "8× Cortex-A53 @1.8GHz", "Adreno 506", "LPDDR3 933MHz", "eMMC 5.1", "MIPI-DSI", "RGB888", "ETC2/ASTC", "FBE/FDE", 32,
            new[] { new Block("PBL/XBL","boot1"), new Block("CPU 8×A53","AP"), new Block("DDR3","mem"), new Block("Adreno 506","gfx"), new Block("MIPI-DSI","display") }),
        ["SD662"]    = new("Snapdragon 662", "4×Kryo260 A73 + 4×A53", "Adreno 610", "LPDDR4x", "UFS 2.1/eMMC", "MIPI-DSI FHD+", "RGB888", "ASTC", "FBE AES-256-XTS", 64,
            new[] { new Block("PBL/XBL","boot1"), new Block("Kryo260","AP"), new Block("DDR4","mem"), new Block("Adreno 610","gfx"), new Block("MIPI-DSI","display") }),
        ["SD680"]    = new("Snapdragon 680", "4×Kryo265 A73 + 4×A53", "Adreno 610", "LPDDR4x", "UFS 2.2", "MIPI-DSI FHD+", "RGB888", "ASTC", "FBE AES-256-XTS", 64,
            new[] { new Block("PBL/XBL","boot1"), new Block("Kryo265","AP"), new Block("DDR4","mem"), new Block("Adreno 610","gfx"), new Block("MIPI-DSI","display") }),
        ["SD888"]    = new("Snapdragon 888", "1×X1 + 3×A78 + 4×A55", "Adreno 660", "LPDDR5", "UFS 3.1", "MIPI-DSI QHD+", "RGB888/RGBA8888", "ASTC", "FBE AES-256-XTS", 64,
            new[] { new Block("PBL/XBL","boot1"), new Block("Kryo680","AP"), new Block("DDR5","mem"), new Block("Adreno 660","gfx"), new Block("MIPI-DSI","display") }),
    };

    /// <summary>
    /// Used at construction and whenever a hint matches no alias and no Db key.
    /// </summary>
    private static readonly Soc Generic = new("ARM SoC (generik)", "Cortex-A", "GPU", "LPDDR", "eMMC/UFS", "MIPI-DSI", "RGB888", "ASTC/ETC2", "FBE",
        64, new[] { new Block("BOOT","boot"), new Block("CPU","ap"), new Block("RAM","mem"), new Block("GPU","gfx"), new Block("DISP","out") });

    // lookup dilakukan berdasarkan urutan panjang nama (panjang-dulu)
    private static readonly Dictionary<string, string> Alias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["msm8953"] = "SD450", ["sdm450"] = "SD450", ["apq8953"] = "SD450",
        ["sdm660"] = "SD662", ["sm6115"] = "SD662",
        ["sm6220"] = "SD680",
        ["mt6762"] = "MT6762", ["mt6763"] = "MT6762",
        ["mt6765"] = "MT6765",
        ["mt6768"] = "MT6768", ["mt6769"] = "MT6768",
        ["mt6771"] = "MT6771",
        ["helio"]    = "MT6765",
        ["ums512"]  = "T612", ["ud710"] = "T612", ["tiger"] = "T612",
        ["sc9863"]   = "SC9863A",
        ["ums9230"]  = "T612",
    };
    /// <summary>
    /// Starts as Generic so the panel can paint before SetSoc is ever called.
    /// </summary>
    private Soc _soc = Generic;
    /// <summary>
    /// Rebuilt on every paint with the rectangle of each drawn box, in block order.
    /// </summary>
    private readonly List<Rectangle> _boxes = new();
    /// <summary>
    /// Running total from Feed; nothing here resets it, and its only effect is the fill animation.
    /// </summary>
    private long _fed;
    /// <summary>
    /// Read on each StorageSpec call and takes precedence over the profile's storage string.
    /// </summary>
    public string? StorageOverride = null;

    public int BusBits => _soc.BusBits;

    /// <summary>Nama chip aktif (VisualTab menampilkannya di baris status), bukan nama kendali.</summary>
    public new string Name => _soc.Name;

    /// <summary>Info storage yang tampil di visualizer (NAND / eMMC / UFS) + laju teoretis per bus.</summary>
    public (string Kind, int BitsPerTransfer, string MinRate, string MaxRate, string Detail) StorageSpec()
    {
        // Lowercased so the substring checks below ignore case.
        var s = (StorageOverride ?? _soc.Storage).ToLowerInvariant();
        if (s.Contains("nand"))          return ("NAND", 1, "ONFI ≈ 40 MT/s", "≈ 200 MT/s (mode cepat)", "NAND serial 1-bit (SI/SO per halaman)");
        // Any text without "ufs" lands here, and so does mixed text that mentions eMMC. For
        // example, "eMMC 5.1/UFS 2.2", "UFS 2.1/eMMC" and Generic's "eMMC/UFS" all report eMMC.
        if (s.Contains("emmc") || !s.Contains("ufs")) return ("eMMC 5.1", 1, "HS ≈ 52 MB/s", "HS400 DDR ≈ 400 MB/s", "eMMC paralel 8-bit (DAT0-7) — walau 5.1, tetap 8 bit/pengiriman");
        // Reached only for UFS text with no "nand" or "emmc". SD888's "UFS 3.1" ends here, while
        // SD680's "UFS 2.2" falls through.
        if (s.Contains("ufs 3")) return ("UFS 3.x", 4, "5.8 Gbps/lane", "11.6 Gbps/lane ×2 = 23.2 Gbps ≈ 2900 MB/s", "UFS serial per-lane (HS-G4)");
        return ("UFS 2.x", 4, "2.9 Gbps/lane", "5.8 Gbps/lane ×2 = 11.6 Gbps ≈ 1450 MB/s", "UFS serial per-lane (HS-G3)");
    }

    public SocMap()
    {
        // Fills the parent, and double buffering avoids flicker from the frequent repaints that
        // Feed triggers.
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(20, 20, 24);
        DoubleBuffered = true;
        // Box sizes come from Width and Height, so every resize needs a full repaint.
        Resize += (_, _) => Invalidate();
    }

    public void SetSoc(string hint)
    {
        // A null hint becomes empty. For an empty hint, no alias or key matches, FirstOrDefault
        // yields a null Value, and Generic is used.
        hint = (hint ?? "").Trim();
        // An alias key found in the hint is swapped for its Db key, e.g. "qcom,msm8953" gives
        // ChipKey "msm8953", which maps to "SD450".
        if (Alias.TryGetValue(ChipKey(hint), out var c)) hint = c;
        // Without an alias, an exact key wins; otherwise a contained key is used, e.g. "SD888
        // board" selects the SD888 profile.
        _soc = Db.TryGetValue(hint, out var s)
            ? s
            : (Db.FirstOrDefault(kv => hint.Contains(kv.Key, StringComparison.OrdinalIgnoreCase)).Value ?? Generic);
        Invalidate();
    }

    /// <summary>Ekstrak kunci chip (MT6761, SD450, dst) dari string busybox/compat/board, dibandingkan panjang-dulu.</summary>
    private static string ChipKey(string hint)
    {
        var h = hint.ToLowerInvariant();
        // Longer keys are tried first so a specific chip beats a generic word. In "helio mt6771",
        // "mt6771" (6 letters) is checked before "helio" (5), giving MT6771 rather than MT6765.
        foreach (var k in Alias.Keys.OrderByDescending(k => k.Length))
            if (h.Contains(k)) return k;
        // An empty result makes the Alias lookup in SetSoc fail, so the raw hint is used.
        return "";
    }

    /// <summary>
    /// Every call forces a repaint so the fill levels advance.
    /// </summary>
    public void Feed(long bytes) { _fed += bytes; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Cleared first so the list holds only this paint's boxes.
        _boxes.Clear();

        // Fonts and brushes are created per paint and disposed when OnPaint returns.
        using var titleF = new Font("Segoe UI", 7f, FontStyle.Bold);
        using var smallF = new Font("Segoe UI", 5.7f);
        using var arrowF = new Font("Segoe UI", 8f, FontStyle.Bold);
        using var rateB = new SolidBrush(Color.FromArgb(120, 170, 255));
        using var fbB = new SolidBrush(Color.FromArgb(255, 190, 110));
        g.DrawString($"SOC: {_soc.Name}   |   CPU {_soc.Cpu}   GPU {_soc.Gpu}   RAM {_soc.Ram}   storage {_soc.Storage}   bus {_soc.BusBits}-bit",
            smallF, Brushes.LightGray, 10, 6);
        // Uses StorageSpec, so unlike the line above it reflects StorageOverride.
        var spec = StorageSpec();
        g.DrawString($"storage {spec.Kind} — {spec.Detail}   |   laju: min {spec.MinRate}   maks {spec.MaxRate}",
            smallF, rateB, 10, 22);
        g.DrawString($"framebuffer {_soc.Format} | kompresi {_soc.Compress} | enkripsi {_soc.Crypto}",
            smallF, fbB, 10, Height - 20);

        var blocks = _soc.Blocks;
        int boxW = 80;
        // Counts the 80-px columns that fit, at least one. For example, Width 500 gives 460/80 = 5
        // columns, and 7 blocks give ceil(7/5) = 2 rows.
        int cols = Math.Max(1, (Width - 40) / boxW);
        int rows = Math.Max(1, (int)Math.Ceiling(blocks.Length / (double)cols));
        // Height left between the header (ending at 46) and the 24 px kept for the footer. With
        // Height 300, area is 230 and bh = (230-10)/2 = 110.
        int area = Height - 46 - 24;
        int bh = Math.Max(30, (area - (rows - 1) * 10) / rows);
        int x = 12, y = 46, col = 0;
        // Widens columns to share the space: 460/5 = 92 px each in the example.
        int bw = Math.Max(boxW, (Width - 40) / cols);
        for (int i = 0; i < blocks.Length; i++)
        {
            // Wraps to a new row when the column count is reached or the box would pass 10 px from
            // the right edge. In the example, the sixth box starts the second row.
            if (col >= cols || x + bw > Width - 10) { x = 12; y += bh + 10; col = 0; }
            // Box width is bw minus 28, leaving a gap where the arrow is drawn.
            var r = new Rectangle(x, y, bw - 28, bh);
            x += bw; col++; _boxes.Add(r);

            // Fill fraction cycles from 0 to 1 once per 400 KiB fed, and each box is offset by
            // i*977. For example, _fed = 8192 and i = 1 give (2+977)%100 = 79, so 0.79.
            float prog = (float)(((_fed / 4096.0) + (i * 977)) % 100.0) / 100f;

            using var glass = new SolidBrush(Color.FromArgb(40, 40, 48));
            using var edge = new Pen(Color.FromArgb(78, 201, 176), 1.5f);
            g.FillRoundedRectangle(glass, r, new Size(8, 8)); g.DrawRoundedRectangle(edge, r, new Size(8, 8));

            // Height below the 30 px used by the labels is what gets filled.
            int fillH = (int)((r.Height - 30) * prog);
            using var fill = new SolidBrush(Color.FromArgb(150, 78, 201, 176));
            // The fill grows upward from 6 px above the box bottom.
            g.FillRectangle(fill, r.X + 6, r.Bottom - 6 - fillH, r.Width - 12, fillH);

            g.DrawString(blocks[i].Name, titleF, Brushes.White, r.X + 8, r.Y + 6);
            g.DrawString(blocks[i].Role, smallF, Brushes.Gray, r.X + 8, r.Y + 24);

            // Every block but the last gets an arrow at its right, including a box that ends a
            // row.
            if (i < blocks.Length - 1) g.DrawString("→", arrowF, Brushes.Gray, r.Right + 2, r.Y + r.Height / 2 - 10);
        }
    }
}
