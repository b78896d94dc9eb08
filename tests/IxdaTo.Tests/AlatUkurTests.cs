using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using IxdaTo.Core;
using IxdaTo.WinForms;

namespace IxdaTo.Tests;

/// <summary>Tab ALAT UKUR dengan bridge meter pengganti (stubs/device/atlas_device.py --meter), asisten, narator.
/// Berkas setting pustaka_jalur_setting.json di folder program dipakai bersama: satu koleksi berurutan.</summary>
[Collection("AlatUkur")]
public class AlatUkurTests : IDisposable
{
    static string SettingPath => Path.Combine(AppContext.BaseDirectory, "pustaka_jalur_setting.json");

    public AlatUkurTests() => Reset();
    public void Dispose() => Reset();

    static void Reset()
    {
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Tag as string == "uji-alat").ToList()) f.Close(); return 0; });
        File.Delete(SettingPath);
    }

    static T F<T>(object o, string name) => (T)Ui.Field(o, name)!;
    static string LogOf(AlatUkurTab tab) => Ui.Run(() => F<TextBox>(tab, "_txtLog").Text);

    static AlatUkurTab Open(DeviceManager dm, string host)
    {
        AlatUkurTab tab = null!;
        Ui.Show(() =>
        {
            var f = new Form { Width = 1400, Height = 800, Tag = "uji-alat" };
            f.Controls.Add(tab = new AlatUkurTab(dm));
            return f;
        });
        tab.SetMeterHost(host);
        return tab;
    }

    static void Connect(AlatUkurTab tab)
    {
        Ui.Click(tab, "Connect");
        Ui.WaitFor(() => F<Button>(tab, "_btnConnect").Text == "Disconnect", "meter tersambung");
    }

    [Fact]
    public void AlatUkur_ConnectBacaanHoldSimpanDisconnect()
    {
        new AsistenShortSetting { Aktif = false, Suara = false, Buzzer = false }.Save();
        using var dev = new DeviceStub("--meter \"text=1.234 fn=VDC\"");
        var dm = new DeviceManager();
        var snaps = new List<MeasurementSnapshot>();
        dm.DeviceAdded += (_, d) => d.SnapshotReceived += (_, s) => { lock (snaps) snaps.Add(s); };
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var tab = Open(dm, "127.0.0.1:" + closedPort);
        Assert.True(Ui.Run(() => F<TextBox>(tab, "_txtLog").Parent == tab)); // kotak log ikut tampil
        Ui.Click(tab, "Connect");
        Ui.WaitFor(() => LogOf(tab).Contains("Gagal connect."), "host salah ditolak", 30000);
        Assert.Empty(dm.Devices);

        tab.SetMeterHost(dev.Host);
        Connect(tab);
        var value = F<Label>(tab, "_lblValue");
        Ui.WaitFor(() => value.Text == "1.234", "bacaan pertama");
        Assert.Equal("V", Ui.Run(() => F<Label>(tab, "_lblUnit").Text));
        Assert.Equal("SANWA CD800a  ·  VDC", Ui.Run(() => F<Label>(tab, "_lblFunction").Text));
        Assert.Equal(Color.FromArgb(120, 255, 160), Ui.Run(() => F<Label>(tab, "_flagDc").ForeColor));
        Assert.NotEqual(Color.FromArgb(120, 255, 160), Ui.Run(() => F<Label>(tab, "_flagAc").ForeColor));
        Assert.Equal(("1.234", "V", "VDC"), (AlatUkurTab.LastText, AlatUkurTab.LastUnit, AlatUkurTab.LastFunc));
        Assert.True(DateTime.Now - AlatUkurTab.LastAt < TimeSpan.FromSeconds(4));
        Ui.WaitFor(() => F<Label>(tab, "_lblRate").Text.Contains($" | {DateTime.Now:HH}:"), "laju frame dengan jam bacaan");
        Assert.Contains("METER 1620354D5B617F8297A0B0C0D4E0", LogOf(tab));
        var gauge = F<MeterGaugePanel>(tab, "_gauge");
        Assert.Equal(1.234, (double)Ui.Field(gauge, "_max")!);

        // HOLD: tampilan beku, nilai terakhir tetap diikuti (LastText)
        Ui.Click(tab, "HOLD");
        dev.Send("meter set text=4.012 fn=VDC");
        Ui.WaitFor(() => AlatUkurTab.LastText == "4.012", "bacaan baru saat HOLD");
        Assert.Equal("1.234", Ui.Run(() => value.Text));
        Ui.Click(tab, "HOLD");
        Ui.WaitFor(() => value.Text == "4.012", "HOLD lepas");
        Assert.Equal((1.234, 4.012), ((double)Ui.Field(gauge, "_min")!, (double)Ui.Field(gauge, "_max")!));

        // Overload tampil O.L; Simpan ke Nota menyerahkan satu snapshot ke Hub
        dev.Send("meter set text=0.L fn=VDC");
        Ui.WaitFor(() => value.Text == "  O.L", "overload");
        Ui.Click(tab, "Simpan ke Nota");
        Ui.WaitFor(() => { lock (snaps) return snaps.Any(s => s.Note.StartsWith("DMM ")); }, "snapshot nota");
        var nota = snaps.Where(s => s.Note.StartsWith("DMM ")).ToList();
        Assert.Single(nota);
        Assert.Equal("sanwa@" + dev.Host, nota[0].DeviceId);

        Ui.Click(tab, "Disconnect");
        Ui.WaitFor(() => dm.Devices.Count == 0 && LogOf(tab).Contains("Disconnected."), "meter terputus");
    }

    [Fact]
    public void Asisten_PeringatanTigaBacaanRendahYaDanAmbang()
    {
        new AsistenShortSetting { Aktif = true, Suara = false, Buzzer = false, AmbangDiodeMv = 200, AmbangOhm = 5 }.Save();
        using var dev = new DeviceStub("--meter \"text=0.452 fn=DIODE auto=0\"");
        var tab = Open(new DeviceManager(), dev.Host);
        Connect(tab);

        // Pertama kali mode DIODE: kartu batas bawah di tengah overlay
        var warn = F<Panel>(tab, "_warnCard");
        Ui.WaitFor(() => warn.Visible, "kartu BATAS BAWAH");
        Assert.StartsWith("Mode DIODE aktif.", Ui.Run(() => F<Label>(tab, "_warnText").Text));
        // GANTI AMBANG: kedua batas baru tersimpan (ohm 3, dioda 250)
        Ui.Click(tab, "GANTI AMBANG");
        var dlg = UsbForm.Dialog<Form>(x => x.Text == "Ganti batas bawah");
        Ui.Run(() => { var n = dlg.Controls.OfType<NumericUpDown>().ToList(); n[0].Value = 3; n[1].Value = 250; return 0; });
        Ui.Click(dlg, "Simpan");
        Ui.WaitFor(() => !F<Panel>(tab, "_askOverlay").Visible, "overlay tertutup");
        Assert.Equal((3.0, 250.0), (AsistenShortSetting.Load().AmbangOhm, AsistenShortSetting.Load().AmbangDiodeMv));

        // Ambang di bar asisten tersimpan di pustaka_jalur_setting.json
        Ui.Run(() => F<NumericUpDown>(tab, "_numD").Value = 300);
        Assert.Equal(300, AsistenShortSetting.Load().AmbangDiodeMv);

        dev.Send("meter set text=0.012 fn=DIODE auto=0");
        var ask = F<Panel>(tab, "_askCard");
        Ui.WaitFor(() => ask.Visible, "ASISTEN PENGUKURAN");
        Assert.Equal(0.012, F<MeterReading>(tab, "_pendingReading").Value);
        Assert.Contains("Titik ukur terhubung singkat: 0.012 V (DIODE)", Ui.Run(() => F<Label>(tab, "_askText").Text));
        Ui.Click(tab, "Ya");
        var card = F<Panel>(tab, "_asistenCard");
        Ui.WaitFor(() => card.Visible && card.Controls.OfType<AsistenJalurForm>().Any(), "panel asisten");
        Assert.Equal("ASISTEN — terhubung singkat: 0.012 V (DIODE)", Ui.Run(() => F<Label>(tab, "_lblAsistenTitle").Text));
        Ui.Click(tab, "Tutup");
        Ui.WaitFor(() => !card.Visible && !card.Controls.OfType<AsistenJalurForm>().Any(), "panel asisten tertutup");
    }

    [Fact]
    public void Buzzer_BacaanDiodaRendah_BunyiBerjedaTanpaMemutarCore()
    {
        new AsistenShortSetting { Aktif = false, Suara = false, Buzzer = true, AmbangDiodeMv = 200 }.Save();
        using var dev = new DeviceStub("--meter \"text=0.012 fn=DIODE auto=0\"");
        var tab = Open(new DeviceManager(), dev.Host);
        Connect(tab);
        Ui.WaitFor(() => F<bool>(tab, "_buzActive"), "buzzer berbunyi");
        var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
        Thread.Sleep(2000);
        // Tiap beep memakan durasinya (80 ms): loop buzzer tidak memutar satu core penuh selama bacaan rendah.
        var pakai = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu;
        Assert.True(F<bool>(tab, "_buzActive") && pakai < TimeSpan.FromMilliseconds(800), "CPU " + pakai.TotalMilliseconds + " ms dalam 2 s");
    }

    [Fact]
    public void SyaratPasif_TanpaMeterDitahan()
    {
        new AsistenShortSetting { Aktif = false, Suara = false, Buzzer = false }.Save();
        var tab = Open(new DeviceManager(), "127.0.0.1:1");
        AlatUkurTab.LastAt = DateTime.MinValue;
        Ui.Run(() => { tab.SiapkanSyaratKerja("pasif"); return 0; });
        var btn = F<Button>(tab, "_btnHasil");
        Assert.Equal("SIMPAN HASIL UKUR · PASIF", Ui.Run(() => btn.Text));
        Assert.Contains("(PASIF — DIODA/OHM)", LogOf(tab));
        Ui.Click(tab, "SIMPAN HASIL UKUR · PASIF");
        Assert.Contains("Meter belum terhubung.", Ui.AnswerNotify());
        Assert.Contains("SIMPAN HASIL UKUR ditahan", LogOf(tab));
    }

    [Fact]
    public void Narator_AntreanSatuUcapanTerbaruMenang()
    {
        var sapiLock = typeof(TtsService).GetField("_sapiLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        var pending = typeof(AlatUkurTab).GetField("_speechPending", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        using var tahan = new ManualResetEventSlim();
        using var lepas = new ManualResetEventSlim();
        // Mesin suara sibuk (SAPI/beep memegang kuncinya) selama ucapan pertama.
        var sibuk = new Thread(() => { lock (sapiLock) { tahan.Set(); lepas.Wait(); } });
        sibuk.Start();
        tahan.Wait();
        try
        {
            AlatUkurTab.AturNarator(true); // ucap "Narator aktif."
            Assert.True(AsistenShortSetting.Load().Suara);
            Ui.WaitFor(() => AlatUkurTab.SedangBicara && pending.GetValue(null) == null, "ucapan pertama diambil");
            AlatUkurTab.SpeakAms("Perhatian. Mode DIODE aktif.");
            AlatUkurTab.SpeakAms("Titik ukur terhubung singkat.");
            AlatUkurTab.SpeakAms("Meter belum terhubung.");
            Assert.Equal("Meter belum terhubung.", pending.GetValue(null)); // yang lama dibuang
        }
        finally { lepas.Set(); sibuk.Join(); }
        Ui.WaitFor(() => !AlatUkurTab.SedangBicara, "antrean habis");
        AlatUkurTab.AturNarator(false);
        AlatUkurTab.SpeakAms("tidak diucapkan");
        Assert.Null(pending.GetValue(null));
        Assert.False(AsistenShortSetting.Load().Suara);
    }
}
