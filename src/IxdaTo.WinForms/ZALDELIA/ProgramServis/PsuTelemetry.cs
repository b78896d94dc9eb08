namespace ZALDELIA.ProgramServis;

/// <summary>
/// Pembacaan terakhir keluaran PSU M3005D (psu_v / psu_i dari ESP32-C3), satu untuk seluruh proses.
/// Diisi oleh <c>PsuEspListener</c>, <c>PowerSequenceForm</c> dan parser USB Analyzer; dibaca oleh
/// USB Analyzer (mode M3005D), panel POWER SUPPLY dan POWER SEQUENCE. NaN = tidak ada nilai.
/// </summary>
public static class PsuTelemetry
{
    /// <summary>Umur paket (detik) yang masih dianggap pembacaan hidup untuk <see cref="Voltage"/>/<see cref="Current"/>.</summary>
    const int DetikHidup = 3;

    static readonly object Gate = new();
    static double _v = double.NaN, _i = double.NaN;
    static DateTime _at = DateTime.MinValue;

    /// <summary>Simpan satu paket telemetri; nilai yang tidak dikirim = NaN.</summary>
    public static void Set(double v, double i)
    {
        lock (Gate)
        {
            _v = v;
            _i = i;
            _at = DateTime.Now;
        }
    }

    /// <summary>True bila paket telemetri masuk dalam <paramref name="seconds"/> detik terakhir.</summary>
    public static bool Fresh(int seconds)
    {
        lock (Gate) return _at != DateTime.MinValue && (DateTime.Now - _at).TotalSeconds <= seconds;
    }

    /// <summary>psu_v paket terakhir apa adanya, berapa pun umurnya (NaN bila paket itu tanpa psu_v).</summary>
    public static double RawVoltage { get { lock (Gate) return _v; } }

    /// <summary>Tegangan hidup: psu_v paket terakhir bila umurnya ≤ 3 detik, selain itu NaN.</summary>
    public static double Voltage => Fresh(DetikHidup) ? RawVoltage : double.NaN;

    /// <summary>Arus hidup: psu_i paket terakhir bila umurnya ≤ 3 detik (NaN bila ESP tidak mengirim psu_i).</summary>
    public static double Current { get { lock (Gate) return Fresh(DetikHidup) ? _i : double.NaN; } }

    /// <summary>Waktu paket terakhir (DateTime.MinValue = belum ada).</summary>
    public static DateTime LastAt { get { lock (Gate) return _at; } }
}
