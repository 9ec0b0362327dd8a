using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AtlasDecompiler;

// Dek spek perangkat (gaya GSMArena). Tabel dua kolom (label · nilai)
// berpasangan menghemat ruang; nilai diisi dari cache lokal atau hasil pengambilan AI.
public sealed class SpecSheet : Panel
{
    // susunan tetap (bagian · item) — ini juga skema ekstraksi AI
    public static readonly (string Section, string Item)[] Items = {
        ("Network","Technology"), ("Launch","Announced"), ("Launch","Status"),
        ("Body","Dimensions"), ("Body","Weight"), ("Body","Build"), ("Body","SIM"),
        ("Display","Type"), ("Display","Size"), ("Display","Resolution"),
        ("Platform","OS"), ("Platform","Chipset"), ("Platform","CPU"), ("Platform","GPU"),
        ("Memory","Card slot"), ("Memory","Internal"),
        ("Main Camera","Single"), ("Main Camera","Features"), ("Main Camera","Video"),
        ("Selfie camera","Single"), ("Selfie camera","Video"),
        ("Sound","Loudspeaker"), ("Sound","3.5mm jack"),
        ("Comms","WLAN"), ("Comms","Bluetooth"), ("Comms","Positioning"), ("Comms","NFC"), ("Comms","Radio"), ("Comms","USB"),
        ("Features","Sensors"),
        ("Battery","Type"), ("Battery","Charging"),
    };

    static readonly Color Bg = Color.FromArgb(24, 24, 28);
    static readonly Color Acc = Color.FromArgb(78, 201, 176);
    static readonly Color RowA = Color.FromArgb(24, 24, 28);
    static readonly Color RowB = Color.FromArgb(31, 31, 38);
    static readonly Color LabCol = Color.FromArgb(170, 180, 195);
    static readonly Color ValCol = Color.FromArgb(228, 228, 233);
    static readonly Color DimCol = Color.FromArgb(118, 123, 133);

    readonly TableLayoutPanel _root;
    readonly Label _head;
    readonly Button _btn, _zoom, _key;
    readonly Label _src;
    readonly Panel _scroll;          // wadah tabel; scrollbar vertikal bila tabel tidak muat
    readonly TableLayoutPanel _grid;
    readonly ToolTip _tip;
    readonly Dictionary<string, Label> _vals = new(StringComparer.OrdinalIgnoreCase);
    string _device = "";

    // tinggi satu baris mengikuti TINGGI panel, dibatasi MinRowH..MaxRowH
    const int MinRowH = 24, MaxRowH = 40;
    int _rowH = 0;
    bool _fitting;
    Font _labF = new Font("Segoe UI", 8f, FontStyle.Bold);          // satu instans per perubahan ukuran, dibagikan semua baris
    Font _valF = new Font("Segoe UI", 8.6f);
    Font _headF = new Font("Segoe UI", 9.4f, FontStyle.Bold);
    Font _srcF = new Font("Segoe UI", 8.4f);
    bool _relayoutQueued;
    int _relayoutPass;
    Size _relayoutSeen;

    public event Action? FetchRequested;
    public event Action? KeyRequested;

    public SpecSheet()
    {
        Dock = DockStyle.Fill;
        BackColor = Bg;

        _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Bg };
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));    // header — diperlebar sampai 50 saat wrap
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));    // toolbar
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // tabel mengisi sisanya

        _head = new Label { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(8, 5, 8, 0),
            ForeColor = Acc, BackColor = Bg, Font = new Font("Segoe UI", 9.4f, FontStyle.Bold), Text = "SPESIFIKASI PERANGKAT",
            AutoEllipsis = false, UseMnemonic = false };
        // header bisa wrap ke beberapa baris (mis. nama perangkat panjang): tinggi barisnya ikut membesar
        _root.Controls.Add(_head, 0, 0);
        _btn = new Button { Text = "AMBIL SPEK", AutoSize = false, Width = 100, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = Acc, ForeColor = Color.Black, Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
        _zoom = new Button { Text = "PERBESAR", AutoSize = false, Width = 96, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(42, 42, 50), ForeColor = Acc, Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
        // tidak seramai "AMBIL SPEK" (teal solid) — sebaris, tapi jangan berebut perhatian
        _key = new Button { Text = "KUNCI AI", AutoSize = false, Width = 88, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(42, 42, 50), ForeColor = Color.FromArgb(200, 205, 215), Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
        _btn.FlatAppearance.BorderColor = Color.FromArgb(30, 130, 110);
        _zoom.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 82);
        _key.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 82);
        _btn.Click += (_, _) => FetchRequested?.Invoke();
        _zoom.Click += (_, _) => Zoom();
        _key.Click += (_, _) => OpenKeySettings();
        _src = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, BackColor = Bg,
            ForeColor = Color.FromArgb(150, 160, 175), Font = new Font("Segoe UI", 8.4f),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Cursor = Cursors.Hand };
        // klik label sumber = buka pengaturan kunci AI
        _src.Click += (_, _) => OpenKeySettings();
        // toolbar: tombol di kanan, label sumber mengisi sisanya
        var bar = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Margin = new Padding(0) };
        const int BarH = 28;
        var btns = new Panel { Dock = DockStyle.Right, Width = 302, Height = BarH, BackColor = Bg, Margin = new Padding(0) };
        // Buttons sit left to right with 6 px gaps inside a 302 px right-docked panel; the widths
        // add up to 88+6+96+6+100 plus margin.
        _key.SetBounds(0, 2, 88, 24); _zoom.SetBounds(94, 2, 96, 24); _btn.SetBounds(196, 2, 100, 24);
        btns.Controls.Add(_key); btns.Controls.Add(_zoom); btns.Controls.Add(_btn);
        // The status label is added before the button panel: WinForms docks the last-added control
        // first, so the right dock is placed first and Fill takes only the space it leaves.
        bar.Controls.Add(_src);
        bar.Controls.Add(btns);
        _root.Controls.Add(bar, 0, 1);

        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg, Margin = new Padding(0) };

        // grid 2 item per baris: [label][nilai] ×2. Tinggi baris diatur oleh FitRows()/RelayoutRows().
        // Kolom nilai mengambil porsi terbesar.
        int rows = (Items.Length + 1) / 2;
        _grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 4, BackColor = Bg, Margin = new Padding(0), Padding = new Padding(0) };
        _grid.RowCount = rows;
        for (int c = 0; c < 2; c++)
        {
            // Each pair takes 17% for the label and 33% for the value; both pairs together make
            // 100%.
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));   // label kiri
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));   // nilai kiri — detail panjang (chipset, kamera) butuh ruang
        }
        for (int r = 0; r < rows; r++) _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); // diukur ulang oleh FitRows()

        _tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 250, ReshowDelay = 100 };
        for (int i = 0; i < Items.Length; i++)
        {
            var (sec, item) = Items[i];
            // Even indexes go to the left pair and odd indexes to the right pair, so the two items
            // of one row share a background stripe.
            int col = i % 2, row = i / 2;
            var bg = row % 2 == 0 ? RowA : RowB;
            var lab = new Label { Dock = DockStyle.Fill, Text = sec + "  ·  " + item, BackColor = bg, ForeColor = LabCol,
                Font = _labF, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 2, 2, 2), AutoEllipsis = false, UseMnemonic = false };
            var val = new Label { Dock = DockStyle.Fill, Text = "—", BackColor = bg, ForeColor = DimCol,
                Font = _valF, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(2, 2, 8, 2), AutoEllipsis = false, UseMnemonic = false };
            _vals[Key(sec, item)] = val;
            _tip.SetToolTip(lab, sec + " · " + item);
            _grid.Controls.Add(lab, col * 2, row);
            _grid.Controls.Add(val, col * 2 + 1, row);
        }
        // A minimum width makes the scroll panel show a horizontal scrollbar instead of crushing
        // the columns.
        _grid.MinimumSize = new Size(660, 0);   // hanya di grid — jangan ikut dipakai header/toolbar (melebarkan window awal)
        _scroll.Controls.Add(_grid);
        _root.Controls.Add(_scroll, 0, 2);
        Controls.Add(_root);
        _scroll.SizeChanged += (_, _) => FitRows();
        _grid.SizeChanged += (_, _) => QueueRelayout();
        FitRows();
    }

    void FitRows()   // ukuran SELALU dari tinggi _scroll setelah dilayout oleh root/parent
    {
        if (_fitting) return;
        int h = _scroll.ClientSize.Height;
        if (h <= 0) return;
        // Row height fills the panel across the 16 paired rows, minus 2 px, rounded down to a
        // multiple of 4 and clamped to 24..40. Example: a 560 px client height gives 560/16 = 35,
        // minus 2 is 33, rounded down to 32.
        int rowH = Math.Max(MinRowH, Math.Min(MaxRowH, (h / ((Items.Length + 1) / 2) - 2) / 4 * 4));   // isi mengisi, kelipatan 4
        // Value font steps with row height: 36+ gives 10.6, 30+ gives 9.6, 26+ gives 9.0, and
        // anything smaller gives 8.6. Label, header and status fonts are derived from this size.
        float fs = rowH >= 36 ? 10.6f : rowH >= 30 ? 9.6f : rowH >= 26 ? 9.0f : 8.6f;
        // Nothing changes when both the row height and the value font size match the last fit, so
        // resize events that keep the same step rebuild no fonts.
        if (rowH == _rowH && Math.Abs(fs - _valF.Size) < 0.05f) return;
        // The flag stops FitRows and RelayoutRows from re-entering while row heights and fonts are
        // being changed, since those changes raise size events.
        _fitting = true;
        try
        {
            _rowH = rowH;
            var old = new[] { _labF, _valF, _headF, _srcF };
            _labF = new Font("Segoe UI", fs - 0.6f, FontStyle.Bold);
            _valF = new Font("Segoe UI", fs);
            _headF = new Font("Segoe UI", fs + 0.6f, FontStyle.Bold);
            _srcF = new Font("Segoe UI", Math.Max(8.4f, fs - 0.2f));
            for (int r = 0; r < _grid.RowStyles.Count; r++) _grid.RowStyles[r].Height = _rowH;
            // font label di grid ikut ukuran baris yang baru
            foreach (Control c in _grid.Controls)
                if (c is Label l) l.Font = _vals.ContainsValue(l) ? _valF : _labF;
            _head.Font = _headF; _src.Font = _srcF;
            // The previous step's fonts are no longer used by any label.
            foreach (var f in old) f.Dispose();
        }
        finally { _fitting = false; }

        // Row heights set just above are only the base; wrapped text is measured again once the
        // new column widths have been laid out.
        QueueRelayout();   // tinggi baris dihitung ulang dari wrap aktual
    }

    // lebar kolom baru pasti setelah layout, jadi jadwalkan satu pengukuran ulang
    // setelah handle/ukuran stabil.
    void QueueRelayout()
    {
        // Only one relayout is pending at a time, and none is queued before the window handle
        // exists, because BeginInvoke needs a handle.
        if (_relayoutQueued || !IsHandleCreated) return;
        _relayoutQueued = true;
        // The pending flag is cleared before RelayoutRows runs, so a size change caused by the
        // relayout itself can queue one more pass.
        try { BeginInvoke(new Action(() => { _relayoutQueued = false; RelayoutRows(); })); }
        catch { _relayoutQueued = false; } // control sedang dibuang — abaikan
    }

    /// <summary>
    /// Empty text needs no height. Otherwise the wrap width is never narrower than MinRowH, so a
    /// column that is too narrow or has a negative width still measures sensibly.
    /// </summary>
    static int WrapH(string text, Font f, int w) => text.Length == 0 ? 0 : TextRenderer.MeasureText(text, f, new Size(Math.Max(MinRowH, w), 0), TextFormatFlags.WordBreak | TextFormatFlags.ExpandTabs | TextFormatFlags.NoPrefix).Height;

    void RelayoutRows()
    {
        if (_fitting || _rowH == 0) return;
        var cols = _grid.GetColumnWidths();
        // lebar kolom belum terukur → tunggu pengukuran berikutnya
        if (cols.Length < 4 || cols[0] <= 0) return;
        // Wrapping is measured as if a vertical scrollbar were present, with a floor of 240 px.
        // Each column width is then scaled by the same ratio.
        int gw = Math.Max(240, _grid.Width - SystemInformation.VerticalScrollBarWidth);
        double scale = (double)gw / Math.Max(1, _grid.Width);   // wrap diukur dari lebar setelah dikurangi scrollbar vertikal
        // keadaan yang sama berulang terus → berhenti setelah beberapa putaran
        int textLen = _head.Text.Length;
        foreach (Control c in _grid.Controls)
            if (c is Label t) textLen += t.Text?.Length ?? 0;
        var seen = new Size(gw + _rowH, textLen);
        _relayoutPass = seen == _relayoutSeen ? _relayoutPass + 1 : 0;
        _relayoutSeen = seen;
        if (_relayoutPass > 6) return;
        _fitting = true;
        try
        {
            int rowCount = _grid.RowStyles.Count;
            // All rows return to the base height first, so a row that was tall for old, longer
            // text can shrink again.
            for (int r = 0; r < rowCount; r++) _grid.RowStyles[r].Height = _rowH;
            foreach (Control c in _grid.Controls)
            {
                if (c is not Label l) continue;
                int col = _grid.GetColumn(l);
                if (col < 0 || col >= cols.Length) continue;
                int w = (int)(cols[col] * scale) - l.Padding.Horizontal;
                int need = WrapH(l.Text, l.Font, w) + l.Padding.Vertical + 2;
                int row = _grid.GetRow(l);
                // Rows are only ever grown, never shrunk, by the taller of their two label/value
                // pairs. Growth is capped at 5 base rows, so 32 px rows stop at 160.
                if (row >= 0 && row < rowCount && need > _grid.RowStyles[row].Height)
                    _grid.RowStyles[row].Height = Math.Min(need, _rowH * 5);   // paling tinggi 5× tinggi baris
            }
            int headNeed = WrapH(_head.Text, _headF, _head.ClientSize.Width - _head.Padding.Horizontal) + _head.Padding.Vertical + 2;
            // Header height stays between 26 and 50 px, enough for a name that wraps onto a second
            // line.
            int wantHead = Math.Max(26, Math.Min(50, headNeed));
            if (_root.RowStyles[0].Height != wantHead) _root.RowStyles[0].Height = wantHead;
        }
        finally { _fitting = false; }
    }

    /// <summary>
    /// This key format must match the keys in the dictionaries passed to Apply. Lookups in _vals
    /// ignore case.
    /// </summary>
    public static string Key(string section, string item) => section + "|" + item;

    void Zoom() => SheetZoom.Toggle(this, "SPESIFIKASI PERANGKAT" + (_device == "" ? "" : " — " + _device.ToUpperInvariant()), _zoom);

    public void OpenKeySettings() => KeyRequested?.Invoke();

    public void SetDevice(string device, string sourceHint = "")
    {
        _device = device;
        _head.Text = "SPESIFIKASI PERANGKAT — " + (device == "" ? "(belum teridentifikasi)" : device.ToUpperInvariant());
        var cached = SpecCache.Load(device);
        // Cached values take priority over a fetch. An empty cache clears every cell to "—" and
        // shows the caller's hint as the source.
        Apply(cached.Count > 0 ? cached : new(), cached.Count > 0 ? "cache lokal" : sourceHint);
    }

    public void SetBusy(string msg)
    {
        // The hand cursor is removed while busy; Apply restores it.
        _src.Text = msg; _src.ForeColor = Color.FromArgb(255, 190, 110); _src.Cursor = Cursors.Arrow;
    }

    public void Apply(IReadOnlyDictionary<string, string> values, string source)
    {
        int filled = 0;
        foreach (var (sec, item) in Items)
        {
            var k = Key(sec, item);
            var v = values.GetValueOrDefault(k, "");
            // Whitespace-only values count as missing and are not included in the filled tally.
            if (string.IsNullOrWhiteSpace(v)) v = "—"; else filled++;
            _vals[k].Text = v;
            _vals[k].ForeColor = v != "—" ? ValCol : DimCol;
            // A filled value's tooltip shows the full text, which helps when the cell cannot show
            // all of it.
            _tip.SetToolTip(_vals[k], v == "—" ? $"{sec} · {item} (belum ada nilai)" : v);
        }
        _src.Text = $"{filled}/{Items.Length} item terisi" + (source == "" ? "" : " — " + source);
        _src.ForeColor = filled > 0 ? Acc : Color.FromArgb(150, 160, 175);
        _src.Cursor = Cursors.Hand;   // klik membuka pengaturan kunci AI
        QueueRelayout();              // nilai bisa lebih panjang dari perkiraan awal
    }

    public void HintNoData(string why = "")
    {
        _src.Text = GeminiKey.IsSet
            ? "0/" + Items.Length + " item terisi — klik AMBIL SPEK untuk mencoba lagi"
            : "0/" + Items.Length + " item terisi — klik di sini untuk mengisi kunci AI";
        // Once a key is set, a given reason replaces the retry hint and is cut to 170 characters.
        // The full reason stays in the tooltip.
        if (GeminiKey.IsSet && why != "") _src.Text = "0/" + Items.Length + " item terisi — " + (why.Length > 170 ? why[..170] : why);   // langsung di bar, tak perlu hover
        _src.ForeColor = Color.FromArgb(255, 190, 110);
        _tip.SetToolTip(_src, why == "" ? _src.Text : why);   // penjelasan cukup di bar + tooltip
    }

    public string Device => _device;
}
