namespace IxdaTo.Core;

/// <summary>
/// Pengumuman perangkat ESP WiFi Tools yang ditemukan di jaringan.
/// </summary>
public sealed class AtlasDeviceAnnounce
{
    public string DeviceId { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public string BoundInstall { get; set; } = "";
    public string Sig { get; set; } = "";
    // Dua jalan agar perangkat boleh dilayani:
    //  - SigValid: bukti HMAC autentik terverifikasi.
    //  - UsbVerified: lisensi sah dibuktikan via serial di port ini.
    // Keduanya false = tidak dilayani.
    public bool SigValid { get; set; }
    public bool UsbVerified { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// An unbound device (empty BoundInstall) may be served by any install; a bound one only by the
    /// install it names.
    /// </summary>
    public bool CanServe(string installId) =>
        (SigValid || UsbVerified)
        && (string.IsNullOrEmpty(BoundInstall) || BoundInstall == installId);

    /// <summary>
    /// Only a signature-verified binding counts as bound elsewhere; a USB-only device never reports
    /// this.
    /// </summary>
    public bool BoundElsewhere(string installId) =>
        SigValid && !string.IsNullOrEmpty(BoundInstall) && BoundInstall != installId;
}
