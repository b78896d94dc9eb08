namespace ZALDELIA;

/// <summary>Satu bola di peta BGA.</summary>
internal sealed class BolaPeta
{
    public string Kaki { get; init; } = "";
    public string Pin { get; init; } = "";
    public string Net { get; init; } = "";
    public string Nilai { get; set; } = "";
    public bool AdaBola { get; init; } = true;

    /// <summary>"KOSONG" bila tak ada bola, selain itu "GND", "NC" atau "NET".</summary>
    public string Jenis
    {
        get
        {
            // Checked first, so a missing ball reports KOSONG even when its Net is GND.
            if (!AdaBola) return "KOSONG";
            // Case-insensitive, so "gnd" counts as GND; an empty Net falls through to NET.
            if (Net.Equals("GND", StringComparison.OrdinalIgnoreCase)) return "GND";
            if (Net.Equals("NC", StringComparison.OrdinalIgnoreCase)) return "NC";
            return "NET";
        }
    }

    /// <summary>Nilai ukur bila ada, selain itu jenis bolanya.</summary>
    public string Isi
    {
        get
        {
            if (!AdaBola) return "KOSONG";
            // With an empty Nilai and Net "nc", this returns "NC".
            return Nilai.Length > 0 ? Nilai : Jenis;
        }
    }
}
