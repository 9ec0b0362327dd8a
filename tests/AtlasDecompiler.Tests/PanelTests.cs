/*
 * Opens MainForm on the shared UI thread through Open and drives each panel as a user would. It
 * answers file and folder dialogs with Ui.Answer and reads results from private fields by
 * reflection. Dir builds throw-away folders of small files under Ui.Home. Click sends a left mouse
 * click at a point to controls whose targets are drawn regions, not buttons.
 */
using System.Reflection;

namespace AtlasDecompiler.Tests;

public class PanelTests
{
    private static void Open(Action<MainForm> body) => Ui.Run(() =>
    {
        using var f = new MainForm();
        f.Show();
        body(f);
    });

    /// <summary>
    /// Calling the protected OnMouseClick directly runs the control's click handling at point p
    /// without a real mouse message.
    /// </summary>
    private static void Click(Control c, Point p) =>
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });

    private static string Dir(string name, params string[] files)
    {
        var d = Directory.CreateDirectory(Path.Combine(Ui.Home, name)).FullName;
        // Every file holds the same three bytes, because only the file names matter to these
        // tests.
        foreach (var n in files) File.WriteAllBytes(Path.Combine(d, n), new byte[] { 1, 2, 3 });
        return d;
    }

    [Fact]
    public void ChoosingFilesFillsSlotsSummaryAndStorage() => Open(f =>
    {
        var slots = Ui.Get<Dictionary<string, string>>(f, "_slots");
        var vis = Ui.Get<VisualTab>(f, "_vis");
        var dir = Dir("pick", "mmcblk0boot1.bin", "mmcblk0boot2.bin", "ext_csd.bin", "sysimg.img", "nvram.bin", "readme.txt");
        // Answer must be armed before the click, because the folder dialog blocks until the timer
        // answers it.
        Ui.Answer(dir);
        Ui.Click(f, "PILIH FOLDER");
        // Of the six files, readme.txt gets no slot. sysimg.img becomes USER_AREA and nvram.bin
        // becomes USER_PART.
        Assert.Equal(new Dictionary<string, string>
        {
            ["BOOT1"] = Path.Combine(dir, "mmcblk0boot1.bin"), ["BOOT2"] = Path.Combine(dir, "mmcblk0boot2.bin"),
            ["EXT_CSD"] = Path.Combine(dir, "ext_csd.bin"), ["USER_AREA"] = Path.Combine(dir, "sysimg.img"),
            ["USER_PART"] = Path.Combine(dir, "nvram.bin"),
        }, slots.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value));
        Assert.EndsWith("  (5 file)", Ui.Get<TextBox>(f, "_img").Text);
        // The pipeline receives the same five files as the slots.
        Assert.Equal(5, Ui.Get<Dictionary<string, string>>(Ui.Get<BootPipeline>(vis, "_pipe"), "_files").Count);
        Assert.Equal("NAND", Ui.Get<TextBox>(vis, "_fStor").Text);

        var raw = Dir("pick-raw", "notes.txt", "dump.raw");
        Ui.Answer(raw);
        Ui.Click(f, "PILIH FOLDER");
        // Picking a second folder replaces all the slots. Only dump.raw is taken, as USER_AREA,
        // and the summary names that slot with a count of 1.
        Assert.Equal("USER_AREA  (1 file)", Ui.Get<TextBox>(f, "_img").Text);
        Assert.Equal(Path.Combine(raw, "dump.raw"), slots["USER_AREA"]);

        // The file is written right after Answer is armed. Timer ticks are handled only while the
        // click pumps messages, so the file exists before the dialog is answered.
        Ui.Answer(Path.Combine(dir, "lun1.bin"));
        File.WriteAllBytes(Path.Combine(dir, "lun1.bin"), new byte[8]);
        Ui.Click(f, "BOOT2");
        Assert.Equal(Path.Combine(dir, "lun1.bin"), slots["BOOT2"]);
        // A lun1 file in BOOT2 changes the storage field from NAND to UFS 2.x.
        Assert.Equal("UFS 2.x", Ui.Get<TextBox>(vis, "_fStor").Text);

        Ui.Answer(raw);
        // OUTPUT also takes a folder, and the chosen path lands in _out unchanged.
        Ui.Click(f, "OUTPUT");
        Assert.Equal(raw, Ui.Get<TextBox>(f, "_out").Text);
    });

    [Fact]
    public void BootMapReferenceFollowsSocAndMedium() => Open(f =>
    {
        var boot = Ui.Get<BootMap>(f, "_boot");
        var soc = Ui.Get<ComboBox>(boot, "_cmbSoc");
        var stor = Ui.Get<ComboBox>(boot, "_cmbStor");
        // Joining the stage names with " / " lets one Contains check several neighbouring stages
        // and their order.
        string Names() => string.Join(" / ", Ui.Get<List<BootMap.Stage>>(boot, "_stages").Select(s => s.Name));
        Assert.Contains("eMMC BOOT1 → PRELOADER / eMMC BOOT2 → LK", Names());
        // Each SoC index is set together with a storage index, and the stage list must follow
        // both.
        soc.SelectedIndex = 1; stor.SelectedIndex = 1;
        Assert.Contains("LUN0/1 → XBL/SBL / TF-A / TZ / HYP / LUN1 → ABL", Names());
        soc.SelectedIndex = 2; stor.SelectedIndex = 2;
        Assert.Contains("NAND PAGE0 → SPL/srecord / NAND SPL → LK / U-BOOT", Names());
        // Storage stays at index 2, while the fourth SoC's stages start from POWER ON. The note
        // names both the SoC and the medium.
        soc.SelectedIndex = 3;
        Assert.StartsWith("POWER ON / SECUREROM / NAND → LLB/IBSS", Names());
        Assert.Equal("peta referensi boot BIONIC (APPLE/iPhone) / NAND FLASH — jalankan ANALYZE untuk mengisi dari dump nyata",
            Ui.Get<Label>(boot, "_note").Text);
    });

    [Fact]
    public void ZoomMovesTheDiagramAndTheSheetIntoTheirOwnWindowAndBack() => Open(f =>
    {
        // The boot diagram and the spec sheet each get the same round trip.
        foreach (Control sheet in new Control[] { Ui.Get<BootMap>(f, "_boot"), Ui.Get<SpecSheet>(f, "_spec") })
        {
            // The original parent is kept so the test can check that the control returns there
            // when the zoom window closes.
            var home = sheet.Parent;
            var zoom = Ui.Click(sheet, "PERBESAR");
            var win = Assert.IsAssignableFrom<Form>(sheet.Parent);
            Assert.NotSame(f, win);
            Assert.Equal("TUTUP", zoom.Text);
            // Closing the window, rather than pressing TUTUP, must also restore both the parent
            // and the button's text.
            win.Close();
            Assert.Same(home, sheet.Parent);
            Assert.Equal("PERBESAR", zoom.Text);
        }
    });

    [Fact]
    public void HalLayerClickShowsItsText() => Open(f =>
    {
        var hal = Ui.Get<HalMap>(f, "_hal");
        var tabs = Ui.All(f).OfType<TabControl>().Single();
        // The test selects the HAL tab and pumps until all six boxes exist before clicking one.
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == "HAL");
        Assert.True(Ui.Pump(() => Ui.Get<List<Rectangle>>(hal, "_boxes").Count == 6));
        var box = Ui.Get<List<Rectangle>>(hal, "_boxes")[3];
        // The click lands 5 pixels inside the fourth box, the one at index 3.
        Click(hal, new Point(box.X + 5, box.Y + 5));
        Assert.StartsWith("KERNEL + DRIVER\r\n\r\nLinux kernel dari boot.img", Ui.Get<RichTextBox>(hal, "_desc").Text);
    });

    [Fact]
    public void BoxSimulatorEncodesAndTransfers() => Open(f =>
    {
        var box = Ui.Get<BoxSimulator>(f, "_box");
        var src = Ui.Get<RichTextBox>(box, "_src");
        var lbl = Ui.Get<Label>(box, "_lbl");
        var timer = Ui.Get<System.Windows.Forms.Timer>(box, "_t");
        // With empty source text, the transfer must not start.
        src.Text = "";
        Ui.Click(box, "DECODE → TRANSFER");
        Assert.False(timer.Enabled);
        Ui.Click(box, "CONTOH KODE");
        Assert.StartsWith("public class Boot {", src.Text);
        // In UTF-8, "Aé" encodes to three bytes, 0x41, 0xC3 and 0xA9: one byte for A and two for
        // é.
        src.Text = "Aé";
        Ui.Click(box, "DECODE → TRANSFER");
        // Emptied text while it runs: the click leaves the running transfer alone.
        src.Text = "";
        Ui.Click(box, "DECODE → TRANSFER");
        // The bytes are still those of "Aé", which shows the second click did not re-encode the
        // emptied text.
        Assert.Equal(new byte[] { 0x41, 0xC3, 0xA9 }, Ui.Get<byte[]>(box, "_bytes"));
        // The transfer gets up to 5 seconds to finish, and the label text is shown if it does not.
        Assert.True(Ui.Pump(() => lbl.Text.EndsWith(" — SELESAI"), 5000), lbl.Text);
        Assert.Equal(100, Ui.Get<ProgressBar>(box, "_bar").Value);
        // This click starts another transfer, and the media change below must stop it and reset
        // the progress bar.
        Ui.Click(box, "DECODE → TRANSFER");
        Ui.Get<ComboBox>(box, "_cmbMedia").SelectedIndex = 2;
        Assert.False(timer.Enabled);
        Assert.Equal(0, Ui.Get<ProgressBar>(box, "_bar").Value);
        Assert.Equal("   media berubah — DECODE → TRANSFER lagi", lbl.Text);
        Assert.Contains("MEDIA: NAND FLASH", Ui.Get<RichTextBox>(box, "_info").Text);
    });

    [Fact]
    public void HelpWindowShowsHowItWorks() => Open(f =>
    {
        Ui.Click(f, "CARA KERJA");
        // The title is matched exactly, and Single fails unless exactly one such window is open.
        var help = Application.OpenForms.Cast<Form>().Single(x => x.Text == "CARA KERJA — ATLAS DECOMPILER");
        Assert.StartsWith("CARA KERJA ATLAS DECOMPILER", Ui.All(help).OfType<RichTextBox>().Single().Text);
        help.Close();
    });
}
