/*
 * Works out which chip vendor (MediaTek, Qualcomm, Unisoc or Apple) made a firmware image by
 * adding weighted evidence from several sources into one per-vendor score dictionary. ScanMarks
 * reads the raw file bytes and returns byte-pattern scores. Detect copies those scores, then
 * AddProps, AddRegions and AddSocHint each add to the same dictionary and append (vendor, weight,
 * text) evidence to a shared Result. Finish picks the highest total, keeps the runner-up for the
 * confidence ratio, and orders the evidence text. SocModel and Storage are filled along the way by
 * the first source that gives a usable value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AtlasDecompiler
{
    /// <summary>
    /// Penentu vendor otomatis dengan SKOR BUKTI (evidence scoring).
    ///
    /// Tiap sumber memberi skor; tertinggi menang. Semua sumber dicatat sebagai evidence
    /// agar hasil bisa diverifikasi di laporan.
    ///
    /// Sumber & bobot:
    ///  • Property (ro.soc.manufacturer, ro.hardware/ro.boot.hardware, pola ro.board.platform dll.)
    ///  • Nama partisi (nvitem/uboot_log/l_modem/pm_sys = Unisoc; preloader/nvram = MediaTek; xbl/abl = Qualcomm)
    ///  • Byte-run scan (DHTB, "QUALCOMM"/"Unisoc"/"MediaTek" literal, iBoot/IM4P)
    ///  • Kode chip (MSM8916/MT6768/UMS512)
    /// </summary>
    public static class VendorDetect
    {
        /// <summary>
        /// Vendor ids are the keys of every score dictionary and the vendor column of the Marks,
        /// PlatformPats and RegionKeys tables. Unknown (-1) means no decision was made, and it also
        /// tags evidence that belongs to no vendor, such as the storage line.
        /// </summary>
        public const int Unknown = -1;
        public const int MediaTek = 0;
        public const int Qualcomm = 1;
        public const int Unisoc = 2;
        public const int Apple = 3;

        /// <summary>
        /// Any id other than the four vendors, Unknown included, falls through to the "not yet
        /// detected" label.
        /// </summary>
        public static string Name(int v) => v switch
        {
            MediaTek => "MEDIATEK",
            Qualcomm => "QUALCOMM",
            Unisoc => "SPREADTRUM/UNISOC",
            Apple => "BIONIC (APPLE)",
            _ => "belum terdeteksi",
        };

        /// <summary>
        /// Caps the count of one byte pattern or chip code over the whole scan, so a pattern adds
        /// at most 40 × its weight. It is also the full weight of a meaningful property in
        /// AddProps.
        /// </summary>
        private const int CountCap = 40;

        /// <summary>
        /// Collects the outcome of Detect. Vendor, Score and RunnerUp are set only by Finish, and
        /// Evidence is rebuilt from Ev by Finish.
        /// </summary>
        public sealed class Result
        {
            public int Vendor = Unknown;
            public int Score;
            public int RunnerUp;
            /// <summary>
            /// Example: a winner at 120 and a runner-up at 40 gives 120/160 = 0.75, so
            /// ConfidencePct is 75. With no runner-up the ratio is 1.0. When both are 0 the result
            /// is 0, which avoids dividing by zero.
            /// </summary>
            public double Confidence => Score + RunnerUp == 0 ? 0 : (double)Score / (Score + RunnerUp);
            public int ConfidencePct => Score + RunnerUp == 0 ? 0 : (int)Math.Floor(Confidence * 100);
            public readonly List<string> Evidence = new();
            /// <summary>
            /// The weight stored here is used only to sort evidence lines in Finish. It never
            /// changes the score.
            /// </summary>
            internal readonly List<(int v, int w, string t)> Ev = new();
            public string SocModel = "";
            public string Storage = "";
            public override string ToString() => $"{Name(Vendor)} ({ConfidencePct}%, skor {Score})";
        }

        private static void AddEv(Result r, int vendor, int weight, string text) => r.Ev.Add((vendor, weight, text));

        /// <summary>
        /// The pattern is anchored at both ends, so only a whole code such as mt6358 or pm8150a
        /// matches, not a longer string that contains one.
        /// </summary>
        private static readonly Regex PmicRx =
            new(@"^(?:mt63\d{2}|pm\d{3,4}[a-z]?|pmi\d{3}|smb\d{3,4}|mp\d{4})$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Any exception from the match counts as "not excluded".
        /// </summary>
        private static bool IsPmic(string code) { try { return PmicRx.IsMatch(code); } catch { return false; } }
        /// <summary>
        /// Uses two passes. The first takes the most frequent non-excluded code that contains a
        /// digit. Only if that finds nothing does the second allow letter-only code names. Because
        /// the test is strict "&gt;", ties keep the first code enumerated. Example: {mt6358:10,
        /// mt6768:4, taro:20} gives mt6768, because mt6358 is excluded and taro has no digit.
        /// Returns "" when the dictionary is empty or every code is excluded.
        /// </summary>
        public static string BestChip(Dictionary<string, int> chips)
        {
            string best = ""; int bestN = 0;
            foreach (var (chip, n) in chips)
            {
                if (!IsPmic(chip) && chip.Any(char.IsDigit) && n > bestN) { bestN = n; best = chip; }
            }
            if (best != "") return best;
            foreach (var (chip, n) in chips)
                if (!IsPmic(chip) && n > bestN) { bestN = n; best = chip; }
            return best;
        }

        /// <summary>
        /// Returns the first chip-code match in the value, or "" when nothing matches. A null value
        /// is treated as empty.
        /// </summary>
        private static string ChipCode(string val)
        {
            try { return ChipRx.Match(val ?? "").Value.Trim(); } catch { return ""; }
        }

        // ---- Penanda byte-run ----

        // (pattern literal, skor per temuan yang dibatasi CountCap, vendor)
        private static readonly (string pat, int w, int vendor)[] Marks = new[]
        {
            // Unisoc/Spreadtrum
            ("sprd", 2, Unisoc), ("SPRD", 2, Unisoc), ("Sprd", 2, Unisoc),
            ("unisoc", 3, Unisoc), ("UNISOC", 3, Unisoc), ("Unisoc", 3, Unisoc),
            ("sharkl", 4, Unisoc), ("SHARKL", 4, Unisoc),
            ("DHTB", 3, Unisoc), ("splloader", 4, Unisoc),
            ("nvitem", 3, Unisoc), ("srecord", 3, Unisoc),
            ("spreadtrum", 4, Unisoc), ("Spreadtrum", 4, Unisoc),
            // MediaTek
            ("MEDIATEK", 4, MediaTek), ("mediatek", 4, MediaTek), ("MediaTek", 4, MediaTek),
            ("DA_PL", 5, MediaTek), ("SCRAMPER_EBB", 6, MediaTek), ("HARBOR_B", 5, MediaTek),
            ("mt67", 3, MediaTek), ("mt68", 3, MediaTek), ("mt81", 3, MediaTek), ("mt87", 3, MediaTek),
            ("MT67", 3, MediaTek), ("MT68", 3, MediaTek), ("MT81", 3, MediaTek),
            ("CMD_65", 5, MediaTek), ("wlancs1", 4, MediaTek), ("WIFI_FW_MTK", 5, MediaTek),
            ("mtk", 1, MediaTek),
            // Qualcomm
            ("QUALCOMM", 4, Qualcomm), ("qualcomm", 4, Qualcomm), ("Qualcomm", 4, Qualcomm),
            ("PHNTOOL", 6, Qualcomm), ("QSEE", 4, Qualcomm), ("qsee", 4, Qualcomm),
            ("TianoCore", 5, Qualcomm), ("QCDT", 4, Qualcomm),
            ("qcom", 3, Qualcomm), ("QCOM", 3, Qualcomm), ("msm8", 3, Qualcomm), ("MSM8", 3, Qualcomm),
            ("sdm8", 3, Qualcomm), ("SDM8", 3, Qualcomm), ("SMDK", 3, Qualcomm),
            ("ADSP", 2, Qualcomm), ("MPASS", 3, Qualcomm), ("hyp8x", 4, Qualcomm),
            // Apple/Bionic
            ("iBoot", 5, Apple), ("IM4P", 6, Apple), ("APFS", 4, Apple),
            ("com.apple.", 4, Apple), ("SecureBootEnabled", 2, Apple),
        };

        /// <summary>
        /// The lookarounds stop a code from matching inside a longer alphanumeric run. "xmt6768"
        /// does not match, but "mt6768_v1" yields mt6768, because "_" is not in the class.
        /// IgnoreCase applies to the lookaround classes too.
        /// </summary>
        private static readonly Regex ChipRx = new(
            @"(?<![a-z0-9])(?:msm\d{4}[a-z]?|sdm\d{3}[a-z]?|apq\d{4}|qcs\d{4}|qcm\d{4}|sm[4578]\d{3}[a-z]?|waipio|kalama|lahaina|taro|holi|bengal|trinket|pineapple|mt\d{4}[a-z]?|dimensity\s?\d{4}|helio\s?[a-g]\d{2}|ums\d{3}|sharkl\d[a-z]?|ud\d{3}|exynos\s?\d{4}|s5l\d{4})(?![a-z0-9])",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Pindai byte seluruh/sekian file (dibatasi maxBytes) untuk penanda vendor & kode chip.
        /// Dikembalikan: skor per vendor, temuan (untuk Evidence), kode chip.
        /// </summary>
        public static Dictionary<int, int> ScanMarks(string path, long maxBytes, out Dictionary<string, int> hits, out Dictionary<string, int> chips)
        {
            // Keys compare case-insensitively, so case variants of one mark (e.g. "sprd" and
            // "SPRD") share one counter, and MT6768/mt6768 chip codes merge.
            hits = new(StringComparer.OrdinalIgnoreCase);
            chips = new(StringComparer.OrdinalIgnoreCase);
            var score = new Dictionary<int, int>();
            try
            {
                // Sharing ReadWrite lets the file be read while another handle has it open for
                // writing. Any open or read error goes to the empty catch below, which keeps
                // whatever was gathered before it.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A maxBytes of zero or less skips the loop entirely, so all three results come
                // back empty.
                long cap = Math.Min(maxBytes, fs.Length);
                // Each 8 MiB chunk is decoded and searched on its own, so only occurrences that
                // lie wholly inside one chunk are counted.
                var buf = new byte[8 * 1024 * 1024];
                long consumed = 0;
                while (consumed < cap)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, cap - consumed));
                    if (n <= 0) break;
                    // ASCII decoding maps each byte to one char and turns bytes above 0x7F into
                    // '?', so only plain-ASCII marks can match.
                    string txt = Encoding.ASCII.GetString(buf, 0, n);
                    foreach (var (pat, _, _) in Marks)
                    {
                        // Count stops at CountCap per chunk, and the running total across chunks
                        // is clamped to CountCap again.
                        int c = Count(txt, pat, CountCap);
                        if (c > 0) hits[pat] = Math.Min(CountCap, hits.GetValueOrDefault(pat) + c);
                    }
                    foreach (Match cm in ChipRx.Matches(txt))
                    {
                        string ch = cm.Value.Trim();
                        // Each regex match adds one to that code's tally, up to CountCap.
                        if (ch.Length >= 4) chips[ch] = Math.Min(CountCap, chips.GetValueOrDefault(ch) + 1);
                    }
                    consumed += n;
                    // Early-stop bila penanda vendor sudah jelas (stop proses jika skor >1500 dan chip ketemu)
                    score = ScoreOf(hits);
                    // Scores are recomputed after every chunk. Once any vendor passes 1500 and at
                    // least one chip code has been seen, the rest of the file is not read. For
                    // scale, one saturated weight-4 mark gives 160, so several marks must be
                    // saturated to stop early.
                    if (score.Count > 0 && score.Values.Max() > 1500 && chips.Count > 0) break;
                }
            }
            catch { }
            // Recomputing here also covers the exception path and the case where the loop never
            // ran.
            score = ScoreOf(hits);
            // Urutkan menurut frekuensi naik
            hits = hits.OrderBy(kv => kv.Value)
                       .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Both outputs are rebuilt sorted by ascending count, still with case-insensitive
            // keys.
            chips = chips.OrderBy(kv => kv.Value)
                         .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            return score;
        }

        /// <summary>
        /// For each Marks entry that was found, adds weight × min(CountCap, count) to its vendor.
        /// Example: "IM4P" seen 3 times (×6 = 18) plus "iBoot" seen twice (×5 = 10) gives Apple 28.
        /// Vendors with no hits are absent from the result, not zero.
        /// </summary>
        private static Dictionary<int, int> ScoreOf(Dictionary<string, int> hits)
        {
            var s = new Dictionary<int, int>();
            foreach (var (pat, w, vendor) in Marks)
            {
                if (hits.TryGetValue(pat, out int c) && c > 0)
                    s[vendor] = s.GetValueOrDefault(vendor) + w * Math.Min(CountCap, c);
            }
            return s;
        }

        /// <summary>
        /// The search is ordinal and case-sensitive. Each new search starts one char after the last
        /// hit, so overlapping hits count: "aa" in "aaaa" counts 3. The count stops at cap.
        /// </summary>
        private static int Count(string text, string mark, int cap)
        {
            int i = 0, idx = -1;
            while (i < cap && (idx = text.IndexOf(mark, idx + 1, StringComparison.Ordinal)) >= 0) i++;
            return i;
        }

        // ---- Properti platform (kunci umum) ----

        public static readonly string[] PropKeys = new[]
        {
            "ro.board.platform", "ro.hardware", "ro.boot.hardware", "ro.soc.manufacturer", "ro.soc.model",
            "ro.boot.baseband", "ro.boot.bootloader", "ro.boot.bootdevice",
            "ro.product.board", "ro.product.device", "ro.build.sprd.hardware",
        };

        /// <summary>
        /// Scanned in list order and the first match wins, so the table order decides ties.
        /// Example: "ums9230" misses every MediaTek entry and then matches "ums9", giving Unisoc.
        /// Because a match anywhere in the value counts, short entries such as "s7" or "sd4" can
        /// fire mid-string.
        /// </summary>
        private static readonly (string pat, int vendor)[] PlatformPats = new[]
        {
            ("mt6", MediaTek), ("mt8", MediaTek), ("mtk", MediaTek), ("helio", MediaTek), ("neomodal", MediaTek),
            ("sharkl", Unisoc), ("shark", Unisoc), ("ums9", Unisoc), ("ud7", Unisoc), ("tiger", Unisoc),
            ("sprd", Unisoc), ("unisoc", Unisoc),
            ("sdm", Qualcomm), ("sd4", Qualcomm), ("sd6", Qualcomm), ("sd8", Qualcomm), ("msm", Qualcomm),
            ("apq", Qualcomm), ("waipio", Qualcomm), ("lahaina", Qualcomm), ("taro", Qualcomm), ("kalama", Qualcomm),
            ("pineapple", Qualcomm), ("holi", Qualcomm), ("bengal", Qualcomm), ("trinket", Qualcomm),
            ("sm6", Qualcomm), ("sm7", Qualcomm), ("sm8", Qualcomm), ("qcs", Qualcomm),
            ("s5e", Apple), ("s7", Apple), ("t8030", Apple),
        };

        /// <summary>
        /// Works on every property passed in, not only PropKeys. A first pass takes a meaningful
        /// ro.soc.model as SocModel. A second pass classifies each value, adds 40 (or 8 for weak
        /// values) to that vendor, and records one evidence line per classified property.
        /// </summary>
        public static void AddProps(Result r, Dictionary<int, int> score, Dictionary<string, string> props)
        {
            // ro.soc.model dipakai langsung sebagai model SoC bila bermakna
            foreach (var (key, val) in props)
            {
                // Stops at the first meaningful ro.soc.model. Values "default" and "unknown", and
                // values of one char or less, are skipped.
                if (key.Equals("ro.soc.model", StringComparison.OrdinalIgnoreCase))
                {
                    string m = (val ?? "").Trim();
                    if (m.Length > 1 && !m.Equals("default", StringComparison.OrdinalIgnoreCase)
                                     && !m.Equals("unknown", StringComparison.OrdinalIgnoreCase))
                    { r.SocModel = m; break; }
                }
            }

            foreach (var (key, val) in props)
            {
                // Matching uses the trimmed, lowercased copy. The original val is kept for
                // evidence text and the board fallback.
                string v = (val ?? "").Trim().ToLowerInvariant();
                if (v == "") continue;

                int vendor = Unknown; int w;
                if (key.Equals("ro.soc.manufacturer", StringComparison.OrdinalIgnoreCase))
                {
                    vendor = v.Contains("mediatek") ? MediaTek :
                             (v.Contains("qualcomm") || v.Contains("qti")) ? Qualcomm :
                             (v.Contains("unisoc") || v.Contains("spreadtrum")) ? Unisoc :
                             v.Contains("apple") ? Apple : Unknown;
                }
                if (vendor == Unknown && (key.Equals("ro.hardware", StringComparison.OrdinalIgnoreCase) ||
                                          key.Equals("ro.boot.hardware", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only an exact "qcom" maps to Qualcomm here, while any value starting with
                    // "mt" maps to MediaTek. Anything unmatched falls through to the PlatformPats
                    // scan.
                    vendor = v == "qcom" ? Qualcomm :
                             (v.StartsWith("mt") || v.Contains("mediatek")) ? MediaTek :
                             (v.Contains("sprd") || v.Contains("unisoc")) ? Unisoc :
                             (v.Contains("brcm") || v == "t8030" || v == "s5l") ? Apple : Unknown;
                }
                if (vendor == Unknown)
                {
                    // This fallback applies to the value of any key. For example, a
                    // ro.product.device containing "msm" counts as Qualcomm.
                    foreach (var (pat, vend) in PlatformPats)
                    {
                        if (v.StartsWith(pat, StringComparison.Ordinal) || v.Contains(pat, StringComparison.Ordinal))
                        { vendor = vend; break; }
                    }
                }
                if (vendor == Unknown) continue;

                // The chip code is taken from the lowercased value, so a SocModel set here is
                // lowercase. A model from ro.soc.model, set earlier, takes precedence.
                string chip = ChipCode(v);
                if (chip != "" && r.SocModel == "") r.SocModel = chip;

                // Nilai bermakna → bobot penuh (CountCap), selain itu bobot kecil.
                w = (v.Length >= 3 && !v.Contains("default") && !v.Contains("unknown")) ? CountCap : 8;
                // Example: ro.hardware=mt6768 adds 40 to MediaTek, while ro.hardware=mt (too
                // short) still maps to MediaTek but adds only 8.
                score[vendor] = score.GetValueOrDefault(vendor) + w;
                // The board fallback keeps the original casing and is used only when no earlier
                // source gave a model.
                if (r.SocModel == "" && (key.Equals("ro.board.platform", StringComparison.OrdinalIgnoreCase)
                                         || key.Equals("ro.product.board", StringComparison.OrdinalIgnoreCase)))
                {
                    if (v.Length > 2 && v != "generic" && v != "default") r.SocModel = val.Trim();
                }
                // The evidence weight here equals the score just added.
                AddEv(r, vendor, w, $"prop {key}={val.Trim()} → {Name(vendor)}");
            }
        }

        /// <summary>
        /// Scores each partition region against RegionKeys into the shared dictionary. For each
        /// vendor it keeps up to six distinct region labels, which become one evidence line per
        /// vendor.
        /// </summary>
        public static void AddRegions(Result r, Dictionary<int, int> score, IEnumerable<(string Name, long Size, string Kind, string Fs, string Detail)> regions)
        {
            var addr = new Dictionary<int, List<string>>();
            foreach (var reg in regions)
            {
                string blob = (reg.Name + " " + reg.Kind + " " + reg.Detail).ToLowerInvariant();
                // For names starting "l_" or "pm_", only the substring keys apply. This keeps
                // "l_modem" (tokens "l" and "modem") from also adding 2 to Qualcomm through the
                // whole-token key "modem".
                bool bare = blob.StartsWith("l_") || blob.StartsWith("pm_"); // modem region

                // token identifier (dipisah non-alnum) agar kunci hanya cocok utuh
                foreach (var tok in Tokens(reg.Name).Prepend(""))
                {
                    foreach (var (key, w, vendor) in RegionKeys)
                    {
                        // Keys holding "_" (tokens never do) or beginning with "protect" are
                        // matched as substrings of name, kind and detail together, once per
                        // region on the blank first pass; every other key must equal a whole token
                        // of the name.
                        bool hit = (key.Contains('_') || key.StartsWith("protect"))
                                   ? tok == "" && blob.Contains(key, StringComparison.Ordinal)
                                   : (tok == key && !bare);
                        if (!hit) continue;
                        // Examples: "preloader_a" has token "preloader", giving +9 MediaTek.
                        // "boot_para" contains "_para" on the blank pass, giving +8 MediaTek. A
                        // repeated matching token adds its weight again.
                        score[vendor] = score.GetValueOrDefault(vendor) + w;
                        // The vendor's label list is created on its first hit.
                        var list = addr.TryGetValue(vendor, out var l) ? l : (addr[vendor] = new List<string>());
                        string v = reg.Name + (reg.Kind != "" ? $"[{reg.Kind}]" : "");
                        // Labels are capped at six per vendor and deduplicated. The score is still
                        // added for every hit.
                        if (list.Count < 6 && !list.Contains(v)) list.Add(v);
                    }
                }
            }

            // Evidence lines come out in ascending vendor id order. Their weight is the number of
            // labels listed (at most 6), not the partition score.
            foreach (var (vendor, list) in addr.OrderBy(x => x.Key))
                AddEv(r, vendor, list.Count, $"partisi {Name(vendor)}: {string.Join(", ", list)}");
        }

        /// <summary>
        /// Yields lowercase letter/digit runs, lazily. "xbl_config" gives "xbl" and "config", which
        /// is why underscore keys can only match as substrings. An empty name yields nothing.
        /// </summary>
        private static IEnumerable<string> Tokens(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else
                {
                    if (sb.Length > 0) yield return sb.ToString();
                    sb.Clear();
                }
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        /// <summary>
        /// Keys containing "_" or starting with "protect" are substring keys, and all others are
        /// whole-token keys. A region can hit both kinds: "xbl_config" scores xbl (8) and
        /// xbl_config (6), for 14 to Qualcomm.
        /// </summary>
        private static readonly (string key, int w, int vendor)[] RegionKeys = new[]
        {
            // Qualcomm
            ("xbl", 8, Qualcomm), ("xbl_config", 6, Qualcomm), ("abl", 7, Qualcomm),
            ("sbl1", 8, Qualcomm), ("sbl2", 6, Qualcomm), ("tz", 4, Qualcomm), ("hyp", 4, Qualcomm),
            ("qdss", 8, Qualcomm), ("devcfg", 8, Qualcomm), ("cmnlib", 8, Qualcomm), ("qupfw", 8, Qualcomm),
            ("featenabler", 9, Qualcomm), ("apdp", 8, Qualcomm), ("storsec", 8, Qualcomm), ("imagefv", 8, Qualcomm),
            ("keymaster", 4, Qualcomm), ("fsg", 5, Qualcomm), ("fsc", 5, Qualcomm), ("ssd", 3, Qualcomm),
            ("dbi", 3, Qualcomm), ("spunone", 8, Qualcomm), ("tzacnt", 8, Qualcomm), ("dcp", 5, Qualcomm),
            ("modem", 2, Qualcomm), ("bluetooth", 2, Qualcomm), ("mdcompress", 8, Qualcomm),
            // MediaTek
            ("preloader", 9, MediaTek), ("dbf", 6, MediaTek), ("lk", 6, MediaTek),
            ("_para", 8, MediaTek), ("protect_f", 8, MediaTek), ("protect_s", 8, MediaTek),
            ("nvram", 7, MediaTek), ("nvdata", 3, MediaTek), ("seccfg", 8, MediaTek),
            ("sspm", 8, MediaTek), ("proinfo", 7, MediaTek), ("expdb", 7, MediaTek),
            ("tee2", 6, MediaTek), ("tee1", 4, MediaTek), ("gz", 5, MediaTek),
            ("ccu", 6, MediaTek), ("drb", 7, MediaTek), ("bootz", 6, MediaTek),
            ("wm", 5, MediaTek), ("gp1", 6, MediaTek),
            ("pgpt", 2, MediaTek), ("dgpt", 4, MediaTek), ("flashinfo", 6, MediaTek),
            ("yocto", 5, MediaTek), ("otg", 3, MediaTek),
            ("cam_av", 6, MediaTek), ("cam_rp", 6, MediaTek),
            // Unisoc
            ("splloader", 9, Unisoc), ("srecord", 8, Unisoc), ("nvitem", 9, Unisoc),
            ("sysdumpdb", 6, Unisoc), ("uboot_log", 5, Unisoc),
            ("trustos", 5, Unisoc), ("sml", 5, Unisoc), ("hypervsior", 5, Unisoc),
            ("l_modem", 4, Unisoc), ("l_ldsp", 5, Unisoc), ("l_gdsp", 5, Unisoc), ("l_agdsp", 5, Unisoc),
            ("l_fixnv", 5, Unisoc), ("pm_sys", 5, Unisoc),
            ("teecfg", 4, Unisoc), ("prodnv", 4, Unisoc), ("calinv", 4, Unisoc), ("dhtb", 8, Unisoc),
            // Apple
            ("ibss", 9, Apple), ("iboot", 9, Apple), ("kernelcache", 9, Apple), ("sep", 6, Apple),
            ("apfs", 8, Apple), ("basebandfirmware", 7, Apple), ("devicetree", 3, Apple),
        };

        /// <summary>
        /// Classifies the hint by prefix and substring tests in a fixed order: Apple, then
        /// MediaTek, Unisoc and Qualcomm, so "t8..." is Apple before the Unisoc "t6"/"t7" checks.
        /// Hints under 3 chars or unmatched hints change nothing. A match adds 30 to the score and
        /// logs evidence at weight 60, which affects only ordering. SocModel takes the trimmed
        /// original hint when it is still empty.
        /// </summary>
        public static void AddSocHint(Result r, Dictionary<int, int> score, string hint)
        {
            string h = (hint ?? "").ToLowerInvariant();
            if (h.Length < 3) return;
            int value = Unknown;
            if (h.Contains("apple") || h.Contains("bionic") || h == "s5l8960x" || h.StartsWith("t8")) value = Apple;
            else if (h.StartsWith("mt") || h.Contains("helio") || h.Contains("dimensity") || h.Contains("neomodal")) value = MediaTek;
            else if (h.StartsWith("sc9") || h.StartsWith("sc8") || h.StartsWith("ud") || h.StartsWith("ums")
                     || h.StartsWith("t6") || h.StartsWith("t7")
                     || h.Contains("unisoc") || h.Contains("spreadtrum") || h.Contains("sharkl") || h.Contains("tiger")) value = Unisoc;
            else if (h.StartsWith("sd") || h.StartsWith("sm") || h.StartsWith("qcm") || h.StartsWith("apq")
                     || h.StartsWith("msm") || h.Contains("snapdragon") || h.Contains("adreno")) value = Qualcomm;
            if (value == Unknown) return;
            score[value] = score.GetValueOrDefault(value) + 30;
            if (r.SocModel == "") r.SocModel = hint.Trim();
            AddEv(r, value, 60, "kode chip '" + hint.Trim() + "' → " + Name(value));
        }

        // ---- Heuristik penyimpanan (eMMC vs UFS vs NAND) ----

        public static string GuessStorage(IEnumerable<string> names, string hardware = "")
        {
            // The tests run in order and the first hit wins. eMMC markers (ext_csd, boot1, boot2)
            // beat UFS, UFS beats NAND, and "sdhci" is checked last. Example: names containing
            // both "boot1" and "lun0" give "eMMC". No marker gives "".
            string s = string.Join(" ", names).ToLowerInvariant();
            string hw = (hardware ?? "").ToLowerInvariant();
            string hay = hw + " " + s;
            if (hw.Contains("ext_csd") || hw.Contains("extcsd") || s.Contains("ext_csd")) return "eMMC";
            if (hw.Contains("boot1") || hw.Contains("boot2") || s.Contains("boot1") || s.Contains("boot2")) return "eMMC";
            if (hay.Contains("ufs") || hay.Contains("lun0") || hay.Contains("lun1") || hay.Contains("lun_0")) return "UFS";
            if (hay.Contains("nand") || hay.Contains("mtd") || hay.Contains("ubi") || hay.Contains("yaffs")
                || hay.Contains("page0") || hay.Contains("spinand")) return "NAND FLASH";
            if (hay.Contains("sdhci")) return "eMMC";
            return "";
        }

        /// <summary>
        /// Ranks vendors by score. If no vendor has a positive score, Vendor stays Unknown, Score
        /// and RunnerUp stay 0, and ConfidencePct is 0.
        /// </summary>
        public static Result Finish(Dictionary<int, int> score, Result r)
        {
            var ranked = score.OrderByDescending(kv => kv.Value).ToList();
            if (ranked.Count > 0 && ranked[0].Value > 0)
            {
                r.Vendor = ranked[0].Key;
                r.Score = ranked[0].Value;
                r.RunnerUp = ranked.Count > 1 ? ranked[1].Value : 0;
            }
            // Evidence is cleared before rebuilding, so calling Finish twice does not duplicate
            // lines. The order is winner's lines first, then vendor-neutral lines, then the rest,
            // each group by descending weight.
            r.Evidence.Clear();
            foreach (var (_, _, t) in r.Ev.OrderBy(x => x.v == r.Vendor ? 0 : (x.v == Unknown ? 1 : 2)).ThenByDescending(x => x.w))
                r.Evidence.Add(t);
            return r;
        }

        /// <summary>Keputusan gabungan dari sumber-sumber yang dikumpulkan.</summary>
        public static Result Detect(
            IEnumerable<(string Name, long Size, string Kind, string Fs, string Detail)> regions,
            Dictionary<string, string> props,
            Dictionary<int, int> byteScores,
            string socHint = "",
            string hardware = "")
        {
            // Coordinates one full detection run over already collected inputs and returns the
            // finished Result.
            var r = new Result();
            // Salin skor byte-scan dulu, lalu tambahkan bukti dari sumber lain.
            var score = new Dictionary<int, int>();
            // Copying keeps the caller's byteScores dictionary unchanged.
            foreach (var kv in byteScores) score[kv.Key] = kv.Value;
            // Records one evidence line per vendor with a positive byte score, highest first.
            foreach (var kv in byteScores.Where(x => x.Value > 0).OrderByDescending(x => x.Value))
                AddEv(r, kv.Key, kv.Value, "byte mentah " + Name(kv.Key) + ": skor " + kv.Value);

            // AddProps runs before AddSocHint, so a model found in the properties wins over the
            // hint.
            AddProps(r, score, props);
            AddRegions(r, score, regions);
            AddSocHint(r, score, socHint);

            // This fallback covers a hint that AddSocHint could not classify, provided it has at
            // least 4 chars.
            if (r.SocModel == "" && socHint.Length >= 4) r.SocModel = socHint.Trim();

            // Storage is guessed from region names plus all property keys and values. Its evidence
            // line is tagged Unknown with weight 5, so it never changes the vendor score.
            r.Storage = GuessStorage(regions.Select(x => x.Name).Concat(props.Keys).Concat(props.Values), hardware);
            if (r.Storage != "") AddEv(r, Unknown, 5, "media penyimpanan: " + r.Storage);

            return Finish(score, r);
        }

        /// <summary>
        /// Runs only the hint classifier on a fresh score. Example: "mt6768" gives MediaTek, and an
        /// unrecognised or too-short string gives Unknown.
        /// </summary>
        public static int VendorOfSoc(string soc)
        {
            var r = new Result(); var s = new Dictionary<int, int>(); AddSocHint(r, s, soc);
            return Finish(s, r).Vendor;
        }
    }
}
