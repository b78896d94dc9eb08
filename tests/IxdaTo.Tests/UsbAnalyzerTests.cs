using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using IxdaTo.WinForms;
using ZALDELIA.Forms;
using ZALDELIA.ProgramServis;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.Tests;

/// <summary>Pembantu form USB ANALYZER: baca label/grid, tekan tombol lewat field-nya.</summary>
static class UsbForm
{
    public static UsbAnalyzerForm Buka()
    {
        TutupSisa();
        // Jenis HP (sumber USB) seperti teknisi memilihnya: katalog lokal bisa mendahulukan LAPTOP (sumber pindah ke M3005D).
        LocalMerkTypeCatalog.UpsertLocal("SMARTPHONE", "UjiHp", "H1");
        var f = Ui.Show(() => new UsbAnalyzerForm());
        Ui.Run(() => F<ComboBox>(f, "_cmbJenisDevice").SelectedItem = "SMARTPHONE");
        return f;
    }
    public static T F<T>(object o, string name) => (T)Ui.Field(o, name)!;
    public static string Teks(Form f, string field) => Ui.Run(() => F<Control>(f, field).Text).Replace(',', '.');
    public static void Klik(Form f, string field) => Ui.Post(() => F<Button>(f, field).PerformClick());
    public static int Paket(Form f) => F<int>(f, "_packetCount");
    public static bool Jalan(Form f) => F<bool>(f, "_running");
    public static double Angka(string s) => double.Parse(s.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Nilai arus label kartu (A atau mA) dalam ampere.</summary>
    public static double Ampere(string s) => s.EndsWith(" mA") ? Angka(s) / 1000 : Angka(s);

    public static List<(string P, string N)> Grid(Form f, string field) => Ui.Run(() => F<DataGridView>(f, field).Rows.Cast<DataGridViewRow>()
        .Select(r => (r.Cells[0].Value?.ToString() ?? "", (r.Cells[1].Value?.ToString() ?? "").Replace(',', '.'))).ToList());

    public static string Nilai(Form f, string grid, string param) => Grid(f, grid).FirstOrDefault(r => r.P == param).N ?? "";

    public static void Tutup(Form f) => Ui.Run(() => { f.Close(); return 0; });

    /// <summary>Tutup USB Analyzer / panel PSU yang masih terbuka dari test lain (mis. sumber REKAM VIDEO).</summary>
    public static void TutupSisa() => Ui.Run(() =>
    {
        foreach (var x in Application.OpenForms.Cast<Form>().Where(x => x is UsbAnalyzerForm or PsuM3005DForm).ToList()) x.Close();
        return 0;
    });

    /// <summary>Kirim satu datagram ke port data PC (127.0.0.1:8888), seperti ESP.</summary>
    public static void Kirim(string json)
    {
        using var u = new UdpClient();
        var b = Encoding.UTF8.GetBytes(json);
        u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, 8888));
    }

    /// <summary>Kalibrasi: EDIT → geser slider → SIMPAN.</summary>
    public static void Kalibrasi(Form f, string edit, string slider, int nilai, string simpan)
    {
        Klik(f, edit);
        Ui.WaitFor(() => F<TrackBar>(f, slider).Enabled, "slider aktif");
        Ui.Run(() =>
        {
            var trk = F<TrackBar>(f, slider);
            trk.Value = nilai;
            typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(trk, new object[] { EventArgs.Empty });
            return 0;
        });
        Klik(f, simpan);
        Ui.WaitFor(() => !F<TrackBar>(f, slider).Enabled, "kalibrasi tersimpan");
    }

    public static T Dialog<T>(Func<T, bool>? cocok = null) where T : Form
    {
        T? d = null;
        Ui.WaitFor(() => (d = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (cocok == null || cocok(x)))) != null, typeof(T).Name);
        return d!;
    }
}

/// <summary>USB ANALYZER dengan pengganti ESP di loopback (hanya di dalam `unshare -rn`: discover di-broadcast).</summary>
[Collection("Jaringan")]
public class UsbAnalyzerTests
{
    static string Teks(Form f, string field) => UsbForm.Teks(f, field);

    [Fact]
    public void Live_KartuStatistikGrafik_BarisSalahTipeDibuang_BersihkanStop()
    {
        var f = UsbForm.Buka();
        try
        {
            using (new EspStub("--scenario normal --cmd-port 0"))
            {
                Ui.Click(f, "MULAI");
                Ui.WaitFor(() => UsbForm.Paket(f) >= 8 && Teks(f, "_lblVoltage") != "—", "paket ESP");
                Assert.Equal("5.100 V", Teks(f, "_lblVoltage"));
                Assert.InRange(UsbForm.Ampere(Teks(f, "_lblCurrent")), 0.789, 0.811);
                Assert.InRange(UsbForm.Ampere(Teks(f, "_lblPower").Replace(" W", " A")), 4.02, 4.14);
                Assert.InRange(UsbForm.Angka(Teks(f, "_lblShunt")), 7.8, 8.2);
                Assert.Equal("Min: 5.100V  Max: 5.100V  Avg: 5.100V", Teks(f, "_lblStatsV"));
                Assert.Matches(@"^Min: 7\d\d\.\dmA  Max: [78]\d\d\.\dmA  Avg: [78]\d\d\.\dmA$", Teks(f, "_lblStatsC"));
                Assert.Equal("IP: 127.0.0.1  RSSI: -58 dBm (Baik)", Teks(f, "_lblWifi"));
                Assert.StartsWith("Menerima data", Teks(f, "_lblStatus"));
                Assert.True(Ui.Run(() => UsbForm.F<Queue<double>>(f, "_voltageHistory").Count) >= 8);
            }

            // ESP diam: baris dengan tipe JSON salah dibuang utuh, baris benar dihitung.
            Thread.Sleep(500);
            int n = UsbForm.Paket(f);
            UsbForm.Kirim("{\"voltage\":7.5,\"current\":0.5,\"wifi_rssi\":-58.5}");   // wifi_rssi harus bilangan bulat
            UsbForm.Kirim("{\"voltage\":\"7.5\",\"current\":0.5}");                   // voltage harus angka
            UsbForm.Kirim("{\"voltage\":7.5,\"pd_active\":1}");                       // pd_active harus true/false
            UsbForm.Kirim("{\"current\":0.5}");                                        // tanpa voltage
            Thread.Sleep(800);
            Assert.Equal(n, UsbForm.Paket(f));
            UsbForm.Kirim("{\"voltage\":7.5,\"current\":1.25,\"protocol\":null,\"qc_voltage\":9}");
            Ui.WaitFor(() => Teks(f, "_lblVoltage") == "7.500 V", "baris benar");
            Assert.Equal((n + 1, "1.250 A"), (UsbForm.Paket(f), Teks(f, "_lblCurrent")));

            Ui.Click(f, "BERSIHKAN");
            Ui.WaitFor(() => Teks(f, "_lblPackets") == "0 paket", "riwayat dibersihkan");
            Assert.Equal("Min: —  Max: —  Avg: —", Teks(f, "_lblStatsV"));

            Ui.Click(f, "STOP");
            Ui.WaitFor(() => !UsbForm.Jalan(f) && Teks(f, "_lblVoltage") == "—", "berhenti");
            Assert.Null(Ui.Field(f, "_udp"));
            Assert.True(Ui.Run(() => UsbForm.F<Button>(f, "_btnStart").Enabled && !UsbForm.F<Button>(f, "_btnStop").Enabled));
        }
        finally { UsbForm.Tutup(f); }
    }

    [Fact]
    public void RelQc12VolTanpaArus_PcMengirimForce5v_EspTurunKe5Volt()
    {
        var f = UsbForm.Buka();
        try
        {
            using var esp = new EspStub("--scenario qc12");
            Ui.Click(f, "MULAI");
            Ui.WaitFor(() => Teks(f, "_lblVoltage") == "12.000 V", "rel QC 12 V");
            Ui.WaitFor(() => Teks(f, "_lblVoltage") == "5.100 V", "FORCE_5V → 5 V");
            Assert.InRange(UsbForm.Ampere(Teks(f, "_lblCurrent")), 0.789, 0.811);
            Assert.Equal(("127.0.0.1", "off"), (UsbForm.F<string>(f, "_espCommandIp"), UsbForm.F<string>(f, "_lastDpdmModeSent")));
        }
        finally { UsbForm.Tutup(f); }
    }

    [Fact]
    public void NotaMerkTypeHurufLain_DipilihDariKatalog_MerkLuarKatalogTidakDitimpa()
    {
        LocalMerkTypeCatalog.UpsertLocal("SMARTPHONE", "Samsung", "Galaxy A12");
        var f = UsbForm.Buka();
        try
        {
            var merk = UsbForm.F<ComboBox>(f, "_cmbMerkHp");
            Ui.WaitFor(() => merk.Items.Contains("Samsung"), "daftar merk jenis ini");
            // Merk dari tab lain di luar katalog analyzer: daftar merk yang disegarkan (combo dimasuki) tidak menimpanya.
            Ui.Run(() => { AmsNota.SelectDevice("SMARTPHONE", "Zeta", "Z1"); f.SetCaseContext("", "Zeta", "Z1"); return merk.Focus(); });
            Thread.Sleep(500);
            Assert.Equal(("(pilih merk...)", "Zeta", "Z1"), Ui.Run(() => ((string?)merk.SelectedItem, AmsNota.ManualDevice.Merk, AmsNota.ManualDevice.Type)));
            // Nota / launcher dengan jenis yang sama, merk/type ditulis huruf besar (README: merk=SAMSUNG).
            Ui.Run(() => { f.SetCaseContext("N-HURUF", "SAMSUNG", "GALAXY A12"); return 0; });
            Ui.WaitFor(() => (string?)UsbForm.F<ComboBox>(f, "_cmbTypeHp").SelectedItem == "Galaxy A12", "type dari nota");
            Assert.Equal("Samsung", Ui.Run(() => merk.SelectedItem));
        }
        finally { UsbForm.Tutup(f); AmsNota.SelectDevice("", "", ""); }
    }

    [Fact]
    public void Rekam15Detik_DenganOffsetKalibrasi_TulisFrameCsvMetadata()
    {
        var nota = "REK/" + Guid.NewGuid().ToString("N")[..6];
        var f = UsbForm.Buka();
        try
        {
            Assert.Equal("Cal I: +0.00A", Teks(f, "_lblCalCurrent"));
            Ui.Run(() => { f.SetCaseContext(nota, null, null); return 0; });
            using var esp = new EspStub("--scenario normal --cmd-port 0");
            Ui.Click(f, "MULAI");
            Ui.WaitFor(() => Teks(f, "_lblVoltage") == "5.100 V", "paket ESP");

            UsbForm.Kalibrasi(f, "_btnEditI", "_trkCurrentOffset", 20, "_btnSaveI");
            UsbForm.Kalibrasi(f, "_btnEditV", "_trkVoltageOffset", -10, "_btnSaveV");
            Assert.Equal(("Cal I: +0.20A", "Cal V: -0.10V"), (Teks(f, "_lblCalCurrent"), Teks(f, "_lblCalVoltage")));
            Ui.WaitFor(() => Teks(f, "_lblVoltage") == "5.000 V", "offset di kartu");
            Assert.InRange(UsbForm.Ampere(Teks(f, "_lblCurrent")), 0.989, 1.011);

            Ui.Click(f, "REKAM");
            Ui.WaitFor(() => Ui.Field(f, "_rekamTimer") == null && Teks(f, "_btnRekam") == "REKAM", "rekam 15 dtk selesai", 30000);
            Assert.StartsWith("Rekam selesai!", Ui.AnswerNotify("Tidak"));

            var dir = Assert.Single(Directory.GetDirectories(Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "recordings"), "REK_" + nota[4..] + "_*"));
            var rows = File.ReadAllLines(Path.Combine(dir, "data.csv"));
            Assert.Equal("timestamp,voltage,current,power,shunt_mv", rows[0]);
            Assert.InRange(rows.Length - 1, 3, 76);               // 15 dtk @ 200 ms; PNG ditulis di thread UI
            var kolom = rows[rows.Length / 2].Split(',');
            Assert.Equal("5.000", kolom[1]);
            Assert.InRange(double.Parse(kolom[2], System.Globalization.CultureInfo.InvariantCulture), 0.989, 1.011);
            using (var frame = new Bitmap(Path.Combine(dir, "frame_00000.png")))
                Assert.Equal(Ui.Run(() => f.Size), frame.Size);
            Assert.Equal(rows.Length - 1, Directory.GetFiles(dir, "frame_*.png").Length);
            var meta = File.ReadAllText(Path.Combine(dir, "metadata.txt"));
            Assert.Contains("Nota Servis: " + nota + "\r\n", meta);
            Assert.Contains("Kondisi: HP MENYALA\r\n", meta);
        }
        finally { UsbForm.Tutup(f); }
    }

    [Fact]
    public void SumberM3005D_TanpaTelemetriDibatalkan_LaluBacaPsuV_PanelPsuIkut()
    {
        Ui.WaitFor(() => !PsuTelemetry.Fresh(6), "telemetri lama kedaluwarsa", 10000);
        var f = UsbForm.Buka();
        PsuM3005DForm? psu = null;
        try
        {
            Ui.Run(() => UsbForm.F<ToggleSwitch>(f, "_tglSumberPsu").Checked = true);
            Assert.Equal("M3005D (power supply)", Teks(f, "_lblSumberState"));
            Ui.Click(f, "MULAI");
            Assert.StartsWith("Pengukuran tidak bisa dimulai: telemetri M3005D tidak masuk dalam 8 detik.", Ui.AnswerNotify());
            Assert.Equal(("M3005D belum aktif/konek — MULAI dibatalkan.", false), (Teks(f, "_lblStatus"), UsbForm.Jalan(f)));
            Assert.False(PsuEspListener.IsRunning);

            using var esp = new EspStub("--scenario psu --psu-v 19.0 --psu-i 1.35 --cmd-port 0");
            psu = Ui.Show(() => new PsuM3005DForm());
            Ui.Click(f, "MULAI");
            Ui.WaitFor(() => Teks(f, "_lblSumberState") == "M3005D TERHUBUNG", "M3005D tersambung");
            Ui.WaitFor(() => Teks(f, "_lblVoltage") != "—", "psu_v di kartu");
            Assert.InRange(UsbForm.Angka(Teks(f, "_lblVoltage")), 18.97, 19.03);
            // Arus diketik dari display M3005D di strip sumber: kartu arus dan daya psu_v × arus.
            var arus = Ui.Find<NumericUpDown>(UsbForm.F<Panel>(f, "_psuStrip"), _ => true);
            Ui.Run(() => arus.Value = 1.35M);
            Ui.WaitFor(() => Teks(f, "_lblCurrent") == "1.350 A", "arus PSU diketik");
            Assert.Equal("—", Teks(f, "_lblShunt"));
            Assert.InRange(UsbForm.Angka(Teks(f, "_lblPower")), 25.6, 25.7);
            Assert.Matches(@"^psu_v 1[89]\.\d\d V masuk", Teks(f, "_lblSumberNote"));
            Ui.WaitFor(() => Teks(psu, "_lblI") == "1.350 A", "panel POWER SUPPLY");
            Assert.Equal(2, PsuEspListener.OwnerCount);

            Ui.Click(f, "STOP");
            Ui.WaitFor(() => !UsbForm.Jalan(f), "berhenti");
            Assert.Equal(1, PsuEspListener.OwnerCount);
        }
        finally
        {
            // Pesan yang tak terjawab (MULAI gagal) jangan menahan dialog test berikutnya.
            Ui.Run(() => { foreach (var n in Application.OpenForms.OfType<AmsNotify>().ToList()) n.Close(); return 0; });
            UsbForm.Tutup(f);
            if (psu != null) UsbForm.Tutup(psu);
        }
        Assert.False(PsuEspListener.IsRunning);
    }

    [Fact]
    public void JenisLaptop_SumberIkutJenis_MulaiDenganUsbDipindahKeM3005D()
    {
        LocalMerkTypeCatalog.UpsertLocal("LAPTOP", "UjiLaptop", "L1");
        var f = UsbForm.Buka();
        var jenis = UsbForm.F<ComboBox>(f, "_cmbJenisDevice");
        var auto = UsbForm.F<CheckBox>(f, "_chkSumberAuto");
        var sumber = UsbForm.F<ToggleSwitch>(f, "_tglSumberPsu");
        try
        {
            Ui.Run(() => auto.Checked = true);
            Ui.Run(() => jenis.SelectedItem = "LAPTOP");
            Assert.True(Ui.Run(() => sumber.Checked));
            Assert.Equal(("MERK LAPTOP:", "DETEKSI LAPTOP DI PC"), (Teks(f, "_lblMerkHp"), Teks(f, "_btnDeteksiPc")));
            Ui.Run(() => jenis.SelectedItem = "SMARTPHONE");
            Assert.False(Ui.Run(() => sumber.Checked));

            Ui.Run(() => auto.Checked = false);             // AUTO mati: sumber tidak ikut JENIS
            Ui.Run(() => jenis.SelectedItem = "LAPTOP");
            Assert.False(Ui.Run(() => sumber.Checked));
            Ui.Run(() => sumber.Checked = true);
            Ui.Run(() => sumber.Checked = false);           // teknisi memilih USB untuk laptop: diperingatkan
            Assert.StartsWith("JENIS laptop — charger USB SUNSHINE tidak sanggup", Teks(f, "_lblSumberNote"));
            Ui.Click(f, "MULAI");
            Assert.StartsWith("JENIS device = laptop.", Ui.AnswerNotify());
            Assert.True(Ui.Run(() => sumber.Checked));
            Assert.False(UsbForm.Jalan(f));
        }
        finally
        {
            Ui.Run(() => auto.Checked = true);
            UsbForm.Tutup(f);
        }
    }

    [Fact]
    public void Open_PilihKerusakanUsb_MatiTotalShort_DeteksiPc()
    {
        var nota = "N-MATI-" + Guid.NewGuid().ToString("N")[..6];
        var log = Path.Combine(AppDataPaths.Root, "MANAJEMEN_SERVIS_usb_analyzer.log");
        UsbForm.TutupSisa();
        try
        {
            AmsNota.Select(nota + "A", new LocalServisRecord { Jenis = "SMARTPHONE", Kondisi = "MENYALA" });
            Ui.Run(() => { UsbAnalyzerForm.Open(null!, nota + "A", "", "", "1. LCD PECAH; 2. NO CHARGING"); return 0; });
            var f = Ui.Run(() => Application.OpenForms.OfType<UsbAnalyzerForm>().Single());
            Assert.Equal(("NO CHARGING", "MENYALA"), Ui.Run(() => (UsbForm.F<ComboBox>(f, "_cmbKerusakanHp").SelectedItem as string, UsbForm.F<ComboBox>(f, "_cmbModeHp").SelectedItem as string)));
            Assert.True(Ui.Run(() => UsbForm.F<ToggleSwitch>(f, "_toggleDiag").Checked)); // nota → DIAGNOSA otomatis

            // Nota kedua (MATI TOTAL, short): form yang sama dipakai ulang.
            AmsNota.Select(nota, new LocalServisRecord { Jenis = "SMARTPHONE", Kondisi = "MATI TOTAL" });
            Ui.Run(() => { UsbAnalyzerForm.Open(null!, nota, "", "", "MATI TOTAL SHORT"); return 0; });
            Assert.Same(f, Ui.Run(() => Application.OpenForms.OfType<UsbAnalyzerForm>().Single()));
            Assert.Equal(("SHORT SETELAH CHARGER", "MATI TOTAL"), Ui.Run(() => (UsbForm.F<ComboBox>(f, "_cmbKerusakanHp").SelectedItem as string, UsbForm.F<ComboBox>(f, "_cmbModeHp").SelectedItem as string)));
            Assert.Equal("NOTA: " + nota, Teks(f, "_lblServiceNota"));
            var isiLog = File.ReadAllText(log);
            Assert.Contains($"Open(nota={nota}A, merk=, tipe=) called", isiLog);
            Assert.Contains($"Form rebound + activated, Nota={nota}", isiLog);

            Assert.Equal("ANALISA PENGISIAN DAYA - SHORT SETELAH CHARGER", Teks(f, "_lblHeaderUjiMati"));

            // DETEKSI HP DI PC: tidak ada HP di USB PC ini → hasil "tidak dikenal" dengan langkah cek.
            UsbForm.Klik(f, "_btnDeteksiPc");
            var dlg = UsbForm.Dialog<PcDetectionForm>();
            Assert.StartsWith("Tidak ada HP/laptop dalam mode servis", UsbForm.Teks(dlg, "_lblInfo"));
            Ui.Click(dlg, "PAKAI HASIL");
            Ui.WaitFor(() => UsbForm.Nilai(f, "_gridDeteksiPc", "Tipe Device") == "Tidak dikenal", "hasil deteksi");
            Assert.StartsWith("PC tidak melihat perangkat apa pun", UsbForm.Nilai(f, "_gridDeteksiPc", "Diagnosis"));

            // Tanpa DIAGNOSA tombol deteksi mati.
            Ui.Run(() => UsbForm.F<ToggleSwitch>(f, "_toggleDiag").Checked = false);
            Assert.False(Ui.Run(() => UsbForm.F<Button>(f, "_btnDeteksiPc").Enabled));
            UsbForm.Tutup(f);
        }
        finally
        {
            AmsNota.Select("", null);
            Ui.Run(() => { foreach (var x in Application.OpenForms.OfType<UsbAnalyzerForm>().ToList()) x.Close(); return 0; });
        }
    }

    [Fact]
    public void Lainnya_TambahEditHapusMerkLokal_HostingerTerkunci()
    {
        var g = Guid.NewGuid().ToString("N")[..6];
        AmsAccount.Logout();                       // katalog lokal saja: tanpa tarikan katalog pusat
        AmsAccount.LinkedToStore = false;
        LocalMerkTypeCatalog.UpsertLocal("SMARTPHONE", "Host" + g, "X1", "hostinger");
        var f = UsbForm.Buka();
        try
        {
            Ui.Run(() => UsbForm.F<ComboBox>(f, "_cmbJenisDevice").SelectedItem = "SMARTPHONE");
            var merk = UsbForm.F<ComboBox>(f, "_cmbMerkHp");
            Ui.WaitFor(() => merk.Items.Contains("Host" + g), "merk lokal di dropdown");
            Ui.Run(() => merk.SelectedItem = "Lainnya");
            var dlg = UsbForm.Dialog<Form>(d => d.Text == "Data Lainnya - MERK HP");
            var lst = dlg.Controls.OfType<ListBox>().Single();
            var input = dlg.Controls.OfType<TextBox>().Single();
            Assert.Contains("[Hostinger] Host" + g, Ui.Run(() => lst.Items.Cast<string>().ToList()));

            Ui.Run(() => input.Text = "Lokal" + g);
            Ui.Click(dlg, "TAMBAH");
            Ui.WaitFor(() => lst.Items.Contains("Lokal" + g), "merk baru");
            Assert.Equal("lainnya-manual", LocalMerkTypeCatalog.LoadAllWithSource().Single(e => e.Merk == "Lokal" + g).Source);
            Ui.Run(() => input.Text = "lokal" + g);
            Ui.Click(dlg, "TAMBAH");
            Assert.Equal("Merk sudah ada.", Ui.AnswerNotify());

            Ui.Run(() => lst.SelectedItem = "Lokal" + g);
            Ui.Click(dlg, "EDIT");
            Ui.WaitFor(() => input.Text == "Lokal" + g, "isi untuk diedit");
            Ui.Run(() => input.Text = "Ganti" + g);
            Ui.Click(dlg, "SIMPAN");
            Ui.WaitFor(() => lst.Items.Contains("Ganti" + g) && !lst.Items.Contains("Lokal" + g), "merk diganti");

            Ui.Run(() => lst.SelectedItem = "[Hostinger] Host" + g);
            Ui.Click(dlg, "EDIT");
            Assert.StartsWith("Data Hostinger tidak bisa diedit.", Ui.AnswerNotify());
            Ui.Click(dlg, "HAPUS");
            Assert.StartsWith("Data Hostinger tidak bisa dihapus.", Ui.AnswerNotify());

            Ui.Run(() => lst.SelectedItem = "Ganti" + g);
            Ui.Click(dlg, "HAPUS");
            Assert.Equal($"Hapus 'Ganti{g}'?", Ui.AnswerNotify("Ya"));
            Ui.WaitFor(() => !lst.Items.Contains("Ganti" + g), "merk dihapus");
            Assert.DoesNotContain(LocalMerkTypeCatalog.LoadAllWithSource(), e => e.Merk.EndsWith(g) && e.Merk != "Host" + g);

            Ui.Click(dlg, "TUTUP");
            Ui.WaitFor(() => !dlg.Visible && (string?)merk.SelectedItem == "(pilih merk...)", "dialog ditutup, dropdown dimuat ulang");
        }
        finally { UsbForm.Tutup(f); }
    }
}

/// <summary>Konteks nota, SPESIFIKASI (spek AI), analisa MENYALA, ANALISA AI dan katalog pusat lewat stand-in awan.</summary>
[Collection("Awan")]
public class UsbAnalyzerAwanTests : IDisposable
{
    readonly CloudStub _cloud;
    public UsbAnalyzerAwanTests(CloudStub cloud) { _cloud = cloud; File.Delete(UsbAiAnalyzer.Settings.PathFile); }

    public void Dispose()
    {
        File.Delete(UsbAiAnalyzer.Settings.PathFile);
        AmsNota.Select("", null);
        AmsAccount.Logout();
        AmsAccount.LinkedToStore = false;
    }

    static string Teks(Form f, string field) => UsbForm.Teks(f, field);

    [Fact]
    public async Task Nota_SpekAi_AnalisaMenyala_AnalisaAi_MerkDariKatalogPusat()
    {
        var g = Guid.NewGuid().ToString("N")[..6];
        var nota = "N-USB-" + g;
        await _cloud.Http.PostAsync("https://management-api.example/api/atlas-management/stub/master_merk_type",
            new StringContent($$"""{"items":[{"jenis":"hp","merk":"Pusat{{g}}","type":"P1"}]}""", Encoding.UTF8, "application/json"));
        AmsAccount.LinkedToStore = true;
        await AmsAccount.SignUpAsync("usb" + g + "@toko.id", "rahasia1");
        // Tarikan paksa program sendiri: katalog pusat masuk sekarang, tidak bergantung jeda 10 menit tarikan test lain.
        Assert.True(await KatalogHostinger.TarikAsync(paksa: true));
        LocalMerkTypeCatalog.UpsertLocal("SMARTPHONE", "Samsung", "Galaxy A52");
        AmsNota.Select(nota, new LocalServisRecord { Jenis = "SMARTPHONE", Merk = "Samsung", Type = "Galaxy A52", Kondisi = "MENYALA" });

        var f = UsbForm.Buka();
        try
        {
            Ui.Run(() => { f.SetCaseContext(nota, "Samsung", "Galaxy A52", autoToggleOn: true); f.SetKerusakan("2. FAST CHARGING TIDAK BERFUNGSI"); return 0; });
            Assert.Equal("NOTA: " + nota, Teks(f, "_lblServiceNota"));
            Assert.Contains(nota, Ui.Run(() => f.Text));
            Assert.Equal("ANALISA PENGISIAN DAYA - FAST CHARGING TIDAK BERFUNGSI", Teks(f, "_lblHeaderUjiMenyala"));
            var merk = UsbForm.F<ComboBox>(f, "_cmbMerkHp");
            Ui.WaitFor(() => (string?)UsbForm.F<ComboBox>(f, "_cmbTypeHp").SelectedItem == "Galaxy A52", "merk/type dari nota");
            Ui.WaitFor(() => merk.Items.Contains("Pusat" + g), "merk dari katalog pusat");

            // Tanpa API key: ANALISA AI memberi petunjuk; ⚙ menyimpan key.
            UsbForm.Klik(f, "_btnAiAnalisa");
            Ui.WaitFor(() => Teks(f, "_txtAiResult").StartsWith("⚠ Belum ada API key."), "tanpa key");
            UsbForm.Klik(f, "_btnAiSettings");
            var set = UsbForm.Dialog<UsbAiSettingsForm>();
            Ui.Run(() => set.Controls.OfType<TextBox>().First().Text = " kunci-glm ");
            Ui.Click(set, "SIMPAN");
            Ui.WaitFor(() => !set.Visible, "setting tersimpan");
            Assert.Equal("kunci-glm", UsbAiAnalyzer.Settings.Load().GlmApiKey);

            Ui.Click(f, "SPESIFIKASI PENGISIAN DAYA");
            Ui.WaitFor(() => UsbForm.Nilai(f, "_gridSpek", "SoC") != "", "spek AI");
            Assert.Equal(("Snapdragon 720G", "4500 mAh", "10W @ 5V = 2.00A", "25W @ 9V = 2.78A"),
                (UsbForm.Nilai(f, "_gridSpek", "SoC"), UsbForm.Nilai(f, "_gridSpek", "Baterai"),
                 UsbForm.Nilai(f, "_gridSpek", "Standar (spek HP)"), UsbForm.Nilai(f, "_gridSpek", "Fast Charge (spek HP)")));

            using var esp = new EspStub("--scenario fast --cmd-port 0");
            Ui.Click(f, "MULAI");
            Ui.WaitFor(() => UsbForm.Nilai(f, "_gridUji", "Tegangan Terukur") == "9.05V", "analisa MENYALA");
            Assert.Equal("QC2.0 (QC/AFC lewat D+/D−)", UsbForm.Nilai(f, "_gridUji", "Protokol Charging"));
            Assert.Equal("D+=0.6V D-=0.6V (QC 2.0/3.0 negosiasi 9V/12V)", UsbForm.Nilai(f, "_gridUji", "Interpretasi D+/D-"));
            Assert.Equal(("sedang berjalan", "tidak terdeteksi"), (UsbForm.Nilai(f, "_gridUji", "Fast Charging"), UsbForm.Nilai(f, "_gridUji", "Fake Charging")));
            Assert.EndsWith("(BAIK)", UsbForm.Nilai(f, "_gridUji", "Kapasitas Fast Charging"));
            Assert.StartsWith("2.00A (= min(25W/", UsbForm.Nilai(f, "_gridUji", "Arus Maks @V Terukur"));
            Assert.Equal("Pengisian BAIK", UsbForm.Nilai(f, "_gridUji", "Status"));

            UsbForm.Klik(f, "_btnAiAnalisa");
            try { Ui.WaitFor(() => Teks(f, "_txtAiResult").StartsWith("━━━ " + UsbAiAnalyzer.GlmProvider + " ━━━"), "jawaban AI", 30000); }
            catch (TimeoutException) { throw new TimeoutException("jawaban AI: " + Teks(f, "_lblAiStatus") + " | " + Teks(f, "_txtAiResult")); }
            Assert.Contains("Pengisian normal: ", Teks(f, "_txtAiResult"));
            Assert.StartsWith("✓ " + UsbAiAnalyzer.GlmProvider + " — selesai · SoC dipakai", Teks(f, "_lblAiStatus"));

            Ui.Post(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(UsbForm.F<TextBox>(f, "_txtAiResult"), new object[] { EventArgs.Empty }));
            var lihat = UsbForm.Dialog<UsbAiResultViewForm>();
            var teks = Ui.Run(() => lihat.Controls.OfType<TextBox>().Single().Text);
            Assert.Contains("• Pengisian normal", teks);
            Assert.DoesNotContain("##", teks);
            Ui.Click(lihat, "TUTUP");
            Ui.WaitFor(() => !lihat.Visible, "penampil ditutup");

            // MATI TOTAL (short) dengan merk/type dan spek terisi: arus naik-turun (boot loop) → profil dianalisa.
            Ui.Click(f, "STOP");
            Ui.WaitFor(() => !UsbForm.Jalan(f), "berhenti");
            esp.Dispose();
            UsbForm.Klik(f, "_btnClear");
            Ui.Run(() => UsbForm.F<ComboBox>(f, "_cmbModeHp").SelectedItem = "MATI TOTAL");
            Ui.Run(() => UsbForm.F<ComboBox>(f, "_cmbKerusakanHp").SelectedItem = "SHORT SETELAH CHARGER");
            using (new EspStub("--scenario mati-pulsa --cmd-port 0"))
            {
                Ui.Click(f, "MULAI");
                Ui.WaitFor(() => UsbForm.Grid(f, "_gridUjiMati").Any(r => r.N.Contains("BERPULSIR")), "profil arus berpulsir");
            }
            Assert.StartsWith("[SHORT SETELAH CHARGER] MATI TOTAL", UsbForm.Nilai(f, "_gridUjiMati", "Kategori"));
            Assert.Contains(UsbForm.Grid(f, "_gridUjiMati"), r => r.P == "→" && r.N.StartsWith("⚡") && r.N.Contains("SHORT SETELAH CHARGER"));
        }
        finally { UsbForm.Tutup(f); }
    }
}
