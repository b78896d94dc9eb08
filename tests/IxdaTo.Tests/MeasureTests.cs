using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using IxdaTo.Core;
using IxdaTo.WinForms;
using ZALDELIA.Forms;
using ZALDELIA.ProgramServis;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.Tests;

/// <summary>Pengganti alat ATLAS (stubs/device/atlas_device.py) sebagai bridge meter / osiloskop di 127.0.0.1.</summary>
public sealed class DeviceStub : IDisposable
{
    readonly Process _proc;
    public int Port { get; }

    public DeviceStub(string extra = "")
    {
        (_proc, var ready) = Stub.Python("stubs/device/atlas_device.py",
            "--id ATL-UKUR01 --sig uji --port 0 --announce-port 0 --meter-ms 200 " + extra, "DEVICE ");
        Port = int.Parse(ready.Split(':').Last());
    }

    public string Host => "127.0.0.1:" + Port;

    /// <summary>Kirim satu perintah pengatur (meter set / scope signal) lewat koneksi terpisah; kembalikan jawabannya.</summary>
    public string Send(string command)
    {
        using var c = new TcpClient("127.0.0.1", Port);
        var s = c.GetStream();
        var b = Encoding.ASCII.GetBytes(command + "\n");
        s.Write(b, 0, b.Length);
        using var r = new StreamReader(s);
        string? line;
        while ((line = r.ReadLine()) != null && line.StartsWith("METER ")) { }
        return line ?? "";
    }

    public void Dispose()
    {
        try { _proc.Kill(); _proc.WaitForExit(3000); } catch { }
        _proc.Dispose();
    }
}

/// <summary>Osiloskop lewat PicoScopeDevice + pengganti alat; kamus NET offline; pustaka jalur; asisten jalur.</summary>
[Collection("Awan")]
public class MeasureTests : IDisposable
{
    readonly CloudStub _cloud;
    public MeasureTests(CloudStub cloud) { _cloud = cloud; Reset(); }
    public void Dispose() => Reset();

    static string PustakaPath => Path.Combine(AppContext.BaseDirectory, PustakaJalurForm.FileName);

    static void Reset()
    {
        foreach (var f in new[] { UsbAiAnalyzer.Settings.PathFile, NetKamusAi.JalurCache, PustakaPath, BoardNormalDb.DataPath })
            File.Delete(f);
        typeof(NetKamusAi).GetField("_kamus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Tag as string == "uji-ukur").ToList()) f.Close(); return 0; });
    }

    static Form Host(Control c)
    {
        var f = new Form { Width = 1300, Height = 760, Tag = "uji-ukur" };
        f.Controls.Add(c);
        return f;
    }

    static T F<T>(object o, string name) => (T)Ui.Field(o, name)!;
    static double Angka(string s) => double.Parse(s.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Osiloskop_SingleRunDanSimpanKeNota()
    {
        using var dev = new DeviceStub("--scope-hz 1000 --scope-duty 25 --scope-volt 12");
        var dm = new DeviceManager();
        var added = new List<IMeasurementDevice>();
        var snaps = new List<MeasurementSnapshot>();
        dm.DeviceAdded += (_, d) => { added.Add(d); d.SnapshotReceived += (_, s) => snaps.Add(s); };
        OscilloscopeTab tab = null!;
        var form = Ui.Show(() => Host(tab = new OscilloscopeTab(dm)));
        var run = F<Button>(tab, "_btnRun");
        Ui.Run(() => F<TextBox>(tab, "_txtHost").Text = dev.Host);
        Ui.Click(tab, "Connect");
        Ui.WaitFor(() => F<Button>(tab, "_btnConnect").Text == "Disconnect", "scope tersambung");

        Ui.Click(tab, "Single");
        var freq = F<Label>(tab, "_lblFreq");
        Ui.WaitFor(() => freq.Text != "Freq: -", "frame pertama");
        Assert.Equal("Freq: 1.0 kHz", Ui.Run(() => freq.Text).Replace(',', '.'));
        var duty = Angka(Ui.Run(() => F<Label>(tab, "_lblDuty").Text)[6..^1]);
        Assert.InRange(duty, 23, 28);
        var vpp = Angka(Ui.Run(() => F<Label>(tab, "_lblVpp").Text)[5..^2]);
        Assert.InRange(vpp, 11.5, 12.5);
        Assert.EndsWith("µs", Ui.Run(() => F<Label>(tab, "_lblRise").Text));

        // Run: tangkap terus sampai Stop
        var first = Ui.Field(tab, "_lastFrame");
        dev.Send("scope signal hz=2000");
        Ui.Click(tab, "Run");
        Ui.WaitFor(() => freq.Text.Replace(',', '.') == "Freq: 2.0 kHz", "frame Run dengan sinyal baru");
        Ui.Click(tab, "Stop");
        Ui.WaitFor(() => run.Text == "Run", "Run berhenti");
        Assert.NotSame(first, Ui.Field(tab, "_lastFrame"));

        Ui.Click(tab, "Simpan ke Nota");
        Ui.WaitFor(() => snaps.Any(s => s.Source == "pico-scope"), "snapshot scope");
        var snap = Assert.Single(snaps);
        Assert.Single(added); // perangkat tidak didaftar ulang
        Assert.InRange(snap.GetValue("scope_freq_hz")!.Value, 1900, 2100);
        Assert.Equal("scope@" + dev.Host, snap.DeviceId);

        Ui.Click(tab, "Disconnect");
        Ui.WaitFor(() => dm.Devices.Count == 0 && !run.Enabled, "scope terputus");
        Ui.Run(() => { form.Close(); return 0; });
    }

    [Fact]
    public async Task PicoScope_SerrTimeoutBatalDanFrameRusak()
    {
        using var dev = new DeviceStub();
        using (var scope = new PicoScopeDevice(new TcpTransport("127.0.0.1", dev.Port)))
        {
            Assert.True(await scope.ConnectAsync());
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => scope.CaptureAsync(10, 4, 3000));
            Assert.Contains("sr 1000..1000000", ex.Message);
            var f = await scope.CaptureAsync(5000, 2048);
            Assert.Equal(2048, f!.Samples.Length);
            Assert.Same(f, scope.LastFrame);
            Assert.Equal(10, f.Attenuation);
        }
        // Alat diam: batas waktu, lalu pembatalan.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using (var scope = new PicoScopeDevice(new TcpTransport("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port)))
        {
            Assert.True(await scope.ConnectAsync());
            await Assert.ThrowsAsync<TimeoutException>(() => scope.CaptureAsync(100000, 1024, 300));
            using var cts = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scope.CaptureAsync(100000, 1024, 5000, cts.Token));
        }
        silent.Stop();
        Assert.Throws<FormatException>(() => PicoScopeDevice.ParseFrame("SCOPE sr=1000 n=3 data=AAABAA=="));
    }

    [Fact]
    public void NetKamus_KamusPastiPolaDanNilaiDioda()
    {
        var pasti = NetKamus.Cari("pm8008_irq");
        Assert.Equal("PM8008 (PMIC kamera) — Interrupt", pasti.Kepanjangan);
        Assert.False(pasti.Pola);
        Assert.Equal("Voltage Regulator — rel L1, LDO 1,80 V", NetKamus.Cari("VREG_L1_1P8").Kepanjangan);
        Assert.True(NetKamus.Cari("NET16").Pola);
        Assert.Equal("General Purpose Input/Output nomor 50", NetKamus.Cari("GPIO_50").Kepanjangan);
        var csi = NetKamus.Cari("CSI0_L1_P");
        Assert.Equal("Camera Serial Interface 0 · Lane 1 · Positive", csi.Kepanjangan);
        Assert.StartsWith("Jalur kamera MIPI", csi.Penjelasan);
        var sisa = NetKamus.Cari("CAM_FOO_EN");
        Assert.True(sisa.Pola);
        Assert.Equal("", NetKamus.Cari("QWERTY_ZX").Kepanjangan);
        Assert.StartsWith("OL =", NetKamus.NilaiDioda("ol"));
        Assert.StartsWith("≈0 V", NetKamus.NilaiDioda("0,01"));
        Assert.StartsWith("Rentang wajar", NetKamus.NilaiDioda("0.452"));
        Assert.Equal("", NetKamus.NilaiDioda("abc"));
    }

    [Fact]
    public async Task NetKamusAi_TanyaAiLaluCacheOffline()
    {
        Assert.False(UsbAiAnalyzer.HasKeys());
        var tanpaKey = await NetKamusAi.TanyaAsync("CAM0_RST_N", "U1");
        Assert.False(tanpaKey.Ok);
        Assert.Contains("API key", tanpaKey.Pesan);

        new UsbAiAnalyzer.Settings { GeminiApiKey = "kunci-gemini" }.Save();
        Assert.True(UsbAiAnalyzer.HasKeys());
        Assert.Equal((true, ""), await NetKamusAi.TanyaAsync("cam0_rst_n", "U1"));
        Assert.True(NetKamusAi.CobaCache("CAM0_RST_N", out var arti));
        Assert.Equal("Camera 0 Reset aktif rendah", arti.Kepanjangan); // markdown jawaban AI dibuang
        Assert.Equal(UsbAiAnalyzer.GeminiProvider, arti.Sumber);
        Assert.True(arti.DariAi);
        Assert.Contains("CAM0_RST_N", File.ReadAllText(NetKamusAi.JalurCache));

        // NET yang sudah tersimpan tidak ditanya ulang, juga setelah program dibuka lagi dan tanpa key.
        File.Delete(UsbAiAnalyzer.Settings.PathFile);
        typeof(NetKamusAi).GetField("_kamus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Assert.Equal((true, ""), await NetKamusAi.TanyaAsync("CAM0_RST_N", null));
        Assert.Equal(1, NetKamusAi.Jumlah);
        Assert.False(NetKamusAi.CobaCache("CAM1_RST_N", out _));
    }

    [Fact]
    public async Task UsbAi_AnalisaPengisian_GlmDuluGeminiCadangan()
    {
        var spec = new UsbAiAnalyzer.DeviceSpecContext { Merk = "Samsung", Type = "A07", Source = "USB Analyzer (merk+type)" };
        spec.MergePreferExisting(UsbAiAnalyzer.DeviceSpecContext.FromLocalRecord(new LocalServisRecord
        {
            NomerKasus = "MS-7", Merk = "SAMSUNG", Type = "SM-A075F", SocType = "Helio G99", Ram = "4 GB", Rom = "64 GB",
        }));
        spec.MergePreferExisting(new UsbAiAnalyzer.DeviceSpecContext { SocType = "lain", UsbType = "Type-C 2.0", Source = "katalog spek" });
        Assert.Equal(("Samsung", "A07", "Helio G99", "4 GB / 64 GB", "Type-C 2.0"), (spec.Merk, spec.Type, spec.SocType, spec.RamRom, spec.UsbType));
        Assert.Equal("USB Analyzer (merk+type) + riwayat servis MS-7 + katalog spek", spec.Source);
        Assert.True(spec.HasSoc && spec.HasAnyDeviceSpec);

        var hist = new List<double> { 0.010, 0.012, 0.011 };
        new UsbAiAnalyzer.Settings { GlmApiKey = "kunci-glm", GeminiApiKey = "kunci-gemini" }.Save();
        var r = await UsbAiAnalyzer.AnalyzeAsync(5.02, 0.012, hist, false, "Samsung", "A07", "", spec);
        Assert.True(r.Success, r.Error);
        Assert.Equal(UsbAiAnalyzer.GlmProvider, r.Provider);
        var plain = UsbAiAnalyzer.FormatAnalisisPlainText(r.Analysis);
        Assert.Contains("• Tidak mengisi: arus 0.012 A", plain);
        Assert.DoesNotContain("#", plain);

        // GLM menolak (model tidak ada) → Gemini menjawab; keduanya menolak → kedua pesan dilaporkan.
        new UsbAiAnalyzer.Settings { GlmApiKey = "kunci-glm", GlmModel = "tidak-ada", GeminiApiKey = "kunci-gemini" }.Save();
        r = await UsbAiAnalyzer.AnalyzeAsync(5.0, 1.5, hist, true, "Samsung", "A07", null, null);
        Assert.Equal((true, UsbAiAnalyzer.GeminiProvider), (r.Success, r.Provider));
        Assert.Contains("Pengisian normal", r.Analysis);
        new UsbAiAnalyzer.Settings { GlmApiKey = "kunci-glm", GlmModel = "tidak-ada", GeminiApiKey = "kunci-gemini", GeminiModel = "tidak-ada" }.Save();
        r = await UsbAiAnalyzer.TanyaAsync("halo");
        Assert.False(r.Success);
        Assert.Contains(UsbAiAnalyzer.GlmProvider + ": HTTP 400", r.Error);
        Assert.Contains(UsbAiAnalyzer.GeminiProvider + ": HTTP 404", r.Error);
    }

    [Fact]
    public void PustakaJalur_DariBawaan_FileLamaDitambahCariDanDetail()
    {
        var bawaan = PustakaJalurData.Default();
        Assert.Equal(bawaan.Count, PustakaJalurForm.LoadEntries().Count);
        Assert.True(File.Exists(PustakaPath)); // dibuat dari entri bawaan

        // File lama (milik teknisi): entrinya dipakai, entri bawaan yang jenisnya belum ada ditambahkan.
        var gnd = bawaan.First(e => e.Jenis == "GND / Ground");
        File.WriteAllText(PustakaPath, System.Text.Json.JsonSerializer.Serialize(new[]
        {
            new JalurEntry { Kategori = "Toko", Jenis = "Jalur uji toko", Contoh = "UJI_TOKO_EN", NilaiDiode = "0.5 V" },
            new JalurEntry { Kategori = gnd.Kategori, Jenis = gnd.Jenis, Contoh = "GND", NilaiDiode = "0 (catatan toko)" },
        }));
        var gabung = PustakaJalurForm.LoadEntries();
        Assert.Equal(bawaan.Count + 1, gabung.Count);
        Assert.Equal("0 (catatan toko)", gabung.Single(e => e.Jenis == gnd.Jenis).NilaiDiode);

        PustakaJalurForm form = null!;
        Ui.Show(() => { form = new PustakaJalurForm { Tag = "uji-ukur" }; return form; });
        Ui.Run(() => F<TextBox>(form, "_txtCari").Text = "CSI0_RDP");
        Assert.StartsWith($"2 dari {bawaan.Count + 1} entri", Ui.Run(() => F<Label>(form, "_lblCount").Text));
        var detail = Ui.Run(() => F<RichTextBox>(form, "_detail").Text);
        Assert.StartsWith("Kamera MIPI CSI (data diferensial)", detail);
        foreach (var bagian in new[] { "1. Kepanjangan & fungsi (contoh: CSI0_RDP)", "CSI = Camera Serial Interface", "2. Terhubung ke", "3. Panduan ukur", "4. Tanda", "5. Cara verifikasi" })
            Assert.Contains(bagian, detail);
        Ui.Run(() => { F<TextBox>(form, "_txtCari").Text = ""; F<ComboBox>(form, "_cmbKat").SelectedItem = "Toko"; return 0; });
        Assert.StartsWith($"1 dari {bawaan.Count + 1} entri", Ui.Run(() => F<Label>(form, "_lblCount").Text));
        Assert.StartsWith("Jalur uji toko", Ui.Run(() => F<RichTextBox>(form, "_detail").Text));
    }

    [Fact]
    public void AsistenJalur_ArtiTokenPustakaDanBoardNormal()
    {
        BoardNormalDb.Add(new BoardNormalRecord { Model = "SM-A075F", Net = "VDD_CPU", Mode = "Dioda", NilaiBase = 0.452, NilaiTampil = "0.452 V", Teknisi = "Budi" });
        var bacaan = new MeterReading { DisplayText = "0.300", Value = 0.300, Unit = "V", Function = "DIODE" };
        AsistenJalurForm form = null!;
        Ui.Show(() => { form = new AsistenJalurForm("0.300 V (DIODE)", bacaan) { Tag = "uji-ukur" }; return form; });
        Ui.Run(() => { F<TextBox>(form, "_txtModel").Text = "SM-A075F"; F<TextBox>(form, "_txtNet").Text = "vdd_cpu"; return 0; });
        Ui.Click(form, "Analisa");
        var outBox = F<RichTextBox>(form, "_out");
        Ui.WaitFor(() => outBox.Text.Contains("DATA UKUR BOARD NORMAL"), "jawaban asisten");
        var t = Ui.Run(() => outBox.Text);
        Assert.StartsWith("VDD_CPU", t);
        Assert.Contains("VDD = Voltage Drain Drain (catu IC) [pasti]", t);
        Assert.Contains("CPU = Central Processing Unit", t);
        Assert.Contains("Entri pustaka: Buck PMIC CPU/GPU (rail besar) [Smartphone]", t);
        Assert.Contains("Hasil ukur Anda: 0.300 V (DIODE)", t);
        Assert.Contains("[BELUM DIVERIFIKASI", t);
        Assert.Contains("Bandingkan: sekarang 300 mV vs normal 452 mV = selisih -152 mV (-33.6%)  -> jauh lebih rendah", t);

        // Net tanpa entri pustaka: arti token tetap, panduan umum, tanpa data board normal.
        Ui.Run(() => F<TextBox>(form, "_txtNet").Text = "QQZ_UNKNOWN9");
        Ui.Click(form, "Analisa");
        Ui.WaitFor(() => outBox.Text.StartsWith("QQZ_UNKNOWN9"), "jawaban kedua");
        t = Ui.Run(() => outBox.Text);
        Assert.Contains("Belum ada entri pustaka khusus", t); // angka kemasan (0201/0402) bukan kecocokan
        Assert.Contains("QQZ = belum ada di kamus token", t);
        Assert.Contains("Belum ada data untuk net QQZ_UNKNOWN9 model 'SM-A075F'", t);
    }
}

/// <summary>Layanan untuk pemanggil lain: keputusan pemindaian USB, ingatan port, log scan, cache suara, program kamera thermal.</summary>
public class MeasureServicesTests
{
    [Theory]
    [InlineData(true, false, false, null, false, false, "Bind")]            // jawaban bind menang atas apa pun
    [InlineData(false, false, true, null, false, false, "ForeignPort")]
    [InlineData(false, false, true, null, true, false, "DetectChip")]       // port baru: baca chip dulu
    [InlineData(false, true, false, "ESP32-C3", true, false, "WaitQuiet")]
    [InlineData(false, true, true, "CH340", true, false, "NoChip")]
    [InlineData(false, true, true, "esp32-s3", true, false, "OfferProvision")]
    [InlineData(false, true, true, "ESP32-C3", true, true, "KnownDeviceSilent")]
    public void UsbScanPolicy_Decide(bool answered, bool armed, bool quiet, string? chip, bool atlas, bool ever, string expected)
    {
        // Argumen bernama persis seperti pemanggilnya (WinForms.Validation/MainForm.cs).
        var dec = UsbScanPolicy.Decide(
            armed ? UsbScanPolicy.Phase.Armed : UsbScanPolicy.Phase.Fresh,
            answered: answered,
            quietElapsed: quiet,
            returnedChip: chip,
            chipLooksAtlas: atlas,
            portEverAnswered: ever);
        Assert.Equal(expected, dec.ToString());
    }

    [Fact]
    public void UsbPortHistory_DanScanLog_Berkas()
    {
        var port = "COM-UJI-" + Guid.NewGuid().ToString("N")[..6];
        UsbPortHistory.Record(port, "OK scope tanpa id");
        Assert.False(UsbPortHistory.EverAnswered(port));
        UsbPortHistory.Record(port, "BIND device=ATL-7A install=(kosong) fw=2.2.0");
        typeof(UsbPortHistory).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Assert.True(UsbPortHistory.EverAnswered(port.ToLowerInvariant())); // dari usb_last_seen.json
        Assert.Equal("ATL-7A", UsbPortHistory.LastDeviceId(port));

        var log = Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "ams_usb_scan.log");
        File.WriteAllText(log, new string('x', 256 * 1024 + 1));
        UsbScanLog.Line(port + " BIND device=ATL-7A");
        Assert.Equal(256 * 1024 + 1, new FileInfo(log + ".1").Length);
        Assert.EndsWith("  " + port + " BIND device=ATL-7A" + Environment.NewLine, File.ReadAllText(log));
    }

    [Fact]
    public void TtsCache_NamaBerkasVarianDanUkuran()
    {
        var teks = "Titik ukur terhubung singkat " + Guid.NewGuid().ToString("N")[..8];
        var audio = new byte[] { 0x49, 0x44, 0x33, 4, 0, 0, 0 };
        long sebelum = TtsCache.GetCacheSize();
        Assert.False(TtsCache.HasCache(teks, "SAPI"));
        TtsCache.SaveToCache(teks, audio, "SAPI");
        var path = TtsCache.GetPathFromCache("  " + teks.ToUpperInvariant() + " ", "SAPI")!;
        try
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("SAPI|" + teks.ToLowerInvariant()));
            Assert.Equal(BitConverter.ToString(hash).Replace("-", "")[..16] + ".mp3", Path.GetFileName(path));
            Assert.True(TtsCache.HasCache(teks, "SAPI"));
            Assert.False(TtsCache.HasCache(teks, TtsService.MaleVoice)); // suara lain, berkas lain
            Assert.Equal(audio, TtsCache.GetFromCache(teks, "SAPI"));
            Assert.Equal(sebelum + audio.Length, TtsService.GetCacheSize());
        }
        finally { File.Delete(path); }
        Assert.False(TtsCache.HasCache(teks, "SAPI"));
    }

    [Fact]
    public async Task ThermalVendor_TanpaPcbClient_TidakDitemukan()
    {
        Assert.Null(ThermalVendorClient.CariExe());
        Assert.Null(await ThermalVendorClient.DapatkanAsync()); // tab thermal: "vendor tidak ditemukan"
        using var polos = new System.Drawing.Bitmap(64, 48);
        using (var g = System.Drawing.Graphics.FromImage(polos)) g.Clear(System.Drawing.Color.Black);
        Assert.True(ThermalVendorClient.Seragam(polos)); // tangkapan hitam = jendela belum tergambar
        polos.SetPixel(40, 30, System.Drawing.Color.Orange);
        Assert.False(ThermalVendorClient.Seragam(polos));
    }
}

/// <summary>Tab USB Type-C analyzer lewat UDP 8888 (hanya di dalam `unshare -rn`: perintahnya di-broadcast).</summary>
[Collection("Jaringan")]
public class UsbAnalyzerTabTests
{
    [Fact]
    public void UsbAnalyzerTab_UdpBacaanLaluDisconnect()
    {
        var dm = new DeviceManager();
        int removed = 0;
        dm.DeviceRemoved += (_, _) => removed++;
        UsbAnalyzerTab tab = null!;
        var form = Ui.Show(() =>
        {
            var f = new Form { Width = 900, Height = 600 };
            f.Controls.Add(tab = new UsbAnalyzerTab(dm));
            return f;
        });
        Ui.Click(tab, "Connect");
        Ui.WaitFor(() => ((Button)Ui.Field(tab, "_btnConnect")!).Text == "Disconnect", "analyzer tersambung");
        using var esp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var line = System.Text.Encoding.UTF8.GetBytes("{\"mode\":\"charger\",\"voltage\":5.02,\"current\":\"1.234\",\"power\":6.19,\"shunt_mv\":12.3}");
        var vbus = (Label)Ui.Field(tab, "_lblVbus")!;
        Ui.WaitFor(() =>
        {
            esp.Send(line, line.Length, new IPEndPoint(IPAddress.Loopback, 8888));
            return vbus.Text.Replace(',', '.') == "VBUS: 5.020 V";
        }, "paket ESP");
        Assert.Equal("Arus: 1.2340 A", Ui.Run(() => ((Label)Ui.Field(tab, "_lblCurrent")!).Text.Replace(',', '.')));
        Assert.Equal("Shunt: 12.30 mV", Ui.Run(() => ((Label)Ui.Field(tab, "_lblShunt")!).Text.Replace(',', '.')));
        Assert.Equal("WiFi: ESP online", Ui.Run(() => ((Label)Ui.Field(tab, "_lblWifi")!).Text));

        Ui.Click(tab, "Disconnect");
        Ui.WaitFor(() => ((Button)Ui.Field(tab, "_btnConnect")!).Text == "Connect", "analyzer terputus");
        Assert.Equal((1, 0), (removed, dm.Devices.Count));
        Assert.Contains("Disconnected.", Ui.Run(() => ((TextBox)Ui.Field(tab, "_txtLog")!).Text));
        Ui.Run(() => { form.Close(); return 0; });
    }
}
