using System.Text.Json;

namespace AtlasDecompiler;

/// <summary>Cache nilai spesifikasi per perangkat, dikunci oleh nama perangkat (huruf besar).
///
/// Tujuannya: perangkat yang sudah sekali dicetak tidak perlu dicetak ulang meskipun dibuka
/// dalam sesi lain. Disimpan di %LOCALAPPDATA%\ATLAS DECOMPILER\spec-cache.json.</summary>
internal static class SpecCache
{
    static Dictionary<string, Dictionary<string, string>>? _all;

    static string Path_() => System.IO.Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "ATLAS DECOMPILER", "spec-cache.json");

    static Dictionary<string, Dictionary<string, string>> Load_()
    {
        // The file is read once per process; after that, every access goes through this in-memory
        // copy.
        if (_all is not null) return _all;
        // A missing or corrupt file starts an empty cache; the bad file is replaced on the next
        // Save. A file that exists but cannot be read now is read again on the next access, so a
        // Save does not overwrite the other devices with only its own.
        try { _all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Path_())) ?? new(); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException and not FileNotFoundException and not DirectoryNotFoundException) { return new(); }
        catch { _all = new(); }
        return _all;
    }

    /// <summary>Hasil sebelumnya untuk perangkat ini; kosong kalau belum pernah dicetak.</summary>
    public static Dictionary<string, string> Load(string device)
    {
        string d = (device ?? "").Trim().ToUpperInvariant();
        // Keys starting with '_' are metadata such as "_sumber" and are never returned as spec
        // items.
        return (d == "" ? new Dictionary<string, string>()
                        : Load_().GetValueOrDefault(d) ?? new Dictionary<string, string>())
               .Where(kv => !kv.Key.StartsWith('_')).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Sumber nilai yang disimpan untuk perangkat ini ("Google AI" / "ATLAS AI SERVER
    /// :8095"), atau kosong bila tidak tercatat.</summary>
    public static string SourceOf(string device)
    {
        string d = (device ?? "").Trim().ToUpperInvariant();
        return d == "" ? "" : Load_().GetValueOrDefault(d)?.GetValueOrDefault("_sumber", "") ?? "";
    }

    /// <summary>Lokasi berkas cache, agar bisa ditampilkan kepada operator.</summary>
    public static string FilePath => Path_();

    /// <summary>Jumlah perangkat yang sudah tercatat.</summary>
    public static int DeviceCount() => Load_().Count;

    /// <summary>Hapus cache sepenuhnya — untuk mengawali sesi bersih.</summary>
    public static bool Clear()
    {
        // The memory copy is reset as well, otherwise the next Save would write the old entries
        // back.
        try { if (File.Exists(Path_())) File.Delete(Path_()); _all = new(); return true; }
        catch { return false; }
    }

    public static void Save(string device, IReadOnlyDictionary<string, string> values,
                            string source = "")
    {
        string d = (device ?? "").Trim().ToUpperInvariant();
        // An empty result never replaces earlier values for the device.
        if (d == "" || values.Count == 0) return;
        var all = Load_();
        // Jangan di-merge: yang baru menggantikan keseluruhannya.
        var clean = values.Where(kv => !kv.Key.StartsWith('_'))
                          .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Keys starting with '_' in the input were removed above, so only this line can set
        // "_sumber".
        if (source != "") clean["_sumber"] = source;     // dari mana nilai ini berasal
        all[d] = clean;
        try
        {
            string p = Path_();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            // The whole cache is rewritten every time; when the write fails, memory stays updated
            // but the disk does not.
            File.WriteAllText(p, JsonSerializer.Serialize(all));
        }
        catch { /* cache gagal disimpan tidak boleh membatalkan cetak yang sudah jadi */ }
    }
}
