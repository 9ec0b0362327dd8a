/*
 * Tests MainForm's region and scan-output parsing through its private methods, and VendorDetect's
 * matching of region names. CollectRegions is called twice into the same name set and list,
 * showing how the region lists of two files merge and which file owns a shared name. ParseScanJson
 * is fed tool output with log lines before the JSON. The Region alias is the tuple that R builds
 * for VendorDetect.Detect.
 */
namespace AtlasDecompiler.Tests;

using Region = (string Name, long Size, string Kind, string Fs, string Detail);

/// <summary>
/// Each test builds its own input files or values, so no fixture is needed.
/// </summary>
public class DumpRuleTests
{
    [Fact]
    public void CollectRegionsTakesNameLabelOrPartAndTheFirstFileWins()
    {
        var first = Path.Combine(Ui.Home, "first.json");
        var second = Path.Combine(Ui.Home, "second.json");
        // The first file's regions use name, label and part keys, a size that is not a number, a
        // nested object and a 40-character name.
        File.WriteAllText(first, "{\"file\":\"a\",\"regions\":[{\"name\":\"boot\",\"size\":10,\"kind\":\"bootimg\",\"fs\":\"\",\"detail\":\"v0\"},"
            + "{\"label\":\"sys\",\"size\":\"big\"},{\"part\":\"vendor\",\"nested\":{\"name\":\"dtbo\"}},{\"name\":\"" + new string('x', 40) + "\"}]}");
        File.WriteAllText(second, "{\"regions\":[{\"name\":\"boot\",\"size\":99},{\"name\":\"userdata\",\"size\":5}]}");
        Ui.Run(() =>
        {
            using var f = new MainForm();
            var names = new SortedSet<string>();
            var regs = new List<(string name, long size, string kind, string fs, string detail)>();
            Ui.Call(f, "CollectRegions", first, "a.img", names, regs);
            Ui.Call(f, "CollectRegions", second, "b.img", names, regs);
            // The nested dtbo name is collected, the 40-character name is not, and names from both
            // files merge into one sorted set.
            Assert.Equal(new[] { "boot", "dtbo", "sys", "userdata", "vendor" }, names);
            // A complete entry keeps all five fields in order.
            Assert.Equal(("boot", 10L, "bootimg", "", "v0"), regs[0]);
            // A size that is not a number reads as 0, and missing kind, fs and detail read as
            // empty strings.
            Assert.Equal(("sys", 0L, "", "", ""), regs.Single(r => r.name == "sys"));
            var files = Ui.Get<Dictionary<string, string>>(f, "_regionFile");
            // boot appears in both files but stays mapped to a.img: the first file to name a
            // region owns it.
            Assert.Equal("a.img", files["boot"]);
            Assert.Equal("b.img", files["userdata"]);
        });
    }

    [Fact]
    public void ScanJsonIsReadAfterTheLeadingLogLines() => Ui.Run(() =>
    {
        using var f = new MainForm();
        // The two log lines before the JSON are skipped. The second target is given by name
        // instead of path.
        Ui.Call(f, "ParseScanJson", "target a.elf: elf arm 10 B\nlog: 2 targets\n"
            + "{\"targets\":[{\"path\":\"a.elf\",\"arch\":\"arm\",\"size\":10,\"base\":\"0x8000\",\"kind\":\"elf\"},{\"name\":\"b.bin\",\"size\":7}]}");
        var rows = Ui.Get<ListView>(f, "_targets").Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
        // Missing arch, base and kind show as empty columns, as in "b.bin||7||".
        Assert.Equal(new[] { "a.elf|arm|10|0x8000|elf", "b.bin||7||" }, rows);
    });

    /// <summary>
    /// A region with only a name, a size of 0 and the other fields empty.
    /// </summary>
    private static Region R(string name) => (name, 0, "", "", "");

    [Fact]
    public void VendorDetectMatchesWholeRegionKeysAndKeepsTheRunnerUp()
    {
        // Unisoc's l_modem is matched as a whole key, so its "modem" part gives Qualcomm nothing.
        var sprd = VendorDetect.Detect(new[] { R("l_modem"), R("splloader") }, new Dictionary<string, string>(),
            new Dictionary<int, int> { [VendorDetect.Qualcomm] = 5 });
        // l_modem counts for Unisoc, and the 5 that the third argument gives Qualcomm comes back
        // as RunnerUp.
        Assert.Equal(VendorDetect.Unisoc, sprd.Vendor);
        Assert.Equal(5, sprd.RunnerUp);
    }
}
