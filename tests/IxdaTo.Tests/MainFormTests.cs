using System.Windows.Forms;
using IxdaTo.WinForms;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.Tests;

/// <summary>
/// Jendela utama dari awal program. Menutup MainForm mengakhiri proses (keluar bersih), jadi sesudah tiap test
/// jendela dilepas seperti saat ditutup (OnFormClosing: timer, gerbang lisensi, perangkat, hub) tanpa Close.
/// </summary>
[Collection("Jaringan")]
public class MainFormTests : IDisposable
{
    MainForm? _utama;
    const string PortUsb = "/dev/ttyUSB9";   // tautan ke pty alat pengganti (testhost berjalan sebagai root di namespace-nya)

    MainForm Utama()
    {
        if (_utama != null) return _utama;
        AmsAccount.Logout();   // mulai seperti PC tanpa login tersimpan (test akun lain bisa meninggalkan login)
        // OnShown membuka dialog login modal: tampilkan lewat Post agar test bisa menekan tombolnya.
        var f = _utama = (MainForm)Ui.Run(() => Program.BukaJendela(Array.Empty<string>())!);
        Ui.Post(() => f.Show());
        var login = (Form)null!;
        Ui.WaitFor(() => (login = Application.OpenForms.OfType<AmsLoginForm>().FirstOrDefault(f => f.Visible)!) != null, "dialog login");
        Ui.Click(login, "Buka Terbatas");
        Ui.WaitFor(() => Status(_utama).StartsWith("Mode terbatas"), "modus terbatas");
        return _utama;
    }

    static IEnumerable<Control> Semua(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Semua));

    public void Dispose()
    {
        if (_utama != null) Tutup(_utama);
    }

    internal static void Tutup(MainForm f) =>
        Ui.Run(() =>
        {
            // Form tertanam (PSU, POWER SEQUENCE, USB ANALYZER, REKAM VIDEO) melepas port/kamera saat ditutup; Mono tidak
            // menutup form tertanam lewat Close (POWER SEQUENCE tetap memegang UDP 8888, dan Mono membuka soket itu dengan
            // SO_REUSEPORT: test UDP berikutnya kehilangan paket ke soket tersisa). Jalankan penutupannya seperti saat ditutup.
            var menutup = typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var tertutup = typeof(Form).GetMethod("OnFormClosed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            foreach (var t in f.Controls.Cast<Control>().SelectMany(Semua).OfType<Form>().ToList())
            {
                menutup.Invoke(t, new object[] { new FormClosingEventArgs(CloseReason.UserClosing, false) });
                tertutup.Invoke(t, new object[] { new FormClosedEventArgs(CloseReason.UserClosing) });
            }
            menutup.Invoke(f, new object[] { new FormClosingEventArgs(CloseReason.UserClosing, false) });
            foreach (var x in Application.OpenForms.Cast<Form>().Where(x => x.Text.StartsWith("AMS — ")).ToList()) x.Dispose();
            f.Hide();
            f.Dispose();
            return 0;
        });

    /// <summary>Konteks launcher kembali ke awal proses (statis, dibaca form lain).</summary>
    static void KosongkanKonteks()
    {
        AmsToolContext.ToolName = AmsToolContext.SyaratKerja = AmsToolContext.ArgSoc = "";
        AmsToolContext.ArgNota = AmsToolContext.ArgMerk = AmsToolContext.ArgType = AmsToolContext.ArgKerusakan = null!;
        AmsToolContext.SyaratPasif = false;
    }

    internal static string Status(MainForm f) => Ui.Run(() => ((Label)Ui.Field(f, "_statusLabel")!).Text);
    internal static TabControl Tabs(MainForm f) => (TabControl)Ui.Field(f, "_tabs")!;

    /// <summary>Overlay TERKUNCI tampil di tiap tab hardware (Visible hanya benar untuk tab yang sedang dipilih).</summary>
    static bool TerkunciSemua(MainForm f) => Ui.Run(() =>
    {
        var overlay = (List<Panel>)Ui.Field(f, "_lockOverlays")!;
        var pilih = Tabs(f).SelectedIndex;
        var hasil = Enumerable.Range(0, 8).All(i => { Tabs(f).SelectedIndex = i; return overlay[i].Visible; });
        Tabs(f).SelectedIndex = pilih;
        return hasil;
    });

    [Fact]
    public void Mulai_BukaTerbatas_TabHardwareTerkunci_CekUlangMenyebutAlasan()
    {
        var f = Utama();
        var judul = Ui.Run(() => Tabs(f).TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
        Assert.Equal(new[] { "USB ANALYZER", "POWER SUPPLY (M3005D)", "POWER SEQUENCE", "OSILOSKOP", "ALAT UKUR", "INJEKSI TEGANGAN",
            "BOOST REGULATOR", "THERMAL KAMERA", "REKAM VIDEO", "DOKUMENTASI", "AI ASSISTANT", "SBR", "SNAP APLIKASI", "PERANGKAT" }, judul);
        var overlay = (List<Panel>)Ui.Field(f, "_lockOverlays")!;
        Assert.Equal(8, overlay.Count);
        Assert.True(TerkunciSemua(f));
        Assert.StartsWith("IXDATO SYSTEM v", Ui.Run(() => f.Text));

        // Status bisa langsung ditimpa event gerbang/scan: catat setiap teksnya.
        var teks = new List<string>();
        Ui.Run(() => { var l = (Label)Ui.Field(f, "_statusLabel")!; l.TextChanged += (_, _) => teks.Add(l.Text); return Tabs(f).SelectedIndex = 4; });
        Ui.Click(overlay[4], "CEK ULANG");
        Ui.WaitFor(() => teks.Any(t => t.StartsWith("Masih terkunci: token aktivasi")), "alasan terkunci", 30000);
        Assert.True(TerkunciSemua(f));
    }

    [Fact]
    public void RunningText_Simpan_TerbacaLagiSaatJendelaDibuatUlang()
    {
        var f = Utama();
        var teks = "Promo servis " + Guid.NewGuid().ToString("N")[..6];
        Ui.Run(() => { Tabs(f).SelectedIndex = 13; return ((TextBox)Ui.Field(f, "_txtTickerSet")!).Text = teks; });
        var simpan = Ui.Find<Button>(((TextBox)Ui.Field(f, "_txtTickerSet")!).Parent!, b => b.Text == "SIMPAN");
        Ui.Post(() => simpan.PerformClick());
        Ui.WaitFor(() => ((Label)Ui.Field(f, "_tickerLabel")!).Text.StartsWith(teks), "ticker memakai teks manual");

        // Mulai ulang: halaman PERANGKAT dibangun setelah teks dimuat, jadi kotaknya berisi teks tersimpan.
        var baru = Ui.Run(() => new MainForm());
        try { Assert.Equal(teks, Ui.Run(() => ((TextBox)Ui.Field(baru, "_txtTickerSet")!).Text)); }
        finally { Tutup(baru); }
    }

    [Fact]
    public void Nota_DidorongKeUsbAnalyzerRekamVideoDanPanelPsu_TabBisaSplitDanDilepas()
    {
        var f = Utama();
        var nota = "N-UTAMA-" + Guid.NewGuid().ToString("N")[..5];
        Ui.Run(() => { AmsNota.Select(nota); return 0; });
        Assert.Equal(nota, Ui.Run(() => (string)Ui.Field(Ui.Field(f, "_usbForm")!, "_serviceNota")!));
        Assert.Equal(nota, Ui.Run(() => (string)Ui.Field(Ui.Field(f, "_rekamForm")!, "_nota")!));
        var psu = Ui.Run(() => Semua(Tabs(f).TabPages[1]).OfType<ZENTATIA_MANAGEMENT.Forms.PsuM3005DForm>().Single());
        Assert.Equal("NOTA: " + nota, Ui.Run(() => ((Label)Ui.Field(psu, "_lblNota")!).Text));

        Ui.Click(f, "SPLIT L/R");
        Ui.WaitFor(() => Ui.Field(f, "_tabsRight") is TabControl { Parent: not null }, "panel kanan");
        Ui.Click(f, "GABUNG");
        Ui.WaitFor(() => Tabs(f).TabCount == 14, "tab kembali satu");

        // SBR: "⧉ LEPAS" → isi tab pindah ke jendela sendiri; "KEMBALIKAN KE TAB" → kembali ke tempatnya.
        Ui.Run(() => Tabs(f).SelectedIndex = 11);
        var sbr = Ui.Run(() => Tabs(f).TabPages[11]);
        var isi = Ui.Run(() => sbr.Controls.OfType<Panel>().Single());
        Ui.Click(f, "⧉ LEPAS");
        Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(x => x.Text == "AMS — SBR" && isi.FindForm() == x), "jendela SBR");
        Ui.Click(sbr, "KEMBALIKAN KE TAB");
        Ui.WaitFor(() => isi.Parent == sbr, "SBR kembali");
        Ui.Run(() => { AmsNota.Select(""); return 0; });
    }

    /// <summary>Menu tarik-turun yang sedang tampil (Mono mencatat setiap ToolStrip di ToolStripManager).</summary>
    static ContextMenuStrip? MenuTampil() => Ui.Run(() => ((List<WeakReference>)typeof(ToolStripManager)
        .GetField("toolstrips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!)
        .Select(w => w.Target).OfType<ContextMenuStrip>().LastOrDefault(m => m.Visible));

    [Fact]
    public void TanpaLisensiDanSaatKunci_KeyboardSplitDanJendelaTerpisahTidakMembukaTabHardware()
    {
        var f = Utama();
        // Tombol Tab dari kepala tab tidak masuk ke kontrol di bawah overlay TERKUNCI (tiap tab hardware).
        var overlay = (List<Panel>)Ui.Field(f, "_lockOverlays")!;
        var isi = Ui.Run(() => ((List<(string Title, TabPage Page, Panel Holder)>)Ui.Field(f, "_hwTabRefs")!)
            .Where(t => overlay.Any(o => o.Parent == t.Page)).Select(t => t.Holder).ToList());
        var tombol = typeof(Form).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var fokus = Ui.Run(() => Enumerable.Range(0, 8).SelectMany(i =>
        {
            Tabs(f).SelectedIndex = i;
            f.ActiveControl = Tabs(f);
            return Enumerable.Range(0, 30).Select(_ => { tombol.Invoke(f, new object[] { Keys.Tab }); return f.ActiveControl; }).ToList();
        }).ToList());
        Assert.Contains(fokus, c => c is Button { Text: "CEK ULANG" });
        Assert.DoesNotContain(fokus, c => isi.Any(h => h.Contains(c)));
        // Gerbang terbuka (GateChanged → ApplyGate(true)): isi tab bisa dipakai lagi; terkunci lagi: nonaktif lagi.
        var gerbang = typeof(MainForm).GetMethod("ApplyGate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.True(Ui.Run(() => { gerbang.Invoke(f, new object[] { true }); return isi.All(h => h.Enabled); }));
        Assert.True(Ui.Run(() => { gerbang.Invoke(f, new object[] { false }); return isi.All(h => !h.Enabled); }));

        // SBR dilepas; "SPLIT L/R ▾" di jendelanya tidak menawarkan tab hardware yang terkunci.
        Ui.Run(() => Tabs(f).SelectedIndex = 11);
        Ui.Click(f, "⧉ LEPAS");
        var sbr = (Form)null!;
        Ui.WaitFor(() => (sbr = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "AMS — SBR")!) != null, "jendela SBR");
        Ui.Click(sbr, "⫶ SPLIT L/R ▾");
        Ui.WaitFor(() => MenuTampil() != null, "menu split");
        Assert.Equal(new[] { "(tidak ada tab lain yang bisa digabung)" }, Ui.Run(() => MenuTampil()!.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
        Ui.Run(() => { MenuTampil()!.Close(); return 0; });

        // KUNCI tanpa sandi dan tanpa login tidak mengunci: tidak ada yang bisa membukanya lagi.
        Ui.Click(f, "KUNCI");
        Assert.Null(Ui.Field(f, "_lockScreen"));
        Assert.Equal("Login atau atur sandi keamanan dulu sebelum mengunci.", Status(f));
        // KUNCI dengan sandi: hanya BUKA yang bekerja — SPLIT L/R lalu ⇄ TUKAR tidak membuat panel baru, jendela SBR ikut terkunci.
        var install = Ui.Run(() => ((IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!).InstallId);
        AmsAccount.SaveSandi(install, "4321");
        try
        {
            Ui.Click(f, "KUNCI");
            Ui.WaitFor(() => Ui.Field(f, "_lockScreen") != null, "layar kunci");
            Ui.Click(f, "SPLIT L/R");
            Ui.Click(f, "⇄ TUKAR");
            Assert.Null(Ui.Field(f, "_tabsRight"));
            Assert.False(Ui.Run(() => sbr.Enabled));
        }
        finally { AmsAccount.ClearSandi(install); }
    }

    [Fact]
    public void BarNotaTabLain_PrinterTetapSepertiDipilih_HpMengaturModeUsbAnalyzer_AnalyzerIkutTanpaMendorongBalik()
    {
        _ = MsDb.FilePath;
        LocalMerkTypeCatalog.UpsertLocal("LAPTOP", "Asus", "X441MA");
        var f = Utama();
        ComboBox Cmb(string nama) => (ComboBox)Ui.Field(Ui.Field(f, "_usbForm")!, nama)!;
        var mode = Cmb("_cmbModeHp");
        string Dev() { var d = AmsNota.ManualDevice; return $"{d.Jenis} · {d.Merk} · {d.Type} · {d.Kondisi}"; }
        var awal = AmsNota.ManualDevice;
        try
        {
            Ui.Run(() => mode.SelectedIndex = 0);   // analyzer MENYALA
            // Bar nota tab lain memilih device (AmsNotaBar → AmsNota.SelectDevice): printer tidak dipakai USB ANALYZER.
            Ui.Run(() => { AmsNota.SelectDevice("PRINTER", "Epson", "L3110", "MATI TOTAL"); return 0; });
            Thread.Sleep(300);
            var d = AmsNota.ManualDevice;
            Assert.Equal(("PRINTER", "Epson", "L3110", "MATI TOTAL"), (d.Jenis, d.Merk, d.Type, d.Kondisi));
            // HP MATI TOTAL: mode analyzer ikut nota.
            Ui.Run(() => { AmsNota.SelectDevice("SMARTPHONE", "Samsung", "Galaxy A12", "MATI TOTAL"); return 0; });
            Ui.WaitFor(() => mode.SelectedIndex == 1 && !(bool)Ui.Field(Ui.Field(f, "_usbForm")!, "_hpMenyala")!, "mode MATI TOTAL");

            // Jenis lain sekaligus merk/type/kondisi: analyzer ikut (katalognya memuat ulang merk) tanpa menimpa device bersama.
            Ui.Run(() => { AmsNota.SelectDevice("LAPTOP", "Asus", "X441MA", "MENYALA"); return 0; });
            Ui.WaitFor(() => (string?)Cmb("_cmbTypeHp").SelectedItem == "X441MA" && mode.SelectedIndex == 0, "analyzer ikut LAPTOP");
            Assert.Equal("LAPTOP · Asus · X441MA · MENYALA", Dev());
            // Device teknisi sendiri tetap saat nota dipilih di tab lain (muncul lagi di "— tanpa nota —").
            Ui.Run(() => { AmsNota.SelectDevice("HP", "Zeta", "Z1", "MENYALA"); return 0; });
            Ui.WaitFor(() => (string?)Cmb("_cmbTypeHp").SelectedItem == "(pilih type...)", "analyzer ikut HP");
            Ui.Run(() => { AmsNota.Select("MS-0002", LocalServisDb.FindForCase(null, "MS-0002")); return 0; });
            Ui.WaitFor(() => (string?)Cmb("_cmbTypeHp").SelectedItem == "X441MA", "analyzer ikut nota");
            Assert.Equal("HP · Zeta · Z1 · MENYALA", Dev());
            // Pilihan di combo analyzer sendiri tetap mengatur device bersama.
            Ui.Run(() => mode.SelectedIndex = 1);
            Assert.Equal("LAPTOP · Asus · X441MA · MATI TOTAL", Dev());
        }
        finally { Ui.Run(() => { AmsNota.Select(""); AmsNota.SelectDevice(awal.Jenis, awal.Merk, awal.Type, awal.Kondisi); return 0; }); }
    }

    [Fact]
    public void ScanUsb_AlatPengganti_DibuktikanLaluDiikat_AlatLainDiPortItuMenggantikanBuktinya()
    {
        // Port USB alat pengganti hanya selama test ini (DETEKSI HP di USB ANALYZER memindai port yang sama).
        File.Delete(PortUsb);
        using (var ln = System.Diagnostics.Process.Start("ln", "-s /tmp/atlas-ttyUSB9 " + PortUsb)!) { ln.WaitForExit(); Assert.Equal(0, ln.ExitCode); }
        var id = "ATL-USB" + new Random().Next(100, 999);
        DeviceKeyStore.Save(id, "sig-usb-test", null);   // kunci SIG dari server (di sini diisi test)
        var (dev, _) = Stub.Python("stubs/device/atlas_device.py", $"--id {id} --sig sig-usb-test --port 0 --announce-port 0 --serial /tmp/atlas-ttyUSB9", "DEVICE ");
        try
        {
            var f = Utama();
            var devices = (TextBox)Ui.Field(f, "_txtDevices")!;
            Ui.WaitFor(() => devices.Text.Contains(PortUsb + "  via USB  alat ATLAS (ALAT UKUR)"), "port USB terdeteksi", 30000);
            // Alat yang belum terikat diikat ke Install ID PC ini; panel langsung menyebutnya terikat.
            Ui.WaitFor(() => devices.Text.Contains(id + "  :0  TERIKAT — MENUNGGU VERIFIKASI EMAIL"), "alat terbukti lalu terikat lewat USB", 30000);
            var install = Ui.Run(() => ((IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!).InstallId);
            // Perintah ikat dari scan bisa masih berjalan (jawaban BIND_OK-nya terbaca probe ini): tanya sampai terikat.
            var status = "";
            for (int i = 0; i < 10 && status != $"BIND device={id} install={install} fw=2.2.0"; i++)
                status = FirmwareFlashService.ProbeBindStatusAsync(PortUsb, 1, 1500).GetAwaiter().GetResult() ?? "";
            Assert.Equal($"BIND device={id} install={install} fw=2.2.0", status);
            // Tanpa lisensi + login, alat yang terbukti pun tidak membuka tab hardware.
            Assert.True(TerkunciSemua(f));

            // Alat lain di port yang sama (Scan Ulang): bukti alat pertama tidak berlaku lagi; port hilang → tidak ada bukti USB.
            dev.Kill(); dev.WaitForExit();
            DeviceKeyStore.Save(id + "B", "sig-usb-test", null);
            (dev, _) = Stub.Python("stubs/device/atlas_device.py", $"--id {id}B --sig sig-usb-test --port 0 --announce-port 0 --serial /tmp/atlas-ttyUSB9", "DEVICE ");
            Ui.Run(() => Tabs(f).SelectedIndex = 13);
            Ui.Click(f, "Scan Ulang");
            Ui.WaitFor(() => devices.Text.Contains(id + "B  :0  TERIKAT"), "alat kedua terbukti lewat USB", 30000);
            var gate = (IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!;
            Assert.DoesNotContain(gate.Devices, d => d.DeviceId == id);
            File.Delete(PortUsb);
            Ui.WaitFor(() => !gate.Devices.Any(d => d.UsbVerified), "port hilang", 15000);
        }
        finally
        {
            dev.Kill();
            File.Delete(PortUsb);
        }
    }

    [Fact]
    public void AlatWifi_PengumumanSah_DibuktikanLewatTantanganTcp()
    {
        var id = "ATL-LAN" + new Random().Next(100, 999);
        DeviceKeyStore.Save(id, "sig-lan-test", null);   // kunci SIG dari server (di sini diisi test)
        var f = Utama();
        var gate = Ui.Run(() => (IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!);
        // Pengumuman UDP ke 127.0.0.1:8890 → MainForm menantang alat lewat TCP (TcpChallengeAsync) lalu menandainya.
        var (dev, _) = Stub.Python("stubs/device/atlas_device.py", $"--id {id} --sig sig-lan-test --port 18095 --host 127.0.0.1", "DEVICE ");
        try
        {
            Ui.WaitFor(() => gate.IsTcpVerified(id), "alat terbukti lewat tantangan TCP");
            Assert.True(TerkunciSemua(f));   // tanpa lisensi tetap terkunci
        }
        finally { dev.Kill(); }
    }

    [Fact]
    public void AturWifiAlatUsb_PasswordSalah_DilaporkanGagal()
    {
        File.Delete(PortUsb);
        using (var ln = System.Diagnostics.Process.Start("ln", "-s /tmp/atlas-ttyUSB9 " + PortUsb)!) { ln.WaitForExit(); Assert.Equal(0, ln.ExitCode); }
        var f = Utama();
        var id = "ATL-WIFI" + new Random().Next(100, 999);
        DeviceKeyStore.Save(id, "sig-wifi", null);
        var install = Ui.Run(() => ((IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!).InstallId);
        // Sudah terikat ke PC ini: scan port hanya membuktikannya, lalu tidak mengirim perintah lagi ke port.
        var (dev, _) = Stub.Python("stubs/device/atlas_device.py",
            $"--id {id} --sig sig-wifi --install {install} --port 0 --announce-port 0 --serial /tmp/atlas-ttyUSB9 --wifi TOKO:benar123:-48", "DEVICE ");
        try
        {
            Ui.WaitFor(() => ((TextBox)Ui.Field(f, "_txtDevices")!).Text.Contains(id), "alat terbukti lewat USB", 30000);
            Ui.Run(() => Tabs(f).SelectedIndex = 13);
            Ui.Click(f, "ATUR WIFI ALAT (USB)");
            if (FirmwareFlashService.ListPorts().Length > 1)
            {
                var pilih = UsbForm.Dialog<Form>(d => d.Text == "Pilih Port Alat");
                Ui.Run(() => pilih.Controls.OfType<ComboBox>().Single().SelectedItem = PortUsb);
                Ui.Click(pilih, "Lanjut");
            }
            var wifi = UsbForm.Dialog<Form>(d => d.Text == "WiFi Toko");
            Ui.Run(() => wifi.Controls.OfType<TextBox>().Single().Text = "salah");
            Ui.Click(wifi, "Sambungkan");
            var lagi = UsbForm.Dialog<Form>(d => d != wifi && d.Text == "WiFi Toko"
                && d.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Percobaan 1 gagal: Password WiFi salah (ditolak router) (sinyal -48 dBm)")));
            Ui.Click(lagi, "Lewati");
            Ui.WaitFor(() => ((TextBox)Ui.Field(f, "_txtWifi")!).Text.StartsWith("Alat belum join WiFi toko"), "dilaporkan gagal");

            // TEST SAMBUNGAN ke host tersimpan yang menolak koneksi: gagal, bukan "OK — … merespons".
            var tutup = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tutup.Start();
            var port = ((System.Net.IPEndPoint)tutup.LocalEndpoint).Port;
            tutup.Stop();
            var hostLama = WifiNet.AmsDeviceConfig.LoadMeterHost();
            WifiNet.AmsDeviceConfig.SaveMeterHost("127.0.0.1:" + port);
            try
            {
                Ui.Click(f, "TEST SAMBUNGAN");
                Ui.WaitFor(() => ((TextBox)Ui.Field(f, "_txtWifi")!).Text.StartsWith($"127.0.0.1:{port} gagal — "), "sambungan ditolak dilaporkan gagal");
            }
            finally { WifiNet.AmsDeviceConfig.SaveMeterHost(hostLama); }
        }
        finally
        {
            dev.Kill();
            File.Delete(PortUsb);
        }
    }

    [Fact]
    public void ModusAlat_ArgumenLauncher_TanpaLisensiDitolak_JendelaAlatMemakaiKonteks()
    {
        Ui.Post(() => Program.BukaJendela(new[] { "alat-ukur", "nota=N-ALAT1", "merk=SAMSUNG", "type=A105F", "syarat=PMIC", "pasif", "soc=SDM450" }));
        try
        {
            Assert.Contains("Lisensi hardware belum aktif", Ui.AnswerNotify());
            Assert.Equal(("N-ALAT1", "SAMSUNG", "A105F", "PMIC", true, "SDM450"),
                (AmsToolContext.ArgNota, AmsToolContext.ArgMerk, AmsToolContext.ArgType, AmsToolContext.SyaratKerja, AmsToolContext.SyaratPasif, AmsToolContext.ArgSoc));
            Assert.Equal("", AmsNota.Current);   // ditolak sebelum nota dipilih
        }
        finally { KosongkanKonteks(); }

        Ui.Post(() => Program.BukaJendela(new[] { "osiloskop" }));
        Assert.Contains("Perintah tidak dikenal: osiloskop", Ui.AnswerNotify());
    }

    [Fact]
    public void JendelaAlat_JudulSyaratDanNotaKeUsbAnalyzer()
    {
        Program.BacaArgumen(new[] { "syarat=lcd", "pasif", "merk=UJI-LAUNCHER", "type=M2006" });
        var alat = Ui.Show(() => ToolHostForm.AlatUkur());
        var usb = Ui.Show(() => ToolHostForm.UsbAnalyzer());
        try
        {
            Assert.Equal("ALAT UKUR — SYARAT KERJA LCD (PASIF) · IXDATO SYSTEM", Ui.Run(() => alat.Text));
            Ui.Run(() => { AmsNota.Select("N-USB-ALAT"); return 0; });
            var form = Ui.Run(() => Application.OpenForms.OfType<ZALDELIA.ProgramServis.UsbAnalyzerForm>().First(x => x.TopLevelControl == usb));
            Assert.Equal(("N-USB-ALAT", "UJI-LAUNCHER", "M2006"), Ui.Run(() =>
                ((string)Ui.Field(form, "_serviceNota")!, (string)Ui.Field(form, "_pendingMerk")!, (string)Ui.Field(form, "_pendingType")!)));
        }
        finally
        {
            Ui.Run(() => { alat.Close(); usb.Close(); return 0; });
            AmsNota.Select("");
            KosongkanKonteks();
        }
    }

    [Fact]
    public void Kunci_BukaHanyaDenganSandiPemilik()
    {
        var f = Utama();
        var install = Ui.Run(() => ((IxdaTo.Core.HardwareLicenseGate)Ui.Field(f, "_gate")!).InstallId);
        AmsAccount.SaveSandi(install, "4321");
        try
        {
            Ui.Click(f, "KUNCI");
            Ui.WaitFor(() => Ui.Field(f, "_lockScreen") != null && !Tabs(f).Enabled, "layar kunci");
            Ui.Run(() => ((TextBox)Ui.Field(f, "_lockPass")!).Text = "1111");
            Ui.Click(f, "BUKA");
            Assert.Equal("Sandi/password salah.", Ui.AnswerNotify());
            Assert.False(Ui.Run(() => Tabs(f).Enabled));
            Ui.Run(() => ((TextBox)Ui.Field(f, "_lockPass")!).Text = "4321");
            Ui.Click(f, "BUKA");
            Ui.WaitFor(() => Ui.Field(f, "_lockScreen") == null && Tabs(f).Enabled, "terbuka");
        }
        finally { AmsAccount.ClearSandi(install); }
    }
}
