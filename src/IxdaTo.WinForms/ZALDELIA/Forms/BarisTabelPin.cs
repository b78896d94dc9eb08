/*
 * Plain data holders for a pinout table read. BarisTabelPin is one row of text fields and two
 * flags, and HasilBacaTabelPin collects those rows with a list of IcPapan boxes and status
 * strings.
 */
using System.Collections.Generic;

namespace ZALDELIA.Forms;

/// <summary>Satu baris tabel pinout.</summary>
internal sealed class BarisTabelPin
{
    public string Ic { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Footprint { get; set; } = "";
    public string Nilai { get; set; } = "";
    /// <summary>
    /// Jenis starts as "NILAI" rather than empty, so a new row has that kind until it is set.
    /// </summary>
    public string Jenis { get; set; } = "NILAI";
    public string Net { get; set; } = "";
    public string DiodaRef { get; set; } = "";
    public string DiodaUkur { get; set; } = "";
    public string FotoPath { get; set; } = "";
    public string Catatan { get; set; } = "";
    public bool Periksa { get; set; }
    public bool DiodaPerkiraan { get; set; }
}

/// <summary>Hasil bacaan tabel pin.</summary>
internal sealed class HasilBacaTabelPin
{
    public List<BarisTabelPin> Baris { get; } = new();
    public List<IcPapan> Ic { get; } = new();
    /// <summary>
    /// Unlike the other strings here, Tangkapan has no initializer and stays null until it is set.
    /// </summary>
    public string Tangkapan { get; set; }
    public string IcDiminta { get; set; } = "";
    public string Info { get; set; } = "";
}
