using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZALDELIA.ProgramServis;

/// <summary>
/// Analisa AI untuk USB Analyzer (arus/tegangan pengisian) dan tanya-jawab singkat (kamus NET).
/// Dikirim ke GLM-5.2 High (open.bigmodel.cn) atau Gemini Flash (ai.google.dev):
/// GLM dulu bila ada key-nya, Gemini sebagai cadangan. API key dari
/// <c>data/config/usb_ai_settings.json</c> (diisi lewat tombol ⚙ Settings USB Analyzer).
/// </summary>
public static class UsbAiAnalyzer
{
    public const string GlmProvider = "GLM-5.2 High";
    public const string GeminiProvider = "Gemini Flash";
    const string GlmUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions";
    const string GeminiUrl = "https://generativelanguage.googleapis.com/v1beta/models/{0}:generateContent";

    const string SistemPrompt =
        "Anda teknisi servis HP/laptop senior di Indonesia. Jawab dalam bahasa Indonesia, ringkas dan praktis.";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Setting AI (API key + model), file JSON di data/config.</summary>
    public sealed class Settings
    {
        public static string PathFile => Path.Combine(AppDataPaths.Root, "config", "usb_ai_settings.json");

        public string GlmApiKey { get; set; } = "";
        public string GeminiApiKey { get; set; } = "";
        public string GlmModel { get; set; } = "glm-5.2";
        public string GeminiModel { get; set; } = "gemini-2.5-flash";

        public static Settings Load()
        {
            try
            {
                if (File.Exists(PathFile))
                    return JsonSerializer.Deserialize<Settings>(File.ReadAllText(PathFile)) ?? new Settings();
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
                File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    /// <summary>Hasil satu permintaan AI.</summary>
    public sealed class AiResult
    {
        public bool Success { get; set; }
        public string Analysis { get; set; } = "";
        public string Error { get; set; } = "";
        /// <summary>Penyedia yang menjawab (atau yang terakhir dicoba saat gagal).</summary>
        public string Provider { get; set; } = "";
    }

    /// <summary>Acuan spesifikasi HP untuk AI (dari nota, riwayat servis lokal, katalog, cache GSM Arena).</summary>
    public sealed class DeviceSpecContext
    {
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public string Jenis { get; set; } = "";
        public string SocType { get; set; } = "";
        public string ChipsetDetail { get; set; } = "";
        public string UsbType { get; set; } = "";
        public string StorageType { get; set; } = "";
        public string StorageBga { get; set; } = "";
        public string DisplayPanel { get; set; } = "";
        public string DisplayShape { get; set; } = "";
        public string RamRom { get; set; } = "";
        public string ChargingTech { get; set; } = "";
        public bool HasChargingSpec { get; set; }
        public string ChargingSummary { get; set; } = "";
        public double BatteryMah { get; set; }
        public double StandardWatt { get; set; }
        public double FastWatt { get; set; }
        /// <summary>Asal acuan; null = belum ditetapkan.</summary>
        public string? Source { get; set; }

        public bool HasSoc => !string.IsNullOrWhiteSpace(SocType) || !string.IsNullOrWhiteSpace(ChipsetDetail);

        public bool HasAnyDeviceSpec =>
            HasSoc || HasChargingSpec ||
            new[] { UsbType, StorageType, StorageBga, DisplayPanel, DisplayShape, RamRom, ChargingTech }
                .Any(s => !string.IsNullOrWhiteSpace(s));

        /// <summary>Acuan dari rekaman servis lokal (nota).</summary>
        public static DeviceSpecContext FromLocalRecord(LocalServisRecord r)
        {
            var ramRom = (r.RamRom ?? "").Trim();
            if (ramRom.Length == 0)
                ramRom = string.Join(" / ", new[] { r.Ram, r.Rom }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            var nomor = !string.IsNullOrWhiteSpace(r.NomerKasus) ? r.NomerKasus.Trim() : (r.NoNota ?? "").Trim();
            return new DeviceSpecContext
            {
                Merk = (r.Merk ?? "").Trim(),
                Type = (r.Type ?? "").Trim(),
                Jenis = (r.Jenis ?? "").Trim(),
                SocType = (r.SocType ?? "").Trim(),
                UsbType = (r.UsbType ?? "").Trim(),
                StorageType = (r.StorageType ?? "").Trim(),
                StorageBga = (r.StorageBga ?? "").Trim(),
                DisplayPanel = (r.DisplayPanel ?? "").Trim(),
                DisplayShape = (r.DisplayShape ?? "").Trim(),
                RamRom = ramRom,
                Source = nomor.Length > 0 ? "riwayat servis " + nomor : "riwayat servis lokal",
            };
        }

        /// <summary>Isi kolom yang masih kosong dari <paramref name="other"/>; yang sudah terisi dipertahankan.</summary>
        public void MergePreferExisting(DeviceSpecContext? other)
        {
            if (other == null) return;
            bool dipakai = false;
            string Ambil(string mine, string theirs)
            {
                if (!string.IsNullOrWhiteSpace(mine) || string.IsNullOrWhiteSpace(theirs)) return mine;
                dipakai = true;
                return theirs.Trim();
            }
            Merk = Ambil(Merk, other.Merk);
            Type = Ambil(Type, other.Type);
            Jenis = Ambil(Jenis, other.Jenis);
            SocType = Ambil(SocType, other.SocType);
            ChipsetDetail = Ambil(ChipsetDetail, other.ChipsetDetail);
            UsbType = Ambil(UsbType, other.UsbType);
            StorageType = Ambil(StorageType, other.StorageType);
            StorageBga = Ambil(StorageBga, other.StorageBga);
            DisplayPanel = Ambil(DisplayPanel, other.DisplayPanel);
            DisplayShape = Ambil(DisplayShape, other.DisplayShape);
            RamRom = Ambil(RamRom, other.RamRom);
            ChargingTech = Ambil(ChargingTech, other.ChargingTech);
            if (!HasChargingSpec && other.HasChargingSpec)
            {
                HasChargingSpec = true;
                BatteryMah = other.BatteryMah;
                StandardWatt = other.StandardWatt;
                FastWatt = other.FastWatt;
                ChargingSummary = other.ChargingSummary;
                dipakai = true;
            }
            if (!dipakai || string.IsNullOrWhiteSpace(other.Source)) return;
            if (string.IsNullOrWhiteSpace(Source)) Source = other.Source;
            else if (!Source!.Contains(other.Source!, StringComparison.OrdinalIgnoreCase)) Source += " + " + other.Source;
        }

        /// <summary>Baris acuan untuk prompt AI.</summary>
        internal string Ringkasan()
        {
            var sb = new StringBuilder();
            void Baris(string label, string v) { if (!string.IsNullOrWhiteSpace(v)) sb.Append(label).Append(": ").AppendLine(v.Trim()); }
            Baris("Jenis", Jenis);
            Baris("SoC", SocType);
            if (!string.Equals(ChipsetDetail, SocType, StringComparison.OrdinalIgnoreCase)) Baris("Chipset", ChipsetDetail);
            Baris("USB", UsbType);
            Baris("Storage", (StorageType + " " + StorageBga).Trim());
            Baris("Layar", (DisplayPanel + " " + DisplayShape).Trim());
            Baris("RAM/ROM", RamRom);
            Baris("Teknologi charging", ChargingTech);
            if (HasChargingSpec)
            {
                Baris("Baterai", BatteryMah > 0 ? BatteryMah.ToString("F0", CultureInfo.InvariantCulture) + " mAh" : "");
                Baris("Daya standar", StandardWatt > 0 ? StandardWatt.ToString("F0", CultureInfo.InvariantCulture) + " W" : "");
                Baris("Fast charge", FastWatt > 0 ? FastWatt.ToString("F0", CultureInfo.InvariantCulture) + " W" : "");
                Baris("Spek charging", ChargingSummary);
            }
            Baris("Sumber acuan", Source ?? "");
            return sb.ToString();
        }
    }

    /// <summary>True bila minimal satu API key (GLM atau Gemini) terisi.</summary>
    public static bool HasKeys()
    {
        var s = Settings.Load();
        return !string.IsNullOrWhiteSpace(s.GlmApiKey) || !string.IsNullOrWhiteSpace(s.GeminiApiKey);
    }

    /// <summary>Kirim satu pertanyaan bebas ke AI (GLM dulu, lalu Gemini).</summary>
    public static async Task<AiResult> TanyaAsync(string prompt, CancellationToken ct = default)
    {
        var s = Settings.Load();
        var hasil = new AiResult { Error = "Belum ada API key GLM atau Gemini (⚙ Settings USB Analyzer)." };
        if (!string.IsNullOrWhiteSpace(s.GlmApiKey))
        {
            hasil = await KirimAsync(GlmProvider, () => GlmRequest(s, prompt), GlmText, ct).ConfigureAwait(false);
            if (hasil.Success) return hasil;
        }
        if (!string.IsNullOrWhiteSpace(s.GeminiApiKey))
        {
            var gagalGlm = hasil;
            hasil = await KirimAsync(GeminiProvider, () => GeminiRequest(s, prompt), GeminiText, ct).ConfigureAwait(false);
            if (!hasil.Success && gagalGlm.Provider.Length > 0)
                hasil.Error = gagalGlm.Provider + ": " + gagalGlm.Error + " · " + hasil.Provider + ": " + hasil.Error;
        }
        return hasil;
    }

    /// <summary>
    /// Analisa pengisian daya dari pembacaan USB Analyzer: tegangan/arus terakhir, riwayat arus
    /// (sampel beberapa detik terakhir), kondisi HP dan acuan spesifikasinya.
    /// </summary>
    public static Task<AiResult> AnalyzeAsync(double voltage, double current, IReadOnlyList<double> currentHistory,
        bool hpMenyala, string merk, string type, string? kerusakan, DeviceSpecContext? deviceSpec,
        CancellationToken ct = default)
    {
        var inv = CultureInfo.InvariantCulture;
        var hist = currentHistory ?? Array.Empty<double>();
        var sb = new StringBuilder();
        sb.AppendLine("Analisa data pengisian daya HP dari USB Type-C analyzer (diukur di kabel charger).");
        sb.AppendLine("HP: " + ((merk ?? "") + " " + (type ?? "")).Trim());
        sb.AppendLine("Kondisi: " + (string.IsNullOrWhiteSpace(kerusakan) ? (hpMenyala ? "MENYALA" : "MATI TOTAL") : kerusakan!.Trim()));
        sb.AppendLine("V: " + voltage.ToString("F2", inv) + " V");
        sb.AppendLine("A: " + current.ToString("F3", inv) + " A");
        sb.AppendLine("P: " + (voltage * current).ToString("F2", inv) + " W");
        if (hist.Count > 0)
        {
            sb.AppendLine($"Riwayat arus: {hist.Count} sampel, min {hist.Min().ToString("F3", inv)} A, " +
                          $"maks {hist.Max().ToString("F3", inv)} A, rata-rata {hist.Average().ToString("F3", inv)} A");
            sb.AppendLine("Sampel arus (A): " + string.Join(" ", hist.Select(x => x.ToString("F3", inv))));
        }
        var spec = deviceSpec?.Ringkasan() ?? "";
        if (spec.Length > 0) sb.Append("Acuan spesifikasi:\n").Append(spec);
        sb.AppendLine();
        sb.AppendLine("Jelaskan: 1) status pengisian (normal/lemah/tidak mengisi/short), 2) kemungkinan kerusakan " +
                      "(konektor, IC charger/PMIC, baterai, jalur VBUS), 3) langkah cek berikutnya dengan multimeter.");
        return TanyaAsync(sb.ToString(), ct);
    }

    /// <summary>Teks jawaban AI tanpa markdown (judul #, tebal **, kode `, bullet -/*), siap ditampilkan.</summary>
    public static string FormatAnalisisPlainText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var t = text.Replace("\r\n", "\n").Replace('\r', '\n');
        t = Regex.Replace(t, @"^```[^\n]*\n?", "", RegexOptions.Multiline);
        t = Regex.Replace(t, @"^\s{0,3}#{1,6}\s*", "", RegexOptions.Multiline);
        t = Regex.Replace(t, @"^(\s*)[-*+]\s+", "$1• ", RegexOptions.Multiline);
        t = Regex.Replace(t, @"\*\*(.+?)\*\*|__(.+?)__", m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        t = Regex.Replace(t, @"(?<![\w*])\*(?!\s)([^*\n]+?)\*(?![\w*])", "$1");
        t = t.Replace("`", "");
        t = Regex.Replace(t, @"[ \t]+\n", "\n");
        t = Regex.Replace(t, @"\n{3,}", "\n\n");
        return t.Trim();
    }

    // ---------------------------------------------------------------- HTTP

    static HttpRequestMessage GlmRequest(Settings s, string prompt)
    {
        var body = new
        {
            model = s.GlmModel,
            messages = new object[]
            {
                new { role = "system", content = SistemPrompt },
                new { role = "user", content = prompt },
            },
            temperature = 0.3,
        };
        var req = new HttpRequestMessage(HttpMethod.Post, GlmUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.GlmApiKey.Trim());
        return req;
    }

    static HttpRequestMessage GeminiRequest(Settings s, string prompt)
    {
        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = SistemPrompt } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = prompt } } } },
        };
        var req = new HttpRequestMessage(HttpMethod.Post, string.Format(GeminiUrl, Uri.EscapeDataString(s.GeminiModel)))
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("x-goog-api-key", s.GeminiApiKey.Trim());
        return req;
    }

    static string? GlmText(JsonNode root) => root["choices"]?[0]?["message"]?["content"]?.GetValue<string>();

    static string? GeminiText(JsonNode root)
    {
        var parts = root["candidates"]?[0]?["content"]?["parts"] as JsonArray;
        return parts == null ? null : string.Concat(parts.Select(p => p?["text"]?.GetValue<string>() ?? ""));
    }

    static async Task<AiResult> KirimAsync(string provider, Func<HttpRequestMessage> buat,
        Func<JsonNode, string?> ambilTeks, CancellationToken ct)
    {
        var hasil = new AiResult { Provider = provider };
        try
        {
            using var req = buat();
            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonNode? root = null;
            try { root = JsonNode.Parse(json); } catch (JsonException) { }
            if (!res.IsSuccessStatusCode)
            {
                var pesan = root?["error"]?["message"]?.GetValue<string>();
                hasil.Error = $"HTTP {(int)res.StatusCode}" + (string.IsNullOrWhiteSpace(pesan) ? "" : ": " + pesan);
                return hasil;
            }
            var teks = root == null ? null : ambilTeks(root);
            if (string.IsNullOrWhiteSpace(teks))
            {
                hasil.Error = "Jawaban AI kosong.";
                return hasil;
            }
            hasil.Analysis = teks!.Trim();
            hasil.Success = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { hasil.Error = ex.Message; }
        return hasil;
    }
}
