using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace IxdaTo.WinForms;

/// <summary>
/// Alat ATLAS (ESP32-C3) lewat kabel USB: perintah baris firmware (k=v, 115200 baud),
/// deteksi port USB, dan flash firmware memakai esptool.
/// </summary>
public static class FirmwareFlashService
{
    private const int Baud = 115200;

    public static string[] ListPorts() =>
        SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Kirim satu perintah, kembalikan baris jawaban pertama yang diawali <paramref name="expectPrefix"/>; null bila waktu habis.</summary>
    public static Task<string?> SendCommandAsync(string port, string command, string expectPrefix, int timeoutMs, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            using var sp = new SerialPort(port, Baud) { NewLine = "\n", ReadTimeout = 200, WriteTimeout = 1000 };
            sp.Open();
            sp.DiscardInBuffer();
            sp.WriteLine(command);
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                string line;
                try { line = sp.ReadLine().Trim(); }
                catch (TimeoutException) { continue; }
                if (line.StartsWith(expectPrefix, StringComparison.OrdinalIgnoreCase)) return line;
            }
            return (string?)null;
        }, ct);

    /// <summary><c>scope bindstatus</c> sampai <paramref name="attempts"/> kali → baris BIND (atau UNPROVISIONED).</summary>
    public static async Task<string?> ProbeBindStatusAsync(string port, int attempts, int readTimeoutMs)
    {
        for (int i = 0; i < attempts; i++)
        {
            var line = await SendCommandAsync(port, "scope bindstatus", "BIND", readTimeoutMs);
            if (line != null) return line;
        }
        return null;
    }

    /// <summary>True hanya untuk port serial USB (CDC/USB-UART) — port lain tidak dikirimi apa pun.</summary>
    public static Task<bool> IsUsbSerialPortAsync(string port) => Task.Run(() =>
    {
        try
        {
            // Linux (Mono hanya mendaftar ttyS*, ttyUSB*, ttyACM*): ttyUSB = USB-UART, ttyACM = USB-CDC.
            var name = Path.GetFileName(port);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return name.StartsWith("ttyUSB") || name.StartsWith("ttyACM");
            // Windows: PnP id perangkat port COM diawali USB\ (USB-CDC / USB-UART).
            using var q = new System.Management.ManagementObjectSearcher(
                $"SELECT PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%({name})%'");
            return q.Get().Cast<System.Management.ManagementObject>()
                .Any(o => (o["PNPDeviceID"] as string)?.StartsWith("USB", StringComparison.OrdinalIgnoreCase) == true);
        }
        catch { return false; }
    });

    /// <summary>esptool bawaan AMS (folder tools di samping exe) atau di PATH; null bila tidak ada.</summary>
    public static string? FindEsptool()
    {
        var names = new[] { "esptool.exe", "esptool", "esptool.py" };
        var dirs = new[] { Path.Combine(AppContext.BaseDirectory, "tools"), AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var d in dirs.Where(d => d.Length > 0))
            foreach (var n in names)
                if (File.Exists(Path.Combine(d, n))) return Path.Combine(d, n);
        return null;
    }

    /// <summary><c>esptool chip_id</c> → nama chip ("ESP32-C3 (QFN32) …"); null bila tak terbaca.</summary>
    public static async Task<string?> DetectChipAsync(string port, string esptool, int timeoutMs)
    {
        try
        {
            var (_, output) = await RunEsptoolAsync(esptool, $"--port {port} chip_id", timeoutMs, null);
            var m = Regex.Match(output, @"Chip is (.+)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Tulis image penuh 4 MiB ke alamat 0x0; kemajuan dari baris "(NN %)".</summary>
    public static async Task FlashAsync(string port, string esptool, string binPath, IProgress<int> percent)
    {
        var (exit, output) = await RunEsptoolAsync(esptool,
            $"--chip esp32c3 --port {port} --baud 460800 write_flash 0x0 \"{binPath}\"", 180_000, percent);
        if (exit != 0)
            throw new InvalidOperationException("esptool gagal menulis firmware: " + output.Trim().Split('\n').LastOrDefault());
        percent.Report(100);
    }

    /// <summary>Tunggu port muncul lagi setelah reset (nama bisa berubah); null bila waktu habis.</summary>
    public static async Task<string?> WaitForPortAsync(string port, int timeoutMs)
    {
        var before = ListPorts();
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        await Task.Delay(1500);
        while (DateTime.UtcNow < until)
        {
            var now = ListPorts();
            var baru = now.Except(before, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (baru != null) return baru;
            if (now.Contains(port, StringComparer.OrdinalIgnoreCase)
                && await SendCommandAsync(port, "scope bindstatus", "BIND", 1500) != null)
                return port;
            await Task.Delay(500);
        }
        return null;
    }

    /// <summary>Tulis identitas perangkat ke firmware (sekali, alat belum beridentitas).</summary>
    public static async Task ProvisionAsync(string port, string deviceId, string deviceSecret, string sigSecret)
    {
        var reply = await SendCommandAsync(port, $"scope provision device={deviceId} dsec={deviceSecret} sig={sigSecret}", "PROV", 8000);
        if (reply == null || !reply.StartsWith("PROV_OK", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Alat tidak menerima identitas: " + (reply ?? "tidak menjawab"));
    }

    /// <summary>Reset ESP32 lewat DTR/RTS (EN ditarik rendah sesaat).</summary>
    public static void ResetViaSerial(string port)
    {
        try
        {
            using var sp = new SerialPort(port, Baud);
            sp.Open();
            sp.DtrEnable = false;
            sp.RtsEnable = true;
            Thread.Sleep(100);
            sp.RtsEnable = false;
        }
        catch { }
    }

    private static Task<(int Exit, string Output)> RunEsptoolAsync(string esptool, string args, int timeoutMs, IProgress<int>? percent) =>
        Task.Run(() =>
        {
            var psi = esptool.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("python3", $"\"{esptool}\" {args}")
                : new ProcessStartInfo(esptool, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using var p = Process.Start(psi)!;
            var sb = new System.Text.StringBuilder();
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            var killed = false;
            using var killTimer = new System.Threading.Timer(_ => { killed = true; try { p.Kill(); } catch { } },
                null, timeoutMs, System.Threading.Timeout.Infinite);
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                lock (sb) sb.AppendLine(line);
                var m = Regex.Match(line, @"\((\d+) ?%\)");
                if (m.Success) percent?.Report(int.Parse(m.Groups[1].Value));
            }
            if (killed || !p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return (-1, sb.ToString()); }
            return (p.ExitCode, sb.ToString());
        });
}
