/*
 * Checks the parsing and naming rules under the AI jobs directly, reaching private static methods
 * by reflection. It also checks how the jobs behave when ai_server.py is not started, since no
 * class fixture is used here. MarketName opens an HttpListener on localhost:8095 that answers one
 * request with a JSON object whose answer field holds the given text. It then calls MainForm's
 * private LookupMarketNameAsync and blocks on its Result.
 */
using System.Net;
using System.Reflection;

namespace AtlasDecompiler.Tests;

/// <summary>The rules the AI jobs rest on, and the jobs with no AI server running.</summary>
public class AiRuleTests
{
    private static Label Status(MainForm f) => Ui.Get<Label>(f, "_status");

    [Fact]
    public void FillMapsGoogleJsonToSheetItems()
    {
        // The input is wrapped in a ```json fence and nests sections. Double spaces collapse, "-"
        // and "N/A" are dropped, true becomes "ya", a number becomes its text, and "_" in a key
        // matches a space in the sheet item.
        var got = SpecFetcher.Fill("```json\n{\"Platform\":{\"Chipset\":\"Helio  G85\",\"GPU\":\"-\"},\"Selfie camera\":{\"Single\":\"8 MP\"},"
            + "\"Single\":\"50 MP\",\"Memory\":{\"Card_slot\":true},\"Battery\":{\"Type\":\"N/A\"},\"Launch\":{\"Announced\":2023}}\n```");
        Assert.Equal(new Dictionary<string, string>
        {
            ["Platform|Chipset"] = "Helio G85",
            ["Selfie camera|Single"] = "8 MP",      // the class hint wins among several "Single" items
            ["Main Camera|Single"] = "50 MP",       // no class: the first in sheet order
            ["Memory|Card slot"] = "ya",
            ["Launch|Announced"] = "2023",
        }, got);
        // Text without JSON gives an empty map rather than an exception.
        Assert.Empty(SpecFetcher.Fill("tidak ada JSON di sini"));
    }

    [Fact]
    public void OneLineKeepsTheFirstLineOnly()
    {
        // OneLine is private and found by name. If it is renamed, GetMethod returns null and the
        // Invoke fails at run time.
        var one = typeof(SpecFetcher).GetMethod("OneLine", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Leading spaces are trimmed and everything from the first line break on is dropped.
        Assert.Equal("Vivo Y17s | 720x1612", one.Invoke(null, new object[] { "  Vivo Y17s | 720x1612\r\nPenjelasan: ...\nlagi" }));
    }

    /// <summary>Answers every POST on :8095 with the given text, as an AI server would.</summary>
    private static string? MarketName(string reply)
    {
        // The listener is disposed when MarketName returns, which frees port 8095 for the next
        // call. Its callback answers only the first request that arrives.
        using var l = new HttpListener();
        l.Prefixes.Add("http://localhost:8095/");
        l.Start();
        l.BeginGetContext(ar =>
        {
            var c = l.EndGetContext(ar);
            var body = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { answer = reply }));
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }, null);
        var look = typeof(MainForm).GetMethod("LookupMarketNameAsync", BindingFlags.Static | BindingFlags.NonPublic)!;
        // .Result blocks until the lookup completes, while the listener is still open.
        return ((Task<string?>)look.Invoke(null, new object[] { "Vivo V2414" })!).Result;
    }

    [Fact]
    public void MarketNameLookupRefusesBareModelCodes()
    {
        GeminiKey.Clear();
        // An echoed bare model code or an unknown answer gives null. A quoted market name comes
        // back with its quotes stripped.
        Assert.Null(MarketName("V2414"));
        Assert.Null(MarketName("TIDAK TAHU"));
        Assert.Equal("Vivo Y19s", MarketName("\"Vivo Y19s\""));
    }

    [Fact]
    public void SpecCacheReplacesAndHidesMetadata()
    {
        _ = Ui.Home;
        SpecCache.Save("Vivo Y03", new Dictionary<string, string> { ["Platform|Chipset"] = "MT6761", ["Body|SIM"] = "Nano" }, "Google AI");
        // A second save under the same name, in other case and with a trailing space, replaces the
        // first entry whole, so Body|SIM is gone. The _catatan entry is not returned by Load.
        SpecCache.Save("vivo y03 ", new Dictionary<string, string> { ["Platform|Chipset"] = "Helio A22", ["_catatan"] = "x" }, "ATLAS AI SERVER :8095");
        Assert.Equal(new Dictionary<string, string> { ["Platform|Chipset"] = "Helio A22" }, SpecCache.Load("VIVO Y03"));
        // SourceOf gives the source passed to the latest save.
        Assert.Equal("ATLAS AI SERVER :8095", SpecCache.SourceOf("Vivo Y03"));
    }

    [Fact]
    public void AnalisaFileWithoutInspectTextOrServerSaysWhy() => Ui.Run(() =>
    {
        using var f = new MainForm();
        f.Show();
        Ui.Click(f, "ANALISA FILE");
        // With an empty inspect text the job stops at once with this status.
        Assert.StartsWith("Jalankan ANALYZE/INFO/dst. dulu", Status(f).Text);
        // Once Ins has been called with a GPT line, ANALISA FILE gets past the inspect check and
        // reports instead that the server is not running.
        Ui.Call(f, "Ins", "partition table: GPT (512-byte sectors)");
        Ui.Click(f, "ANALISA FILE");
        Assert.True(Ui.Pump(() => Status(f).Text.StartsWith("ATLAS AI SERVER tidak jalan")), Status(f).Text);
    });

    [Fact]
    public void IdentifyFindsATableModelWithoutTheServer()
    {
        // V2333 with mt6765 resolves from the form's own table, so identification succeeds with no
        // server: the resolution is filled and the sheet header names VIVO Y03.
        var dump = new DumpFixture("vivo", "V2333", "mt6765");
        Ui.Run(() =>
        {
            using var f = new MainForm();
            f.Show();
            Ui.Choose(f, ("USER_AREA", dump.Image));
            var vis = Ui.Get<VisualTab>(f, "_vis");
            Ui.Click(vis, "🔍 IDENTIFIKASI");
            Assert.True(Ui.Pump(() => Ui.Get<TextBox>(vis, "_fRes").Text == "720 × 1600 px"), Status(f).Text);
            Assert.Equal("SPESIFIKASI PERANGKAT — VIVO Y03", Ui.Get<Label>(Ui.Get<SpecSheet>(f, "_spec"), "_head").Text);
        });
    }
}
