using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using IxdaTo.WinForms;
using NAudio.Wave;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace IxdaTo.Tests;

/// <summary>
/// REKAM VIDEO lewat form aslinya: kamera = video pengganti stubs/camera/mikroskop.mp4 (data/config/kamera_rekam.txt),
/// LAYAR 1 = layar Xvfb, sumber virtual (MULTIMETER, HASIL UKUR, INJEKSI). ffmpeg Debian untuk remux/H.264/RTMP;
/// penerima RTMP = <c>ffmpeg -listen 1</c> di 127.0.0.1.
/// </summary>
[Collection("AlatUkur")]   // AlatUkurTab/HasilUkurForm statis dan dialog modal di thread UI bersama
public class VideoRekamTests : IDisposable
{
    static readonly string KameraCfg = Path.Combine(AppDataPaths.Root, "config", "kamera_rekam.txt");
    static readonly string RtmpCfg = Path.Combine(AppDataPaths.Root, "ZENTATIA", "video_live_rtmp.json");

    public VideoRekamTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KameraCfg)!);
        File.WriteAllText(KameraCfg, Path.Combine(Stub.RepoRoot, "stubs", "camera", "mikroskop.mp4"));
    }

    public void Dispose()
    {
        // Encode H.264 latar yang masih jalan membuat penutupan bertanya (modal): tunggu selesai dulu.
        foreach (var r in Ui.Run(() => Application.OpenForms.OfType<VideoRekamServisForm>().ToList()))
            try { Ui.WaitFor(() => F<int>(r, "_encodeAntre") == 0, "encode selesai", 120000); } catch (TimeoutException) { }
        Ui.Run(() =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is VideoRekamServisForm or QuadviewPreviewForm or PresentasiFullscreenForm).ToList()) f.Close();
            return 0;
        });
        File.Delete(KameraCfg);
        File.Delete(RtmpCfg);
    }

    static T F<T>(object o, string name) => (T)Ui.Field(o, name)!;
    static ComboBox Cmb(VideoRekamServisForm f, int i) => F<ComboBox[]>(f, "_cmbCam")[i];
    static string Status(VideoRekamServisForm f) => Ui.Run(() => F<Label>(f, "_lblStatus").Text);

    static VideoRekamServisForm Buka(string dir, string? nota = null, bool tertanam = false)
    {
        VideoRekamServisForm f = null!;
        if (tertanam)   // seperti tab REKAM VIDEO jendela utama (EmbedForm)
            Ui.Show(() =>
            {
                f = new VideoRekamServisForm(dir, nota ?? "rekam", null, nota, null, null, null, null)
                    { TopLevel = false, FormBorderStyle = FormBorderStyle.None, MinimumSize = System.Drawing.Size.Empty, Dock = DockStyle.Fill, Visible = true };
                return new Form { Width = 1100, Height = 800, Controls = { f } };
            });
        else f = Ui.Show(() => new VideoRekamServisForm(dir, nota ?? "rekam", null, nota, null, null, null, null));
        Ui.WaitFor(() => Cmb(f, 0).Items.Count > 5 && F<bool>(f, "_daftarSumberSiap"), "daftar sumber");
        return f;
    }

    /// <summary>Pilih sumber sel lewat combobox (Post: LAYAR membuka dialog modal).</summary>
    static void Pilih(VideoRekamServisForm f, int sel, string teks) =>
        Ui.Post(() => Cmb(f, sel).SelectedItem = Cmb(f, sel).Items.Cast<object>().First(o => o.ToString() == teks));

    static Form TungguDialog(string judul)
    {
        Form? dlg = null;
        Ui.WaitFor(() => (dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text.StartsWith(judul))) != null, "dialog " + judul, 60000);
        return dlg!;
    }

    static void Jawab(string judul, string tombol)
    {
        var dlg = TungguDialog(judul);
        Thread.Sleep(200);   // loop modalnya sudah berjalan
        Ui.Click(dlg, tombol);
        Ui.WaitFor(() => !Application.OpenForms.Cast<Form>().Any(x => x.Visible && x.Text.StartsWith(judul)), "dialog tertutup " + judul);
    }

    static string Probe(string path, string entries, string stream = "v:0") =>
        Jalankan("ffprobe", $"-v error -select_streams {stream} -count_frames -show_entries {entries} -of csv=p=0 \"{path}\"").Trim();

    static string Jalankan(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    [Fact]
    public void Rekam_KameraDanLayar_PauseLanjutStopSimpan_KolaseMp4H264DariNamaKustom()
    {
        var dir = Path.Combine(AppDataPaths.Root, "uji-rekam-" + Guid.NewGuid().ToString("N")[..6]);
        var f = Buka(dir);
        Assert.Equal("", f.PresentNota);   // nama bawaan "rekam" bukan nota
        var daftar = Ui.Run(() => Cmb(f, 0).Items.Cast<object>().Select(o => o.ToString()).ToList());
        Assert.Contains("● ON   KAMERA 1 (mikroskop.mp4)", daftar);
        Assert.Contains("LAYAR 1", daftar);
        Assert.Contains("MULTIMETER SANWA CD800a", daftar);
        Assert.Contains("1 kamera terdeteksi", Status(f));

        Pilih(f, 1, "LAYAR 1");
        Jawab("LAYAR 1 — pilih sumber", "OK");
        var pv = F<PictureBox[]>(f, "_preview");
        Ui.WaitFor(() => pv[0].Image != null && pv[1].Image != null, "preview kamera + layar");
        // LAYAR dipilih di sel yang sedang memakai kamera, pemilih dibatalkan: kamera sel itu tetap tertangkap.
        var kamera = Ui.Run(() => F<OpenCvSharp.VideoCapture?[]>(f, "_caps")[0]);
        Pilih(f, 0, "LAYAR 1");
        Jawab("LAYAR 1 — pilih sumber", "Batal");
        Ui.WaitFor(() => Cmb(f, 0).SelectedItem.ToString() == "● ON   KAMERA 1 (mikroskop.mp4)", "sumber sel kembali");
        Assert.Same(kamera, Ui.Run(() => F<OpenCvSharp.VideoCapture?[]>(f, "_caps")[0]));

        Ui.Run(() => F<TextBox>(f, "_txtCustomName").Text = "uji rekam 1");
        var q = Ui.Run(() => QuadviewPreviewForm.ShowFor(f, f));
        Ui.Click(q, "● REKAM");
        Ui.WaitFor(() => f.SedangMerekam, "mulai rekam");
        Thread.Sleep(1500);
        Ui.Click(f, "PAUSE");
        Ui.WaitFor(() => F<Button>(f, "_btnPause").Text == "LANJUTKAN", "jeda");
        var jeda = Ui.Run(() => (F<Stopwatch>(f, "_recordSw").Elapsed, F<int>(f, "_quadFramesWritten")));
        Thread.Sleep(1000);   // selama jeda jam rekam dan frame tidak bertambah, preview tetap jalan
        Assert.Equal(jeda, Ui.Run(() => (F<Stopwatch>(f, "_recordSw").Elapsed, F<int>(f, "_quadFramesWritten"))));
        Ui.Click(f, "LANJUTKAN");
        Thread.Sleep(1500);
        Assert.Equal((1280, 480), Ui.Run(() => (F<int>(f, "_quadW"), F<int>(f, "_quadH"))));
        using (var prev = f.SnapshotQuadPreview()) Assert.Equal(640, prev!.Width);

        Ui.Click(f, "PRESENTASI");
        Ui.WaitFor(() => Application.OpenForms.OfType<PresentasiFullscreenForm>().Any(), "presentasi");
        Assert.Equal(2, f.PresentActiveSlots().Count(s => f.SnapshotPresent(s.slotIndex) != null));

        Ui.Click(q, "■ STOP");
        Jawab("Rekaman selesai", "SIMPAN");
        TungguDialog("Rekaman tersimpan — uji_rekam_1");
        var detik = Ui.Run(() => F<Stopwatch>(f, "_recordSw").Elapsed.TotalSeconds);   // durasi rekam tanpa jeda
        Ui.WaitFor(() => F<int>(f, "_encodeAntre") == 0 && Status(f).StartsWith("H.264 selesai"), "encode H.264", 120000);
        Jawab("Rekaman tersimpan — uji_rekam_1", "TUTUP");
        Ui.WaitFor(() => f.IsDisposed, "jendela REKAM tertutup setelah SIMPAN");

        var berkas = Directory.GetFiles(dir, "*.mp4").Select(Path.GetFileName).OrderBy(n => n).ToList();
        Assert.Equal(3, berkas.Count);
        Assert.Equal("uji_rekam_1.mp4", berkas[0]);
        Assert.StartsWith("uji_rekam_1_cam1_", berkas[1]);
        Assert.StartsWith("uji_rekam_1_layar2_", berkas[2]);
        // Kolase 2 sel 1280x480 H.264; frame = durasi rekam tanpa jeda × 15
        var kolase = Probe(Path.Combine(dir, berkas[0]), "stream=codec_name,width,height,nb_read_frames").Split(',');
        Assert.Equal(new[] { "h264", "1280", "480" }, kolase.Take(3));
        Assert.InRange((double)int.Parse(kolase[3]), detik * 15 - 2, detik * 15 + 2);
        Assert.Equal(kolase[3], Probe(Path.Combine(dir, berkas[1]), "stream=nb_read_frames"));
    }

    [Fact]
    public void Rekam_DenganNotaTanpaRecord_FolderNota_Hapus()
    {
        var f = Buka(Path.Combine(AppDataPaths.Root, "uji-umum"), "UJI-77", tertanam: true);
        Assert.Equal("UJI-77", f.PresentNota);
        Pilih(f, 0, "MULTIMETER SANWA CD800a");
        Ui.WaitFor(() => F<PictureBox[]>(f, "_preview")[0].Image != null, "preview multimeter");
        Ui.Click(f, "● REKAM SEMUA");
        Ui.WaitFor(() => f.SedangMerekam, "mulai rekam");
        var quad = Ui.Run(() => F<string>(f, "_quadPath"));
        Assert.Equal(ServisDokStore.PhaseDir("UJI-77", "ANALISA"), Path.GetDirectoryName(quad));
        Assert.StartsWith("video-", Path.GetFileName(quad));   // tanpa record dan nama kustom: nama otomatis
        Thread.Sleep(800);
        Ui.Click(f, "■ STOP & SIMPAN");
        Jawab("Rekaman selesai", "HAPUS");
        Ui.WaitFor(() => Status(f) == "Rekaman dihapus.", "dihapus");
        Assert.False(File.Exists(quad));
        Assert.Empty(f.RecordedPaths);
        Ui.Click(f, "TUTUP");   // di dalam tab: tidak ada yang berubah
        Assert.False(Ui.Run(() => f.IsDisposed || !f.Visible));
        Ui.Run(() => { ((Form)f.Parent!).Close(); return 0; });
    }

    [Fact]
    public void JendelaSendiri_TutupMenutupJendela()
    {
        var f = Ui.Run(() => VideoRekamServisForm.OpenStandalone());
        Ui.WaitFor(() => F<bool>(f, "_daftarSumberSiap"), "daftar sumber");
        Ui.Click(f, "TUTUP");
        Ui.WaitFor(() => f.IsDisposed, "jendela REKAM tertutup");
    }

    [Fact]
    public void TataLetak_CentangSelDanSatuKlik_GeometriKolase3Dan4Sumber()
    {
        var f = Buka(Path.Combine(AppDataPaths.Root, "uji-tata"));
        var chk = F<CheckBox[]>(f, "_chkSel");
        var grid = F<TableLayoutPanel>(f, "_tblQuad");
        Ui.Run(() => { chk[2].Checked = false; chk[3].Checked = false; return 0; });
        Assert.Equal((2, 2), Ui.Run(() => (grid.ColumnCount, grid.Controls.Count)));   // pita 2 kolom
        Ui.Run(() => { chk[1].Checked = false; return 0; });
        Assert.Equal((1, 1), Ui.Run(() => (grid.ColumnCount, grid.Controls.Count)));

        Ui.Run(() => f.PasangThermalInjeksi2View());
        Ui.WaitFor(() => Status(f).StartsWith("2 view terpasang"), "2 view");
        Assert.Equal(new[] { true, true, false, false }, Ui.Run(() => chk.Select(c => c.Checked).ToArray()));
        Assert.Equal(new[] { -11, -10 }, Ui.Run(() => F<int[]>(f, "_screenIdx").Take(2).ToArray()));

        // 3 sumber = 3x1, 4 sumber = 2x2 (sel 640x480, urut sel)
        Ui.Run(() => { foreach (var c in chk) c.Checked = true; return 0; });
        Pilih(f, 2, "HASIL UKUR (form pengukuran)");
        foreach (var (n, w, h, cols, rows) in new[] { (3, 1920, 480, new[] { 0, 1, 2, -1 }, new[] { 0, 0, 0, -1 }), (4, 1280, 960, new[] { 0, 1, 0, 1 }, new[] { 0, 0, 1, 1 }) })
        {
            if (n == 4) Pilih(f, 3, "● ON   KAMERA 1 (mikroskop.mp4)");
            Ui.WaitFor(() => F<OpenCvSharp.VideoCapture?[]>(f, "_caps")[3] != null || n == 3, "kamera sel 4");
            Ui.Click(f, "● REKAM SEMUA");
            Ui.WaitFor(() => f.SedangMerekam, "rekam " + n);
            Assert.Equal((w, h), Ui.Run(() => (F<int>(f, "_quadW"), F<int>(f, "_quadH"))));
            Assert.Equal(cols, Ui.Run(() => F<int[]>(f, "_quadCellCol").ToArray()));
            Assert.Equal(rows, Ui.Run(() => F<int[]>(f, "_quadCellRow").ToArray()));
            Thread.Sleep(500);
            Ui.Click(f, "■ STOP & SIMPAN");
            Jawab("Rekaman selesai", "HAPUS");
            Ui.WaitFor(() => !f.SedangMerekam && Status(f) == "Rekaman dihapus.", "dihapus " + n, 30000);
        }
    }

    [Fact]
    public void Live_RtmpKePenerimaLoopback_KolaseTerkirim()
    {
        int port;
        { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        new VideoLiveRtmpSettings { Url = $"rtmp://127.0.0.1:{port}/live", Key = "uji" }.Save();
        var keluar = Path.Combine(Path.GetTempPath(), "uji-live-" + port + ".flv");
        using var penerima = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-nostdin -loglevel error -listen 1 -i rtmp://127.0.0.1:{port}/live/uji -c copy -y \"{keluar}\"") { UseShellExecute = false })!;
        Thread.Sleep(500);

        var f = Buka(Path.Combine(AppDataPaths.Root, "uji-live"));
        Pilih(f, 0, "MULTIMETER SANWA CD800a");
        Ui.Post(() => F<Button>(f, "_btnLive").PerformClick());
        var pilih = TungguDialog("PILIH TUJUAN LIVE");
        Ui.Run(() => pilih.Controls.OfType<ListBox>().First().SelectedIndex = 1);
        Ui.Click(pilih, "MULAI");
        Ui.WaitFor(() => Ui.Run(() => F<Button>(f, "_btnLive").Text) == "STOP LIVE", "live jalan");
        Assert.Contains("LIVE RTMP 640x480", Status(f));
        Thread.Sleep(3000);
        Ui.Post(() => F<Button>(f, "_btnLive").PerformClick());
        Assert.True(penerima.WaitForExit(15000), "penerima RTMP selesai");
        var hasil = Probe(keluar, "stream=codec_name,width,height,nb_read_frames").Split(',');
        Assert.Equal(new[] { "h264", "640", "480" }, hasil.Take(3));
        Assert.True(int.Parse(hasil[3]) >= 15, "frame live: " + hasil[3]);
        File.Delete(keluar);
    }

    [Fact]
    public void RemuxVideo_DuaWavDicampurKeAac_WavKecilDiabaikan()
    {
        var dir = Path.Combine(AppDataPaths.Root, "uji-remux-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        var mp4 = Path.Combine(dir, "v.mp4");
        using (var w = VideoRekamServisForm.OpenWaFriendlyWriter(mp4, 320, 240)!)
            using (var m = new OpenCvSharp.Mat(240, 320, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.Blue))
                for (int i = 0; i < 30; i++) w.Write(m);   // 2 s @ 15 fps
        string Wav(string nama, double detik, double hz)
        {
            var p = Path.Combine(dir, nama);
            using var ww = new WaveFileWriter(p, new WaveFormat(48000, 16, 1));
            for (int i = 0; i < 48000 * detik; i++) ww.WriteSample((float)(0.3 * Math.Sin(2 * Math.PI * hz * i / 48000)));
            return p;
        }
        var pc = Wav("pc.wav", 1.0, 440);      // lebih pendek → apad
        var mic = Wav("mic.wav", 2.0, 880);
        var kecil = Path.Combine(dir, "kosong.wav");
        File.WriteAllBytes(kecil, new byte[100]);

        var (path, suara) = VideoRekamServisForm.RemuxVideo(mp4, new[] { pc, mic, kecil });
        Assert.Equal(mp4, path);
        Assert.True(suara);
        Assert.Equal("aac,44100,2", Probe(mp4, "stream=codec_name,sample_rate,channels", "a:0"));
        Assert.InRange(double.Parse(Jalankan("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{mp4}\""), System.Globalization.CultureInfo.InvariantCulture), 1.9, 2.2);

        var (_, tanpaSuara) = VideoRekamServisForm.RemuxVideo(mp4, new[] { kecil });
        Assert.False(tanpaSuara);
        Assert.Equal("", Probe(mp4, "stream=codec_name", "a"));
    }

    [Fact]
    public void PenerimaFotoHp_UploadCurlKe127001_BerkasDisimpan()
    {
        var dir = Path.Combine(AppDataPaths.Root, "uji-terima-" + Guid.NewGuid().ToString("N")[..6]);
        var jenis = typeof(DevicePhotoReceiver).GetNestedType("MiniServer", BindingFlags.NonPublic)!;
        int port;
        { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        using var server = (IDisposable)Activator.CreateInstance(jenis, IPAddress.Loopback, port, dir, "ANALISA", (bool?)null)!;
        Directory.CreateDirectory(dir);
        Assert.True((bool)jenis.GetMethod("Start")!.Invoke(server, null)!);
        var foto = Path.Combine(Stub.RepoRoot, "stubs", "camera", "mikroskop.mp4");
        var jawab = Jalankan("curl", $"-s -X POST -H \"Content-Type: video/mp4\" --data-binary @\"{foto}\" http://127.0.0.1:{port}/upload");
        Assert.Contains("video diterima", jawab);
        var simpan = (string)jenis.GetProperty("ReceivedPath")!.GetValue(server)!;
        Assert.StartsWith(Path.Combine(dir, "ANALISA-"), simpan);
        Assert.EndsWith(".mp4", simpan);
        Assert.Equal(File.ReadAllBytes(foto), File.ReadAllBytes(simpan));
        Assert.Contains("/upload", Jalankan("curl", $"-s http://127.0.0.1:{port}/"));
    }

    [Fact]
    public void Aturan_SumberLayar_NamaBerkas_PsuNaN()
    {
        var t = typeof(VideoRekamServisForm);
        bool Layar(int i) => (bool)t.GetMethod("IsScreenSource", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { i })!;
        Assert.Equal(new[] { true, false, true, true, true, true }, new[] { 0, -1, -2, -4, -8, -11 }.Select(Layar));
        Assert.Equal("N-9_Budi_Samsung_A12_MATI_TOTAL_ANALISA",
            VideoRekamServisForm.ComposeFileNameBase("N-9", "Samsung", "A12", "MATI TOTAL", "Budi Santoso", "ANALISA"));
        Assert.Equal("NOTA_MERK_TIPE_KERUSAKAN", VideoRekamServisForm.ComposeFileNameBase(" ", null!, "", null!));

        double Psu(string n) => (double)t.GetField(n, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        VideoRekamServisForm.SetPsuReading(12.0, 1.5);
        VideoRekamServisForm.SetPsuReading(double.NaN, 0.8);   // hanya arus terbaca: tegangan lama tetap
        Assert.Equal((12.0, 0.8), (Psu("_psuV"), Psu("_psuI")));
        VideoRekamServisForm.SetPsuReading(0.1, 0.5);          // di bawah 0.25 V = mati
        Assert.Equal((0.0, 0.0), (Psu("_psuV"), Psu("_psuI")));
    }
}

/// <summary>Panel nota REKAM VIDEO dengan DB MANAJEMEN SERVIS test (MsDb).</summary>
[Collection("MsServis")]
public class VideoRekamNotaTests
{
    static T F<T>(object o, string name) => (T)Ui.Field(o, name)!;

    [Fact]
    public void PanelNota_PilihNota_BarisAnalisaBiaya_EstimasiAlasan_SimpanAnalisa()
    {
        _ = MsDb.FilePath;
        var f = Ui.Show(() => new VideoRekamServisForm(Path.Combine(AppDataPaths.Root, "uji-panel"), "rekam", null, null, null, null, null, null));
        try
        {
            var cmb = F<ComboBox>(f, "_cmbNota");
            var isi = Ui.Run(() => cmb.Items.Cast<object>().Select(o => o.ToString()!).ToList());
            Assert.Contains("MS-0001 · Samsung Galaxy A12 · Budi", isi);
            Assert.DoesNotContain(isi, s => s.StartsWith("MS-0003"));   // SELESAI tidak menunggu analisa
            Ui.Run(() => cmb.SelectedIndex = isi.IndexOf("MS-0001 · Samsung Galaxy A12 · Budi"));

            Assert.Equal("MS-0001", f.PresentNota);
            Assert.Equal("MS-0001", AmsNota.Current);
            Assert.False(Ui.Run(() => F<TextBox>(f, "_txtCustomName").Enabled));   // nama dari nota, bukan kustom
            Assert.Equal(ServisDokStore.PhaseDir("MS-0001", "ANALISA"), Ui.Run(() => F<string>(f, "_saveDir")));
            Assert.StartsWith("MS-0001_Budi_Samsung_Galaxy_A12_MATI_TOTAL", Ui.Run(() => F<string>(f, "_fileNameBase")));
            Assert.Equal((2m, "hari"), Ui.Run(() => (F<NumericUpDown>(f, "_numEstimasi").Value, F<ComboBox>(f, "_cmbEstimasiUnit").Text)));

            var wa = F<Button>(f, "_btnWaKonfirmasi");
            Assert.False(Ui.Run(() => wa.Enabled));
            var baris = Ui.Run(() => ((System.Collections.IList)F<object>(f, "_analisaRows"))[0]!);
            TextBox Kotak(string n) => (TextBox)baris.GetType().GetField(n)!.GetValue(baris)!;
            Ui.Run(() => { Kotak("Analisa").Text = "short sebelum on 0,3A"; Kotak("Biaya").Text = "350000"; return 0; });
            Assert.Equal("Rp 350.000", Ui.Run(() => Kotak("Biaya").Text));
            Assert.True(Ui.Run(() => wa.Enabled));

            Ui.Run(() => F<NumericUpDown>(f, "_numEstimasi").Value = 5);
            Assert.True(Ui.Run(() => F<Control>(f, "_alasanRow").Visible));   // > 3 hari: alasan wajib tampil

            Ui.Click(f, "SIMPAN ANALISA");
            Ui.WaitFor(() => F<Label>(f, "_lblStatus").Text == "Analisa kerusakan tersimpan ke nota MS-0001", "simpan analisa");
        }
        finally
        {
            Ui.Run(() => { f.Close(); AmsNota.Select(""); return 0; });
        }
    }
}
