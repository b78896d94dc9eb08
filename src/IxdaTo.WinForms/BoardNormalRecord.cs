namespace IxdaTo.WinForms;

/// <summary>Satu entri ukur board normal (nilai referensi jalur pada board sehat) beserta status verifikasi Admin AMS.</summary>
public sealed class BoardNormalRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Model { get; set; } = "";
    public string BoardRev { get; set; } = "";
    public string Net { get; set; } = "";
    public string TitikUkur { get; set; } = "";
    /// <summary>Ohm / Dioda / Volt.</summary>
    public string Mode { get; set; } = "";
    /// <summary>Nilai dasar dalam Ω atau V (null bila O.L).</summary>
    public double? NilaiBase { get; set; }
    public string NilaiTampil { get; set; } = "";
    public string Probe { get; set; } = "";
    public string Catatan { get; set; } = "";
    public string Teknisi { get; set; } = "";
    public DateTime Tanggal { get; set; } = DateTime.Now;
    /// <summary>Tanggal dalam bentuk ISO-8601 "o" yang dibekukan saat disimpan (ikut ditandatangani).</summary>
    public string TanggalIso { get; set; } = "";
    public string Status { get; set; } = BoardNormalDb.Pending;
    public string DisetujuiOleh { get; set; } = "";
    public string DisetujuiPada { get; set; } = "";
    /// <summary>Tanda tangan ECDSA P-256 Admin AMS (base64) atas <see cref="Canonical"/>.</summary>
    public string TandaTangan { get; set; } = "";

    public string IsoDate() => TanggalIso.Length > 0 ? TanggalIso : Tanggal.ToString("o");

    /// <summary>Bentuk kanonik BN1 yang ditandatangani (format beku di IxdaTo.Core).</summary>
    public string Canonical() => IxdaTo.Core.BoardNormalCanonical.Build(Id, Model, BoardRev, Net, TitikUkur, Mode,
        IxdaTo.Core.BoardNormalCanonical.NumberText(NilaiBase), NilaiTampil, Probe, Catatan, Teknisi, IsoDate(),
        DisetujuiOleh, DisetujuiPada);
}
