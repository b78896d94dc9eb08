using System.Diagnostics;
using System.Net.Http.Json;
using IxdaTo.WinForms;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>LIVE ke SERVICE DATABASE CHAT: kabar ke chat tim, jendela chat + ruang rapat, bagikan ke grup WA.</summary>
internal static class VideoAtlasLiveHelper
{
    private const string ChatApiBase = "https://chat-api.example/api/internal-chat";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Kirim status LIVE ON/OFF nota ke chat tim konter (perlu login ATLAS dan KODE KONTER).</summary>
    public static async Task<(bool ok, string msg)> NotifyChatAsync(bool live, string nota, string merk, string tipe, string kerusakan)
    {
        var store = ProgramServisConfig.Load().KodeKonter;
        if (string.IsNullOrWhiteSpace(store)) return (false, "Belum terikat ke konter (KODE KONTER kosong).");
        var token = await AmsAccount.EnsureFreshTokenAsync();
        if (string.IsNullOrWhiteSpace(token)) return (false, "Belum login akun ATLAS.");
        var alat = string.Join(" ", new[] { merk, tipe }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var text = live
            ? $"🔴 LIVE pengerjaan nota {nota} — {alat} ({kerusakan}). Tonton: {ModularComposition.Live.BuildWatchUrl(nota)}"
            : $"⏹ LIVE nota {nota} selesai.";
        using var req = new HttpRequestMessage(HttpMethod.Post, ChatApiBase + "/send");
        req.Headers.Authorization = new("Bearer", token);
        req.Content = JsonContent.Create(new { store, name = Environment.UserName, role = "technician", to = "all", toLabel = "SEMUA TIM", text });
        using var res = await Http.SendAsync(req);
        return res.IsSuccessStatusCode ? (true, "") : (false, $"HTTP {(int)res.StatusCode}");
    }

    /// <summary>Ruang rapat staf untuk nota (nama ruang unik; ruang dibuat saat dibuka).</summary>
    public static Task<string?> MintStaffMeetUrlAsync(string nota)
        => Task.FromResult<string?>(WaForumCollections.GroupChatUrl + "/meet/" + Uri.EscapeDataString(
            ServisDokStore.SafeNotaName(nota) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)));

    /// <summary>Buka SERVICE DATABASE CHAT untuk nota (browser; WebView2 tidak ada di luar Windows).</summary>
    public static void OpenSiarkanInServiceDatabaseChat(IWin32Window owner, string nota, string merk, string tipe, string kerusakan, string? defaultWa, string? meetUrl)
    {
        var url = WaForumCollections.GroupChatUrl + "/?nota=" + Uri.EscapeDataString(nota ?? "")
                  + (string.IsNullOrWhiteSpace(meetUrl) ? "" : "&meet=" + Uri.EscapeDataString(meetUrl));
        BukaUrl(url);
    }

    /// <summary>Bagikan link tonton ke grup WhatsApp (wa.me tanpa nomor = pilih grup).</summary>
    public static Task<bool> OpenWhatsAppGroupShareAsync(IWin32Window owner, string nota, string merk, string tipe, string kerusakan)
    {
        var text = $"LIVE pengerjaan nota {nota} {merk} {tipe}: {ModularComposition.Live.BuildWatchUrl(nota)}";
        return Task.FromResult(BukaUrl("https://wa.me/?text=" + Uri.EscapeDataString(text)));
    }

    private static bool BukaUrl(string url)
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else Process.Start("xdg-open", "\"" + url + "\"");
            return true;
        }
        catch { return false; }
    }
}
