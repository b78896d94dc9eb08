namespace ManajemenServis.Core.Models;

/// <summary>
/// Snapshot terakhir power meter (Power-Z KT7x). Dibaca dari usb_snapshot.json yang
/// ditulis usb-live.exe; field <see cref="Receiving"/>/<see cref="HasHeldValues"/> memisahkan
/// "meter tidak hidup" dari "perangkat belum mengeluarkan data USB".
/// </summary>
public sealed class UsbLiveSnapshot
{
    /// <summary>
    /// An unset reading stays 0, the same as a real zero reading.
    /// </summary>
    public double VoltageV { get; set; }
    public double CurrentA { get; set; }
    public double PowerW { get; set; }
    public double ShuntMv { get; set; }

    /// <summary>"QC2"/"QC3"/"USB-PD" atau "" bila PMIC belum memegang data.</summary>
    public string Protocol { get; set; } = "";

    public string Sumber { get; set; } = "";

    /// <summary>
    /// Read together with HasHeldValues; the pair, not either flag alone, tells a dead meter apart
    /// from a device sending no USB data yet.
    /// </summary>
    public bool Receiving { get; set; }
    public bool HasHeldValues { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
