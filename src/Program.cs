/*
 * Builds and runs the tool's desktop UI and defines the settings panel shown in one of its tabs.
 * Main initializes the WinForms configuration, starts the updater's check, and then blocks in the
 * message loop of the main window. SettingsTab lays out four sections (the API key, auto-update,
 * the spec cache, and the app folders) in one scrolling column, all from its constructor. Its
 * button handlers call into GeminiKey, SpecFetcher, Updater and SpecCache, then report the outcome
 * through coloured status labels. KeyChanged is raised after a key is saved or deleted, so other
 * tabs can react.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AtlasDecompiler;

/// <summary>
/// Entry point for the whole tool; the order inside Main matters because the update check is hooked
/// (it starts once the main window is idle) and the visual styles are set before the main window exists.
/// </summary>
internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for things like dialogs and the
    /// clipboard.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // The returned task is not awaited, so Main goes straight on to Application.Run and the
        // check proceeds alongside the UI.
        Updater.CheckAsync();

        // Blocks until MainForm closes, and that ends the process.
        Application.Run(new MainForm());
    }
}

public sealed class SettingsTab : Panel
{
    /// <summary>
    /// Shared palette: Acc marks success, Warn marks pending or missing, and Err marks failure in
    /// every Say call.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(24, 24, 28);
    private static readonly Color Card = Color.FromArgb(34, 34, 42);
    private static readonly Color Acc = Color.FromArgb(78, 201, 176);
    private static readonly Color Txt = Color.FromArgb(228, 228, 233);
    private static readonly Color Dim = Color.FromArgb(150, 160, 175);
    private static readonly Color Warn = Color.FromArgb(255, 190, 110);
    private static readonly Color Err = Color.FromArgb(255, 120, 120);

    /// <summary>
    /// Status labels built by Line(); each section's handlers write their outcome into their own
    /// label through Say.
    /// </summary>
    private readonly Label _keyState, _keySay, _updSay, _cacheSay, _cacheState;
    private readonly TextBox _keyBox;

    /// <summary>Raised after the key changes so other tabs can react.</summary>
    public event Action? KeyChanged;

    /// <summary>
    /// Every control goes into a one-column table in call order, so reordering the calls below
    /// reorders the panel top to bottom.
    /// </summary>
    public SettingsTab()
    {
        _keyState = Line();
        _keySay = Line();
        _updSay = Line();
        _cacheSay = Line();
        _cacheState = Line();
        _keyBox = new TextBox
        {
            Width = 380,
            Height = 26,
            UseSystemPasswordChar = true,
            BackColor = Color.FromArgb(38, 38, 46),
            ForeColor = Txt,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "tempel kunci API di sini, lalu klik SIMPAN KUNCI",
        };

        Dock = DockStyle.Fill;
        BackColor = Bg;

        // The table is docked to the top and auto-sized to its content, so the outer panel scrolls
        // once the content is taller than the tab; MinimumSize keeps it at least 700 px wide.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            BackColor = Bg,
            Padding = new Padding(16, 12, 16, 16),
            MinimumSize = new Size(700, 0),
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(root);
        Controls.Add(scroll);

        // --------------------------------------------------------------
        // 1. Kunci API Gemini — pengisi otomatis lembar SPESIFIKASI.
        // --------------------------------------------------------------
        Section(root, "KUNCI AI — pengisi lembar SPESIFIKASI PERANGKAT");
        Note(root, "Buat kunci gratis di aistudio.google.com/apikey. Satu kunci bisa dipakai untuk semua aplikasi ATLAS. "
            + "Tanpa kunci aplikasi tetap jalan — hanya nilai spek tidak terisi otomatis.");
        Add(root, _keyState);

        var show = new CheckBox
        {
            Text = "tampilkan",
            AutoSize = true,
            ForeColor = Dim,
            Font = F(8.6f),
            Margin = new Padding(8, 8, 0, 0),
        };
        // Unchecking restores masking; the key text itself is never copied out of the box here.
        show.CheckedChanged += (_, _) => _keyBox.UseSystemPasswordChar = !show.Checked;
        AddRow(root, _keyBox, show);

        AddRow(root,
            Btn("1. SIMPAN KUNCI", OnSave, accent: true),
            Btn("2. UJI KONEKSI", OnTest),
            Btn("HAPUS KUNCI", OnDelete));
        Note(root, $"Berkas kunci: {GeminiKey.ConfigPath}");
        Note(root, "Rahasia: kunci hanya tersimpan di berkas config milik user ini. Tidak pernah masuk log, judul jendela, maupun installer, dan tidak disalin ke berkas lain.");
        Add(root, _keySay);

        // --------------------------------------------------------------
        // 2. Auto-update.
        // --------------------------------------------------------------
        Section(root, "AUTO-UPDATE");
        // An empty path or URL from the config is shown as "(tidak dipakai)" in the fields below.
        var (path, url) = Updater.BacaCfg();
        Field(root, "versi terpasang", Versi());
        Field(root, "folder lokal", path != "" ? path : "(tidak dipakai)");
        Field(root, "server", url != "" ? url : "(tidak dipakai)");
        Note(root, "Bila versi baru ditemukan: installer diunduh dengan baris persen, dipasang tanpa tanya apa pun, lalu ATLAS DECOMPILER dibuka lagi otomatis.");
        AddRow(root, Btn("CEK UPDATE SEKARANG", OnCekUpdate, accent: true),
                     Btn("BUKA FOLDER UPDATE", OnBukaFolderUpdate));
        Add(root, _updSay);

        // --------------------------------------------------------------
        // 3. Cache spesifikasi — hasil AI tidak ditanya ulang.
        // --------------------------------------------------------------
        Section(root, "CACHE SPESIFIKASI");
        Add(root, _cacheState);
        Note(root, "Nilai yang sudah diambil dari AI disimpan, jadi perangkat yang sama tidak ditanyakan dua kali. "
            + "KOSONGKAN bila nilai yang tersimpan ternyata salah.");
        AddRow(root, Btn("KOSONGKAN CACHE", OnClearCache), Btn("BUKA FOLDER DATA", OnBukaFolderData));
        Add(root, _cacheSay);

        // --------------------------------------------------------------
        // 4. Aplikasi.
        // --------------------------------------------------------------
        Section(root, "APLIKASI");
        Field(root, "folder program", AppContext.BaseDirectory);
        Field(root, "folder data", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS DECOMPILER"));
        AddRow(root, Btn("BUKA FOLDER PROGRAM", OnBukaFolderProgram));

        // Fills the key and cache status once at construction; the handlers call these again after
        // every change.
        RefreshKey();
        RefreshCache();
    }

    /// <summary>
    /// Only the key's length is displayed, never its text; for example, a stored 39-character key
    /// shows "(39 karakter)", and an empty key shows the Warn colour.
    /// </summary>
    private void RefreshKey()
    {
        var k = GeminiKey.Load();
        _keyState.Text = k == "" ? "Status: kunci belum diisi"
            : $"Status: kunci tersimpan ({k.Length} karakter)";
        _keyState.ForeColor = k == "" ? Warn : Acc;
    }

    private void RefreshCache()
    {
        _cacheState.Text = $"Tersimpan {SpecCache.DeviceCount()} perangkat — {SpecCache.FilePath}";
    }

    private void OnSave(object? s, EventArgs e)
    {
        var key = _keyBox.Text.Trim();
        // The input is trimmed first, so "  abcdefghij  " counts as 10 characters and is rejected;
        // only 11 or more characters reach Save.
        if (key.Length <= 10)
        {
            Say(_keySay, "Kunci terlalu pendek — periksa kembali isinya.", Err);
            return;
        }
        if (GeminiKey.Save(key))
        {
            // The box is cleared after a successful save so the key is no longer held in the
            // control, and KeyChanged fires only on this path.
            _keyBox.Clear();
            RefreshKey();
            Say(_keySay, "Kunci tersimpan. Tekan UJI KONEKSI untuk memastikan, "
                + "lalu buka tab BOOT MAP dan klik AMBIL SPEK.", Acc);
            KeyChanged?.Invoke();
            return;
        }
        // Falls back to a generic message when GeminiKey leaves LastError empty.
        Say(_keySay, "Gagal menyimpan: " + (GeminiKey.LastError != ""
            ? GeminiKey.LastError : "folder data aplikasi tidak bisa ditulis."), Err);
    }

    /// <summary>
    /// An async void event handler: a typed key of 11 or more characters is tested first, otherwise
    /// the stored key is used. The continuation after the await resumes on the UI thread, so the
    /// label can be set directly.
    /// </summary>
    private async void OnTest(object? s, EventArgs e)
    {
        var key = _keyBox.Text.Trim();
        if (key.Length <= 10) key = GeminiKey.Load();
        if (key.Length <= 10)
        {
            Say(_keySay, "Belum ada kunci untuk diuji.", Warn);
            return;
        }
        // The interim message shows while the test request is in flight.
        Say(_keySay, "menguji koneksi ...", Warn);
        var (ok, msg) = await SpecFetcher.TestAsync(key);
        Say(_keySay, (ok ? "koneksi " : "koneksi gagal: ") + msg, ok ? Acc : Err);
    }

    private void OnDelete(object? s, EventArgs e)
    {
        // The box is cleared and KeyChanged raised even when Clear fails, so listeners re-read
        // whatever key remains.
        var ok = GeminiKey.Clear();
        _keyBox.Clear();
        RefreshKey();
        Say(_keySay, ok ? "Kunci dihapus dari berkas config." : "Kunci belum terhapus: " + GeminiKey.LastError,
            ok ? Warn : Err);
        KeyChanged?.Invoke();
    }

    private async void OnCekUpdate(object? s, EventArgs e)
    {
        Say(_updSay, "sedang mengecek sumber update ...", Warn);
        var hasil = await Updater.CekManualAsync();
        // Colour is chosen by the result text: only messages starting with "sudah" count as
        // success.
        Say(_updSay, hasil, hasil.StartsWith("sudah") ? Acc : Warn);
    }

    private void OnClearCache(object? s, EventArgs e)
    {
        // The count is refreshed whatever the outcome, so it reflects what is actually left on
        // disk.
        var ok = SpecCache.Clear();
        RefreshCache();
        Say(_cacheSay, ok ? "Cache spesifikasi dikosongkan." : "Cache tidak bisa dihapus: " + SpecCache.FilePath,
            ok ? Acc : Err);
    }

    private void OnBukaFolderUpdate(object? s, EventArgs e)
    {
        var (path, _) = Updater.BacaCfg();
        // Opens the temp folder when no local update folder is configured or it no longer exists.
        Buka(path != "" && Directory.Exists(path) ? path : Path.GetTempPath());
    }

    private void OnBukaFolderData(object? s, EventArgs e)
    {
        // GetDirectoryName can return null; it becomes "", which Buka ignores.
        Buka(Path.GetDirectoryName(SpecCache.FilePath) ?? "");
    }

    private void OnBukaFolderProgram(object? s, EventArgs e) => Buka(AppContext.BaseDirectory);

    private static void Buka(string folder)
    {
        if (folder == "") return;
        // The trailing backslash is trimmed because a backslash before the closing quote would be
        // read as an escaped quote. For example, C:\App\ becomes "C:\App". Launch failures are
        // swallowed, so the panel stays as it was.
        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder.TrimEnd('\\') + "\""); }
        catch { }
    }

    private static void Say(Label l, string msg, Color c) { l.Text = msg; l.ForeColor = c; }

    private static string Versi()
    {
        var v = typeof(SettingsTab).Assembly.GetName().Version;
        return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : Application.ProductVersion;
    }

    // ------------------------------------------------------------------
    // Layout helpers.
    // ------------------------------------------------------------------

    private static Font F(float size, bool bold = false)
        => new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);

    /// <summary>
    /// A zero height in MaximumSize leaves height free while capping width, so long auto-sized text
    /// wraps at 840 px instead of widening the column.
    /// </summary>
    private static Label Line() => new()
    {
        AutoSize = true,
        MaximumSize = new Size(840, 0),
        ForeColor = Dim,
        Font = F(8.8f, true),
        Margin = new Padding(0, 4, 0, 4),
    };

    private static void Add(TableLayoutPanel root, Control c) { root.Controls.Add(c); }

    /// <summary>
    /// WrapContents is off, so all given controls stay on one line inside a single table cell.
    /// </summary>
    private static void AddRow(TableLayoutPanel root, params Control[] cs)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0),
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
        };
        row.Controls.AddRange(cs);
        root.Controls.Add(row);
    }

    private static void Section(TableLayoutPanel root, string title)
    {
        // The leading spaces plus padding indent the upper-cased title inside its card-coloured
        // band.
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(840, 0),
            Text = "  " + title.ToUpperInvariant(),
            ForeColor = Acc,
            BackColor = Card,
            Font = F(9.4f, true),
            Padding = new Padding(8, 6, 8, 6),
            Margin = new Padding(0, 14, 0, 6),
        });
    }

    private static void Note(TableLayoutPanel root, string text)
    {
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(840, 0),
            Text = text,
            ForeColor = Dim,
            Font = F(8.4f),
            Margin = new Padding(0, 3, 0, 5),
        });
    }

    private static void Field(TableLayoutPanel root, string name, string value)
    {
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(840, 0),
            Text = $"{name}  :  {value}",
            ForeColor = Txt,
            Font = F(8.8f),
            Margin = new Padding(0, 2, 0, 2),
        });
    }

    private Button Btn(string t, EventHandler h, bool accent = false)
    {
        // The handler is wired straight to Click; accent only swaps colours, giving the primary
        // action in each row black text on the accent colour.
        var b = new Button
        {
            Text = t,
            AutoSize = true,
            Height = 30,
            Padding = new Padding(12, 2, 12, 2),
            Margin = new Padding(0, 4, 10, 4),
        };
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = accent ? Acc : Color.FromArgb(42, 42, 50);
        b.ForeColor = accent ? Color.Black : Color.FromArgb(205, 210, 220);
        b.Font = F(8.6f, true);
        b.FlatAppearance.BorderColor = accent ? Color.FromArgb(30, 130, 110) : Color.FromArgb(70, 70, 82);
        b.Click += h;
        return b;
    }
}
