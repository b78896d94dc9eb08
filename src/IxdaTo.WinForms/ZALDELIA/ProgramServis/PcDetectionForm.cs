using System.IO.Ports;
using System.Text.RegularExpressions;

namespace ZALDELIA.ProgramServis;

/// <summary>
/// DETEKSI HP/LAPTOP DI PC: cari perangkat yang tercolok USB ke PC dalam mode servis
/// (Qualcomm EDL 9008 / Diag 900E, MTK PreLoader / DA, Samsung Odin, ADB, serial) dari VID:PID.
/// Windows: daftar PnP (WMI); Linux: /sys/bus/usb/devices. Hasil dipilih → <see cref="Result"/>.
/// </summary>
public sealed class PcDetectionForm : Form
{
    public enum DeviceType { Unknown, Qualcomm9008, Qualcomm900E, MtkPreLoader, MtkDownloadAgent, SamsungOdin, AndroidAdb, GenericSerial }

    public sealed class DetectionResult
    {
        public DeviceType Type { get; set; }
        public string ComPort { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string DiagnosisHint { get; set; } = "";
        public List<string> NextSteps { get; set; } = new();
        public override string ToString()
            => $"{Type}  {FriendlyName}" + (ComPort.Length > 0 ? "  [" + ComPort + "]" : "");
    }

    /// <summary>Hasil terpilih (null bila dibatalkan).</summary>
    public DetectionResult? Result { get; private set; }

    readonly ListBox _lst = new();
    readonly Label _lblInfo = new();
    readonly Button _btnPakai = new(), _btnScan = new();

    public PcDetectionForm()
    {
        Text = "DETEKSI PERANGKAT DI PC";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 420);
        MinimumSize = new Size(520, 320);
        BackColor = Color.FromArgb(24, 30, 42);
        Font = new Font("Segoe UI", 9f);
        ShowInTaskbar = false;

        _lblInfo.Dock = DockStyle.Top; _lblInfo.Height = 54; _lblInfo.Padding = new Padding(10, 6, 10, 0);
        _lblInfo.ForeColor = Color.FromArgb(180, 190, 210);
        _lst.Dock = DockStyle.Fill; _lst.BackColor = Color.FromArgb(30, 38, 54); _lst.ForeColor = Color.White;
        _lst.Font = new Font("Consolas", 9f); _lst.BorderStyle = BorderStyle.None;
        _lst.DoubleClick += (_, _) => Pakai();

        var bawah = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var btnTutup = new Button { Text = "TUTUP", Size = new Size(90, 30), BackColor = Color.FromArgb(60, 60, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        _btnPakai.Text = "PAKAI HASIL"; _btnPakai.Size = new Size(110, 30); _btnPakai.BackColor = Color.FromArgb(30, 120, 60);
        _btnPakai.ForeColor = Color.White; _btnPakai.FlatStyle = FlatStyle.Flat;
        _btnPakai.Click += (_, _) => Pakai();
        _btnScan.Text = "SCAN ULANG"; _btnScan.Size = new Size(110, 30); _btnScan.BackColor = Color.FromArgb(40, 80, 140);
        _btnScan.ForeColor = Color.White; _btnScan.FlatStyle = FlatStyle.Flat;
        _btnScan.Click += (_, _) => Pindai();
        bawah.Controls.AddRange(new Control[] { btnTutup, _btnPakai, _btnScan });

        Controls.Add(_lst);
        Controls.Add(_lblInfo);
        Controls.Add(bawah);
        CancelButton = btnTutup;
        Load += (_, _) => Pindai();
    }

    void Pindai()
    {
        _lst.Items.Clear();
        var hasil = Scan();
        foreach (var r in hasil) _lst.Items.Add(r);
        if (hasil.Count == 0)
        {
            _lst.Items.Add(TidakAdaPerangkat());
            _lblInfo.Text = "Tidak ada HP/laptop dalam mode servis yang terdeteksi di USB PC ini.\n" +
                            "Colok kabel data, tahan tombol mode (EDL/BROM/Download) sesuai merk, lalu SCAN ULANG.";
        }
        else
            _lblInfo.Text = $"{hasil.Count} perangkat terdeteksi. Pilih satu lalu PAKAI HASIL.";
        _lst.SelectedIndex = 0;
    }

    void Pakai()
    {
        if (_lst.SelectedItem is not DetectionResult r) return;
        Result = r;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Hasil bila PC tidak melihat perangkat apa pun (info diagnosa HP mati total).</summary>
    internal static DetectionResult TidakAdaPerangkat() => new()
    {
        Type = DeviceType.Unknown,
        FriendlyName = "(tidak ada perangkat terdeteksi)",
        DiagnosisHint = "PC tidak melihat perangkat apa pun: CPU belum aktif sama sekali, jalur data USB (D+/D−) putus, atau PMIC mati.",
        NextSteps = new List<string>
        {
            "Cek kabel data (bukan kabel charge saja) dan port USB PC",
            "Ukur jalur D+/D− konektor ke CPU (mode dioda)",
            "Coba masuk mode EDL/BROM (test point / kombinasi tombol) lalu scan ulang",
            "Bila tetap tidak terdeteksi: cek tegangan PMIC (VPH, VDD_CORE) saat colok charger",
        }
    };

    // ------------------------------------------------------------------ pemindaian

    /// <summary>Semua perangkat mode servis/serial yang tercolok USB saat ini.</summary>
    internal static List<DetectionResult> Scan()
    {
        var list = new List<DetectionResult>();
        var portDipakai = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (vid, pid, nama, port, adb) in DaftarUsb())
        {
            var r = Classify(vid, pid, nama, port, adb);
            if (r == null) continue;
            list.Add(r);
            if (port.Length > 0) portDipakai.Add(port);
        }
        string[] ports;
        try { ports = SerialPort.GetPortNames(); } catch { ports = Array.Empty<string>(); }
        foreach (var p in ports.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (portDipakai.Contains(p) || !PortUsb(p)) continue;
            list.Add(Classify("", "", p, p, false)!);
        }
        return list;
    }

    /// <summary>Di Linux hanya ttyUSB*/ttyACM* yang port USB; ttyS* adalah UART bawaan PC.</summary>
    static bool PortUsb(string port)
        => Environment.OSVersion.Platform != PlatformID.Unix
           || port.StartsWith("/dev/ttyUSB", StringComparison.Ordinal)
           || port.StartsWith("/dev/ttyACM", StringComparison.Ordinal);

    /// <summary>Tentukan jenis perangkat dari VID:PID (hex), nama, port dan tanda antarmuka ADB;
    /// null = bukan perangkat yang relevan (hub, mouse, …).</summary>
    internal static DetectionResult? Classify(string vid, string pid, string name, string port, bool adbInterface)
    {
        string v = (vid ?? "").Trim().ToUpperInvariant(), p = (pid ?? "").Trim().ToUpperInvariant();
        string nama = (name ?? "").Trim();
        var r = new DetectionResult { ComPort = (port ?? "").Trim(), FriendlyName = nama.Length > 0 ? nama : $"USB {v}:{p}" };
        string key = v + ":" + p;
        if (key == "05C6:9008")
        {
            r.Type = DeviceType.Qualcomm9008;
            r.DiagnosisHint = "Qualcomm EDL (9008): CPU hidup tapi bootloader/eMMC-UFS tidak bisa boot — HP masuk Emergency Download.";
            r.NextSteps = new List<string> { "Flash firmware lewat QFIL / firehose (programmer sesuai SoC)", "Bila flash gagal baca storage: cek eMMC/UFS (reball/ganti)", "Cek ulang arus charger setelah flash" };
        }
        else if (key == "05C6:900E")
        {
            r.Type = DeviceType.Qualcomm900E;
            r.DiagnosisHint = "Qualcomm Diag 900E: HP crash dump / ramdump — sistem gagal boot setelah bootloader.";
            r.NextSteps = new List<string> { "Ambil log crash dump bila perlu", "Flash ulang firmware", "Cek RAM/storage bila 900E berulang" };
        }
        else if (key == "0E8D:2000")
        {
            r.Type = DeviceType.MtkPreLoader;
            r.DiagnosisHint = "MTK PreLoader: CPU MediaTek dan preloader hidup — masalah di firmware/OS, board masih bisa diflash.";
            r.NextSteps = new List<string> { "Flash firmware lewat SP Flash Tool (scatter sesuai tipe)", "Bila preloader putus-sambung: cek baterai/PMIC", "Cek eMMC/UFS bila flash gagal di tahap storage" };
        }
        else if (key == "0E8D:2001" || key == "0E8D:0003")
        {
            r.Type = DeviceType.MtkDownloadAgent;
            r.DiagnosisHint = "MTK BROM / Download Agent: CPU MediaTek hidup di mode BROM — preloader rusak atau HP dipaksa BROM.";
            r.NextSteps = new List<string> { "Flash preloader + firmware (SP Flash Tool / auth bypass sesuai SoC)", "Bila DA gagal: cek RAM/eMMC", "Cek clock 26 MHz bila BROM putus" };
        }
        else if (v == "04E8" && (p == "685D" || p == "6601" || nama.Contains("Odin", StringComparison.OrdinalIgnoreCase)))
        {
            r.Type = DeviceType.SamsungOdin;
            r.DiagnosisHint = "Samsung Download Mode (Odin): bootloader hidup — masalah firmware/OS.";
            r.NextSteps = new List<string> { "Flash firmware resmi lewat Odin (BL/AP/CP/CSC)", "Cek binary/bootloader versi sebelum flash", "Bila gagal di tahap write: cek UFS/eMMC" };
        }
        else if (adbInterface || Regex.IsMatch(nama, @"\bADB\b", RegexOptions.IgnoreCase))
        {
            r.Type = DeviceType.AndroidAdb;
            r.DiagnosisHint = "Android ADB: OS/recovery sudah jalan — HP tidak mati total secara board, cek layar/backlight.";
            r.NextSteps = new List<string> { "adb devices / adb shell untuk cek status", "Cek layar, konektor LCD dan backlight", "Ambil log (adb logcat) bila sering restart" };
        }
        else if (r.ComPort.Length > 0)
        {
            r.Type = DeviceType.GenericSerial;
            r.DiagnosisHint = "Port serial USB: bisa modem/diag HP atau adaptor UART.";
            r.NextSteps = new List<string> { "Buka port di terminal 115200 baud untuk lihat log boot", "Bandingkan VID:PID dengan daftar vendor" };
        }
        else
            return null;
        return r;
    }

    /// <summary>(VID, PID, nama, port serial, antarmuka ADB) tiap perangkat USB.</summary>
    static List<(string Vid, string Pid, string Nama, string Port, bool Adb)> DaftarUsb()
    {
        var list = new List<(string, string, string, string, bool)>();
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) DaftarUsbLinux(list);
            else DaftarUsbWindows(list);
        }
        catch { }
        return list;
    }

    static void DaftarUsbLinux(List<(string, string, string, string, bool)> list)
    {
        const string root = "/sys/bus/usb/devices";
        if (!Directory.Exists(root)) return;
        foreach (var dev in Directory.GetDirectories(root))
        {
            string vid = Baca(Path.Combine(dev, "idVendor")), pid = Baca(Path.Combine(dev, "idProduct"));
            if (vid.Length == 0 || pid.Length == 0) continue;
            string nama = (Baca(Path.Combine(dev, "manufacturer")) + " " + Baca(Path.Combine(dev, "product"))).Trim();
            string port = "";
            bool adb = false;
            string dasar = Path.GetFileName(dev);
            foreach (var itf in Directory.GetDirectories(root, dasar + ":*"))
            {
                if (Baca(Path.Combine(itf, "bInterfaceClass")) == "ff" && Baca(Path.Combine(itf, "bInterfaceSubClass")) == "42"
                    && Baca(Path.Combine(itf, "bInterfaceProtocol")) == "01")
                    adb = true;
                foreach (var sub in Directory.GetDirectories(itf))
                {
                    string n = Path.GetFileName(sub);
                    if (n.StartsWith("ttyUSB", StringComparison.Ordinal)) port = "/dev/" + n;
                    else if (n == "tty")
                        foreach (var t in Directory.GetDirectories(sub)) port = "/dev/" + Path.GetFileName(t);
                }
            }
            list.Add((vid, pid, nama, port, adb));
        }
    }

    static void DaftarUsbWindows(List<(string, string, string, string, bool)> list)
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'");
        foreach (var o in searcher.Get())
        {
            string id = o["PNPDeviceID"]?.ToString() ?? "", nama = o["Name"]?.ToString() ?? "";
            var m = Regex.Match(id, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            var com = Regex.Match(nama, @"\((COM\d+)\)");
            list.Add((m.Groups[1].Value, m.Groups[2].Value, nama, com.Success ? com.Groups[1].Value : "", false));
        }
    }

    static string Baca(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch { return ""; }
    }
}
