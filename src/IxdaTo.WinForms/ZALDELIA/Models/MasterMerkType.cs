namespace ZALDELIA.Models;

/// <summary>Satu baris katalog master: jenis, merk, type, varian RAM/ROM beserta harga baru dan bekas.</summary>
public sealed class MasterMerkType
{
    public string Jenis { get; set; } = "";
    public string Merk { get; set; } = "";
    public string Type { get; set; } = "";
    public string Ram { get; set; } = "";
    public string Rom { get; set; } = "";
    public double NewPrice { get; set; }
    public double SecondPrice { get; set; }
}
