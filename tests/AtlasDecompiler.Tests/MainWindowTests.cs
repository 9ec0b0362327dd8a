/*
 * Drives MainForm on the shared UI thread from Ui.Run, reading private fields by reflection, and
 * checks three things: the order of its tabs, the spec sheet's key dialog, and the visualisation
 * pipeline's streaming, pausing and resuming. The pipeline test writes its input files under
 * Ui.Home before it enters the UI thread. The key test clears the stored key before and after, so
 * no key carries over to other tests.
 */
namespace AtlasDecompiler.Tests;

public class MainWindowTests
{
    [Fact]
    public void MainWindowOpensWithItsTabsInOrder()
    {
        Ui.Run(() =>
        {
            using var f = new MainForm();
            f.Show();
            // Show alone does not prove the handle exists, so Pump processes messages until it
            // does, for up to 20 seconds.
            Assert.True(Ui.Pump(() => f.IsHandleCreated));
            // Single fails the test unless the form's whole control tree holds exactly one
            // TabControl.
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
            // Clearing first stops a key from an earlier run from satisfying the Load assertion by
            // itself.
            GeminiKey.Clear();
            using var f = new MainForm();
            f.Show();
            var dialogSeen = false;
            // The key dialog is modal, so the spec sheet click below blocks. This timer ticks
            // inside the dialog's own message loop, finds the dialog by its title, saves a key and
            // closes it, and that lets the click return.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("KUNCI AI"));
                if (dlg == null) return;
                t.Stop(); dialogSeen = true;
                var tab = Ui.All(dlg).OfType<SettingsTab>().Single();
                // The padding spaces check that saving trims them, because Load must later return
                // the key without them.
                Ui.Get<TextBox>(tab, "_keyBox").Text = "  AIzaTestKey-1234567890  ";
                Ui.Click(tab, "1. SIMPAN KUNCI");
                dlg.Close();
            };
            t.Start();
            Ui.Click(Ui.Get<SpecSheet>(f, "_spec"), "KUNCI AI");
            // dialogSeen proves the timer really found and filled the dialog, rather than the
            // click returning without one.
            Assert.True(dialogSeen);
            Assert.Equal("AIzaTestKey-1234567890", GeminiKey.Load());
            // The dialog returned true, so MainForm asked for the specs again.
            Assert.StartsWith("Belum ada perangkat", Ui.Get<Label>(f, "_status").Text);
            // Cleared again so the next test starts with no stored key.
            GeminiKey.Clear();
        });
    }

    [Fact]
    public void PipelineButtonStreamsTheFilesInBootOrderPausesAndStartsAgain()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Ui.Home, "pipe")).FullName;
        var user = Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray();
        // BOOT1 holds 1,000,000 bytes of i mod 256, and userdata holds 700 bytes of i × 7 mod 256.
        // Comparing their concatenation exposes any byte that is lost, repeated or out of order.
        var boot1 = Enumerable.Range(0, 1000000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "userdata.img"), user);
        File.WriteAllBytes(Path.Combine(dir, "boot1.bin"), boot1);
        // EXT_CSD is chosen only in the third part, to check that rebinding keeps BOOT1's
        // position.
        File.WriteAllBytes(Path.Combine(dir, "ext_csd.bin"), new byte[512]);
        Ui.Run(() =>
        {
            using var f = new MainForm();
            f.Show();
            var vis = Ui.Get<VisualTab>(f, "_vis");
            var pipe = Ui.Get<BootPipeline>(vis, "_pipe");
            var stat = Ui.Get<Label>(vis, "_stat");
            // With no file yet the button still pauses what it started.
            var run = Ui.Click(vis, "▶ JALANKAN");
            Assert.Equal("⏸ JEDA", run.Text);
            Ui.Click(vis, "⏸ JEDA");
            Assert.Equal("▶ JALANKAN", run.Text);

            // Chosen in the other order: the pipeline goes by boot order, not by choice.
            Ui.Choose(f, ("USER_AREA", Path.Combine(dir, "userdata.img")), ("BOOT1", Path.Combine(dir, "boot1.bin")));
            var got = new List<byte>();
            var offsets = new List<long>();
            // Take(n) keeps only the n bytes each event reports as read. off is the position
            // within the file being read.
            pipe.BytesRead += (off, buf, n) => { offsets.Add(off); got.AddRange(buf.Take(n)); };
            // KECEPATAN SEBENARNYA at 1 ms: one step moves RealBps × 1 ms.
            Ui.Get<ComboBox>(vis, "_mode").SelectedIndex = 1;
            Ui.Get<TrackBar>(vis, "_speed").Value = 0;
            Ui.Click(vis, "▶ JALANKAN");
            var timer = Ui.Get<System.Windows.Forms.Timer>(pipe, "_t");
            // The pipeline's timer stops once every chosen file has been read.
            Assert.True(Ui.Pump(() => !timer.Enabled));
            Assert.Equal(boot1.Concat(user), got);
            // Three reads of BOOT1 and one of USER_AREA are expected. With a step of 400,000, for
            // example, BOOT1 is read at 0, 400,000 and 800,000, and the 700-byte USER_AREA at 0.
            // So this list holds only when RealBps / 1000 lies between 333,334 and 499,999.
            long step = (long)(pipe.RealBps / 1000);
            Assert.Equal(new long[] { 0, step, 2 * step, 0 }, offsets);
            // Every stage read: the button still pauses, and the next run starts at BOOT1 again.
            Assert.Equal("⏸ JEDA", run.Text);
            Ui.Click(vis, "⏸ JEDA");
            Assert.Equal(("▶ JALANKAN", "jeda."), (run.Text, stat.Text));

            offsets.Clear();
            Ui.Get<ComboBox>(vis, "_mode").SelectedIndex = 0;
            // Step mode moves 128 bytes a step, so the offsets must run 0, 128, 256, and so on,
            // across the pause.
            Ui.Get<NumericUpDown>(vis, "_step").Value = 128;
            Ui.Click(vis, "▶ JALANKAN");
            // Waiting for at least two reads puts the pause in the middle of BOOT1.
            Assert.True(Ui.Pump(() => offsets.Count >= 2));
            Ui.Click(vis, "⏸ JEDA");
            // Choosing another file rebinds BOOT1 with the same path: its reading goes on where it paused.
            Ui.Choose(f, ("EXT_CSD", Path.Combine(dir, "ext_csd.bin")));
            // The count is taken after the rebind, so the next read must add to it.
            int paused = offsets.Count;
            Ui.Click(vis, "▶ JALANKAN");
            Assert.True(Ui.Pump(() => offsets.Count > paused));
            Ui.Click(vis, "⏸ JEDA");
            // One unbroken run of multiples of 128 from 0 proves that the second run resumed. A
            // restart would put a second 0 in the list.
            Assert.Equal(Enumerable.Range(0, offsets.Count).Select(i => 128L * i), offsets);

            // The bit grid draws a row's first bits once: the row's later bytes do not overdraw them.
            var gate = (Control)Activator.CreateInstance(Ui.Get<Control>(vis, "_gate").GetType())!;
            gate.Size = new Size(300, 40);
            // Three bytes are pushed, two 0xFF bytes followed by 0x00, with a count of 3.
            Ui.Call(gate, "Push", new byte[] { 0xFF, 0xFF, 0x00 }, 3);
            using var bmp = new Bitmap(300, 40);
            gate.DrawToBitmap(bmp, new Rectangle(0, 0, 300, 40));
            // Pixel (15, 11) lies in the row's first bits. It must still hold this colour after
            // the trailing 0x00 byte is pushed.
            Assert.Equal(Color.FromArgb(78, 201, 176).ToArgb(), bmp.GetPixel(15, 11).ToArgb());
        });
    }
}
