namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Konteks tool yang dibuka langsung oleh teknisi (modus standalone).
/// Di modus normal Rapih-Flow menuliskan file telemetri; di modus standalone tidak
/// ada yang menulisnya, apakah itu flow yang tak berjalan atau Flow aktif sedang
/// memproses produk lain — karena itu sinyal selesainya dari kedua sisi diabaikan
/// bersih di modus standalone (lihat tool-measurement dan USB tool).
/// </summary>
public static class AmsToolContext
{
    public static string ToolName { get; set; } = "";           // "psu" | "usb"
    public static string SyaratKerja { get; set; } = "";        // contoh: "21V 1A" / "C"
    public static bool AdaSyaratKerja => SyaratKerja.Length > 0;
    public static bool IsStandalone => ToolName.Length > 0;

    /// <summary>Hasil pembacaan dikunci di akhir (ukur B). Hanya tool USB yang
    /// langsung memakainya; tool PSU tetap memasang modus display hold sungguhan.</summary>
    public static bool SyaratPasif { get; set; }

    /// <summary>Argumen standalone yang dikirim launcher AMS. Kosongnya ARGUMEN ARTINYA
    /// "pertahankan isi terakhir" (formulir dibuka lagi sesudah ditutup sendiri) —
    /// BUKAN perintah mengosongkan.</summary>
    public static string ArgNota { get; set; }
    public static string ArgMerk { get; set; }
    public static string ArgType { get; set; }
    public static string ArgKerusakan { get; set; }
    public static string ArgSoc { get; set; } = "";             // "" = tak dikirim launcher

    /// <summary>Berkas Syarat_Rel milik produk ini. "" = belum tahu: tampilan dibiarkan
    /// seperti adanya (sama dengan pemisahan argumen di atas).</summary>
    public static string ArgSyaratRelFile { get; set; } = "";

    /// <summary>HWS_Berkas milik produk ini. Standalone selalu membacanya SEGAR dari
    /// berkas itu — keadaan sinkron di tool sesi sebelumnya telah basi setelah teknisi
    /// bolak-balik dengan control panel.</summary>
    public static string ArgHwsDokumen { get; set; } = "";

    public static string SharedDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZentaTia", "telemetry");
    public static string PsuTelemetryFile => Path.Combine(SharedDir, "psu_telemetry.json");
    public static string UsbSnapshotFile => Path.Combine(SharedDir, "usb_snapshot.json");
}
