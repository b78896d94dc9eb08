using System;

namespace IxdaTo.WinForms;

/// <summary>
/// Kebijakan pemindaian port serial: memutuskan tindakan untuk satu port dari fase,
/// jawaban bind, keheningan port, jenis port dan chip yang terdeteksi.
/// </summary>
internal static class UsbScanPolicy
{
    /// <summary>
    /// Jendela keheningan minimum (ms) sebelum port boleh ditanya.
    /// </summary>
    public const int QuietWindowMs = 8000;

    public enum Phase
    {
        /// <summary>Fase awal: port baru diperiksa.</summary>
        Fresh,
        /// <summary>Chip sudah diperiksa — tunggu port hening.</summary>
        Armed,
    }

    public enum Decision
    {
        /// <summary>Jawaban ber-bind — sambut perkakasnya, chip-nya tak penting.</summary>
        Bind,
        /// <summary>Keheningan belum tercapai — tunggu.</summary>
        WaitQuiet,
        /// <summary>Deteksi chip di port ini.</summary>
        DetectChip,
        /// <summary>Hening tercapai, chip ESP32 — tawari provisioning.</summary>
        OfferProvision,
        /// <summary>Hening tercapai tapi port ini SUDAH pernah menjawab — jangan menawari berulang; diam saja.</summary>
        KnownDeviceSilent,
        /// <summary>Bukan port USB — lewati.</summary>
        ForeignPort,
        /// <summary>Port ini bukan ESP32 — lewati.</summary>
        NoChip,
    }

    public static Decision Decide(
        Phase phase,
        bool answered,
        bool quietElapsed,
        string? returnedChip,
        bool chipLooksAtlas,
        bool portEverAnswered)
    {
        if (answered) return Decision.Bind;
        if (!chipLooksAtlas) return Decision.ForeignPort;
        if (phase == Phase.Fresh) return Decision.DetectChip;
        if (!quietElapsed) return Decision.WaitQuiet;
        if (string.IsNullOrWhiteSpace(returnedChip) || returnedChip.IndexOf("ESP32", StringComparison.OrdinalIgnoreCase) < 0)
            return Decision.NoChip;
        return portEverAnswered ? Decision.KnownDeviceSilent : Decision.OfferProvision;
    }
}
