using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>
/// Akun ATLAS di AMS: login email+password (sesi dengan token yang bisa diperbarui),
/// akun AMS, aktivasi install lewat OTP email, lisensi, kunci alat, dan penyiapan alat.
/// Keadaan lokal per install (aktivasi, token lisensi, alat, sandi pemilik) disimpan
/// di AppDataPaths.Root; sesi login dienkripsi DPAPI seperti kunci alat.
/// </summary>
public static class AmsAccount
{
    private const string ApiBase = "https://ams-api.example/api/ams";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ATLAS-AMS-session-v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly object Gate = new();
    private static Session? _session;

    private static string SessionPath => Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "ams_session.dat");
    private static string InstallPath => Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "ams_install.json");

    public static string? Email => _session?.Email;
    public static bool LoggedIn => _session != null;
    public static bool EmailVerified => _session?.EmailVerified == true;
    public static string? Uid => _session?.Uid;
    public static string? IdToken => _session?.IdToken;
    /// <summary>Install ini terikat ke store (binding Firestore atau Hub).</summary>
    public static bool LinkedToStore { get; set; }

    public sealed class AccountStatus { public bool Exists { get; set; } public string? Status { get; set; } }
    public sealed class DeviceRegistry { public string Email { get; set; } = ""; public string Status { get; set; } = ""; }
    public sealed class ProvisionResult
    {
        public string DeviceId { get; set; } = "";
        public string DeviceSecret { get; set; } = "";
        public string SigSecret { get; set; } = "";
    }
    public sealed class BindingInfo
    {
        public string KodeKonter { get; init; } = "";
        public string StatusText { get; init; } = "";
        public bool IsActive { get; init; }
        public DateTime? BoundUntilUtc { get; init; }
    }

    private sealed class Session
    {
        public string Email { get; set; } = "";
        public string Uid { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public int ExpiresIn { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public bool EmailVerified { get; set; }
    }

    private sealed class InstallState
    {
        public string? ActivationEmail { get; set; }
        public string? LicenseToken { get; set; }
        public string? DeviceId { get; set; }
        public string? Sandi { get; set; }
    }

    // ---- Sesi login ---------------------------------------------------------

    /// <summary>Pulihkan sesi tersimpan; token kedaluwarsa diperbarui ke server.</summary>
    public static async Task<bool> TryRestoreAsync()
    {
        try
        {
            if (!File.Exists(SessionPath)) return false;
            var data = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<Session>(data, Json);
            if (saved == null) return false;
            _session = saved;
            await EnsureFreshTokenAsync();
            return LoggedIn;
        }
        catch
        {
            _session = null;
            return false;
        }
    }

    public static async Task LoginAsync(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Email dan password wajib diisi.");
        SetSession(await CallAsync<Session>(HttpMethod.Post, "/auth/login", new { email = email.Trim(), password }, auth: false));
    }

    /// <summary>Daftar akun baru; server mengirim link verifikasi ke email.</summary>
    public static async Task SignUpAsync(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Email dan password wajib diisi.");
        SetSession(await CallAsync<Session>(HttpMethod.Post, "/auth/signup", new { email = email.Trim(), password }, auth: false));
    }

    public static Task SendVerificationEmailAsync() =>
        CallAsync<JsonElement>(HttpMethod.Post, "/auth/send-verification", new { });

    public static async Task<bool> RefreshEmailVerifiedAsync()
    {
        var me = await CallAsync<Session>(HttpMethod.Get, "/auth/me");
        if (_session != null && me != null)
        {
            _session.EmailVerified = me.EmailVerified;
            SaveSession();
        }
        return EmailVerified;
    }

    /// <summary>Token ID yang masih berlaku (diperbarui bila hampir habis); null bila belum login.</summary>
    public static async Task<string?> EnsureFreshTokenAsync(CancellationToken ct = default)
    {
        var s = _session;
        if (s == null) return null;
        if (DateTime.UtcNow < s.ExpiresUtc.AddMinutes(-1)) return s.IdToken;
        var fresh = await CallAsync<Session>(HttpMethod.Post, "/auth/refresh", new { refreshToken = s.RefreshToken }, auth: false, ct);
        SetSession(fresh);
        return _session?.IdToken;
    }

    public static void Logout()
    {
        _session = null;
        try { File.Delete(SessionPath); } catch { }
    }

    private static void SetSession(Session? s)
    {
        if (s == null || string.IsNullOrEmpty(s.IdToken)) throw new InvalidOperationException("Jawaban server akun ATLAS tidak lengkap.");
        s.ExpiresUtc = DateTime.UtcNow.AddSeconds(s.ExpiresIn);
        _session = s;
        SaveSession();
    }

    private static void SaveSession()
    {
        if (_session == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllBytes(SessionPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_session, Json), Entropy, DataProtectionScope.CurrentUser));
    }

    // ---- Akun AMS dan aktivasi install (OTP) ---------------------------------

    /// <summary>Status akun AMS. Server tak terjangkau → null (belum diketahui).</summary>
    public static async Task<AccountStatus?> GetAccountStatusAsync()
    {
        try { return await CallAsync<AccountStatus>(HttpMethod.Get, "/account"); }
        catch (InvalidOperationException ex) when (ex.InnerException is HttpRequestException) { return null; }
    }

    public static Task ActivateAmsAccountAsync() => CallAsync<JsonElement>(HttpMethod.Post, "/account/activate", new { });

    /// <summary>Minta kode 6 angka ke email untuk install ini; mengembalikan pemberitahuan (email disamarkan).</summary>
    public static async Task<string> RequestOtpAsync(string email, string installId)
    {
        var r = await CallAsync<JsonElement>(HttpMethod.Post, "/otp/request", new { email = email.Trim(), installId }, auth: false);
        return r.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "Kode dikirim ke email.";
    }

    /// <summary>Verifikasi kode OTP → aktivasi install ini tersimpan untuk email tersebut.</summary>
    public static async Task VerifyOtpAsync(string email, string installId, string code)
    {
        await CallAsync<JsonElement>(HttpMethod.Post, "/otp/verify", new { email = email.Trim(), installId, code }, auth: false);
        UpdateInstall(installId, st => st.ActivationEmail = email.Trim());
    }

    public static string? StoredActivationEmail(string installId) => LoadInstall(installId).ActivationEmail;

    public static bool IsActivated(string installId) =>
        StoredActivationEmail(installId) is { } e && (!LoggedIn || string.Equals(e, Email, StringComparison.OrdinalIgnoreCase));

    public static string? StoredDeviceId(string installId) => LoadInstall(installId).DeviceId;

    public static void SaveProvisionedDevice(string installId, string deviceId) =>
        UpdateInstall(installId, st => st.DeviceId = deviceId);

    // ---- Sandi pemilik (lokal) ----------------------------------------------

    public static bool HasSandi(string installId) => !string.IsNullOrEmpty(LoadInstall(installId).Sandi);

    public static bool VerifySandi(string installId, string sandi) =>
        SandiHasher.Verify(sandi, LoadInstall(installId).Sandi ?? "", installId);

    public static void SaveSandi(string installId, string sandi) =>
        UpdateInstall(installId, st => st.Sandi = SandiHasher.Hash(sandi));

    public static void ClearSandi(string installId) => UpdateInstall(installId, st => st.Sandi = null);

    // ---- Lisensi ------------------------------------------------------------

    /// <summary>Lisensi tersimpan untuk install ini, hanya bila token lolos verifikasi kunci AMS.</summary>
    public static AmsLicense? LoadLicense(string installId, string? email) =>
        LoadInstall(installId).LicenseToken is { } token
            ? AmsLicenseToken.Verify(token, installId, email, DateTimeOffset.UtcNow)
            : null;

    /// <summary>Alasan penolakan server pada RefreshLicenseAsync terakhir (null bila tidak ditolak).</summary>
    public static string? LicenseRefusal { get; private set; }

    /// <summary>Ambil token lisensi baru dari server; disimpan hanya bila sah. Gagal → null.</summary>
    public static async Task<AmsLicense?> RefreshLicenseAsync(string installId)
    {
        LicenseRefusal = null;
        try
        {
            var r = await CallAsync<JsonElement>(HttpMethod.Post, "/license", new { installId });
            var token = r.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
            var lic = AmsLicenseToken.Verify(token, installId, Email, DateTimeOffset.UtcNow);
            if (lic != null) UpdateInstall(installId, st => st.LicenseToken = token);
            return lic;
        }
        catch (Exception ex) { LicenseRefusal = ex.Message; return null; }
    }

    // ---- Alat ---------------------------------------------------------------

    /// <summary>Kunci SIG (dan rahasia alat) alat milik akun → DeviceKeyStore.</summary>
    public static async Task FetchDeviceKeyAsync(string deviceId, string installId)
    {
        var k = await CallAsync<ProvisionResult>(HttpMethod.Get,
            $"/devices/key?deviceId={Uri.EscapeDataString(deviceId)}&installId={Uri.EscapeDataString(installId)}");
        if (k != null) DeviceKeyStore.Save(deviceId, k.SigSecret, k.DeviceSecret);
    }

    public static Task<DeviceRegistry?> FetchDeviceRegistryAsync(string deviceId, CancellationToken ct = default) =>
        CallAsync<DeviceRegistry>(HttpMethod.Get, "/devices/registry?deviceId=" + Uri.EscapeDataString(deviceId), ct: ct);

    /// <summary>Identitas alat baru untuk akun + install ini (ditulis sekali ke firmware).</summary>
    public static async Task<ProvisionResult> RequestProvisionAsync(string email, string installId) =>
        await CallAsync<ProvisionResult>(HttpMethod.Post, "/provision", new { email, installId })
        ?? throw new InvalidOperationException("Server tidak memberi identitas alat.");

    public static async Task DownloadFirmwareAsync(string destPath, string email, IProgress<int> percent)
    {
        using var req = await RequestAsync(HttpMethod.Get, "/firmware?email=" + Uri.EscapeDataString(email), null, true, default);
        using var res = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead, default);
        if (!res.IsSuccessStatusCode) await ThrowErrorAsync(res);
        long total = res.Content.Headers.ContentLength ?? 0, done = 0;
        using var src = await res.Content.ReadAsStreamAsync();
        using var dst = File.Create(destPath);
        var buf = new byte[81920];
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            await dst.WriteAsync(buf, 0, n);
            done += n;
            if (total > 0) percent.Report((int)(done * 100 / total));
        }
        percent.Report(100);
    }

    // ---- Store --------------------------------------------------------------

    /// <summary>Binding install ini ke store (didaftarkan owner di MANAJEMEN SERVIS); null bila belum ada.</summary>
    public static async Task<BindingInfo?> FetchBindingAsync(string installId)
    {
        var b = await CallAsync<IxdaTo.Broker.HubBinding>(HttpMethod.Get, "/binding?installId=" + Uri.EscapeDataString(installId));
        return b == null ? null : new BindingInfo
        {
            KodeKonter = b.KodeKonter, StatusText = b.StatusText, IsActive = b.IsActive, BoundUntilUtc = b.BoundUntilUtc,
        };
    }

    /// <summary>Running text dari admin ATLAS.</summary>
    public static async Task<string?> FetchAnnouncementAsync()
    {
        var r = await CallAsync<JsonElement>(HttpMethod.Get, "/announcement");
        return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("text", out var t) ? t.GetString() : null;
    }

    // ---- HTTP dan berkas lokal ----------------------------------------------

    /// <summary>Panggil API AMS. 404 → default (tidak ada); kesalahan lain → pesan server.</summary>
    private static async Task<T?> CallAsync<T>(HttpMethod method, string path, object? body = null, bool auth = true, CancellationToken ct = default)
    {
        using var req = await RequestAsync(method, path, body, auth, ct);
        using var res = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        if (res.StatusCode == HttpStatusCode.NotFound) return default;
        if (auth && res.StatusCode == HttpStatusCode.Unauthorized) Logout();   // token ditolak ("login ulang"): sesi tersimpan dibuang
        if (!res.IsSuccessStatusCode) await ThrowErrorAsync(res);
        var text = await res.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<T>(text.Length > 0 ? text : "{}", Json);
    }

    private static async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path, object? body, bool auth, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, ApiBase + path);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        if (auth)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                await EnsureFreshTokenAsync(ct) ?? throw new InvalidOperationException("Belum login akun ATLAS."));
        return req;
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, HttpCompletionOption option, CancellationToken ct)
    {
        try { return await Http.SendAsync(req, option, ct); }
        catch (HttpRequestException ex) { throw new InvalidOperationException("Server akun ATLAS tidak terjangkau: " + ex.Message, ex); }
    }

    private static async Task ThrowErrorAsync(HttpResponseMessage res)
    {
        string? msg = null;
        try
        {
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            msg = doc.RootElement.GetProperty("error").GetString();
        }
        catch { }
        throw new InvalidOperationException(msg ?? $"Server akun ATLAS menolak (HTTP {(int)res.StatusCode}).");
    }

    private static InstallState LoadInstall(string installId)
    {
        lock (Gate)
            return LoadAll().TryGetValue(installId, out var st) ? st : new InstallState();
    }

    private static void UpdateInstall(string installId, Action<InstallState> change)
    {
        lock (Gate)
        {
            var all = LoadAll();
            if (!all.TryGetValue(installId, out var st)) all[installId] = st = new InstallState();
            change(st);
            Directory.CreateDirectory(Path.GetDirectoryName(InstallPath)!);
            File.WriteAllText(InstallPath, JsonSerializer.Serialize(all, Json));
        }
    }

    private static Dictionary<string, InstallState> LoadAll()
    {
        try
        {
            if (File.Exists(InstallPath))
                return new(JsonSerializer.Deserialize<Dictionary<string, InstallState>>(File.ReadAllText(InstallPath), Json)
                           ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch { /* berkas rusak → mulai kosong */ }
        return new(StringComparer.OrdinalIgnoreCase);
    }
}
