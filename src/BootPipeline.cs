namespace AtlasDecompiler;

/// <summary>
/// Pipa boot VISUALISASI: file dump tiap slot dibaca berurutan seperti urutan boot
/// (BOOT1 → BOOT2 → EXT_CSD → USER_AREA → USER_PART), satu potongan per langkah timer.
/// Byte yang terbaca adalah byte ASLI file, diteruskan lewat BytesRead.
/// </summary>
public class BootPipeline : Control
{
    /// <summary>Urutan tahap = urutan boot; slot tanpa file dilewati.</summary>
    private static readonly string[] Order = { "BOOT1", "BOOT2", "EXT_CSD", "USER_AREA", "USER_PART" };

    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _read = new(StringComparer.OrdinalIgnoreCase);   // byte terbaca per slot
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 43 };
    private int _stage;                 // indeks ke Order
    private long _offset;               // posisi baca di file tahap aktif
    private byte[] _buf = new byte[512];
    private int _last;                  // jumlah byte langkah terakhir
    private bool _running;              // dari Run() sampai Stop(), juga setelah semua tahap habis dibaca

    /// <summary>(offset di file, buffer, jumlah byte) — dipicu tiap langkah.</summary>
    public event Action<long, byte[], int>? BytesRead;

    /// <summary>Byte per langkah pada mode lambat.</summary>
    public int Chunk = 512;
    /// <summary>Mode KECEPATAN SEBENARNYA: tiap langkah memindahkan RealBps × Interval.</summary>
    public bool RealSpeed;
    public double RealBps = 400.0 * 1024 * 1024;
    public int BusBits = 64;
    /// <summary>(bit per pengiriman, keterangan storage).</summary>
    public (int Bits, string Detail) Stor = (8, "");

    public BootPipeline()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(20, 20, 24);
        DoubleBuffered = true;
        Resize += (_, _) => Invalidate();
        _t.Tick += (_, _) => Step();
    }

    /// <summary>ms per langkah; berlaku juga saat sedang berjalan (slider kecepatan).</summary>
    public int Interval { get => _t.Interval; set => _t.Interval = Math.Max(1, value); }

    public bool Running => _running;

    /// <summary>Pasang file ke slot; hanya file yang diganti dibaca dari awal, file yang sama tetap di posisinya.</summary>
    public void Bind(string slot, string path)
    {
        if (_files.TryGetValue(slot, out var old) && old == path) return;
        _files[slot] = path;
        _read[slot] = 0;
        if (_stage < Order.Length && Order[_stage].Equals(slot, StringComparison.OrdinalIgnoreCase)) _offset = 0;
        Invalidate();
    }

    /// <summary>Jalan dari posisi terakhir; bila semua tahap sudah habis dibaca, mulai lagi dari BOOT1.</summary>
    public void Run()
    {
        if (_stage >= Order.Length)
        {
            _stage = 0; _offset = 0;
            foreach (var s in _files.Keys.ToList()) _read[s] = 0;
        }
        _running = true;
        _t.Start();
        Invalidate();
    }

    public void Stop() { _running = false; _t.Stop(); Invalidate(); }

    private void Step()
    {
        if (_files.Count == 0) return;   // belum ada file: tunggu sampai slot dipilih
        int want = RealSpeed ? (int)Math.Min(64L << 20, (long)(RealBps * Interval / 1000)) : Math.Max(1, Chunk);
        if (_buf.Length < want) _buf = new byte[want];
        while (_stage < Order.Length)
        {
            var slot = Order[_stage];
            int n = 0;
            if (_files.TryGetValue(slot, out var path))
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    fs.Position = _offset;
                    n = fs.Read(_buf, 0, want);
                }
                catch { }
            }
            if (n > 0)
            {
                _last = n;
                BytesRead?.Invoke(_offset, _buf, n);
                _offset += n;
                _read[slot] = _offset;
                Invalidate();
                return;
            }
            // file habis (atau slot kosong) → lanjut ke tahap berikutnya
            _stage++; _offset = 0;
        }
        // semua tahap habis dibaca: timer berhenti, tetap "berjalan" (SELESAI) sampai Stop()
        _t.Stop(); Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var titleF = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var smallF = new Font("Segoe UI", 7.5f);
        using var monoF = new Font("Consolas", 8.5f);
        using var acc = new SolidBrush(Color.FromArgb(78, 201, 176));
        using var blue = new SolidBrush(Color.FromArgb(120, 170, 255));
        g.DrawString("PIPA BOOT — byte asli per tahap, urutan power-on", titleF, acc, 10, 8);
        g.DrawString($"bus {BusBits}-bit  |  storage {Stor.Bits} bit/pengiriman — {Stor.Detail}", smallF, blue, 10, 28);
        if (_files.Count == 0)
        {
            g.DrawString("Pilih file dump dulu (BOOT1 / BOOT2 / EXT_CSD / USER_AREA / USER_PART atau PILIH FOLDER), lalu ▶ JALANKAN.",
                smallF, Brushes.Gray, new RectangleF(10, 60, Width - 20, 60));
            return;
        }

        int y = 54, w = Math.Max(160, Width - 24);
        for (int i = 0; i < Order.Length; i++)
        {
            var slot = Order[i];
            bool has = _files.TryGetValue(slot, out var path);
            long size = 0;
            try { if (has) size = new FileInfo(path!).Length; } catch { }
            long done = _read.GetValueOrDefault(slot);
            var r = new Rectangle(12, y, w, 38);
            bool now = i == _stage;
            using (var fill = new SolidBrush(has ? Color.FromArgb(35, 90, 75) : Color.FromArgb(40, 40, 46)))
            using (var edge = new Pen(now && Running ? Color.White : has ? Color.FromArgb(78, 201, 176) : Color.FromArgb(80, 80, 88), now ? 2 : 1))
            {
                g.FillRoundedRectangle(fill, r, new Size(8, 8));
                g.DrawRoundedRectangle(edge, r, new Size(8, 8));
            }
            g.DrawString(slot, titleF, has ? Brushes.White : Brushes.Gray, r.X + 8, r.Y + 3);
            g.DrawString(has ? Path.GetFileName(path) + $"  —  {done:N0} / {size:N0} byte" : "— slot kosong —",
                smallF, has ? Brushes.LightGray : Brushes.DimGray, r.X + 110, r.Y + 6);
            // bilah kemajuan baca tahap ini
            int barW = r.Width - 16;
            g.FillRectangle(Brushes.DimGray, r.X + 8, r.Bottom - 10, barW, 5);
            if (size > 0) g.FillRectangle(acc, r.X + 8, r.Bottom - 10, (int)(barW * Math.Min(1.0, done / (double)size)), 5);
            if (i < Order.Length - 1) g.DrawString("↓", titleF, Brushes.Gray, r.X + r.Width / 2, r.Bottom);
            y += 48;
        }

        string state = _stage >= Order.Length ? "SELESAI — semua tahap terbaca"
            : Running ? "berjalan: " + Order[_stage] : _last == 0 ? "siap — ▶ JALANKAN" : "jeda: " + Order[_stage];
        g.DrawString($"{state}   offset 0x{_offset:X8}   {_last:N0} byte/langkah" + (RealSpeed ? "  (kecepatan sebenarnya)" : ""),
            smallF, Brushes.Silver, 12, y + 4);
        int show = Math.Min(_last, 16);
        if (show > 0)
            g.DrawString("hex: " + string.Join(" ", _buf.Take(show).Select(b => b.ToString("X2"))), monoF, acc, 12, y + 24);
    }
}
