using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ZALDELIA.Forms;
using ZALDELIA.ProgramServis;
using ZENTATIA_MANAGEMENT.Forms;
using static ZALDELIA.ProgramServis.PowerSequenceLibrary;

namespace IxdaTo.Tests;

// Port UDP LAN tetap (8888/8889 ESP, 8890, 19036): tidak paralel dengan koleksi lain, jadi test lain yang
// memakai 8888 (USB Analyzer + awan) tidak pernah berebut port dengan koleksi ini.
[CollectionDefinition("Jaringan", DisableParallelization = true)]
public sealed class JaringanCollection { }

/// <summary>Pengganti ESP32-C3 USB analyzer / telemetri M3005D (stubs/device/usb_analyzer.py), data ke 127.255.255.255:8888.</summary>
public sealed class EspStub : IDisposable
{
    readonly Process _proc;

    public EspStub(string args) => (_proc, _) = Stub.Python("stubs/device/usb_analyzer.py", args, "USBANALYZER ");

    public void Dispose()
    {
        try { _proc.Kill(); _proc.WaitForExit(3000); } catch { }
        _proc.Dispose();
    }
}

/// <summary>POWER SUPPLY M3005D dan POWER SEQUENCE dengan pengganti ESP di loopback (hanya di dalam `unshare -rn`: discover di-broadcast).</summary>
[Collection("Jaringan")]
public class PowerSupplyTests
{
    static string Teks(Form f, string field) => Ui.Run(() => ((Control)Ui.Field(f, field)!).Text);
    static double Angka(string s) => double.Parse(s.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void PanelPsu_TampilkanTelemetri_OpenIkatNota_TutupLepasPort()
    {
        Ui.Run(() => { foreach (var x in Application.OpenForms.OfType<PsuM3005DForm>().ToList()) x.Close(); return 0; });
        using var esp = new EspStub("--scenario psu --psu-v 19.0 --psu-i 1.35 --cmd-port 0");
        ZENTATIA_MANAGEMENT.AmsNota.Select("L-0203");   // nota aktif bersama (launcher power-supply nota=L-0203)
        var psu = Ui.Show(() => new PsuM3005DForm());
        Assert.Equal("NOTA: L-0203", Teks(psu, "_lblNota"));
        Ui.Run(() => { ZENTATIA_MANAGEMENT.AmsNota.Select(""); return 0; });
        Ui.WaitFor(() => Teks(psu, "_lblI") == "1.350 A", "psu_i dari ESP");
        Assert.InRange(Angka(Teks(psu, "_lblV")), 18.97, 19.03);
        Assert.InRange(Angka(Teks(psu, "_lblP")), 25.6, 25.7);
        Assert.StartsWith("M3005D TERHUBUNG", Teks(psu, "_lblStatus"));

        // REKAM VIDEO: panel yang terbuka dipakai ulang dan diikat ke nota video.
        Ui.Run(() => { PsuM3005DForm.Open(null, " N-PSU-7 "); return 0; });
        Assert.Same(psu, PsuM3005DForm.Current);
        Assert.Equal("NOTA: N-PSU-7", Teks(psu, "_lblNota"));
        Assert.Contains("N-PSU-7", Ui.Run(() => psu.Text));

        Ui.Run(() => { psu.Close(); return 0; });
        Assert.Null(PsuM3005DForm.Current);
        Assert.False(PsuEspListener.IsRunning);
    }

    [Fact]
    public void PowerSequence_RekamSimpanLaluBandingkanBaseline_TanpaPsuI()
    {
        if (Directory.Exists(RootDir)) Directory.Delete(RootDir, true);
        var merk = "Uji" + Guid.NewGuid().ToString("N")[..6];
        var form = Ui.Show(() => new PowerSequenceForm());
        try
        {
            Ui.Run(() => { ((ComboBox)Ui.Field(form, "_cmbMerk")!).Text = merk; ((ComboBox)Ui.Field(form, "_cmbType")!).Text = "T1"; return 0; });
            var list = (ListBox)Ui.Field(form, "_lstLibrary")!;

            // Baseline: idle 0,05 A dengan burst 0,8 A.
            using (new EspStub("--scenario boot --psu-v 4.0 --idle 0.05 --burst 0.8 --rate 10 --cmd-port 0"))
            {
                Ui.WaitFor(() => Teks(form, "_lblLive").EndsWith(" A") && !Teks(form, "_lblLive").Contains("--"), "telemetri boot");
                Ui.Click(form, "MULAI REKAM");
                Thread.Sleep(4500);
                Ui.Click(form, "STOP & SIMPAN");
                Ui.WaitFor(() => Ui.Run(() => list.Items.Count) == 1, "profil tersimpan di library");
            }
            Assert.Equal("Tersimpan: " + merk + " T1", Teks(form, "_lblStatus"));
            var saved = Load(Assert.Single(ListFiles()))!;
            Assert.Equal((merk, "T1", "IN", "OFF", "IDLE"), (saved.Merk, saved.Type, saved.Sim, saved.Wifi, saved.Fase));
            Assert.InRange(saved.Stats.IdleAvgA, 0.049, 0.051);
            Assert.Equal(0.8, saved.Stats.PeakA, 3);

            Ui.Run(() => list.SelectedIndex = 0);
            Assert.StartsWith("Baseline: " + merk + " T1", Teks(form, "_lblVerdict"));

            // Suspect: idle naik 6x (bocor) → ABNORMAL, deviasi idle merah.
            using (new EspStub("--scenario boot --psu-v 4.0 --idle 0.3 --burst 0.8 --rate 10 --cmd-port 0"))
            {
                Thread.Sleep(700);
                Ui.Click(form, "REKAM & BANDINGKAN baseline");
                Thread.Sleep(4500);
                Ui.Click(form, "STOP & BANDINGKAN");
                Ui.WaitFor(() => Teks(form, "_lblVerdict").StartsWith("Verdict: "), "hasil banding");
            }
            Assert.StartsWith("Verdict: ABNORMAL — arus idle lebih tinggi", Teks(form, "_lblVerdict"));
            var grid = (DataGridView)Ui.Field(form, "_gridDev")!;
            Assert.Equal((Color.FromArgb(255, 90, 90), Color.FromArgb(80, 255, 140)),
                Ui.Run(() => (grid.Rows[0].Cells[3].Style.ForeColor, grid.Rows[1].Cells[3].Style.ForeColor)));
            Assert.Single(ListFiles()); // pembanding tidak disimpan ke library

            // ESP tanpa psu_i: tampil "-- A", grafik tanpa NaN, rekaman ditolak (arus wajib).
            using (new EspStub("--scenario psu --psu-v 12.0 --psu-i none --cmd-port 0"))
            {
                Ui.WaitFor(() => Teks(form, "_lblLive").StartsWith("12.0") || Teks(form, "_lblLive").StartsWith("11.9"), "psu_v saja");
                Assert.EndsWith("-- A", Teks(form, "_lblLive"));
                var graph = Ui.Field(form, "_pnlGraph")!;
                Assert.DoesNotContain(Ui.Run(() => (double[])graph.GetType().GetField("I")!.GetValue(graph)!), double.IsNaN);
                Ui.Click(form, "MULAI REKAM");
                Thread.Sleep(1000);
                Ui.Click(form, "STOP & SIMPAN");
                Ui.WaitFor(() => Teks(form, "_lblStatus") == "Rekaman dibatalkan (sampel terlalu sedikit).", "rekaman tanpa arus ditolak");
            }
        }
        finally { Ui.Run(() => { form.Close(); return 0; }); }
    }
}

/// <summary>Aturan ringkasan/pembanding profil POWER SEQUENCE dan berkas library.</summary>
public class PowerSequenceLibraryTests
{
    static List<Sample> Profil(double idle, double burst, double spike = 0)
    {
        var s = new List<Sample>();
        for (int k = 0; k < 60; k++)                      // 6 detik @ 10 Hz, burst 1 detik di detik ke-2
        {
            double t = k / 10.0;
            s.Add(new Sample { T = t, V = 4.0, I = t >= 2 && t < 3 ? burst : idle });
        }
        if (spike > 0) s[45].I = spike;                    // lonjakan sesaat: peak naik, burst (rata-rata 1 dtk) hampir tidak
        return s;
    }

    [Fact]
    public void Ringkasan_IdlePeakBurst_DanVonisDeviasi40Persen()
    {
        var normal = new Profile { Merk = "A", Type = "B", Samples = Profil(0.05, 0.8) };
        normal.Stats = ComputeSummary(normal.Samples);
        Assert.Equal((0.05, 0.8, 0.8), (Math.Round(normal.Stats.IdleAvgA, 4), normal.Stats.PeakA, Math.Round(normal.Stats.BurstMaxA, 4)));

        var spike = new Profile { Samples = Profil(0.05, 0.8, spike: 2.0) };
        spike.Stats = ComputeSummary(spike.Samples);
        Assert.Equal(2.0, spike.Stats.PeakA);
        Assert.InRange(spike.Stats.BurstMaxA, 0.79, 0.81);

        var sama = Compare(normal, normal);
        Assert.Equal((0.0, 0.0, 0.0), (sama.IdleDevPct, sama.PeakDevPct, sama.BurstDevPct));
        Assert.StartsWith("NORMAL", sama.Verdict);

        var cmp = Compare(normal, spike);
        Assert.Equal(150, cmp.PeakDevPct, 1);
        Assert.Equal("ABNORMAL — peak lebih tinggi 150%", cmp.Verdict);

        // Tahap boot tidak tercapai: burst hilang.
        var mati = new Profile { Samples = Profil(0.05, 0.05) };
        mati.Stats = ComputeSummary(mati.Samples);
        var drop = Compare(normal, mati);
        Assert.True(drop.BurstDevPct < -40);
        Assert.Contains("Lonjakan kurang", drop.Verdict);

        // Baseline tanpa arus: deviasi 100% bila suspect menarik arus, 0% bila sama-sama nol.
        var nol = new Profile { Stats = new Summary() };
        Assert.Equal(100, Compare(nol, normal).IdleDevPct);
        Assert.Equal(0, Compare(nol, nol).IdleDevPct);
    }

    [Fact]
    public void SimpanMuat_SampelTanpaTegangan_TetapTerbaca()
    {
        var p = new Profile
        {
            Merk = "Uji/Merk", Type = "T 2", Ram = "4GB", Rom = "64GB", Sim = "OUT", Wifi = "ON", Fase = "BOOT",
            RecordedAt = "2024-05-06 07:08:09",
            Samples = new List<Sample> { new() { T = 0, V = double.NaN, I = 0.1 }, new() { T = 0.2, V = 4.1, I = 0.2 } },
        };
        p.Stats = ComputeSummary(p.Samples);
        Save(p);
        var file = Path.Combine(RootDir, "Uji_Merk_T-2_4GB_64GB_SIM-OUT_WiFi-ON_BOOT_20240506_070809.json");
        Assert.Contains(file, ListFiles());
        var back = Load(file)!;
        Assert.True(double.IsNaN(back.Samples[0].V));
        Assert.Equal((0.2, 0.2), (back.Samples[1].I, back.Stats.PeakA));
        File.Delete(file);
        Assert.Null(Load(file));
    }
}
