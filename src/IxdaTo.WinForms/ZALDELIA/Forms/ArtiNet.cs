namespace ZALDELIA.Forms;

/// <summary>
/// Arti satu nama NET: kepanjangan + penjelasan singkat, dari kamus offline (<see cref="NetKamus"/>)
/// atau dari jawaban AI yang tersimpan (<see cref="NetKamusAi"/>).
/// </summary>
internal sealed class ArtiNet
{
    public string Kepanjangan { get; set; } = "";
    public string Penjelasan { get; set; } = "";
    /// <summary>Penyedia AI yang menjawab (kosong untuk kamus offline).</summary>
    public string Sumber { get; set; } = "";
    /// <summary>Waktu jawaban AI disimpan ("yyyy-MM-dd HH:mm").</summary>
    public string Waktu { get; set; } = "";
    /// <summary>True = dari cache jawaban AI.</summary>
    public bool DariAi { get; set; }
    /// <summary>True = disusun dari pola nama (dugaan), bukan entri kamus pasti.</summary>
    public bool Pola { get; set; }
}
