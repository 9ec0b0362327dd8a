/*
 * A WinForms user control that lays out a toolbar (identify button, run/pause toggle,
 * bytes-per-step spinner, slowdown slider, speed-mode list), a read-only row of device fields, and
 * a split view with the boot pipeline on the left and a bit grid above an SoC map on the right.
 * Toolbar settings are pushed into `_pipe` as Chunk, Interval and RealSpeed. Each `BytesRead`
 * event from the pipeline feeds both the grid and the map. `SetDevice` and `SetStorageHint` read
 * the storage spec back from `_soc`, then copy bus width, storage tuple and a bytes-per-second
 * figure into `_pipe` and the text fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AtlasDecompiler;

/// <summary>
/// Tab VISUAL — aliran biner LIVE (byte-byte nyata dari file yang dibaca),
/// proses boot per LANGKAH transistor (jalankan / jeda / slider kecepatan), dan peta SoC.
/// </summary>
public class VisualTab : UserControl
{
    private readonly BootPipeline _pipe = new();
    private readonly TransistorGrid _gate = new() { Dock = DockStyle.Fill };
    private readonly SocMap _soc = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The slider position is an exponent for `Interval()`: 0 gives 1 ms, the default 8 gives 1.6^8
    /// ≈ 42.9, rounded to 43 ms, and 20 gives about 12089 ms.
    /// </summary>
    private readonly TrackBar _speed = new() { Minimum = 0, Maximum = 20, Value = 8, Width = 200 };
    /// <summary>
    /// Read into `_pipe.Chunk` only when a run starts, so a change made while running takes effect
    /// after the next pause and restart.
    /// </summary>
    private readonly NumericUpDown _step = new() { Minimum = 64, Maximum = 4096, Increment = 64, Value = 512, Width = 90 };
    private readonly Label _stat = new() { Dock = DockStyle.Bottom, Height = 26, ForeColor = Color.Silver, Padding = new Padding(10, 4, 0, 0) };
    private readonly Label _spd = new() { AutoSize = true, ForeColor = Color.Silver, Width = 100 };
    private readonly ComboBox _mode = new() { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };

    // FIELD IDENTIFIKASI (kosong sampai tombol IDENTIFIKASI dipencet)
    private readonly TextBox _fMerk = new() { ReadOnly = true, Width = 130, Text = "—", BackColor = Color.FromArgb(30, 30, 36), ForeColor = On, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _fTipe = new() { ReadOnly = true, Width = 130, Text = "—", BackColor = Color.FromArgb(30, 30, 36), ForeColor = On, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _fRes = new() { ReadOnly = true, Width = 140, Text = "—", BackColor = Color.FromArgb(30, 30, 36), ForeColor = On, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _fStor = new() { ReadOnly = true, Width = 110, Text = "—", BackColor = Color.FromArgb(30, 30, 36), ForeColor = On, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _fLaju = new() { ReadOnly = true, Width = 190, Text = "—", BackColor = Color.FromArgb(30, 30, 36), ForeColor = On, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Shows the minimum and maximum rate strings from the storage spec, while `_fLaju` holds only
    /// the maximum.
    /// </summary>
    private readonly Label _capLaju = new() { AutoSize = true, ForeColor = Color.FromArgb(120, 170, 255), Padding = new Padding(14, 6, 0, 0) };
    /// <summary>
    /// dipicu tombol "IDENTIFIKASI".
    /// </summary>
    public event Func<System.Threading.Tasks.Task>? IdentifyRequested;

    public VisualTab()
    {
        BackColor = Bg;
        var slotBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6, 5, 6, 0) };
        var idBtn = new Button { Text = "🔍 IDENTIFIKASI", FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = Color.FromArgb(120, 170, 255), Width = 150, Height = 34, Font = new Font("Segoe UI", 7.3f, FontStyle.Bold) };
        idBtn.Click += async (_, _) =>
        {
            // With no subscriber the click does nothing and the button stays enabled.
            if (IdentifyRequested == null) return;
            // Disabling the button for the whole await keeps a second click from starting an
            // overlapping identify call.
            idBtn.Enabled = false;
            _stat.Text = "mengidentifikasi merk/tipe/resolusi...";
            // A handler error is shown in the status line, and the button is always re-enabled
            // afterward.
            try { await IdentifyRequested.Invoke(); } catch (Exception ex) { _stat.Text = "identifikasi gagal: " + ex.Message; }
            idBtn.Enabled = true;
        };
        var btn = new Button { Text = "▶ JALANKAN", FlatStyle = FlatStyle.Flat, ForeColor = Color.Black, BackColor = On, Width = 110, Height = 34, Font = new Font("Segoe UI", 7.3f, FontStyle.Bold) };
        btn.Click += (_, _) =>
        {
            // `_pipe.Running` decides the branch, so the button label and status text always
            // follow the pipeline's own state rather than a local flag.
            if (_pipe.Running) { _pipe.Stop(); btn.Text = "▶ JALANKAN"; _stat.Text = "jeda."; }
            else
            {
                // Chunk size and interval are copied just before `Run()`; later slider moves reach
                // `_pipe.Interval` through `OnSpeedChanged`.
                _pipe.Chunk = (int)_step.Value; _pipe.Interval = Interval(); _pipe.Run();
                btn.Text = "⏸ JEDA";
                _stat.Text = "aliran biner per tahap berjalan — byte ASLI dari file tiap slot.";
            }
        };
        slotBar.Controls.AddRange(new Control[] {
            idBtn, btn,
            new Label { Text = "byte/langkah", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(12, 8, 0, 0) }, _step,
            new Label { Text = "perlambatan", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(12, 8, 0, 0) }, _speed,
            _spd, _mode });
        _mode.Items.AddRange(new object[] { "LAMBAT — bit terbaca (default)", "KECEPATAN SEBENARNYA" });
        _mode.SelectedIndex = 0;
        // The handler is attached after `SelectedIndex` is set to 0, so that initial selection
        // never calls `OnModeChanged`.
        _mode.SelectedIndexChanged += OnModeChanged;
        _speed.ValueChanged += OnSpeedChanged;
        _spd.Text = Interval() + " ms";

        var descBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 4, 0, 0) };
        descBar.Controls.AddRange(new Control[] {
            new Label { Text = "MERK", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(0, 4, 0, 0) }, _fMerk,
            new Label { Text = "TIPE", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(14, 4, 0, 0) }, _fTipe,
            new Label { Text = "RESOLUSI", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(14, 4, 0, 0) }, _fRes,
            new Label { Text = "STORAGE", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(14, 4, 0, 0) }, _fStor,
            new Label { Text = "LAJU DATA", AutoSize = true, ForeColor = Color.Silver, Padding = new Padding(14, 4, 0, 0) }, _fLaju,
            _capLaju });

        var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = System.Windows.Forms.Orientation.Horizontal, BackColor = Bg };
        right.Panel1.Controls.Add(_gate);
        right.Panel2.Controls.Add(_soc);
        // Keeps the grid at 40% of the right pane's height on every resize; the setter throws when
        // the value is out of range for the current size (e.g. a very small pane), and that case
        // is ignored.
        right.Resize += (_, _) => { try { right.SplitterDistance = (int)(right.Height * 0.4); } catch { } };
        var split = new SplitContainer { Dock = DockStyle.Fill, BackColor = Bg };
        split.Panel1.Controls.Add(_pipe);
        split.Panel2.Controls.Add(right);
        split.SplitterDistance = 620;

        // Docked controls are laid out in reverse order of addition, so `slotBar` ends up on top,
        // `descBar` below it, `_stat` at the bottom, and `split` fills what remains.
        Controls.Add(split);                 // Dock=Fill — TERAKHIR
        Controls.Add(_stat);                 // status
        Controls.Add(descBar);
        Controls.Add(slotBar);               // Top — paling atas, terakhir ditambah sesuai aturan WinForms

        _pipe.BytesRead += OnBytesRead;
    }
    /// <summary>
    /// Rounds 1.6 raised to the slider value, with a floor of 1 ms; e.g. value 5 gives 10.48576,
    /// which rounds to 10 ms.
    /// </summary>
    private int Interval() => Math.Max(1, (int)Math.Round(Math.Pow(1.6, _speed.Value)));
    public void BindSlot(string slot, string path) => _pipe.Bind(slot, path);

    /// <summary>
    /// Sets the override first and then reads `StorageSpec()` back, so `_pipe` and the fields
    /// reflect the override. The rate is picked by label: "UFS 3…" gives 2900 MiB/s and must be
    /// tested before the plain "UFS" prefix (1450). Exactly "NAND" gives 200, and any other label
    /// gives 400.
    /// </summary>
    public void SetStorageHint(string kind)
    {
        _soc.StorageOverride = kind;
        var (label, bits, lajuMin, lajuMax, detail) = _soc.StorageSpec();
        _pipe.Stor = (bits, detail);
        _pipe.RealBps = label.StartsWith("UFS 3") ? 2900.0 * 1024 * 1024
                   : label.StartsWith("UFS")   ? 1450.0 * 1024 * 1024
                   : label == "NAND"           ? 200.0 * 1024 * 1024
                   : 400.0 * 1024 * 1024;
        _fStor.Text = label;
        _fLaju.Text = lajuMax;
        _capLaju.Text = "min: " + lajuMin + "  |  maks: " + lajuMax;
    }

    /// <summary>
    /// The SoC is switched only when a positive width is given, using `soc` if non-empty and
    /// otherwise the whole device name. Bus width and storage data are always re-read from `_soc`,
    /// even when `w` is 0.
    /// </summary>
    public void SetDevice(string name, int w, int h, string soc = "")
    {
        if (w > 0) _soc.SetSoc(soc != "" ? soc : name);
        // SINKRONKAN bus DDR/eMMC dan laju file ke chip AKTUAL
        _pipe.BusBits = _soc.BusBits;
        var (label, bits, lajuMin, lajuMax, detail) = _soc.StorageSpec();
        _pipe.Stor = (bits, detail);
        _pipe.RealBps = label.StartsWith("UFS 3") ? 2900.0 * 1024 * 1024
                   : label.StartsWith("UFS")   ? 1450.0 * 1024 * 1024
                   : label == "NAND"           ? 200.0 * 1024 * 1024
                   : 400.0 * 1024 * 1024;
        _fStor.Text = label;
        _fLaju.Text = lajuMax;
        _capLaju.Text = "min: " + lajuMin + "  |  maks: " + lajuMax;
        // Splits at the first space only: "Brand Model X" gives merk "Brand" and tipe "Model X"; a
        // name without a space gives tipe "?".
        var nn = name.Split(' ', 2);
        _fMerk.Text = nn.Length != 0 ? nn[0] : "?"; _fTipe.Text = nn.Length > 1 ? nn[1] : "?";
        // With w ≤ 0 the resolution field shows "—", yet the status line below still prints the
        // raw w×h values.
        _fRes.Text = w > 0 ? w + " × " + h + " px" : "—";
        _stat.Text = name + " — layar " + w + "×" + h + " | " + _soc.Name;
    }

    private static readonly Color Bg = Color.FromArgb(24, 24, 28);
    private static readonly Color On = Color.FromArgb(78, 201, 176);

    private void OnModeChanged(object? sender, EventArgs e) { _pipe.RealSpeed = _mode.SelectedIndex == 1; }

    private void OnSpeedChanged(object? sender, EventArgs e) { _pipe.Interval = Interval(); _spd.Text = Interval() + " ms"; }

    /// <summary>
    /// Only the first min(n, 24) bytes become a grid row, while `_soc.Feed` receives the full byte
    /// count n.
    /// </summary>
    private void OnBytesRead(long offset, byte[] buf, int n) { _gate.Push(buf, Math.Min(n, 24)); _soc.Feed(n); }

    private class TransistorGrid : Control
    {
        /// <summary>
        /// Also reused in `OnPaint` as the 10-pixel left margin of each row.
        /// </summary>
        const int Max = 10; // 10 baris seperti buffer terminal
        readonly List<byte[]> _rows = new();
        public TransistorGrid()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(16, 16, 20);
        }
        public void Push(byte[] buf, int n)
        {
            // Keeps its own copy, so later writes to the caller's array do not change rows already
            // stored.
            var copy = new byte[n]; Array.Copy(buf, copy, n);
            // The list acts as a rolling window: adding the eleventh row drops the oldest.
            _rows.Add(copy); if (_rows.Count > Max) _rows.RemoveAt(0);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // Cell pitch is the usable width divided into 14 slots, at least 8 px; e.g. width 300
            // gives 280 / 14 = 20 px, and width 100 gives 5, raised to 8.
            int bitW = Math.Max(8, (Width - 20) / 14);
            int py = 6;
            foreach (var row in _rows)
            {
                int bitX = Max;
                foreach (byte bval in row)
                    // Advances one cell pitch (bitW) per bit; once a row reaches Max + bitW × 13 no
                    // later byte of it is drawn, and the next row starts again at Max.
                    for (int b = 7; b >= 0 && bitX < Max + bitW * 13; b--)
                    {
                        using var br = new SolidBrush(((bval >> b) & 1) == 1 ? VisualTab.On : Color.FromArgb(45, 45, 52));
                        // Cells are always 12×12 px, so with a pitch below 12 (the 8 px minimum)
                        // neighbouring cells overlap.
                        g.FillRectangle(br, bitX, py, 12, 12);
                        bitX += bitW;
                    }
                // Rows sit 15 px apart starting at y = 6, so ten rows reach y = 156 before the
                // legend drawn 20 px above the bottom edge.
                py += 15;
            }
            using var fnt = new Font("Segoe UI", 5.3f);
            g.DrawString("transistor — terang=ON(1) gelap=OFF(0)", fnt, Brushes.DimGray, 10, Height - 20);
        }
    }
}
