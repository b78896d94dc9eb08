/*
 * Gathers local measurement, board-reference and recent service records into an in-memory cache,
 * then posts that cache to the AI endpoint with the AMS bearer token and returns the reply text.
 * The request also carries the question, the role, the user context, a counter code and the
 * current nota and device. AskAsync refreshes the cache before each request, while GetDataSummary
 * and ClearCache read or reset the same dictionary. Counter codes come from two static bindings
 * stored by SetBindings and read by reflection, so every instance shares them.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace IxdaTo.WinForms;

public sealed class AiAssistantService : IDisposable
{
    private const string ApiBase = "https://ai-service.example/api/ai-assistant";
    private readonly HttpClient _http = new();
    /// <summary>
    /// Keys are "hasil_ukur", "board_normal" and "servis_lokal". Each value is a List built in
    /// RefreshDataCacheAsync, and GetDataSummary relies on that for its Count.
    /// </summary>
    private Dictionary<string, object> _dataCache = new();
    /// <summary>
    /// MinValue makes the first freshness check fail so the first call loads data, and ClearCache
    /// restores it to force a reload.
    /// </summary>
    private DateTime _cacheLastUpdate = DateTime.MinValue;
    private readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(5);

    // Binding references (set via SetBindings).
    private static object? _fsBinding;
    private static object? _hubBinding;

    public AiAssistantService()
    {
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task RefreshDataCacheAsync()
    {
        // Skips the reload while the cache is under five minutes old; e.g. loaded at 10:00, a call
        // at 10:03 reuses it and one at 10:06 rebuilds it.
        if (DateTime.Now - _cacheLastUpdate < _cacheExpiry) return;

        // Clearing first means no entry from an earlier load survives into the new one.
        _dataCache.Clear();

        var hasilRows = HasilUkurDb.Load().Select(r => new
        {
            r.WaktuIso, r.SesiJenis, r.SesiMerk, r.SesiTipe, r.SesiBagian,
            r.NotaId, r.NamaTitik, r.NilaiTeks, r.Unit, r.Fungsi, r.Nilai, r.ModeAmbil
        }).ToList();
        _dataCache["hasil_ukur"] = hasilRows;

        var boardRows = BoardNormalDb.Load().Select(r =>
        {
            var status = BoardNormalDb.StatusOf(r);
            return new
            {
                id = r.Id, model = r.Model, boardRev = r.BoardRev, net = r.Net,
                titikUkur = r.TitikUkur, mode = r.Mode, nilaiBase = r.NilaiBase,
                nilaiTampil = r.NilaiTampil, probe = r.Probe, catatan = r.Catatan,
                teknisi = r.Teknisi, tanggal = r.TanggalIso,
                status, approvedBy = r.DisetujuiOleh, approvedAt = r.DisetujuiPada
            };
        }).ToList();
        _dataCache["board_normal"] = boardRows;

        var servisRecords = new List<object>();
        // When the service database is unavailable the key still gets an empty list, so the
        // summary reports zero nota instead of omitting the entry.
        if (ZENTATIA_MANAGEMENT.MsServisDb.Available)
        {
            // Caps the service records sent to the server at 100.
            var records = ZENTATIA_MANAGEMENT.MsServisDb.ListRecent(100);
            foreach (var rec in records)
            {
                servisRecords.Add(new
                {
                    noKasus = rec.NomerKasus, noNota = rec.NoNota, jenis = rec.Jenis,
                    merk = rec.Merk, type = rec.Type, kerusakan = rec.Kerusakan,
                    status = rec.Status, namaPelanggan = rec.NamaPelanggan,
                    store = rec.StoreName, tanggalMasuk = rec.TanggalMasuk, kondisi = rec.Kondisi
                });
            }
        }
        _dataCache["servis_lokal"] = servisRecords;

        // The timestamp is set only after all three loads finish; if one throws, the old time
        // stays and the next call tries again.
        _cacheLastUpdate = DateTime.Now;
    }

    public async Task<string> AskAsync(string question, string userRole, string userContext = "")
    {
        // Refresh data cache
        await RefreshDataCacheAsync();

        // Get token from AmsAccount
        string? token = AmsAccount.LoggedIn ? await AmsAccount.EnsureFreshTokenAsync() : null;
        // Without a token no request is sent, and the login prompt is returned as if it were the
        // answer.
        if (string.IsNullOrWhiteSpace(token))
        {
            return "Silakan login ke AMS terlebih dahulu untuk menggunakan AI Assistant.";
        }

        // Every failure, including the 30-second timeout, is turned into a returned string, so
        // callers see errors as chat text rather than exceptions.
        try
        {
            var device = ZENTATIA_MANAGEMENT.AmsNota.EffectiveDevice();
            // The counter code comes from the fs binding first, then the hub binding, and falls
            // back to an empty string.
            var request = new
            {
                question = question,
                userRole = userRole,
                userContext = userContext,
                konterKode = GetBindingKodeKonter(_fsBinding) ?? GetBindingKodeKonter(_hubBinding) ?? "",
                dataCache = _dataCache,
                currentNota = ZENTATIA_MANAGEMENT.AmsNota.Current,
                currentDevice = new { jenis = device.Jenis, merk = device.Merk, type = device.Type, kondisi = device.Kondisi }
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/ask");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(request);

            using var res = await _http.SendAsync(req);
            // A non-success status returns the status code and raw body instead of throwing.
            if (!res.IsSuccessStatusCode)
            {
                var error = await res.Content.ReadAsStringAsync();
                return $"Error dari server AI: {res.StatusCode} - {error}";
            }

            var json = await res.Content.ReadAsStringAsync();
            // A missing "answer" property throws and lands in the catch below; a JSON null answer
            // yields the fallback apology.
            var answer = JsonDocument.Parse(json).RootElement.GetProperty("answer");
            return answer.GetString() ?? "Maaf, tidak ada jawaban.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public string GetDataSummary()
    {
        var summary = new List<string>();

        if (_dataCache.ContainsKey("hasil_ukur"))
        {
            dynamic data = _dataCache["hasil_ukur"];
            summary.Add($"Hasil Ukur: {data.Count} rekaman");
        }

        if (_dataCache.ContainsKey("board_normal"))
        {
            dynamic data = _dataCache["board_normal"];
            // Compares against the strings BoardNormalDb.StatusOf produced when the cache was
            // built; rows with any other status count only toward the total.
            var verified = ((IEnumerable<dynamic>)data).Count(r => r.status == "Terverifikasi");
            var pending = ((IEnumerable<dynamic>)data).Count(r => r.status == "Belum diverifikasi");
            summary.Add($"Board Normal: {data.Count} rekaman ({verified} terverifikasi, {pending} pending)");
        }

        if (_dataCache.ContainsKey("servis_lokal"))
        {
            dynamic data = _dataCache["servis_lokal"];
            summary.Add($"Servis Lokal: {data.Count} nota");
        }

        // Parts are joined with commas in the order hasil_ukur, board_normal, servis_lokal; with
        // an empty cache the fallback sentence is returned.
        return summary.Count > 0 ? string.Join(", ", summary) : "Belum ada data yang tersedia untuk AI.";
    }

    public void ClearCache()
    {
        _dataCache.Clear();
        _cacheLastUpdate = DateTime.MinValue;
    }

    public void Dispose()
    {
        _http?.Dispose();
    }

    /// <summary>Menyimpan binding hanya-baca.</summary>
    public static void SetBindings(object? fs, object? hub) { _fsBinding = fs; _hubBinding = hub; }

    /// <summary>
    /// Reads a public KodeKonter property by reflection, so any binding type works; a null binding,
    /// missing property, null value or throwing getter all give null.
    /// </summary>
    private static string? GetBindingKodeKonter(object? binding)
    {
        if (binding == null) return null;
        try { return binding.GetType().GetProperty("KodeKonter")?.GetValue(binding)?.ToString(); }
        catch { return null; } // Ignored: optional
    }
}
