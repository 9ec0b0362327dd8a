using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AtlasDecompiler;

/// <summary>
/// Pengisian item SpecSheet yang tidak tercetak nilainya di ROM.
///
/// Sumber, dalam urutan prioritas:
///   1. Google AI (Gemini), tanpa lalu dengan Google Search grounding. Kunci API-nya berada
///      di config/ai_keys.json.
///   2. ATLAS AI SERVER (localhost:8095) — bila kunci Gemini kosong / hasilnya kurang lengkap.
///
/// Keluarannya selalu pasangan ITEM → nilai beserta nama sumbernya.
/// </summary>
public static class SpecFetcher
{
    const string Endpoint = "https://generativelanguage.googleapis.com/v1beta/models/";
    const string KuotaErr = "kuota Google AI pada kunci ini habis (HTTP 429). "
                          + "Tunggu beberapa jam, atau kosongkan kunci di KUNCI AI supaya memakai ATLAS AI SERVER.";

    /// <summary>Satu pertanyaan/alat untuk perangkat aktif. Mengembalikan jawaban 1 baris, atau
    /// teks kosong bila tidak satu pun sumber menjawab.</summary>
    public static async Task<string> AskAsync(string question)
    {
        // An empty key skips Google AI entirely, so every question then goes straight to the local
        // server.
        string key = GeminiKey.Load();
        if (key != "")
        {
            foreach (var model in Models)
            {
                // Models are tried in array order, and the first non-empty reply wins.
                var (text, status, why) = await PostAsync(key, model, question, json: false);
                if (text != "") return OneLine(text);
                // Status 400 is not listed here, so a bad key only stops the loop when the error
                // message mentions "API key"; otherwise each model is tried in turn.
                if (status == 401 || status == 403 || status == 429 || why.Contains("API key", StringComparison.OrdinalIgnoreCase))
                    break;              // kunci-nya salah / habis kuota — tidak gunanya ganti model
            }
        }
        // Reached when there is no key, every model returned nothing, or the key was rejected; an
        // empty server reply yields "".
        return OneLine(await AiServerAsync(question));
    }

    static async Task<(string text, int status, string why)> PostAsync(string key, string model, string prompt,
                                                                       bool json, bool search = false)
    {
        // JSON requests get 3000 output tokens because the whole skeleton comes back filled;
        // one-line questions need only 300.
        var gen = new Dictionary<string, object?> { ["temperature"] = 0.1, ["maxOutputTokens"] = json ? 3000 : 300 };
        if (json) gen["responseMimeType"] = "application/json";
        var body = new Dictionary<string, object?>
        {
            ["contents"] = new[] { new { parts = new[] { new { text = prompt } } } },
            ["generationConfig"] = gen,
        };
        // Google Search grounding.
        if (search) body["tools"] = new object[] { new Dictionary<string, object?> { ["googleSearch"] = new { } } };
        try
        {
            // A new HttpClient is made per call, so its timeout applies to this request alone: 90
            // s for JSON, 45 s otherwise.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(json ? 90 : 45) };
            // The key travels in the query string and is escaped so characters such as '+' or '/'
            // survive.
            string url = Endpoint + model + ":generateContent?key=" + Uri.EscapeDataString(key);
            var res = await http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            string raw = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                // Only the first 140 characters of the error body's "message" field are taken,
                // with no JSON parsing, so a malformed error body still yields a reason.
                var m = Regex.Match(raw, "\"message\"\\s*:\\s*\"([^\"]{0,140})");
                // The status is passed up so callers can tell 401/403/429 from other failures.
                return ("", (int)res.StatusCode, m.Success ? m.Groups[1].Value : Trunc(raw, 120));
            }
            // A 200 with no usable text still returns "", which callers treat as no answer.
            return (Text(raw), 200, "");
        }
        catch (Exception e) { return ("", 0, Trunc(e.Message, 120)); }
    }

    /// <summary>Uji kunci (dari kotak teks, bukan dari file) dan laporkan sebabnya — tanpa ini
    /// pengguna hanya tahu kolomnya negatif, tidak tahu apa yang sebenarnya keliru.</summary>
    public static async Task<(bool ok, string message)> TestAsync(string key)
    {
        key = (key ?? "").Trim();
        // Keys of 10 characters or fewer count as empty, the same threshold GeminiKey.Load uses.
        if (key.Length <= 10) return (false, "kunci belum diisi");
        string last = "";
        foreach (var model in Models)
        {
            var (text, status, why) = await PostAsync(key, model, "Balas persis: OK", json: false);
            if (text != "") return (true, "berhasil lewat model " + model);
            // Status 0 means the request threw (timeout, network), so only the exception text is
            // kept.
            last = status == 0 ? why : "HTTP " + status + " — " + why;
            // Hanya ini yang benar-benar berarti "kuncinya salah / tidak punya hak".
            bool authorized = status is 400 or 401 or 403
                && (why.Contains("API key not valid", StringComparison.OrdinalIgnoreCase)
                    || why.Contains("API key", StringComparison.OrdinalIgnoreCase)
                    || why.Contains("permission", StringComparison.OrdinalIgnoreCase)
                    || status == 401 || status == 403);
            // Only a rejection stops the test early; 429 or 5xx falls through to the next model,
            // so the last error is the one reported.
            if (authorized) return (false, "kunci ditolak Google: " + last);
            // Selain itu coba model berikutnya.
        }
        // last is empty only if Models were never tried.
        return (false, last == "" ? "tidak ada model yang menjawab" : last);
    }

    /// <summary>Baris pertama jawaban saja.</summary>
    static string OneLine(string s) => Regex.Replace(s, "\\s*\\n.*", "").Replace("\r", "").Trim();

    /// <summary>
    /// Order matters: every loop stops at the first model that answers, so cheaper ones come first.
    /// </summary>
    static readonly string[] Models = { "gemini-3.5-flash-lite", "gemini-3.5-flash", "gemini-3-flash-preview",
                                        "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-flash-latest" };

    /// <summary>Isi nilai per item untuk perangkat tertentu.
    ///   1. Google AI  — pasangan ITEM: nilai lewat JSON (tanpa, lalu dengan, grounding).
    ///   2. ATLAS AI SERVER — teks line-oriented; dipakai bila lebih lengkap dari Google AI.
    /// Hasil dikembalikan bersama nama sumbernya.</summary>
    public static async Task<(Dictionary<string, string> items, string source)> FetchAsync(string device, string hints)
    {
        // A blank device returns no items, and the reason goes in the source slot.
        if (string.IsNullOrWhiteSpace(device)) return (new(), "perangkat belum teridentifikasi");
        string key = GeminiKey.Load();

        var gem = new Dictionary<string, string>();
        string why = "";

        // 1. Google AI.
        if (key != "")
        {
            (gem, why) = await FromGeminiAsync(device, hints, key);
            // Eight or more items counts as complete enough, so the local server is not asked at
            // all.
            if (gem.Count >= 8) return (gem, "Google AI (Gemini)");
        }

        // 2. ATLAS AI SERVER.
        var server = await FromAiServerAsync(device, hints);

        // 3. Yang lebih lengkap dipakai.
        if (server.Count > gem.Count) return (server, "ATLAS AI SERVER :8095");
        // Ties go to Google AI, because the server result wins only when it is strictly larger.
        if (gem.Count > 0) return (gem, "Google AI sebagian");

        if (key == "")
            return (new(), "kunci Gemini belum diisi (config\\ai_keys.json) dan AI SERVER tidak menjawab");
        // why carries the last Gemini reason (rejected key, quota, or the per-model error chain).
        return (new(), why == "" ? "Google AI tidak mengembalikan nilai yang dikenali" : why);
    }

    /// <summary>Kerangka JSON { "Class": { "Item": "" } } dari item SpecSheet.</summary>
    internal static string Skeleton()
    {
        var tree = new Dictionary<string, Dictionary<string, string>>();
        foreach (var (s, i) in SpecSheet.Items)
        {
            // Items are grouped by class, keeping first-seen class order in the skeleton.
            if (!tree.TryGetValue(s, out var c)) tree[s] = c = new();
            c[i] = "";
        }
        return JsonSerializer.Serialize(tree);
    }

    /// <summary>Google AI: pasangan ITEM → nilai, diminta sebagai JSON lalu dipetakan ke item sheet.</summary>
    public static async Task<(Dictionary<string, string> items, string source)> FromGeminiAsync(
        string device, string hints, string apiKey)
    {
        // Case-insensitive keys match the dictionaries produced by Fill.
        var outp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var errs = new List<string>();

        string prompt =
            "Perangkat: " + device + (hints == "" ? "" : "  (kode model pada dump: " + hints + ")") + "\n" +
            "Cari spesifikasi smartphone tersebut di web, lalu isi NILAI untuk setiap item di bawah.\n" +
            "Jawab HANYA JSON, struktur dan nama kunci persis seperti contoh, tanpa markdown:\n" +
            Skeleton() + "\n" +
            "Aturan: nilai singkat (maks 90 karakter), bahasa Indonesia, satu nilai per item, isi \"\" bila benar-benar " +
            "tidak diketahui. Jangan menambah atau mengubah nama item.\n" +
            "Jangan mengarang: lebih baik kosong daripada salah.";

        // Dua lintasan: pertama tanpa Google Search grounding; lintasan dengan grounding hanya
        // dipakai bila yang pertama tidak menghasilkan nilai apa pun.
        foreach (bool search in new[] { false, true })
        {
            foreach (var model in Models)
            {
                var (text, status, why) = await PostAsync(apiKey, model, prompt, json: true, search);
                // A rejected key ends both passes at once; carrying on would only repeat the same
                // error.
                if (status == 401 || status == 403 || why.Contains("API key", StringComparison.OrdinalIgnoreCase))
                    return (outp, "kunci Gemini ditolak: " + why);
                // A 429 stops everything with the quota message; other empty replies are logged
                // and the next model is tried.
                if (text == "") { errs.Add(model + (search ? "+search " : " ") + status + ": " + why); if (status == 429) return (outp, KuotaErr); continue; }
                var parsed = Fill(text);
                // The best single reply is kept; results from different models are never merged.
                if (parsed.Count > outp.Count) outp = parsed;
                if (outp.Count >= 8) return (outp, "");     // cukup lengkap
            }
            // The grounded pass runs only when the plain pass produced nothing.
            if (!search && outp.Count > 0) break;
        }
        // The error chain is kept short, for example "gemini-2.5-flash 500: ... →
        // gemini-flash-latest+search 0: ...".
        return (outp, Trunc(string.Join(" → ", errs), 220));
    }

    static string Text(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Missing candidates or parts (for example a blocked reply) throw, and the catch turns
            // that into "".
            var parts = doc.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts");
            var sb = new StringBuilder();
            foreach (var p in parts.EnumerateArray())
                if (p.TryGetProperty("text", out var t)) sb.Append(t.GetString());
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>Petakan JSON { "Class": { "Item": "nilai" } } ke item resmi SpecSheet.</summary>
    internal static Dictionary<string, string> Fill(string raw)
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string js = raw.Trim();
        // Text outside the outermost braces, such as a code fence, is cut off before parsing.
        int a = js.IndexOf('{'), b = js.LastIndexOf('}');
        if (a < 0 || b <= a) return found;
        try
        {
            using var doc = JsonDocument.Parse(js[a..(b + 1)]);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return found;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.Object)
                {
                    string section = p.Name;
                    foreach (var q in p.Value.EnumerateObject()) Put(found, section, q.Name, Val(q.Value));
                }
                else Put(found, "", p.Name, Val(p.Value));
            }
        }
        catch { /* tetap pakai yang berhasil */ }
        return found;
    }

    static string Val(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "ya",
        JsonValueKind.False => "tidak",
        _ => "",
    };

    static void Put(Dictionary<string, string> outp, string section, string item, string value)
    {
        value = Regex.Replace(value, "\\s{2,}", " ").Trim();
        // Placeholder answers such as "-" or "N/A" count as unknown and are dropped.
        if (value.Length == 0 || value == "-" || value == "–" || value == "—" || value == "null" || value == "N/A") return;
        if (value.Length > 160) value = value[..160];          // biarpun diminta pendek, cegah ocehan
        string key = Match(section, item);
        // The first value for a sheet item wins; later duplicates are ignored.
        if (key != "" && !outp.ContainsKey(key)) outp[key] = value;
    }

    /// <summary>Huruf kecil, hanya huruf dan angka.</summary>
    static string Norm(string x) => new(x.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Cocokkan nama yang ditulis model ("Marketing_name", "Commercial_Name") ke item sheet.</summary>
    static string Match(string section, string item)
    {
        // '_' and '|' become spaces only before Norm, which strips them anyway, so
        // "Marketing_name" becomes "marketingname".
        string gi = Norm(item.Replace('_', ' ').Replace('|', ' '));
        string gs = Norm(section);
        // Cocokkan nama item (atau class+item) PERSIS lebih dulu; kecocokan parsial hanya dipakai
        // bila tidak ada yang persis.
        var hits = SpecSheet.Items.Where(p => Norm(p.Item) == gi
                                          || Norm(p.Section + p.Item) == gi).ToList();
        // The partial fallback needs more than 4 normalized characters, so a short name like "ram"
        // cannot match many items.
        if (hits.Count == 0) hits = SpecSheet.Items.Where(p => gi.Length > 4 && Norm(p.Item).Contains(gi)).ToList();
        if (hits.Count == 0) return "";
        // Among several hits, the one whose class matches the given section wins; otherwise the
        // first in sheet order.
        var hit = hits.FirstOrDefault(p => gs != "" && Norm(p.Section) == gs);
        // A default tuple has a null item, which means no class match was found.
        if (hit.Item is null) hit = hits[0];
        return SpecSheet.Key(hit.Section, hit.Item);
    }

    static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>ATLAS AI SERVER (localhost:8095): satu pertanyaan, satu jawaban.</summary>
    static async Task<string> AiServerAsync(string question)
    {
        try
        {
            // Three minutes, because a local model can be slow on the long spec prompt.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            var body = JsonSerializer.Serialize(new { question, mode = "chat" });
            var res = await http.PostAsync("http://localhost:8095/ai",
                new StringContent(body, Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Any failure (server down, non-JSON reply, missing "answer") yields "".
            return doc.RootElement.TryGetProperty("answer", out var a) ? a.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>ATLAS AI SERVER: jawaban baris "Class/Item: nilai" dipetakan ke item sheet.</summary>
    static async Task<Dictionary<string, string>> FromAiServerAsync(string device, string hints)
    {
        var outp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (var (s, i) in SpecSheet.Items) sb.Append(s).Append('/').Append(i).Append('\n');
        string prompt =
            "Perangkat: " + device + (hints != "" ? "  (kode model: " + hints + ")" : "") + "\n" +
            "Tulis spesifikasi lengkapnya. Jawab HANYA baris \"ITEM: nilai\", satu per baris, " +
            "pakai nama ITEM persis seperti daftar di bawah, tanpa penjelasan lain. " +
            "Kalau tidak tahu, tulis \"ITEM: -\".\n" + sb;
        string raw = await AiServerAsync(prompt);
        foreach (var line in raw.Split('\n'))
        {
            int c = line.IndexOf(':');
            // A colon before position 3 cannot follow a real item name, so the line is skipped.
            if (c < 3) continue;
            string item = line[..c].Trim().Replace('_', ' ');
            // "Class/Item" supplies a section hint; a bare "Item" is matched by name alone.
            string[] parts = item.Split('/');
            // A "-" value is discarded by Put, which is what "unknown" answers turn into.
            Put(outp, parts.Length > 1 ? parts[0] : "", parts.Length > 1 ? parts[1] : item, line[(c + 1)..]);
        }
        return outp;
    }
}
