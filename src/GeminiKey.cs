using System.Text.Json;
namespace AtlasDecompiler;

/// <summary>Kunci Google AI untuk INFORMASI PERANGKAT, dihafalkan dalam aplikasi.
///
/// Disimpan di %LOCALAPPDATA%\ATLAS DECOMPILER\config\ai_keys.json.
/// Lokasi lama app (base\config) tetap dibaca sebagai cadangan.</summary>
internal static class GeminiKey
{
    /// <summary>Sebabnya bila menyimpan gagal — supaya tulisan "TIDAK TERSIMPAN" bisa diikuti
    /// alasan konkretnya.</summary>
    public static string LastError = "";
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ATLAS DECOMPILER", "config", "ai_keys.json");

    /// <summary>Memandang AKTIF hanya bila kuncinya benar-benar terisi (>10 karakter);
    /// keberadaan file saja tidak cukup.</summary>
    public static bool IsSet => Load() != "";

    public static string Load()
    {
        foreach (string p in Paths())
        {
            string k = ReadOne(p);
            // The LOCALAPPDATA file wins; the app-folder file is read only when the first has no
            // usable key.
            if (k.Length > 10) return k;
        }
        return "";
    }

    static string ReadOne(string p)
    {
        try
        {
            if (!File.Exists(p)) return "";
            // FileShare.ReadWrite lets the read succeed while another handle still has the file
            // open.
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var doc = JsonDocument.Parse(fs);
            // Several spellings of the property are accepted; the first one holding more than 10
            // characters is used.
            foreach (string name in new[] { "geminiApiKey", "GeminiApiKey", "gemini_api_key" })
                if (doc.RootElement.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String)
                {
                    string k = (e.GetString() ?? "").Trim();
                    if (k.Length > 10) return k;
                }
        }
        catch { /* berkas rusak atau dikunci; pembaca berikutnya dicoba */ }
        return "";
    }

    public static bool Save(string key)
    {
        LastError = "";
        string p = ConfigPath;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            string json = JsonSerializer.Serialize(new Dictionary<string, string> { ["geminiApiKey"] = key.Trim() });
            // Tulis DI TEMPAT (bukan File.WriteAllText): bila file tidak bisa dibuka,
            // berkas lama tetap utuh dan bisa dibaca.
            using (var fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                // The stream opens with OpenOrCreate, so it must be truncated first or bytes from
                // a longer old key would trail the new JSON.
                fs.SetLength(0);
                using var w = new StreamWriter(fs, new System.Text.UTF8Encoding(false));
                w.Write(json);
            }
            // Sembunyikan berkas agar kuncinya tidak terlihat sepintas.
            try { File.SetAttributes(p, FileAttributes.Hidden); } catch { }
        }
        catch (Exception e) { LastError = e.GetType().Name + " pada " + p + " — " + e.Message; return false; }

        // KEMBALIKAN true HANYA BILA BENAR-BENAR TERBACA. Program lain yang masih memegang
        // berkas baru bisa membuat pembacaan seketika mengembalikan "" padahal penulisan sukses;
        // coba beberapa kali, dan bila berkas belum juga bisa dibaca kembali, laporkan gagal.
        for (int i = 0; i < 6; i++)
        {
            if (ReadOne(p).Length > 10) return true;
            // Back-off grows 50, 100 … 300 ms, for about 1 s in total.
            System.Threading.Thread.Sleep(50 * (i + 1));
        }
        // Berkas boleh jadi terkunci PEMBACA (bukan tidak ada).
        try
        {
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // More than 20 bytes means the JSON was written even though it could not yet be parsed
            // back.
            if (fs.Length > 20) return true;          // ada isinya, hanya kuncinya belum terbaca
            LastError = "berkas hasil simpan kosong: " + p;
        }
        catch (Exception e) { LastError = e.GetType().Name + " saat membaca kembali " + p + " — " + e.Message; }
        return false;
    }

    public static bool Clear()
    {
        LastError = "";
        bool ok = true;
        foreach (string p in Paths())
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception e) { LastError = e.GetType().Name + " pada " + p + " — " + e.Message; ok = false; }
        // The app-folder copy is deleted too, otherwise Load would return it after the clear.
        return ok && Load() == "";          // berhasil bila tak satu pun sisa yang bisa dibaca
    }

    private static IEnumerable<string> Paths()
    {
        // First path has priority in Load.
        yield return ConfigPath;      // LOCALAPPDATA
        yield return System.IO.Path.Combine(
            AppContext.BaseDirectory, "config", "ai_keys.json");
    }
}
