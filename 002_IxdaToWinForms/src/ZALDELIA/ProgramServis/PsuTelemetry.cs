namespace ZALDELIA.ProgramServis;

/// <summary>
/// Pembacaan terakhir keluaran PSU M3005D (psu_v / psu_i dari ESP32-C3), satu untuk seluruh proses.
/// Diisi oleh <c>PsuEspListener</c>, <c>PowerSequenceForm</c> dan parser USB Analyzer; dibaca oleh
/// USB Analyzer (mode M3005D), panel POWER SUPPLY dan POWER SEQUENCE. NaN = tidak ada nilai.
/// </summary>
public static class PsuTelemetry
{
    static readonly object Gate = new();
    static double _rawV = double.NaN;
    static double _v = double.NaN, _i = double.NaN;
    static DateTime _at = DateTime.MinValue;

    /// <summary>Simpan satu paket telemetri; nilai yang tidak dikirim = NaN.</summary>
    public static void Set(double v, double i)
    {
        lock (Gate)
        {
            _rawV = v;
            if (!double.IsNaN(v)) _v = v;
            if (!double.IsNaN(i)) _i = i;
            _at = DateTime.Now;
        }
    }

    /// <summary>True bila paket telemetri masuk dalam <paramref name="seconds"/> detik terakhir.</summary>
    public static bool Fresh(int seconds)
    {
        lock (Gate) return _at != DateTime.MinValue && (DateTime.Now - _at).TotalSeconds <= seconds;
    }

    /// <summary>psu_v paket terakhir apa adanya (NaN bila paket itu tanpa psu_v).</summary>
    public static double RawVoltage { get { lock (Gate) return _rawV; } }

    /// <summary>Tegangan terakhir yang pernah terkirim (NaN bila belum pernah).</summary>
    public static double Voltage { get { lock (Gate) return _v; } }

    /// <summary>Arus terakhir yang pernah terkirim (NaN bila ESP tidak mengirim psu_i).</summary>
    public static double Current { get { lock (Gate) return _i; } }

    /// <summary>Waktu paket terakhir (DateTime.MinValue = belum ada).</summary>
    public static DateTime LastAt { get { lock (Gate) return _at; } }
}
