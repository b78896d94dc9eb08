using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using IxdaTo.WinForms;

namespace IxdaTo.Tests;

/// <summary>HASIL UKUR: database lokal (kunci WaktuIso, ganti nama, hapus, foto per nota) dan jendela DATA HASIL UKUR.
/// Memakai berkas tetap hasil_ukur.json, jadi satu koleksi dengan test jendela HASIL UKUR.</summary>
[Collection("AlatUkur")]
public class HasilUkurTests
{
    internal static void Reset()
    {
        if (Directory.Exists(HasilUkurDb.Dir)) Directory.Delete(HasilUkurDb.Dir, true);
    }

    /// <summary>Klik / selesai-edit sel grid seperti pengguna (event milik DataGridView).</summary>
    internal static void Sel(DataGridView g, string evt, string kolom, int baris) =>
        typeof(DataGridView).GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(DataGridViewCellEventArgs)], null)!
            .Invoke(g, [new DataGridViewCellEventArgs(g.Columns[kolom]!.Index, baris)]);

    [Fact]
    public void Db_WaktuIsoKunciUnik_GantiNama_Hapus_FotoPerNota_BerkasRusak()
    {
        Reset();
        var a = new HasilUkurRecord { NamaTitik = "VBAT", NilaiTeks = "0.452" };
        var b = new HasilUkurRecord { NamaTitik = "VDD", NilaiTeks = "0.512" };
        HasilUkurDb.Add(a);
        HasilUkurDb.Add(b);
        var c = new HasilUkurRecord { WaktuIso = a.WaktuIso, NamaTitik = "GND" };
        HasilUkurDb.Add(c);
        Assert.Equal(3, new[] { a.WaktuIso, b.WaktuIso, c.WaktuIso }.Distinct().Count());

        HasilUkurDb.RenameTitik(b.WaktuIso, "  VDD_CPU ");
        HasilUkurDb.Delete(a.WaktuIso);
        HasilUkurDb.Delete("tidak-ada");
        Assert.Equal(["VDD_CPU", "GND"], HasilUkurDb.Load().Select(r => r.NamaTitik));
        Assert.True(File.Exists(HasilUkurDb.DataPath + ".bak"));

        using var bmp = new Bitmap(64, 48);
        string p1 = HasilUkurDb.SaveFoto(bmp, "NOTA 7/1"), p2 = HasilUkurDb.SaveFoto(bmp, "NOTA 7/1"), p3 = HasilUkurDb.SaveFoto(bmp, "");
        Assert.NotEqual(p1, p2);
        Assert.Equal(Path.Combine(HasilUkurDb.Dir, "foto", "NOTA_7_1"), Path.GetDirectoryName(p1));
        Assert.Equal("tanpa_nota", Path.GetFileName(Path.GetDirectoryName(p3)));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(p1).Take(2));

        File.WriteAllText(HasilUkurDb.DataPath, "{rusak");
        Assert.Empty(HasilUkurDb.Load());
        // Berkas tak terbaca tidak ditimpa oleh simpanan berikutnya (rekaman lama dan .bak tetap).
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => HasilUkurDb.Add(new HasilUkurRecord { NamaTitik = "VBAT" }));
        Assert.Equal("{rusak", File.ReadAllText(HasilUkurDb.DataPath));
    }

    [Fact]
    public void DataHasilUkur_TerbaruDiAtas_FotoDiperbesar_HapusHanyaSetelahYa()
    {
        Reset();
        using (var bmp = new Bitmap(64, 48))
        {
            HasilUkurDb.Add(new HasilUkurRecord { NamaTitik = "LAMA", NilaiTeks = "1.0", Unit = "V", FotoPath = HasilUkurDb.SaveFoto(bmp, "N1") });
            HasilUkurDb.Add(new HasilUkurRecord { NamaTitik = "BARU", NilaiTeks = "2.0", Unit = "V", FotoPath = HasilUkurDb.SaveFoto(bmp, "N1") });
        }
        var form = Ui.Show(() => new HasilUkurListForm());
        var grid = (DataGridView)Ui.Field(form, "_grid")!;
        string[] Titik() => Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["titik"].Value).ToArray());
        Assert.Equal(["BARU", "LAMA"], Titik());

        Ui.Run(() => { Sel(grid, "CellClick", "foto", 0); return 0; });
        var zoom = Ui.Run(() => Application.OpenForms.OfType<ZoomFotoForm>().Single());
        Assert.Contains("BARU", Ui.Run(() => zoom.Text));
        Ui.Run(() => { zoom.Close(); return 0; });

        Ui.Post(() => Sel(grid, "CellClick", "del", 1));
        Assert.Contains("LAMA", Ui.AnswerNotify("Tidak"));
        Assert.Equal(2, HasilUkurDb.Load().Count);
        Ui.Post(() => Sel(grid, "CellClick", "del", 1));
        Ui.AnswerNotify("Ya");
        Ui.WaitFor(() => Titik().Length == 1, "baris terhapus");
        Assert.Equal(["BARU"], HasilUkurDb.Load().Select(r => r.NamaTitik));
        Assert.Equal(["BARU"], Titik());
        Ui.Run(() => { form.Close(); return 0; });
    }
}
