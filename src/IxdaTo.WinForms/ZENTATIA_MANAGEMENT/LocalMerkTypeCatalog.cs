/*
 * Keeps a local JSON catalog of jenis, merk and type entries and fills it from a remote API.
 * ListMasterMerkTypeAsync fetches the items and reports any failure in an ApiResult instead of
 * throwing. KatalogHostinger.TarikAsync throttles those fetches to one at a time, passes the items
 * to ImportFromRemote and then raises Updated. LocalMerkTypeCatalog reads the whole file for every
 * query and rewrites it for every change, all under one lock. Entries are matched by jenis, merk
 * and type, ignoring case.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Shape of one remote item. Str turns missing or non-string JSON fields into empty strings.
/// </summary>
public sealed class MerkTypeItem
{
    /// <summary>Jenis barang: HP, iPhone, iPad, Tablet, Laptop, PC (atau PC-Rakitan).</summary>
    public string Jenis { get; set; } = "";

    public string Merk { get; set; } = "";
    public string Type { get; set; } = "";
    public string Ram  { get; set; } = "";
    public string Rom  { get; set; } = "";

    public string Source { get; set; } = "";
}

/// <summary>
/// Baca katalog MERK/TYPE produk via server-side proxy.
/// </summary>
public static class AtlasManagementApiClient
{
    public const string BaseUrl = "https://management-api.example/api/atlas-management";

    public static async Task<ApiResult> ListMasterMerkTypeAsync(string? idToken = null, string? jenis = null, int limit = 5000)
    {
        // With no linked or logged-in account, no request is made and the result is a failure,
        // which tells the caller to use the local catalog.
        if (!IxdaTo.WinForms.AmsAccount.LinkedToStore && !IxdaTo.WinForms.AmsAccount.LoggedIn)
            return new ApiResult {
                Ok    = false,
                Error = "Akun AMS belum ditautkan ke konter MANAJEMEN SERVIS - memakai katalog lokal."
            };

        try
        {
            // The limit is clamped to the range 1 to 5000, so 0 becomes 1 and 9000 becomes 5000. A
            // jenis value is trimmed and URL-escaped.
            var qs = new List<string> { "limit=" + Math.Clamp(limit, 1, 5000) };
            if (!string.IsNullOrWhiteSpace(jenis))
                qs.Add("jenis=" + Uri.EscapeDataString(jenis!.Trim()));
            // An explicit token takes priority over the account token. With neither token, the
            // request carries the upload-key header from TryResolveUploadSecret. If that is also
            // blank, the request goes out with no credentials.
            idToken ??= IxdaTo.WinForms.AmsAccount.IdToken;
            var url = BaseUrl + "/master_merk_type?" + string.Join("&", qs);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrWhiteSpace(idToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken!.Trim());
            else
            {
                var secret = TryResolveUploadSecret();
                if (!string.IsNullOrWhiteSpace(secret))
                    req.Headers.TryAddWithoutValidation("X-Atlas-Upload-Key", secret!);
            }

            using var res = await Http.SendAsync(req).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty body is parsed as "{}", so it is reported as "HTTP <status>". A body that
            // is not JSON throws and ends up as the exception message.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            // Success needs both a 2xx status and a literal "ok": true. The server's "error"
            // string is preferred, and otherwise the message is built from the status, such as
            // "HTTP 500".
            if (!res.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                var err = root.TryGetProperty("error", out var eProp) && eProp.ValueKind == JsonValueKind.String
                    ? eProp.GetString()!
                    : $"HTTP {(int)res.StatusCode}";
                return new ApiResult { Ok = false, Error = err };
            }

            var list = new List<MerkTypeItem>();
            if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    // Non-object array elements are skipped. A response with no "items" array
                    // still succeeds, with an empty list.
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    list.Add(new MerkTypeItem
                    {
                        Jenis  = Str(it, "jenis"),
                        Merk   = Str(it, "merk"),
                        Type   = Str(it, "type"),
                        Ram    = Str(it, "ram"),
                        Rom    = Str(it, "rom"),
                        Source = Str(it, "source")
                    });
                }
            }
            return new ApiResult { Ok = true, Items = list };
        }
        catch (Exception ex)
        {
            return new ApiResult { Ok = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// One shared client is used for every call. A request that runs past 60 seconds throws and is
    /// returned as an error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public sealed class ApiResult
    {
        public bool                    Ok    { get; set; }
        public string?                 Error { get; set; }
        public List<MerkTypeItem>      Items { get; set; } = new();
    }

    private static string Str(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns the trimmed value of an environment variable. It returns null when the variable is
    /// unset or blank.
    /// </summary>
    public static string? TryResolveUploadSecret()
    {
        try
        {
            var env = Environment.GetEnvironmentVariable("ATLAS_UPLOAD_SECRET");
            if (!string.IsNullOrWhiteSpace(env)) return env!.Trim();
        }
        catch { }
        return null;
    }
}

/// <summary>
/// Katalog MASTER MERK/TYPE lokal (offline) di data/MANAJEMEN SERVIS/katalog/.
/// </summary>
public static class LocalMerkTypeCatalog
{
    /// <summary>
    /// The same lock guards every read and every read-modify-write. C# locks are reentrant, so
    /// LoadAll can take it again inside the lock held by the methods below.
    /// </summary>
    private static readonly object FileLock = new();
    /// <summary>
    /// Set by each LoadAll. While it is true, SaveAll writes nothing, so a file that could not be
    /// read is not replaced by a list holding only the latest change.
    /// </summary>
    private static bool _lastLoadFailed;

    private static string FilePath
        => Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog", "master_merk_type_local.json");

    public sealed class Entry
    {
        public string Jenis { get; set; } = "";
        public string Merk { get; set; } = "";
        public string Type { get; set; } = "";
        public string Ram { get; set; } = "";
        public string Rom { get; set; } = "";
        public string Source { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }

    private static List<Entry> LoadAll()
    {
        lock (FileLock)   // tanpa kunci, baca saat tarik katalog sedang menulis berkas = katalog kosong
        try
        {
            _lastLoadFailed = false;
            // A missing file is an empty catalog, not a failure, so the first save creates the
            // file.
            if (!File.Exists(FilePath)) return new List<Entry>();
            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
        }
        catch { _lastLoadFailed = true; return new List<Entry>(); }
    }

    private static void SaveAll(List<Entry> entries)
    {
        try
        {
            if (_lastLoadFailed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
        }
        catch { }
    }

    /// <summary>
    /// A blank jenis filter matches every entry.
    /// </summary>
    private static bool MatchJenis(string? entryJenis, string? jenis)
        => string.IsNullOrWhiteSpace(jenis) ||
           string.Equals(entryJenis ?? "", jenis, StringComparison.OrdinalIgnoreCase);

    private static bool MatchSource(Entry e, bool onlyLainnyaManual)
        => !onlyLainnyaManual || string.Equals(e.Source, "lainnya-manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>Daftar unik MERK dari katalog lokal.</summary>
    public static List<string> ListDistinctMerks(string? jenis, bool onlyLainnyaManual = false)
        => LoadAll()
            .Where(e => MatchJenis(e.Jenis, jenis) && MatchSource(e, onlyLainnyaManual) && !string.IsNullOrWhiteSpace(e.Merk))
            .Select(e => e.Merk.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Daftar unik TYPE untuk satu MERK.</summary>
    public static List<string> ListTypesForMerk(string merk, string? jenis, bool onlyLainnyaManual = false)
        => LoadAll()
            .Where(e => MatchJenis(e.Jenis, jenis) && MatchSource(e, onlyLainnyaManual)
                        && string.Equals(e.Merk, merk, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(e.Type))
            .Select(e => e.Type.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The returned list is freshly read, and changing it saves nothing.
    /// </summary>
    public static List<Entry> LoadAllWithSource()
        => LoadAll();

    public static List<string> DaftarJenis()
        => LoadAll()
            .Select(e => (e.Jenis ?? "").Trim())
            .Where(j => j.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(j => j, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Jenis is stored in upper case, and the key is jenis, merk and type compared ignoring case.
    /// An existing entry keeps its source unless a non-blank one is given, while a new entry
    /// defaults to "manual". UpdatedAt is a UTC round-trip ("o") timestamp.
    /// </summary>
    public static void UpsertLocal(string jenis, string merk, string type, string? source = null)
    {
        lock (FileLock)
        {
            var entries = LoadAll();
            var j = (jenis ?? "").Trim().ToUpperInvariant();
            var m = (merk ?? "").Trim();
            var t = (type ?? "").Trim();
            var existing = entries.FirstOrDefault(e =>
                string.Equals(e.Jenis, j, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Merk, m, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Type, t, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(source)) existing.Source = source;
                existing.UpdatedAt = DateTime.UtcNow.ToString("o");
            }
            else
            {
                entries.Add(new Entry
                {
                    Jenis = j,
                    Merk = m,
                    Type = t,
                    Source = source ?? "manual",
                    UpdatedAt = DateTime.UtcNow.ToString("o")
                });
            }
            SaveAll(entries);
        }
    }

    /// <summary>
    /// The old values are compared as given, without trimming, and only the first match is changed.
    /// If nothing matches, the file is not written.
    /// </summary>
    public static void UpdateLocal(string jenisOld, string merkOld, string typeOld, string jenisNew, string merkNew, string typeNew, string? source = null)
    {
        lock (FileLock)
        {
            var entries = LoadAll();
            var existing = entries.FirstOrDefault(e =>
                string.Equals(e.Jenis, jenisOld, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Merk, merkOld, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Type, typeOld, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return;
            existing.Jenis = (jenisNew ?? "").Trim().ToUpperInvariant();
            existing.Merk = (merkNew ?? "").Trim();
            existing.Type = (typeNew ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(source)) existing.Source = source;
            existing.UpdatedAt = DateTime.UtcNow.ToString("o");
            SaveAll(entries);
        }
    }

    public static void DeleteLocal(string jenis, string merk, string type)
    {
        lock (FileLock)
        {
            var entries = LoadAll();
            // Every matching entry is removed, and the file is rewritten even when none matched.
            entries.RemoveAll(e =>
                string.Equals(e.Jenis, jenis, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Merk, merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase));
            SaveAll(entries);
        }
    }

    /// <summary>Import katalog dari server (Hostinger) — pull & sync lokal.</summary>
    public static int ImportFromRemote(IEnumerable<MerkTypeItem> items, string source = "hostinger")
    {
        // Only keys not already present are added, and items with a blank merk are skipped.
        // Existing entries, including their Ram and Rom, are left as they are. A key repeated
        // within one batch is added once, because later items are checked against the entries
        // added earlier. For example, three items, one with a blank merk and one already stored,
        // return 1.
        if (items == null) return 0;
        lock (FileLock)
        {
            var entries = LoadAll();
            int added = 0;
            foreach (var it in items)
            {
                var j = (it.Jenis ?? "").Trim().ToUpperInvariant();
                var m = (it.Merk  ?? "").Trim();
                var t = (it.Type  ?? "").Trim();
                if (string.IsNullOrWhiteSpace(m)) continue;
                var exists = entries.Any(e =>
                    string.Equals(e.Jenis, j, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Merk,  m, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Type,  t, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    entries.Add(new Entry {
                        Jenis = j, Merk = m, Type = t,
                        Ram = (it.Ram ?? "").Trim(), Rom = (it.Rom ?? "").Trim(),
                        Source = source, UpdatedAt = DateTime.UtcNow.ToString("o")
                    });
                    added++;
                }
            }
            // The file is written only when something was added.
            if (added > 0) SaveAll(entries);
            return added;
        }
    }
}

/// <summary>
/// Sinkron katalog MASTER MERK/TYPE dari Hostinger ke katalog lokal.
/// </summary>
public static class KatalogHostinger
{
    /// <summary>
    /// Raised after a successful import. Because of ConfigureAwait(false) it may run off the UI
    /// thread, and any exception from a handler is swallowed.
    /// </summary>
    public static event EventHandler? Updated;

    private static readonly object Gate = new();
    private static bool _tarikSedangJalan;
    private static DateTime _lastTry = DateTime.MinValue;

    public static async Task<bool> TarikAsync(bool paksa = false, int umurMaksMenit = 10)
    {
        // Returns false while a pull is running. Unless paksa is set, it also returns false when
        // the last attempt was under umurMaksMenit minutes ago, for example 4 minutes against the
        // default 10.
        lock (Gate)
        {
            if (_tarikSedangJalan) return false;
            if (!paksa)
            {
                bool perluTarik = (DateTime.Now - _lastTry).TotalMinutes >= umurMaksMenit;
                if (!perluTarik) return false;
            }
            _tarikSedangJalan = true;
            // The time is stamped before fetching, so a failed attempt also waits out the
            // interval.
            _lastTry = DateTime.Now;
        }

        try
        {
            var res = await AtlasManagementApiClient.ListMasterMerkTypeAsync(null, null, 5000)
                .ConfigureAwait(false);
            // A failure or an empty list leaves the local catalog untouched and raises no event.
            if (!res.Ok || res.Items.Count == 0) return false;

            // The method reports true even if every item was already stored and nothing was added.
            LocalMerkTypeCatalog.ImportFromRemote(res.Items, "hostinger");

            try { Updated?.Invoke(null, EventArgs.Empty); } catch { }
            return true;
        }
        catch { return false; }
        finally
        {
            lock (Gate) { _tarikSedangJalan = false; }
        }
    }
}
