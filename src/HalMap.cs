/*
 * Draws six Android stack layers as stacked rounded boxes and shows a layer's description in the
 * bottom text box when its box is clicked. OnPaint recomputes the box rectangles on every paint
 * and stores them in _boxes. The click handler hit-tests against that list, so clicks rely on a
 * paint having happened at the current size. Resizing only invalidates, and the next paint
 * rebuilds the layout.
 */
namespace AtlasDecompiler;

/// <summary>Hardware Abstraction Layer map: Android app → framework → HAL .so →
/// kernel driver → firmware/device firmware → hardware silicon.</summary>
public class HalMap : Panel
{
    /// <summary>
    /// Listed in on-screen order, top to bottom; each layer holds a title, a hex colour parsed by
    /// Hex on every paint, and the text shown on click.
    /// </summary>
    private readonly List<Layer> _layers = new()
    {
        new("APLIKASI / UI", "#0a5cbf",
            "Yang dilihat pengguna: launcher, dialer, kamera.\r\nMemanggil API Android — tidak tahu hardware apa di bawahnya."),
        new("FRAMEWORK", "#1660a8",
            "Layanan sistem: ActivityManager, TelephonyManager, SensorManager.\r\nMeneruskan permintaan aplikasi ke HAL lewat Binder IPC."),
        new("HAL — HARDWARE ABSTRACTION LAYER", "#4ec9b0",
            "Jembatan kunci: modul .so per-perangkat (camera.default.so,\r\naudio.primary.so, sensors.so) di partisi VENDOR/ODM.\r\nDi dump eMMC: isi partisi vendor di dalam super/user_area."),
        new("KERNEL + DRIVER", "#8a6d1a",
            "Linux kernel dari boot.img/vendor_boot: device tree (dtb)\r\nmendeskripsikan peta hardware → driver terdaftar.\r\nDi dump: region 'boot'/'vendor_boot' — bisa di-UNPACK-BOOT."),
        new("FIRMWARE PERANGKAT", "#7a4d8a",
            "Kode di dalam chip sendiri: baseband/modem, touchscreen,\r\nkamera ISP, charging IC — dimuat driver saat boot."),
        new("HARDWARE", "#555555",
            "Silikon nyata: eMMC/UFS, SoC (CPU/GPU/DSP), PMIC,\r\ntouchscreen, display, kamera, sensor. Titik akhir rantai."),
    };

    /// <summary>
    /// Filled in layer order by OnPaint, so index i here matches _layers[i]; it is empty until the
    /// first paint.
    /// </summary>
    private readonly List<Rectangle> _boxes = new();

    private readonly RichTextBox _desc = new()
    {
        Dock = DockStyle.Bottom, ReadOnly = true, Height = 190,
        BackColor = Color.FromArgb(16, 16, 20), ForeColor = Color.FromArgb(230, 230, 235),
        Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.None,
        Text = "Klik sebuah lapisan — bagaimana firmware menggerakkan hardware, lapis demi lapis.",
    };

    public HalMap()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(24, 24, 28);
        DoubleBuffered = true;
        Controls.Add(_desc);
        Resize += (_, _) => Invalidate();
        MouseClick += (_, e) =>
        {
            // Both counts bound the loop so neither list is indexed past its end; the first
            // matching box wins, and a click outside all boxes leaves the text unchanged.
            for (int i = 0; i < _boxes.Count && i < _layers.Count; i++)
                if (_boxes[i].Contains(e.Location))
                { _desc.Text = _layers[i].Name + "\r\n\r\n" + _layers[i].Text; break; }
        };
    }

    private static Color Hex(string h) => ColorTranslator.FromHtml(h);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        _boxes.Clear();

        // Boxes are at most 520 px wide and otherwise leave 60 px on each side; x0 centres them
        // but never starts them left of 12 px.
        int boxW = Math.Min(520, Width - 120);
        int x0 = Math.Max(12, (Width - boxW) / 2);
        // Splits the height above the text box, minus 40, among the layers with a 16 px gap each,
        // floored at 54: a 700 px panel gives (700 - 190 - 40) / 6 - 16 = 62.
        int h = Math.Max(54, (Height - _desc.Height - 40) / _layers.Count - 16);

        int y = 30;
        using var fnt = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        using var arrow = new Font("Segoe UI", 14f, FontStyle.Bold);
        using var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (int i = 0; i < _layers.Count; i++)
        {
            var r = new Rectangle(x0, y, boxW, h);
            _boxes.Add(r);
            var layer = _layers[i];
            // The fill uses the layer colour at alpha 60 so the white title stays readable, while
            // the border uses it opaque.
            using var br = new SolidBrush(Color.FromArgb(60, Hex(layer.Color)));
            using var pn = new Pen(Hex(layer.Color), 2);
            g.FillRoundedRectangle(br, r, 10);
            g.DrawRoundedRectangle(pn, r, 10);
            g.DrawString(layer.Name, fnt, Brushes.White, new RectangleF(r.X + 10, r.Y, r.Width - 16, r.Height), centre);
            // No arrow follows the last layer; the others get one drawn just below their bottom
            // edge, across the 16 px gap toward the next box.
            if (i < _layers.Count - 1)
            {
                int cx = x0 + boxW / 2;
                g.DrawString("▼", arrow, Brushes.Gray, cx - 9, r.Bottom - 4);
            }
            y += h + 16;
        }
        using var hint = new Font("Segoe UI", 8.5f);
        // The hint sits above the first box, which starts at y = 30.
        g.DrawString("permintaan turun ▼      data/kontrol naik ▲", hint, Brushes.DimGray, 14, 8);
    }

    private record Layer(string Name, string Color, string Text);
}
