/*
 * Drives MainForm through its AI jobs with ai_server.py listening on port 8095 through
 * AiServerFixture. The tests check what lands in the inspect text, the status line, the device
 * fields and the spec sheet. Most tests open a fresh window with the generated vivo V2310 dump
 * bound to USER_AREA. They click buttons by caption and pump messages until the asynchronous
 * result shows. The key is cleared at the start of tests that must run without one, and the test
 * that saves a key clears it again in finally.
 */
namespace AtlasDecompiler.Tests;

/// <summary>The AI jobs with the stand-in server running and no key set unless a test sets one.</summary>
public class AiJobTests : IClassFixture<AiServerFixture>
{
    // Vivo V2310 is in stubs/ai_devices.json and not in MainForm.SpecTable.
    private static readonly Lazy<DumpFixture> Dump = new(() => new DumpFixture("vivo", "V2310", "mt6768"));

    private static Label Status(MainForm f) => Ui.Get<Label>(f, "_status");
    private static string Ins(MainForm f) => Ui.Get<RichTextBox>(f, "_ins").Text;
    /// <summary>
    /// Reads the private _src label inside the form's SpecSheet, whose text gives the filled-item
    /// count and the source, e.g. "14/32 item terisi — cache lokal".
    /// </summary>
    private static string SpecSource(MainForm f) => Ui.Get<Label>(Ui.Get<SpecSheet>(f, "_spec"), "_src").Text;

    /// <summary>
    /// Binds the given file to the USER_AREA slot, as choosing it in the window would.
    /// </summary>
    private static MainForm Open(string path)
    {
        var f = new MainForm();
        f.Show();
        Ui.Choose(f, ("USER_AREA", path));
        return f;
    }

    [Fact]
    public void AnalisaFileAppendsTheServersAnswerToTheInspectText() => Ui.Run(() =>
    {
        GeminiKey.Clear();
        using var f = Open(Dump.Value.Image);
        Ui.Click(f, "ANALYZE");
        // ANALISA FILE refuses to run on an empty inspect text, so ANALYZE runs first and its
        // [vendor] line is awaited.
        Assert.True(Ui.Pump(() => Ins(f).Contains("[vendor]")), Ins(f));
        Ui.Click(f, "ANALISA FILE");
        Assert.True(Ui.Pump(() => Status(f).Text == "AI selesai — lihat tab INSPECT."), Status(f).Text);
        // The answer is appended after the GPT lines under the AI ANALISA banner, and at least one
        // non-space character must follow the banner.
        Assert.Matches(@"GPT \(512-byte sectors\)[\s\S]*═══════════ AI ANALISA ═══════════\s+\S", Ins(f));
    });

    [Fact]
    public void IdentifyFillsTheFieldsTheSheetAndTheSocMap() => Ui.Run(() =>
    {
        GeminiKey.Clear();
        using var f = Open(Dump.Value.Image);
        var vis = Ui.Get<VisualTab>(f, "_vis");
        Ui.Click(vis, "🔍 IDENTIFIKASI");
        // _fRes starts as "—". Any other text means identification has finished filling the
        // fields.
        Assert.True(Ui.Pump(() => Ui.Get<TextBox>(vis, "_fRes").Text != "—"), Status(f).Text);
        Assert.Equal("VIVO", Ui.Get<TextBox>(vis, "_fMerk").Text);
        Assert.Equal("Y17S", Ui.Get<TextBox>(vis, "_fTipe").Text);
        Assert.Equal("720 × 1612 px", Ui.Get<TextBox>(vis, "_fRes").Text);
        // The statistics label ends with the SoC map entry for mt6768.
        Assert.EndsWith("| MT6768/69 Helio G85/G99", Ui.Get<Label>(vis, "_stat").Text);
        Assert.Equal("Perangkat: VIVO Y17S — 720×1612", Status(f).Text);
    });

    [Fact]
    public void IdentifyFailsForADumpWithNoPropsAndNoBrand() => Ui.Run(() =>
    {
        // Makes an 8 MB file of zeros in a folder named "plain", so neither the folder name nor
        // the content gives a brand or model.
        var blob = Path.Combine(Directory.CreateDirectory(Path.Combine(Ui.Home, "plain")).FullName, "blob.bin");
        File.WriteAllBytes(blob, new byte[8 << 20]);
        using var f = Open(blob);
        Ui.Click(Ui.Get<VisualTab>(f, "_vis"), "🔍 IDENTIFIKASI");
        // The dump is read off the UI thread: the click returns before the 8 MB scan shows anything.
        Assert.DoesNotContain("[sniff dump]", Ins(f));
        Assert.True(Ui.Pump(() => Status(f).Text.StartsWith("Identifikasi gagal")), Status(f).Text);
    });

    [Fact]
    public void FetchSpecFillsTheSheetFromTheServerWithAKeySetAndCachesIt() => Ui.Run(() =>
    {
        // The cache is cleared first, so the spec can only come from the server, not from an
        // earlier run.
        SpecCache.Clear();
        using var f = Open(Dump.Value.Image);
        Ui.Click(f, "AMBIL SPEK");
        // Before any device is identified, AMBIL SPEK only sets this status, and does so
        // synchronously.
        Assert.Equal("Belum ada perangkat teridentifikasi — jalankan ANALYZE.", Status(f).Text);
        // A key must be stored for the fetch to run. The finally block clears it so later tests
        // see no key.
        Assert.True(GeminiKey.Save("AIzaUnreachableKey-0123456789"));
        try
        {
            Ui.Click(Ui.Get<VisualTab>(f, "_vis"), "🔍 IDENTIFIKASI");
            // Identification alone already brings the sheet to 14 of 32 items before AMBIL SPEK is
            // pressed.
            Assert.True(Ui.Pump(() => SpecSource(f).StartsWith("14/32")), Status(f).Text);
            Ui.Click(f, "AMBIL SPEK");
            Assert.Equal("Mengambil spesifikasi VIVO Y17S ...", Status(f).Text);
            Assert.True(Ui.Pump(() => Status(f).Text == "Spesifikasi VIVO Y17S: 14 item terisi"), Status(f).Text);
            Assert.Equal("14/32 item terisi — ATLAS AI SERVER :8095", SpecSource(f));
            // The source text keeps clear of the buttons on its right.
            var spec = Ui.Get<SpecSheet>(f, "_spec");
            // The source label's right edge must not pass the left edge of the panel holding AMBIL
            // SPEK.
            Assert.True(Ui.Get<Label>(spec, "_src").Right <= Ui.Button(spec, "AMBIL SPEK").Parent.Left);
            // Saved under the identified name and loaded with a lower-case one: cache names match
            // regardless of case.
            var vals = SpecCache.Load("vivo y17s");
            Assert.Equal("Mediatek Helio G85 (12 nm)", vals["Platform|Chipset"]);
            Assert.Equal("ATLAS AI SERVER :8095", SpecCache.SourceOf("VIVO Y17S"));
            // Setting the same device again fills the sheet from the cache, and the source label
            // then says so.
            Ui.Get<SpecSheet>(f, "_spec").SetDevice("VIVO Y17S");
            Assert.Equal("14/32 item terisi — cache lokal", SpecSource(f));
        }
        finally { GeminiKey.Clear(); }
    });
}
