/*
 * Turns the typed text into UTF-8 bytes and animates a simulated transfer of them over one of
 * three storage buses. The combo box sets an index into Specs that every other method reads.
 * StartTransfer fixes the byte array and a per-tick step. The timer's Tick then advances the sent
 * count and the packet phase and invalidates, and OnPaint redraws the bus from that shared state.
 * Changing media stops the timer and zeroes progress but keeps the bytes, so a new transfer must
 * be started to see progress again.
 */
using System.Drawing.Drawing2D;

namespace AtlasDecompiler;

/// <summary>"BOX simulator": an encode→decode / write→read pipeline with per-media
/// signaling (8-BIT parallel eMMC vs 1-BIT serial NAND vs MIPI-serial UFS) and
/// live scale-driven byte progress.</summary>
public class BoxSimulator : Panel
{
    private readonly RichTextBox _src, _info;
    private readonly ComboBox _cmbMedia;
    private readonly ProgressBar _bar;
    private readonly Label _lbl;
    /// <summary>
    /// Index shared by Specs, the combo box items and the Media enum, so all three must stay in the
    /// same order: 0 eMMC, 1 UFS, 2 NAND.
    /// </summary>
    private int _media;
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 33 };
    private double _sent;              // bytes transferred so far
    /// <summary>
    /// Stays empty until the first non-empty transfer; OnPaint draws the byte decode line only when
    /// it holds something, and Tick divides by its length.
    /// </summary>
    private byte[] _bytes = Array.Empty<byte>();
    private double _scale;             // emulated scale-factor driving throughput
    /// <summary>
    /// Packet animation offset: Tick adds 0.18 per tick and OnPaint takes it modulo 1, so packets
    /// move 18% of the bus width per tick and wrap around; it only advances while the timer runs.
    /// </summary>
    private float _phase;
    private readonly Random _rng = new();

    enum Media { Emmc, Ufs, Nand }

    /// <summary>
    /// Each entry gives the label, the number of drawn bus lines, the rate text, the rate in MB/s
    /// used for both the animation step and the remaining-time figure, a note for the info panel
    /// and the wire colour.
    /// </summary>
    private static readonly MediaSpec[] Specs =
    {
        new("eMMC HS400", 8, "8-bit paralel · 400 MB/s",  400, "DAT0..DAT7 paralel + CMD + CLK. Setiap clock menggerakkan 8 bit.\r\nBootloader/boot1-boot2 & user_area ditulis lewat jalur ini.", Color.FromArgb(120, 255, 160)),
        new("UFS Gear3 ×2", 2, "serial 2 lane · 2320 MB/s", 2320,"M-PHY differential pair per lane — paket serial, bukan bit paralel.\r\nLUN0..LUN3; jauh lebih cepat dari eMMC pada file besar.",   Color.FromArgb(140, 200, 255)),
        new("NAND FLASH", 1, "serial 1-bit · 80 MB/s",            80, "1 bit per clock lewat SI, page 2KB/4KB + OOB/spare per halaman.\r\nsyscfg/nvram/logo; raw dump butuh strip OOB + bad-block map.", Color.FromArgb(255, 200, 120)),
    };

    public BoxSimulator()
    {
        Dock = DockStyle.Fill; BackColor = Color.FromArgb(16, 16, 20);

        var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = BackColor };
        var title = new Label { Text = "BOX SIMULATOR — kode → biner → media storage",
            Left = 8, Top = 8, Width = 460, ForeColor = Color.FromArgb(78, 201, 176), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _cmbMedia = new ComboBox { Left = 480, Top = 5, Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbMedia.Items.AddRange(new[] { "eMMC HS400", "UFS Gear3 ×2", "NAND FLASH" });
        // The index is set before the handler below is attached, because raising
        // SelectedIndexChanged here would call StopAnim and ShowInfo while _bar and _info are
        // still null.
        _cmbMedia.SelectedIndex = 0;
        _cmbMedia.SelectedIndexChanged += (_, _) => { _media = _cmbMedia.SelectedIndex; StopAnim(); ShowInfo(); Invalidate(); };
        var btnGo = new Button { Text = "DECODE → TRANSFER", Left = 700, Top = 5, Width = 170, Height = 25, BackColor = Color.FromArgb(140, 220, 255), ForeColor = Color.Black };
        btnGo.FlatStyle = FlatStyle.Flat;
        btnGo.Click += (_, _) => StartTransfer();
        var btnSample = new Button { Text = "CONTOH KODE", Left = 878, Top = 5, Width = 110, Height = 25, BackColor = Color.FromArgb(230, 230, 235), ForeColor = Color.Black };
        btnSample.FlatStyle = FlatStyle.Flat;
        // Only replaces the source text; nothing is encoded until DECODE → TRANSFER is pressed.
        btnSample.Click += (_, _) => _src.Text = "public class Boot {\r\n  static void Main() {\r\n    ulong magic = 0x414E44524F494421; // ANDROID!\r\n    while (true) ;\r\n  }\r\n}";
        top.Controls.AddRange(new Control[] { title, _cmbMedia, btnGo, btnSample });

        _src = new RichTextBox { Dock = DockStyle.Top, Height = 130, BackColor = Color.FromArgb(24, 26, 34),
            ForeColor = Color.FromArgb(220, 235, 255), Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.None };
        _src.Text = "// ketik kode / teks di sini, lalu DECODE → TRANSFER\r\nstring label = \"ATLAS\";";

        _info = new RichTextBox { Dock = DockStyle.Right, Width = 330, ReadOnly = true, BackColor = Color.FromArgb(12, 14, 18),
            ForeColor = Color.FromArgb(220, 225, 235), Font = new Font("Segoe UI", 9.5f), BorderStyle = BorderStyle.None,
            Padding = new Padding(8) };

        _bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 10 };
        _lbl = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(140, 150, 170), Font = new Font("Segoe UI", 9f), Text = "   media belum ditransfer" };

        // The paint offsets assume the top bar (34 px) and the source box (130 px) stack at the
        // top edge, which this add order and their docking produce.
        Controls.Add(_bar); Controls.Add(_lbl); Controls.Add(_info); Controls.Add(_src); Controls.Add(top);
        DoubleBuffered = true;
        _t.Tick += (_, _) => Tick();
        ShowInfo();
    }

    private void ShowInfo()
    {
        var s = Specs[_media];
        // The pipeline steps are the same for every medium; only the media name, bus rate and note
        // come from the selected spec.
        _info.Text = $"PIPELINE DECODE\r\n\r\n1. SOURCE — teks/kode yang diketik\r\n2. ENCODE — tiap karakter jadi byte (UTF-8 / ASCII)\r\n   'A' = 0x41 = biner 0100 0001\r\n3. BOX — tool box mengemas byte jadi frame/paket protokol\r\n4. BUS — paket diubah jadi sinyal listrik di jalur data\r\n5. MEDIA — sel flash menahan muatan = bit tersimpan\r\n\r\nMEDIA: {s.Name}\r\nBus  : {s.RateTxt}\r\n\r\n{s.Note}";
    }

    private void StartTransfer()
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(_src.Text ?? "");
        // Empty text produces no bytes; returning before _bytes is replaced leaves a running
        // transfer as it is and keeps Tick from dividing by a zero length.
        if (bytes.Length == 0) return;
        _bytes = bytes;
        var s = Specs[_media];
        // emulate scale so it feels like a real burn: target ~1.5-12 s depending on size
        double desiredS = _bytes.Length / (s.MBps * 1024d * 1024d);
        // Bytes added per tick: with 90 bytes and the 1.5 s floor, 90 / (1.5 × 30) = 2 bytes per
        // tick, so Tick reaches the end after 45 ticks, about 1.5 s.
        _scale = _bytes.Length / (Math.Clamp(desiredS, 1.5, 12) * 30d);   // 33ms tick → ~30 ticks/s
        // Resetting the phase makes every transfer start its packets from the same positions.
        _sent = 0; _phase = 0;
        ShowInfo();
        _t.Start();
    }

    private void StopAnim()
    {
        // Progress resets but _bytes is kept, so OnPaint still shows the last decoded bytes after
        // a media change.
        _t.Stop();
        _sent = 0; _bar.Value = 0;
        _lbl.Text = "   media berubah — DECODE → TRANSFER lagi";
    }

    private void Tick()
    {
        _sent += _scale;
        _phase += 0.18f;
        // Clamping to the length keeps the bar at most 100 and stops the timer on the tick that
        // reaches the end, e.g. the 45th tick for 90 bytes at 2 per tick.
        if (_sent >= _bytes.Length) { _sent = _bytes.Length; _t.Stop(); }
        _bar.Value = (int)(100 * _sent / _bytes.Length);
        var s = Specs[_media];
        // Remaining bytes over the real rate gives seconds, which the label multiplies by 1000; it
        // follows the medium's nominal speed, not the slower animation, so it is near zero for
        // short text.
        var etaMs = (_bytes.Length - _sent) / (s.MBps * 1024d * 1024d);
        _lbl.Text = $"   {_sent:N0} / {_bytes.Length:N0} byte · {s.RateTxt} · " +
                    $"sisa {etaMs*1000:N0} ms" + (_sent >= _bytes.Length ? " — SELESAI" : "");
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        var s = Specs[_media];
        // The drawing width excludes the info panel on the right; 34, 130 and 32 are the heights
        // of the top bar, the source box, and the label plus progress bar (22 + 10).
        int w = ClientSize.Width - _info.Width;
        int h = ClientSize.Height - 34 - 130 - 32;
        // When the area is too small, nothing is drawn beyond the base background.
        if (w < 100 || h < 60) return;

        // 164 = 34 + 130, the first pixel below the source box.
        int top = 164;
        using var fnt = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var dim = new SolidBrush(Color.FromArgb(120, 130, 150));

        // Left: BOX writer (source)
        var w1 = new Rectangle(10, top + h / 2 - 40, 90, 80);
        using (var b1 = new SolidBrush(Color.FromArgb(30, 36, 50)))
        using (var p1 = new Pen(Color.FromArgb(70, 90, 130))) { g.FillRectangle(b1, w1); g.DrawRectangle(p1, w1); }
        g.DrawString("BOX\nWRITER", fnt, Brushes.LightGray, w1.X + 20, w1.Y + 25);

        // Right: media
        var w2 = new Rectangle(w - 120, top + h / 2 - 46, 108, 92);
        using (var b2 = new SolidBrush(Color.FromArgb(40, 30, 20)))
        using (var p2 = new Pen(s.Wire, 2)) { g.FillRectangle(b2, w2); g.DrawRectangle(p2, w2); }
        // Shows the first word of the name in upper case: EMMC, UFS or NAND.
        using (var b3 = new SolidBrush(s.Wire)) g.DrawString(s.Name.Split(' ')[0].ToUpper(), fnt, b3, w2.X + 22, w2.Y + 34);

        // Bus lines between them
        int x1 = w1.Right + 10, x2 = w2.Left - 10;
        int lines = Math.Max(s.Lines, 1);                 // 8-bit parallel lines vs 1 for serial
        int area = h - 80;
        using var ln = new Pen(Color.FromArgb(60, 70, 90), 2);
        using var brush = new SolidBrush(s.Wire);
        for (int i = 0; i < lines; i++)
        {
            // A single line sits mid-area; otherwise lines spread evenly from top+40 to
            // top+40+area, e.g. eMMC with area 220 gives offsets 0, 31, 62, … 220. The lines == 1
            // branch keeps lines - 1 from being zero.
            int y = top + 40 + (lines == 1 ? area / 2 : i * area / (lines - 1));
            if (_media == (int)Media.Ufs) { // UFS serial pair (differential)
                g.DrawLine(ln, x1, y - 3, x2, y - 3);
                g.DrawLine(ln, x1, y + 3, x2, y + 3);
            } else g.DrawLine(ln, x1, y, x2, y);
            // moving packets
            int packets = 7;
            for (int p = 0; p < packets; p++)
            {
                // Packets on a line are 1/7 of the width apart, and each line is shifted by 0.11
                // so parallel lines do not move in lockstep; the modulo wraps a packet back to the
                // left edge.
                float prog = ((_phase + p / (float)packets + i * 0.11f) % 1f);
                int px = x1 + (int)(prog * (x2 - x1));
                if (_media == (int)Media.Nand) g.FillRectangle(brush, px - 2, y - 2, 5, 5);          // NAND blips
                else if (_media == (int)Media.Ufs) g.FillRectangle(brush, px - 8, y - 4, 16, 8);    // UFS packet box
                else g.FillRectangle(brush, px - 2, y - 3, 5, 6);                        // eMMC byte tick
            }
        }

        // Lines alone picks the eMMC text (8); UFS and NAND both have fewer lines, so the media
        // index tells them apart.
        string mode = s.Lines >= 8 ? "8 bit per clock" : _media == (int)Media.Ufs ? "paket serial per lane" : "1 bit per clock";
        g.DrawString(mode, fnt, dim, x1 + 8, top + 8);

        // Live decode of current bytes
        if (_bytes.Length > 0)
        {
            // Shows up to the first 14 bytes as hex; the default text starts with '/', shown as 2F
            // and, padded to 8 digits, as 00101111.
            string hex = string.Join(" ", _bytes.Take(14).Select(b => b.ToString("X2")));
            string bin = Convert.ToString(_bytes[0], 2).PadLeft(8, '0');
            using var mono = new Font("Consolas", 9f);
            g.DrawString(
                $"byte: {hex} …   '{(char)_bytes[0]}' = {bin}",
                mono, dim, x1 + 8, top + h - 22);
        }
    }

    private record MediaSpec(string Name, int Lines, string RateTxt, double MBps, string Note, Color Wire);
}
