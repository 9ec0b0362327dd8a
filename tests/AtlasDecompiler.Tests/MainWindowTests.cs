namespace AtlasDecompiler.Tests;

public class MainWindowTests
{
    [Fact]
    public void MainWindowOpensWithItsEightTabs()
    {
        Ui.Run(() =>
        {
            using var f = new MainForm();
            f.Show();
            Ui.Pump(() => f.IsHandleCreated);
            var tabs = Ui.All(f).OfType<TabControl>().Single();
            Assert.Equal(new[] { "C SOURCE", "LOG", "BELAJAR", "INSPECT", "BOOT MAP", "HAL", "BOX SIMULATOR", "VISUALISASI", "PENGATURAN" },
                tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
        });
    }

    [Fact]
    public void KeyButtonOfTheSpecSheetSavesAKeyAndFetchesAgain()
    {
        Ui.Run(() =>
        {
            GeminiKey.Clear();
            using var f = new MainForm();
            f.Show();
            var dialogSeen = false;
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("KUNCI AI"));
                if (dlg == null) return;
                t.Stop(); dialogSeen = true;
                var tab = Ui.All(dlg).OfType<SettingsTab>().Single();
                Ui.Get<TextBox>(tab, "_keyBox").Text = "  AIzaTestKey-1234567890  ";
                Ui.Click(tab, "1. SIMPAN KUNCI");
                dlg.Close();
            };
            t.Start();
            Ui.Click(Ui.Get<SpecSheet>(f, "_spec"), "KUNCI AI");
            Assert.True(dialogSeen);
            Assert.Equal("AIzaTestKey-1234567890", GeminiKey.Load());
            // The dialog returned true, so MainForm asked for the specs again.
            Assert.StartsWith("Belum ada perangkat", Ui.Get<Label>(f, "_status").Text);
            GeminiKey.Clear();
        });
    }

    [Fact]
    public void PipelineStreamsTheBoundFilesInBootOrderAndStops()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Ui.Home, "pipe")).FullName;
        var user = Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray();
        var boot1 = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "userdata.img"), user);
        File.WriteAllBytes(Path.Combine(dir, "boot1.bin"), boot1);
        Ui.Run(() =>
        {
            using var f = new MainForm();
            f.Show();
            // Chosen in the other order: the pipeline goes by boot order, not by choice.
            Ui.Choose(f, ("USER_AREA", Path.Combine(dir, "userdata.img")), ("BOOT1", Path.Combine(dir, "boot1.bin")));
            var vis = Ui.Get<VisualTab>(f, "_vis");
            var pipe = Ui.Get<BootPipeline>(vis, "_pipe");
            var got = new List<byte>();
            var offsets = new List<long>();
            pipe.BytesRead += (off, buf, n) => { offsets.Add(off); got.AddRange(buf.Take(n)); };
            var run = Ui.Click(vis, "▶ JALANKAN");
            Assert.Equal("⏸ JEDA", run.Text);
            Assert.True(Ui.Pump(() => !pipe.Running));
            Assert.Equal(boot1.Concat(user), got);
            Assert.Equal(new long[] { 0, 512, 1024, 0, 512 }, offsets);
        });
    }
}
