/*
 * Hosts a SettingsTab on its own plain form and checks its key, cache, folder and update actions
 * through the labels they set and the files they leave. The key and cache tests clear what they
 * save. The folder test puts a fake explorer.exe first on PATH to record the paths it is given.
 * The update tests write updater.cfg beside the test assembly and delete it in finally blocks.
 */
using System.Diagnostics;

namespace AtlasDecompiler.Tests;

public class SettingsTests
{
    /// <summary>
    /// Shorthand for reading a private field of the tab.
    /// </summary>
    private static T Get<T>(SettingsTab t, string f) => Ui.Get<T>(t, f);

    private static void WithTab(Action<SettingsTab> body) => Ui.Run(() =>
    {
        using var f = new Form();
        var tab = new SettingsTab();
        f.Controls.Add(tab);
        f.Show();
        body(tab);
    });

    [Fact]
    public void KeySaveTestAndDelete() => WithTab(t =>
    {
        GeminiKey.Clear();
        var box = Get<TextBox>(t, "_keyBox");
        var say = Get<Label>(t, "_keySay");
        // After trimming, this key is 10 characters. It is rejected as too short, and Load still
        // returns an empty string.
        box.Text = " 0123456789 ";
        Ui.Click(t, "1. SIMPAN KUNCI");
        Assert.StartsWith("Kunci terlalu pendek", say.Text);
        Assert.Equal("", GeminiKey.Load());
        // This 21-character key is accepted. The status line counts its characters, and the box is
        // emptied after saving.
        box.Text = "AIzaSettingsKey-12345";
        Ui.Click(t, "1. SIMPAN KUNCI");
        Assert.Equal("Status: kunci tersimpan (21 karakter)", Get<Label>(t, "_keyState").Text);
        Assert.Equal("", box.Text);
        Assert.Equal("AIzaSettingsKey-12345", GeminiKey.Load());
        Ui.Click(t, "2. UJI KONEKSI");
        // The connection test finishes in the background, so the test pumps until its message
        // appears. The made-up key is expected to fail.
        Assert.True(Ui.Pump(() => say.Text.StartsWith("koneksi gagal: ")), say.Text);
        Ui.Click(t, "HAPUS KUNCI");
        Assert.Equal("Kunci dihapus dari berkas config.", say.Text);
        // Deleting the key removes the config file, so the next connection test has no key to use.
        Assert.False(File.Exists(GeminiKey.ConfigPath));
        Ui.Click(t, "2. UJI KONEKSI");
        Assert.Equal("Belum ada kunci untuk diuji.", say.Text);
    });

    [Fact]
    public void ClearCacheDeletesTheFile()
    {
        // Reading Ui.Home runs Ui's static constructor, which sets XDG_DATA_HOME to the tests'
        // folder before SpecCache is first used.
        _ = Ui.Home;
        SpecCache.Clear();
        // One saved device makes the tab open with a count of 1.
        SpecCache.Save("Vivo Y03", new Dictionary<string, string> { ["Platform|Chipset"] = "MT6761" });
        WithTab(t =>
        {
            Assert.Equal($"Tersimpan 1 perangkat — {SpecCache.FilePath}", Get<Label>(t, "_cacheState").Text);
            Ui.Click(t, "KOSONGKAN CACHE");
            Assert.Equal("Cache spesifikasi dikosongkan.", Get<Label>(t, "_cacheSay").Text);
            Assert.Equal($"Tersimpan 0 perangkat — {SpecCache.FilePath}", Get<Label>(t, "_cacheState").Text);
            Assert.False(File.Exists(SpecCache.FilePath));
        });
    }

    [Fact]
    public void FolderButtonsStartExplorerWithTheFolder()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Ui.Home, "explorer")).FullName;
        var record = Path.Combine(bin, "record.txt");
        // The fake explorer.exe is a shell script that appends its first argument to record.txt.
        // chmod makes it executable so it can be started by name.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$1\" >> \"{record}\"\n");
        Process.Start("chmod", $"+x \"{bin}/explorer.exe\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder puts this script ahead of any other explorer.exe on PATH. The
        // finally block restores the old PATH.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            WithTab(t =>
            {
                foreach (var b in new[] { "BUKA FOLDER UPDATE", "BUKA FOLDER DATA", "BUKA FOLDER PROGRAM" }) Ui.Click(t, b);
                // The started processes run on their own, so the test pumps for up to 10 seconds
                // until three lines are recorded.
                Assert.True(Ui.Pump(() => File.Exists(record) && File.ReadAllLines(record).Length == 3, 10000));
            });
            // The lines may arrive in any order, so they are sorted: temp folder first, program
            // folder last, and the spec cache folder in between. This matches the UPDATE, DATA and
            // PROGRAM buttons.
            Assert.Equal(new[] { Path.GetTempPath(), Path.GetDirectoryName(SpecCache.FilePath), AppContext.BaseDirectory },
                File.ReadAllLines(record).OrderBy(l => l == AppContext.BaseDirectory ? 2 : l == Path.GetTempPath() ? 0 : 1));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void UpdateCheckSaysWhyNothingIsInstalled()
    {
        var cfg = Path.Combine(AppContext.BaseDirectory, "updater.cfg");
        var dir = Directory.CreateDirectory(Path.Combine(Ui.Home, "update-check")).FullName;
        // A local HTTP server over the same folder, used in the last case.
        using var feed = UpdateTests.Serve(dir);
        try
        {
            WithTab(t =>
            {
                string Check()
                {
                    var say = Get<Label>(t, "_updSay");
                    Ui.Click(t, "CEK UPDATE SEKARANG");
                    // The check runs asynchronously, so the test pumps until the "sedang mengecek"
                    // text has been replaced.
                    Assert.True(Ui.Pump(() => !say.Text.StartsWith("sedang mengecek")), say.Text);
                    return say.Text;
                }
                // With no updater.cfg at all, the check reports that the file is missing or empty.
                File.Delete(cfg);
                Assert.Equal("updater.cfg tidak ada / kosong di folder aplikasi", Check());
                File.WriteAllText(cfg, "DIR=" + dir);
                File.WriteAllText(Path.Combine(dir, "version.txt"), "0.0.1");
                // A DIR source at version 0.0.1 is not newer than the running version.
                Assert.StartsWith("folder lokal belum lebih baru dari v", Check());
                File.WriteAllText(Path.Combine(dir, "version.txt"), "999.0");
                // Version 999.0 is newer, but the folder holds no installer, and the message names
                // that version.
                Assert.Equal("version.txt lokal menyebut v999.0 tapi installer-nya belum ada di folder", Check());
                // The URL case serves the same folder over HTTP, and version 0.0.1 is reported as
                // already up to date.
                File.WriteAllText(cfg, "URL=" + feed.Url);
                File.WriteAllText(Path.Combine(dir, "version.txt"), "0.0.1");
                Assert.StartsWith("sudah versi terbaru (", Check());
            });
        }
        finally { File.Delete(cfg); }
    }

    [Fact]
    public void GeminiKeyReadsSpellingsAndTheLocalFileFirst()
    {
        _ = Ui.Home;
        // A second key file sits under the application folder, at config/ai_keys.json.
        var app = Path.Combine(AppContext.BaseDirectory, "config", "ai_keys.json");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        Directory.CreateDirectory(Path.GetDirectoryName(GeminiKey.ConfigPath)!);
        try
        {
            // The snake_case key name is read and its value trimmed.
            File.WriteAllText(app, "{\"gemini_api_key\":\" AppFolderKey-000 \"}");
            Assert.Equal("AppFolderKey-000", GeminiKey.Load());
            File.WriteAllText(GeminiKey.ConfigPath, "{\"GeminiApiKey\":\"0123456789\"}");      // 10 characters: no key
            // The local file's 10-character value is rejected, so Load falls back to the
            // application folder's key.
            Assert.Equal("AppFolderKey-000", GeminiKey.Load());
            // With both spellings in one file, the 1-character geminiApiKey is passed over and
            // GeminiApiKey is used. A valid local key wins over the application folder's key.
            File.WriteAllText(GeminiKey.ConfigPath, "{\"geminiApiKey\":\"x\",\"GeminiApiKey\":\"LocalKey-00000\"}");
            Assert.Equal("LocalKey-00000", GeminiKey.Load());
            Assert.True(GeminiKey.IsSet);
            // Clear returns true and also deletes the application folder's key file.
            Assert.True(GeminiKey.Clear());
            Assert.False(File.Exists(app));
            Assert.False(GeminiKey.IsSet);
        }
        finally { File.Delete(app); }
    }

    [Fact]
    public void UpdaterReadsItsCfgAndQuotesTheRelaunchScript()
    {
        var cfg = Path.Combine(AppContext.BaseDirectory, "updater.cfg");
        // The comment line is ignored, the lowercase "dir" key is still read, and whitespace
        // around names and values is trimmed.
        File.WriteAllText(cfg, "# sumber update\n  dir= /srv/update  \nURL= http://127.0.0.1:9/feed/ \n");
        try { Assert.Equal(("/srv/update", "http://127.0.0.1:9/feed/"), Updater.BacaCfg()); }
        finally { File.Delete(cfg); }

        // The path contains both a space and an apostrophe.
        var ps = Updater.RelaunchScript(4242, "/opt/O'Brien apps/AtlasDecompiler.exe");
        Assert.Contains("while (Get-Process -Id 4242 -ErrorAction SilentlyContinue)", ps);
        // In a PowerShell single-quoted string an apostrophe is doubled, so O'Brien appears as
        // O''Brien. The space stays inside the one quoted string.
        Assert.Contains("[IO.File]::Open('/opt/O''Brien apps/AtlasDecompiler.exe', 'Open', 'Read', 'None')", ps);
        Assert.Contains("-not (Get-Process -Name 'AtlasDecompiler' -ErrorAction SilentlyContinue)) { Start-Process -FilePath '/opt/O''Brien apps/AtlasDecompiler.exe' }", ps);
    }
}
