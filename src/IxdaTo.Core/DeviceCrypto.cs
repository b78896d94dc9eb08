using System.Security.Cryptography;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// Kriptografi AMS↔ESP — harus identik dengan sisi firmware.
/// </summary>
public static class DeviceCrypto
{
    /// <summary>HMAC-SHA256, 16 hex huruf besar pertama.</summary>
    public static string Hmac16(string secret, string message)
    {
        // Secret and message are both UTF-8 encoded; the firmware must hash the same bytes.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hex = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(message)));
        // First 16 upper-case hex characters, i.e. 8 of the 32 HMAC bytes.
        return hex[..16];
    }

    // sig_s = Hmac16(SIG_SECRET, "id|installid")
    public static string AnnounceSig(string sigSecret, string deviceId, string boundInstall) =>
        Hmac16(sigSecret, $"{deviceId}|{boundInstall}");

    // sig_r = Hmac16(SIG_SECRET, "chal|nonce|id|installid")
    public static string ChallengeSig(string sigSecret, string nonce, string deviceId, string boundInstall) =>
        Hmac16(sigSecret, $"chal|{nonce}|{deviceId}|{boundInstall}");

    // sandi AP WiFi turunan dari rahasia per-unit
    public static string HotspotPassword(string deviceSecret) =>
        Hmac16(deviceSecret, "ap")[..12].ToLowerInvariant();

    /// <summary>
    /// 8 random bytes give a 16-character upper-case hex nonce.
    /// </summary>
    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
}
