using System.Diagnostics;
using System.Net.Http;
using System.Windows.Forms;

namespace IxdaTo.Tests;

/// <summary>Satu thread UI (STA) untuk semua form yang diuji; klik lewat BeginInvoke agar dialog modal tidak mengunci test.</summary>
public static class Ui
{
    static readonly Control Marshal = Start();

    static Control Start()
    {
        Control? c = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            c = new Control();
            _ = c.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c!;
    }

    public static T Run<T>(Func<T> f) => (T)Marshal.Invoke(f);
    public static void Post(Action a) => Marshal.BeginInvoke(a);

    public static T Show<T>(Func<T> create) where T : Form => Run(() => { var f = create(); f.Show(); return f; });

    public static TControl Find<TControl>(Control root, Func<TControl, bool> match) where TControl : Control =>
        Run(() => All(root).OfType<TControl>().First(match));

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    public static void Click(Control root, string text) =>
        Post(() => All(root).OfType<Button>().First(b => b.Text == text && b.Visible).PerformClick());

    public static object? Field(object target, string name) =>
        Run(() => target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(target));

    public static void WaitFor(Func<bool> condition, string what, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!Run(condition))
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("Menunggu: " + what);
            Thread.Sleep(50);
        }
    }

    /// <summary>Jendela yang sudah dilepas test lain tetap mendengar AmsNota.Changed (di program jendela utama hidup sampai
    /// proses selesai) dan mendorong konteks device-nya lagi: lepas pendengar milik kontrol yang sudah di-dispose.</summary>
    public static void LepasPendengarNotaMati()
    {
        var changed = (Delegate?)typeof(ZENTATIA_MANAGEMENT.AmsNota).GetField("Changed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);
        foreach (var d in changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            if (d.Target is Control { IsDisposed: true }) ZENTATIA_MANAGEMENT.AmsNota.Changed -= (EventHandler)d;
    }

    /// <summary>Tunggu AmsNotify terbuka, kembalikan teksnya, lalu tekan tombolnya.</summary>
    public static string AnswerNotify(string button = "OK")
    {
        Form? dlg = null;
        // Tombolnya baru bereaksi saat loop modalnya berjalan (form sudah tampil).
        // Yang terbaru: pesan yang tak terjawab di test gagal tetap terbuka di bawahnya dan baru tertutup setelah yang di atasnya.
        WaitFor(() => (dlg = Application.OpenForms.OfType<AmsNotify>().LastOrDefault(f => f.Visible)) != null, "AmsNotify");
        var text = Run(() => string.Join("\n", dlg!.Controls.OfType<Label>().Select(l => l.Text)));
        Click(dlg!, button);
        // Hanya dialog ini: pesan berikutnya bisa langsung terbuka begitu yang ini ditutup.
        WaitFor(() => dlg!.IsDisposed || !dlg.Visible, "AmsNotify tertutup");
        return text;
    }
}

/// <summary>Menjalankan stand-in stubs/ sebagai proses (dipakai test sebagaimana README memakainya).</summary>
public static class Stub
{
    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "IxdaTo.sln"))) d = d.Parent!;
            return d.FullName;
        }
    }

    /// <summary>Start python3 script; tunggu baris stdout pertama yang diawali <paramref name="readyPrefix"/>.</summary>
    public static (Process Proc, string ReadyLine) Python(string script, string args, string readyPrefix)
    {
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot, script)}\" {args}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith(readyPrefix)) { }
        if (line == null) throw new InvalidOperationException(script + " gagal start: " + p.StandardError.ReadToEnd());
        _ = Task.Run(() => { while (p.StandardOutput.ReadLine() != null) { } });
        return (p, line);
    }
}

/// <summary>Server awan ATLAS pengganti (stubs/server/atlas_stub.py) sebagai proxy HTTPS untuk test.</summary>
public sealed class CloudStub : IDisposable
{
    Process _proc;
    readonly string _proxy;
    static readonly string State = Path.Combine(Path.GetTempPath(), "ixdato-stub-test");
    public HttpClient Http { get; }

    public CloudStub()
    {
        (_proc, var ready) = Stub.Python("stubs/server/atlas_stub.py", $"--port 0 --state \"{State}\"", "STUB ");
        var proxy = _proxy = ready.Split(' ')[1].Split('=')[1];
        // Seperti README: program mencapai stub lewat https_proxy (dibaca HttpClient Mono saat kirim pertama).
        Environment.SetEnvironmentVariable("https_proxy", proxy);
        Http = new HttpClient();
    }

    public async Task<string> GetAsync(string path) => await Http.GetStringAsync("https://ams-api.example/api/ams" + path);

    public async Task PostAsync(string path, string json) =>
        (await Http.PostAsync("https://ams-api.example/api/ams" + path,
            new StringContent(json, System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    /// <summary>Internet toko putus selama <paramref name="body"/>: stub berhenti, lalu mulai lagi di port yang sama (data di memorinya hilang).</summary>
    public void Putus(Action body)
    {
        _proc.Kill();
        _proc.WaitForExit();
        try { body(); }
        finally { (_proc, _) = Stub.Python("stubs/server/atlas_stub.py", $"--port {new Uri(_proxy).Port} --state \"{State}\"", "STUB "); }
    }

    public void Dispose()
    {
        try { _proc.Kill(); } catch { }
        Http.Dispose();
    }
}

[CollectionDefinition("Awan")]
public sealed class CloudCollection : ICollectionFixture<CloudStub> { }

// ALAT UKUR, HASIL UKUR, REKAM VIDEO: statis AlatUkurTab/HasilUkurForm, kamera dan perekam berat di thread UI bersama —
// berjalan sendiri setelah koleksi paralel supaya tunggu-tunggu test lain tidak kehabisan waktu.
[CollectionDefinition("AlatUkur", DisableParallelization = true)]
public sealed class AlatUkurCollection { }
