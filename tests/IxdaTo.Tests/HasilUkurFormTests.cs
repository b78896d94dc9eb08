using System.Reflection;
using System.Windows.Forms;
using IxdaTo.WinForms;
using ZALDELIA;
using ZALDELIA.Forms;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.Tests;

/// <summary>
/// Jendela HASIL UKUR lewat form aslinya: kamera = video pengganti stubs/camera/mikroskop.mp4
/// (data/config/kamera_mikroskop.txt), bacaan meter diterbitkan seperti AlatUkurTab.OnReading
/// (LastText/LastUnit/LastFunc/LastAt). Jeda panjang (5 s, 3 s) dilewati dengan memundurkan stempel waktu fasenya.
/// </summary>
[Collection("AlatUkur")]
public class HasilUkurFormTests : IDisposable
{
    static readonly string KameraCfg = Path.Combine(AppDataPaths.Root, "config", "kamera_mikroskop.txt");

    public HasilUkurFormTests()
    {
        HasilUkurTests.Reset();
        AmsNota.Select("");                 // sesi diisi dari nota/device pilihan: mulai tanpa pilihan
        AmsNota.SelectDevice("", "", "");
        Directory.CreateDirectory(Path.GetDirectoryName(KameraCfg)!);
        File.WriteAllText(KameraCfg, Path.Combine(Stub.RepoRoot, "stubs", "camera", "mikroskop.mp4"));
    }

    public void Dispose()
    {
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is HasilUkurForm or HasilUkurSetupForm or ZoomFotoForm or HasilUkurListForm or HasilUkurPasifForm).ToList()) f.Close(); return 0; });
        File.Delete(KameraCfg);
        Baca("----", "", "");
    }

    static void Baca(string teks, string unit, string fungsi) => Ui.Run(() =>
    {
        AlatUkurTab.LastText = teks;
        AlatUkurTab.LastUnit = unit;
        AlatUkurTab.LastFunc = fungsi;
        AlatUkurTab.LastAt = DateTime.Now;
        return 0;
    });

    static FieldInfo Fi(string nama) => typeof(HasilUkurForm).GetField(nama, BindingFlags.NonPublic | BindingFlags.Instance)!;
    static string Fase(HasilUkurForm f) => Ui.Run(() => Fi("_phase").GetValue(f)!.ToString()!);
    static string Teks(HasilUkurForm f, string label) => Ui.Run(() => ((Control)Fi(label).GetValue(f)!).Text);

    /// <summary>Waktu berjalan <paramref name="detik"/> untuk fase ini: stempel awalnya dimundurkan.</summary>
    static void Mundur(HasilUkurForm f, string stempel, double detik) =>
        Ui.Run(() => { Fi(stempel).SetValue(f, (DateTime)Fi(stempel).GetValue(f)! - TimeSpan.FromSeconds(detik)); return 0; });

    static void TungguFase(HasilUkurForm f, string fase) => Ui.WaitFor(() => Fi("_phase").GetValue(f)!.ToString() == fase, "fase " + fase, 5000);

    static HasilUkurForm Buka(HasilUkurSession sesi)
    {
        var f = Ui.Show(() => new HasilUkurForm(sesi, sesi.Titik));
        Ui.WaitFor(() => Fi("_cap").GetValue(f) != null && Fi("_lastFrame").GetValue(f) != null, "kamera pengganti terbuka");
        return f;
    }

    /// <summary>Tunggu tawaran simpan, kembalikan teksnya, lalu jawab.</summary>
    static string Jawab(string tombol)
    {
        SimpanUkurForm? dlg = null;
        Ui.WaitFor(() => (dlg = Application.OpenForms.OfType<SimpanUkurForm>().FirstOrDefault(x => x.Visible)) != null, "tawaran simpan");
        string teks = Ui.Run(() => string.Join("|", dlg!.Controls.OfType<Label>().Select(l => l.Text)));
        Ui.Click(dlg!, tombol);
        Ui.WaitFor(() => !Application.OpenForms.OfType<SimpanUkurForm>().Any(), "tawaran tertutup");
        return teks;
    }

    static int Tersimpan(HasilUkurForm f) => Ui.Run(() => ((System.Collections.IList)Fi("_saved").GetValue(f)!).Count);

    [Fact]
    public void Pasif_HubungSingkat_Jeda_Stabil3s_FotoBeku_TawaranSimpan_LaluTitikBerikutnya()
    {
        Baca("0.L", "V", "DIODE");
        var f = Buka(new HasilUkurSession { Jenis = "HP", Merk = "Samsung", Tipe = "A10", Mode = "PASIF", Titik = ["VBAT", "VDD_CPU"] });
        Ui.Click(f, "▶ MULAI PENGUKURAN");

        for (int putaran = 0; putaran < 2; putaran++)
        {
            // probe terlepas (O.L / nilai biasa) 0,6 s → siap; hubung singkat 1 s → jeda sampai detik ke-6
            Ui.WaitFor(() => (bool)Fi("_readyForContact").GetValue(f)!, "probe terlepas");
            Baca("0.012", "V", "DIODE");
            TungguFase(f, "Settle");
            Assert.NotNull(ClipTitikRekam.Aktif);
            Baca("0.452", "V", "DIODE");
            Thread.Sleep(400);
            Assert.Equal("Settle", Fase(f));
            Mundur(f, "_shortSince", 5);
            TungguFase(f, "Armed");
            Thread.Sleep(400);
            Assert.Equal("Armed", Fase(f));
            Assert.StartsWith("stabil", Teks(f, "_lblStabil"));
            Mundur(f, "_stableSince", 3);
            string tawaran = Jawab(putaran == 0 ? "TIDAK SIMPAN" : "SIMPAN");
            Assert.Contains("TITIK: VBAT", tawaran);
            Assert.Contains("0.452 V", tawaran);
            Assert.Contains("PENGUKURAN PASIF", tawaran);
            if (putaran == 0)
            {
                TungguFase(f, "WaitProbe");
                Assert.Empty(HasilUkurDb.Load());
                Assert.Equal(1, Ui.Run(() => ((DataGridView)Fi("_grid").GetValue(f)!).Rows.Count));
                Baca("0.L", "V", "DIODE");
            }
        }

        Ui.WaitFor(() => Tersimpan(f) == 1, "baris tersimpan");
        var rec = HasilUkurDb.Load().Single();
        Assert.Equal(("VBAT", "0.452", "V", "DIODE", 0.452, "pilih-simpan-stabil-3s"), (rec.NamaTitik, rec.NilaiTeks, rec.Unit, rec.Fungsi, rec.Nilai, rec.ModeAmbil));
        Assert.Equal(("Samsung", "A10", "PENGUKURAN PASIF"), (rec.SesiMerk, rec.SesiTipe, rec.SesiBagian));
        Assert.True(File.Exists(rec.FotoPath));
        Assert.NotEqual("", rec.VideoPath);
        Ui.WaitFor(() => File.Exists(rec.VideoPath) && new FileInfo(rec.VideoPath).Length > 1000, "klip titik ukur", 30000);
        Assert.Equal("VDD_CPU", Ui.Run(() => ((ComboBox)Fi("_cmbTitik").GetValue(f)!).Text));
        TungguFase(f, "WaitProbe");
    }

    [Fact]
    public void Aktif_BacaanNol_Jeda5s_Jendela5sMinMax_SatuanLainDiabaikan()
    {
        Baca("4.012", "V", "VDC");
        var f = Buka(new HasilUkurSession { Merk = "Oppo", Tipe = "A5s", Mode = "AKTIF", Syarat = "CPU", Titik = ["VDDCORE"] });
        Ui.Click(f, "▶ MULAI PENGUKURAN");
        Ui.WaitFor(() => (bool)Fi("_readyForContact").GetValue(f)!, "probe terlepas");
        Baca("0.000", "V", "VDC");
        TungguFase(f, "RangeWait");
        Baca("4.012", "V", "VDC");
        Thread.Sleep(400);
        Assert.Equal("RangeWait", Fase(f));
        Mundur(f, "_rangeWaitSince", 5);
        TungguFase(f, "RangeSample");
        foreach (var (v, u, fn) in new[] { ("4.012", "V", "VDC"), ("3.950", "V", "VDC"), ("152.3", "mA", "ADC"), ("4.100", "V", "VDC"), ("0.000", "V", "VDC") })
        {
            Baca(v, u, fn);
            Thread.Sleep(300);
        }
        Assert.Equal("RangeSample", Fase(f));
        Mundur(f, "_rangeStart", 5);
        string tawaran = Jawab("SIMPAN");
        Assert.Contains("3.950–4.100 V", tawaran);
        Assert.Contains("PENGUKURAN AKTIF", tawaran);

        Ui.WaitFor(() => Tersimpan(f) == 1, "baris tersimpan");
        var rec = HasilUkurDb.Load().Single();
        Assert.Equal(("VDDCORE", "3.950–4.100", 4.025, 3.95, 4.1, "pilih-simpan-range-5s"), (rec.NamaTitik, rec.NilaiTeks, rec.Nilai, rec.NilaiMin, rec.NilaiMax, rec.ModeAmbil));
        Assert.Equal("IC SOC", rec.SesiBagian);
        Assert.Contains("SYARAT KERJA CPU", Ui.Run(() => f.Text));
        TungguFase(f, "WaitProbe");
    }

    [Fact]
    public void SimpanSekarang_GantiNama_Hapus_Laporan_DataHasilUkur()
    {
        Baca("4.012", "V", "VDC");
        var f = Buka(new HasilUkurSession { Jenis = "HP", Merk = "Vivo", Tipe = "Y12", Mode = "AKTIF", Titik = ["VBAT", "VDD"] });
        var grid = (DataGridView)Ui.Field(f, "_grid")!;
        Ui.Click(f, "▶ MULAI PENGUKURAN");
        Ui.Click(f, "SIMPAN SEKARANG");
        Ui.WaitFor(() => Tersimpan(f) == 1, "simpan pertama");
        Baca("1.234", "V", "VDC");
        Ui.Run(() => ((ComboBox)Fi("_cmbTitik").GetValue(f)!).SelectedIndex = 1);
        Ui.Click(f, "SIMPAN SEKARANG");
        Ui.WaitFor(() => Tersimpan(f) == 2, "simpan kedua");
        // Baris grid sejajar dengan rekaman: [VBAT, VDD, baris ukur yang menunggu]
        string[] Baris() => Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["nilai"].Value + "/" + r.Cells["titik"].Value).ToArray());
        Assert.Equal(["4.012 V/VBAT", "1.234 V/VDD", "…/VDD"], Baris());
        Assert.Equal(2, Ui.Field(f, "_pendingRow"));

        Ui.Run(() => { grid.Rows[1].Cells["titik"].Value = "VDD_CPU"; HasilUkurTests.Sel(grid, "CellEndEdit", "titik", 1); return 0; });
        Assert.Equal("VDD_CPU", HasilUkurDb.Load().Single(r => r.NilaiTeks == "1.234").NamaTitik);
        Ui.Post(() => HasilUkurTests.Sel(grid, "CellClick", "del", 0));
        Ui.AnswerNotify("Ya");
        Ui.WaitFor(() => Tersimpan(f) == 1, "hapus");
        Assert.Equal(["1.234 V/VDD_CPU", "…/VDD"], Baris());
        Assert.Equal(["VDD_CPU"], HasilUkurDb.Load().Select(r => r.NamaTitik));
        Ui.Run(() => { HasilUkurTests.Sel(grid, "CellClick", "foto", 0); return 0; });
        Assert.Contains("VDD_CPU", Ui.Run(() => Application.OpenForms.OfType<ZoomFotoForm>().Single().Text));

        Ui.Click(f, "▼ SIMPAN HASIL UKUR");
        Ui.WaitFor(() => Teks(f, "_lblStabil").StartsWith("laporan tersimpan: 1 titik"), "laporan");
        var folder = Directory.GetDirectories(Path.Combine(HasilUkurDb.Dir, "laporan"), "Vivo_Y12_*").Single();
        var isi = File.ReadAllText(Path.Combine(folder, "hasil_ukur.txt"));
        Assert.Contains("HASIL UKUR — HP Vivo Y12", isi);
        Assert.Contains(" 1. VDD_CPU", isi);
        Assert.Contains("1.234 V  (VDC)", isi);
        Assert.True(File.Exists(Path.Combine(folder, "foto", "01_VDD_CPU.jpg")));
        Assert.False(Ui.Run(() => Application.OpenForms.OfType<AmsNotify>().Any()));

        Ui.Click(f, "DATA HASIL UKUR");
        HasilUkurListForm? daftar = null;
        Ui.WaitFor(() => (daftar = Application.OpenForms.OfType<HasilUkurListForm>().FirstOrDefault(x => x.Visible)) != null, "DATA HASIL UKUR");
        Assert.Equal(1, Ui.Run(() => ((DataGridView)Ui.Field(daftar!, "_grid")!).Rows.Count));
        Ui.Run(() => { daftar!.Close(); return 0; });
    }

    [Fact]
    public void SesiPengukuran_ModeDariAlatUkur_MerkWajib_TitikSyarat()
    {
        Baca("0.452", "V", "DIODE");
        var f = Ui.Show(() => new HasilUkurSetupForm());
        Assert.StartsWith("PENGUKURAN PASIF — DIODE V", Teks2(f, "_lblMode"));
        var jenis = (ComboBox)Ui.Field(f, "_cmbJenis")!;
        Ui.WaitFor(() => jenis.Items.Contains("Lainnya"), "daftar jenis");
        Ui.Click(f, "MULAI PENGUKURAN");
        Assert.Contains("MERK wajib diisi.", Ui.AnswerNotify());
        Ui.Run(() =>
        {
            jenis.Text = "HP";
            ((ComboBox)Ui.Field(f, "_cmbMerk")!).Text = "Xiaomi";
            ((ComboBox)Ui.Field(f, "_cmbTipe")!).Text = "Redmi 9";
            ((ComboBox)Ui.Field(f, "_cmbSyarat")!).SelectedItem = "UFS";
            return 0;
        });
        Ui.Click(f, "MULAI PENGUKURAN");
        Ui.WaitFor(() => f.Session != null, "sesi");
        var s = f.Session!;
        Assert.Equal(("HP", "Xiaomi", "Redmi 9", "PASIF", "UFS", "IC EMMC / UFS / NAND"), (s.Jenis, s.Merk, s.Tipe, s.Mode, s.Syarat, s.Bagian));
        Assert.Equal(SyaratKerjaCatalog.UfsTitik.Where(t => !t.StartsWith("Arus")), s.Titik);
        Assert.True(s.Pasif);
    }

    [Fact]
    public void SesiBitmap_TanpaKamera_NilaiMeterTampil_MulaiPengukuranBerjalan()
    {
        // syarat=cpu pasif: sesi BITMAP seperti AlatUkurTab membuatnya (kamera ada di jendela TABEL PIN).
        Baca("0.452", "V", "DIODE");
        var f = Ui.Show(() => new HasilUkurForm(new HasilUkurSession { Jenis = "HP", Merk = "Samsung", Tipe = "A10", Mode = "PASIF", DariBitmap = true }, null));
        Ui.WaitFor(() => Teks(f, "_lblNilai") == "0.452 V  (DIODE)", "nilai meter tampil", 5000);
        Ui.Click(f, "▶ MULAI PENGUKURAN");
        Ui.WaitFor(() => Teks(f, "_lblSiap") == "● BELUM SIAP — hubungkan singkat probe (+) dan (−)", "pengukuran berjalan", 5000);
    }

    [Fact]
    public void TabelPin_BacaBorneoIsiPinNetAcuan_PetaBolaDenganIc()
    {
        var f = Ui.Show(() => new HasilUkurPasifForm());
        var info = (Label)Ui.Field(f, "_lblInfo")!;
        Ui.Run(() => ((ComboBox)Ui.Field(f, "_cmbIc")!).Text = "U2");
        Ui.Click(f, "▶ BACA TABEL PIN DARI BORNEO (BITMAP)");
        Ui.WaitFor(() => info.Text.StartsWith("BORNEO SCHEMATIC belum terbuka"), "Borneo tidak ada");

        // Hasil bacaan Borneo masuk lewat callback selesai yang dipanggil BorneoAlat.
        var peta = BorneoAlat.SusunPeta("U2", [new PinBorneo { Footprint = "A1", Pin = "1", Net = "GND", Nilai = "0.000" }, new PinBorneo { Footprint = "A3", Pin = "2", Net = "GPIO_50", Nilai = "0.452" }], true);
        Ui.Run(() => typeof(HasilUkurPasifForm).GetMethod("TabelDariBorneo", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, [peta]));
        var grid = (DataGridView)Ui.Field(f, "_grid")!;
        Assert.Equal(["1/GND/0.000", "2/GPIO_50/0.452"], Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => $"{r.Cells["pin"].Value}/{r.Cells["net"].Value}/{r.Cells["ref"].Value}").ToArray()));
        Assert.StartsWith("U2: 2 pin terbaca dari Borneo", Ui.Run(() => info.Text));

        Ui.Click(f, "PETA BOLA");
        var dlg = UsbForm.Dialog<BorneoPetaBolaForm>();
        Assert.Equal("U2", Ui.Run(() => ((TextBox)Ui.Field(dlg, "_txtIc")!).Text));
        Ui.Run(() => { dlg.Close(); return 0; });
    }

    static string Teks2(Form f, string label) => Ui.Run(() => ((Control)f.GetType().GetField(label, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!).Text);
}
