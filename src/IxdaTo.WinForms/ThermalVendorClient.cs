/*
 * Runs or attaches to an external PCB_Client process, finds its main window by enumerating the
 * windows that belong to its PID, reparents that window into a host window as a child, and
 * captures its pixels into bitmaps for display. An instance follows a fixed order: Lampirkan,
 * DapatkanAsync or JalankanAsync gets a process; TungguJendela sets Handle and records the
 * window's original style, parent and rectangle; Tanam embeds the window; Atur, PerbaruiHandle and
 * TungguSettle keep it in shape; Lepas, Dispose or TutupAsync end the session. Static helpers
 * list, classify and kill PCB_Client processes. The static set of launched PIDs, JendelaTerakhir
 * and _rectAsliTerakhir are shared by every instance, so static restore code can run without an
 * instance.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace IxdaTo.WinForms;

/// <summary>Wrapper eksternal: PCB_Client.exe dijalankan; bentuk diatur oleh umpan.</summary>
internal sealed class ThermalVendorClient : IDisposable
{
    public const string NamaExe = "PCB_Client.exe";
    /// <summary>
    /// Process lookups use the name without the .exe extension, because Process.GetProcessesByName
    /// matches the bare process name.
    /// </summary>
    public const string NamaProses = "PCB_Client";

    // ---------------------- P/Invoke -------------------------
    [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr h);
    /// <summary>
    /// Both 32- and 64-bit entry points are declared because GetWindowLongPtr and SetWindowLongPtr
    /// are only real exports in 64-bit user32. AmbilGaya and SetGaya choose between them by
    /// IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern IntPtr GetWindowLong32(IntPtr h, int idx);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")] private static extern IntPtr GetWindowLongPtr64(IntPtr h, int idx);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern IntPtr SetWindowLong32(IntPtr h, int idx, IntPtr val);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] private static extern IntPtr SetWindowLongPtr64(IntPtr h, int idx, IntPtr val);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int ht, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, int rop);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr hdc);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr lParam);
    /// <summary>
    /// Every enumeration callback below filters windows by comparing this PID with the target
    /// process id.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(IntPtr h, StringBuilder s, int max);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
    /// <summary>
    /// Every callback in this class returns true, so each enumeration visits every window and never
    /// stops early.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    private const int GwlStyle = -16;
    /// <summary>
    /// The style bits are held as long so they can be masked against the full value returned by
    /// AmbilGaya on either bitness.
    /// </summary>
    private const long WsChild = 0x40000000L;
    private const long WsPopup = unchecked((long)0x80000000L);
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpFrameChanged = 0x0020;
    private const int SwShowNoActivate = 4;
    private const int SwShow = 5;
    private const int SwRestore = 9;
    private const int SwHide = 0;
    private const int WmClose = 0x0010;


    /// <summary>
    /// GetWindowRect fills this with screen coordinates. GetClientRect fills it with client
    /// coordinates, where Left and Top are zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    /// <summary>
    /// Lebar program disaring agar <b>seluruh</b> tinggi gambar muat pada kotak
    /// umpan. Tinggi langsung menentukan lebar aman.
    /// Frame: judul 111 + gambar + jarak/bingkai ~8 px.
    /// </summary>
    public const int MaksLebarCermin = 1280;
    /// <summary>
    /// These feed LebarAgarGambarMuat. The height left after the 111 px top band and the 8 px
    /// margin is divided by the factor to get a width.
    /// </summary>
    public const int TinggiAtas = 111;
    public const double FaktorTinggiGambar = 0.4725;
    public const int LebarKolomMinimal = 1184;
    public const int SisaGambar = 8;

    /// <summary>
    /// The original style, parent and rectangle are captured once by SimpanBentukAsli, guarded by
    /// _sudahSimpan. Lepaskan uses them to undo Tanam.
    /// </summary>
    private IntPtr _gayaAsli;
    private IntPtr _indukAsli;
    private RECT _rectAsli;
    /// <summary>
    /// Cleared by PerbaruiHandle when the handle changes, so the new window's own original shape is
    /// recorded next time.
    /// </summary>
    private bool _sudahSimpan;
    /// <summary>
    /// This is a static copy of the last embedded window's rectangle, set in Tanam. It lets the
    /// static LepasSemua restore a window without access to an instance.
    /// </summary>
    private static RECT _rectAsliTerakhir;


    /// <summary>Lebar maksimum yang masih memperlihatkan seluruh gambar untuk tinggi tertentu.</summary>
    public static int LebarAgarGambarMuat(int tinggi)
    {
        // Heights up to 119 px leave no room for the picture, so 0 is returned instead of a
        // negative width.
        if (tinggi <= TinggiAtas + SisaGambar)
        {
            return 0;
        }
        // Example: a height of 600 gives (600 − 111 − 8) / 0.4725 ≈ 1017.99, which the cast below
        // truncates to 1017.
        var lebar = (tinggi - TinggiAtas - SisaGambar) / FaktorTinggiGambar;
        // Very large heights divide to more than int.MaxValue, so the result is clamped before the
        // cast.
        return lebar >= int.MaxValue ? int.MaxValue : (int)lebar;
    }




    /// <summary>
    /// This holds the current window of the client. It can go stale when the window is destroyed,
    /// which is why Siap also checks IsWindow.
    /// </summary>
    public IntPtr Handle { get; private set; } = IntPtr.Zero;
    public Process? Proses { get; private set; }
    public string? ExePath { get; private set; }
    public bool Siap => Handle != IntPtr.Zero && IsWindow(Handle);
    /// <summary>
    /// Set by Tanam and cleared by Lepas, PerbaruiHandle and TutupPaksa.
    /// </summary>
    public bool Tertanam { get; private set; }
    /// <summary>
    /// Only JalankanAsync sets this; attaching to an already running process leaves it false.
    /// </summary>
    public bool DimulaiOlehAms { get; private set; }

    /// <summary>`PCB_Client` sedang berjalan — menjadi kebenaran tunggal untuk layar.</summary>
    public static bool SedangJalan => CariProses() != null;

    /// <summary>
    /// Mencari PCB_Client.exe di folder berawalan "PCB" pada akar drive F, E, D, lalu C.
    /// </summary>
    public static string? CariExe()
    {
        // Drives are tried in this order and the first match wins. A drive that is missing or
        // unreadable throws and is skipped.
        foreach (var drive in new[] { "F", "E", "D", "C" })
        {
            string[] subfolder;
            // Only folders directly under the drive root whose names start with PCB are searched;
            // deeper folders are not.
            try { subfolder = Directory.GetDirectories(drive + ":\\", "PCB*"); }
            catch { continue; }
            foreach (var folder in subfolder)
            {
                var exe = Path.Combine(folder, NamaExe);
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
        }
        return null;
    }


    /// <summary>
    /// Returns an empty list if the process query throws. Callers own the returned Process objects
    /// and dispose each one.
    /// </summary>
    public static List<Process> SemuaProses()
    {
        var hasil = new List<Process>();
        try { hasil.AddRange(Process.GetProcessesByName(NamaProses)); } catch { }
        return hasil;
    }

    /// <summary>Proses ini diluncurkan OLEH AMS (bukan milik pengguna).</summary>
    private static readonly HashSet<int> _pidMilikAms = new();

    /// <summary>
    /// Ownership is only known for PIDs added by JalankanAsync in this run; any PID of zero or
    /// below is never owned.
    /// </summary>
    public static bool MilikAms(int pid) => pid > 0 && _pidMilikAms.Contains(pid);

    /// <summary>Tutup proses yang diluncurkan AMS (dipakai 'Tutup Vendor').</summary>
    public static int TutupMilikAms()
    {
        // Only processes whose ids are in the owned set are killed. A PID leaves the set only
        // after Kill succeeds, so a failed kill keeps it listed.
        var dibunuh = 0;
        foreach (var p in SemuaProses())
        {
            try
            {
                if (!_pidMilikAms.Contains(p.Id))
                {
                    continue;
                }
                p.Kill();
                _pidMilikAms.Remove(p.Id);
                dibunuh++;
            }
            catch { }
            finally
            {
                // Each Process is disposed whether it was killed, skipped or threw.
                try { p.Dispose(); } catch { }
            }
        }
        return dibunuh;
    }

    /// <summary>
    /// Prefers a process that still has a real window over one that does not. Example: A has no
    /// window and B has one; A becomes liar, B becomes bertanam, A is disposed and B is returned.
    /// </summary>
    public static Process? CariProses()
    {
        Process? bertanam = null, liar = null;
        try
        {
            foreach (var p in Process.GetProcessesByName(NamaProses))
            {
                // This flag ensures every Process that is not kept as a candidate is disposed
                // straight away.
                var disimpan = false;
                try
                {
                    if (bertanam == null && MasihPunyaJendela(p.Id)) { bertanam = p; disimpan = true; }
                    else if (liar == null) { liar = p; disimpan = true; }
                }
                catch { }
                if (!disimpan)
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }
        catch { }

        // Only one candidate is returned, and the caller owns it; the other one is disposed here.
        if (bertanam != null)
        {
            try { liar?.Dispose(); } catch { }
            return bertanam;
        }
        return liar;



    }

    /// <summary>
    /// Jendela NYATA milik proses. Dipilih yang visibel dan luas;
    /// <see cref="Process.MainWindowHandle"/> sering mengembalikan 0
    /// untuk program tampilan seperti ini.
    /// </summary>
    public static IntPtr CariJendelaProgram(int pid)
    {
        // Only top-level windows of at least 400×300 count. The largest visible one wins; the
        // largest hidden one is used only when none are visible. For example, a visible 800×600
        // window beats a hidden 1920×1080 one.
        if (pid <= 0)
        {
            return IntPtr.Zero;
        }
        IntPtr visibel = IntPtr.Zero, tersembunyi = IntPtr.Zero;
        var luasVis = 0;
        var luasTers = 0;
        EnumWindows((h, _) =>
        {
            try
            {
                GetWindowThreadProcessId(h, out var p);
                if ((int)p != pid)
                {
                    return true;
                }
                if (!GetWindowRect(h, out var r))
                {
                    return true;
                }
                var lebar = r.Right - r.Left;
                var tinggi = r.Bottom - r.Top;
                // Windows smaller than 400×300 are skipped here and in the other pickers, so small
                // tool windows and dialogs are never chosen.
                if (lebar < 400 || tinggi < 300)
                {
                    return true;
                }
                var luas = lebar * tinggi;
                if (IsWindowVisible(h))
                {
                    if (luas > luasVis) { luasVis = luas; visibel = h; }
                }
                else if (luas > luasTers)
                {
                    luasTers = luas; tersembunyi = h;
                }
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return visibel != IntPtr.Zero ? visibel : tersembunyi;
    }

    /// <summary>
    /// Jendela UTAMA sebuah proses, dipilih secara deterministik.
    ///
    /// Tata yang selalu berlaku: jendela bertajuk, terlihat, terbesar —
    /// dalam urutan itu.
    /// </summary>
    public static IntPtr CariJendelaProgramUtama(int pid)
    {
        // All three candidates are tracked in one pass. The largest titled window wins even when
        // it is hidden; otherwise the largest visible one; otherwise the largest of any.
        if (pid <= 0)
        {
            return IntPtr.Zero;
        }
        IntPtr bertajuk = IntPtr.Zero, terlihat = IntPtr.Zero, terbesar = IntPtr.Zero;
        var luasJudul = 0;
        var luasTerlihat = 0;
        var luasTerbesar = 0;
        EnumWindows((h, _) =>
        {
            try
            {
                GetWindowThreadProcessId(h, out var p);
                if ((int)p != pid)
                {
                    return true;
                }
                if (!GetWindowRect(h, out var r))
                {
                    return true;
                }
                var lebar = r.Right - r.Left;
                var tinggi = r.Bottom - r.Top;
                if (lebar < 400 || tinggi < 300)
                {
                    return true;
                }
                var luas = lebar * tinggi;
                // The largest window of any kind is the last fallback when none has a title or is
                // visible.
                if (luas > luasTerbesar)
                {
                    luasTerbesar = luas; terbesar = h;
                }
                if (IsWindowVisible(h) && luas > luasTerlihat)
                {
                    luasTerlihat = luas; terlihat = h;
                }
                // A title outranks visibility, so a hidden titled window is chosen over a larger
                // visible untitled one.
                if (AdaJudul(h) && luas > luasJudul)
                {
                    luasJudul = luas; bertajuk = h;
                }
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        if (bertajuk != IntPtr.Zero)
        {
            return bertajuk;
        }
        if (terlihat != IntPtr.Zero)
        {
            return terlihat;
        }
        return terbesar;
    }

    /// <summary>
    /// Jendela TERBESAR milik proses ini yang punya JUDUL (caption).
    /// </summary>
    public static IntPtr CariJendelaBertajuk(int pid)
    {
        // Considers only titled top-level windows of at least 400×300. JalankanAsync uses a
        // non-zero result as an early sign that the client's main window exists.
        if (pid <= 0)
        {
            return IntPtr.Zero;
        }
        IntPtr terbaik = IntPtr.Zero;
        var luas = 0;
        EnumWindows((h, _) =>
        {
            try
            {
                GetWindowThreadProcessId(h, out var p);
                if ((int)p != pid)
                {
                    return true;
                }
                if (!GetWindowRect(h, out var r))
                {
                    return true;
                }
                var lebar = r.Right - r.Left;
                var tinggi = r.Bottom - r.Top;
                if (lebar < 400 || tinggi < 300)
                {
                    return true;
                }
                if (!AdaJudul(h))
                {
                    return true;
                }
                if (lebar * tinggi > luas)
                {
                    luas = lebar * tinggi; terbaik = h;
                }
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return terbaik;
    }

    /// <summary>Mengembalikan true bila jendela memiliki judul (caption).</summary>
    public static bool AdaJudul(IntPtr h)
    {
        if (h == IntPtr.Zero || !IsWindow(h))
        {
            return false;
        }
        // Titles longer than the 256-character buffer are cut off. That does not matter here,
        // because only non-blank text is tested.
        var sb = new StringBuilder(256);
        GetWindowTextW(h, sb, sb.Capacity);
        // A title made only of whitespace counts as no title.
        return !string.IsNullOrWhiteSpace(sb.ToString());
    }

    /// <summary>Luas jendela dalam piksel (lebar × tinggi); nol bila tak dapat dibaca.</summary>

    private static int Luas(IntPtr h)
    {
        // Returns 0 for dead or unreadable windows, so in LayakGanti any readable window beats one
        // that has gone.
        if (h == IntPtr.Zero || !IsWindow(h))
        {
            return 0;
        }
        if (!GetWindowRect(h, out var r))
        {
            return 0;
        }
        return (r.Right - r.Left) * (r.Bottom - r.Top);
    }

    /// <summary>
    /// Sembunyikan semua jendela besar yang terlihat dari proses ini
    /// selain jendela <paramref name="kecuali"/>.
    /// </summary>
    private static void SembunyikanLain(int pid, IntPtr kecuali)
    {
        // Hides the visible top-level windows of at least 400×300 from this PID, except kecuali.
        // This keeps only the chosen handle on screen.
        if (pid <= 0)
        {
            return;
        }
        EnumWindows((h, _) =>
        {
            try
            {
                if (h == kecuali)
                {
                    return true;
                }
                GetWindowThreadProcessId(h, out var p);
                if ((int)p != pid)
                {
                    return true;
                }
                if (!IsWindowVisible(h))
                {
                    return true;
                }
                if (!GetWindowRect(h, out var r))
                {
                    return true;
                }
                if (r.Right - r.Left < 400 || r.Bottom - r.Top < 300)
                {
                    return true;
                }
                Sembunyikan(h);
            }
            catch { }
            return true;
        }, IntPtr.Zero);
    }
    /// <summary>
    /// True bila titik tengah jendela ditutupi jendela lain (bukan jendela ini
    /// atau turunannya), sehingga tangkapan layar akan berisi milik jendela lain.
    /// </summary>
    public static bool TerTutupi(IntPtr hwnd)
    {
        // A missing or unreadable window is treated as covered, so Tangkap refuses to capture it.
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return true;
        }
        if (!GetWindowRect(hwnd, out var r))
        {
            return true;
        }
        // Example: a rectangle of (100,100)–(900,700) is probed at its center, (500,400).
        var x = (r.Left + r.Right) / 2;
        var y = (r.Top + r.Bottom) / 2;
        var atas = WindowFromPoint(new POINT { X = x, Y = y });
        if (atas == IntPtr.Zero)
        {
            return true;
        }
        if (atas == hwnd)
        {
            return false;
        }
        IntPtr h = atas;
        // The parent chain is walked so that a child control of hwnd lying at the center still
        // counts as not covered.
        for (h = GetParent(h); h != IntPtr.Zero; h = GetParent(h))
        {
            if (h == hwnd)
            {
                return false;
            }
        }
        return true;
    }

    // ---------------------- Siklus --------------------------

    /// <summary>Lampirkan ke proses PCB_Client yang sudah berjalan.</summary>
    public static ThermalVendorClient? Lampirkan()
    {
        // Attaching needs both a running process and a window that TungguJendela can find;
        // otherwise the found Process is disposed and null is returned.
        var proses = CariProses();
        if (proses == null)
        {
            return null;
        }
        var klien = new ThermalVendorClient { Proses = proses, ExePath = ExeProses(proses) };
        if (klien.TungguJendela())
        {
            return klien;
        }
        try { proses.Dispose(); } catch { }
        return null;
    }

    /// <summary>Lampirkan ke proses yang ada; bila tidak ada sama sekali, jalankan yang baru.</summary>
    public static async Task<ThermalVendorClient?> DapatkanAsync()
    {
        // Tries to attach up to 10 times, 400 ms apart (about 4 s), and stops early once no
        // process is running.
        for (var i = 0; i < 10; i++)
        {
            var klien = Lampirkan();
            if (klien != null)
            {
                return klien;
            }
            if (CariProses() == null)
            {
                break;
            }
            await Task.Delay(400);
        }
        // If a process still runs but never yielded a window, null is returned instead of starting
        // a second instance beside it.
        if (CariProses() != null)
        {
            return null;
        }
        var baru = new ThermalVendorClient();
        return await baru.JalankanAsync() ? baru : null;
    }

    private static string? ExeProses(Process p)
    {
        // Reading MainModule can throw, for example when access is denied, so the path simply
        // stays unknown.
        try { return p.MainModule?.FileName; }
        catch { return null; }
    }

    public async Task<bool> JalankanAsync()
    {
        // Launching depends on CariExe finding an exe in a PCB* folder; otherwise false is
        // returned without starting anything.
        var exe = CariExe();
        if (exe == null)
        {
            return false;
        }
        ExePath = exe;
        try
        {
            // The working directory is set to the exe's folder so the client starts from where it
            // is installed.
            var info = new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe) ?? exe,
                UseShellExecute = true
            };
            Proses = Process.Start(info);
        }
        catch { return false; }
        if (Proses == null)
        {
            return false;
        }
        DimulaiOlehAms = true;
        // Recording the PID lets TutupMilikAms kill it later and makes LepasSemua leave it alone.
        _pidMilikAms.Add(Proses.Id);
        // First phase: up to 24 polls of 250 ms (6 s) for a titled window. It exits early if the
        // process has ended, and falls through to the second phase if no titled window appears.
        for (var i = 0; i < 24; i++)
        {
            await Task.Delay(250);
            if (CariJendelaBertajuk(Proses.Id) != IntPtr.Zero)
            {
                break;
            }
            try { if (Proses.HasExited) { return false; } }
            catch { return false; }
        }
        // Second phase: up to 120 polls of 250 ms (30 s) until TungguJendela finds and records a
        // handle.
        for (var i = 0; i < 120; i++)
        {
            await Task.Delay(250);
            if (TungguJendela())
            {
                return true;
            }
            try { if (Proses.HasExited) { return false; } }
            catch { return false; }
        }
        return false;
    }

    /// <summary>Area jendela client di layar; kosong bila belum siap.</summary>
    public Rectangle Area()
    {
        // Returns screen coordinates, or Rectangle.Empty when no live handle is set.
        if (!Siap || !GetWindowRect(Handle, out var r))
        {
            return Rectangle.Empty;
        }
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    public static bool Tampak(IntPtr hwnd) => hwnd != IntPtr.Zero && IsWindow(hwnd) && IsWindowVisible(hwnd);

    /// <summary>
    /// The client size excludes the frame and title bar, unlike Area and Layar.
    /// </summary>
    public static Size UkuranKlien(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Size.Empty;
        }
        if (!GetClientRect(hwnd, out var r))
        {
            return Size.Empty;
        }
        return new Size(r.Right - r.Left, r.Bottom - r.Top);
    }

    public static Rectangle Layar(IntPtr hwnd)
    {
        // Unlike the other helpers there is no IsWindow check; a failing GetWindowRect alone
        // produces the empty result.
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var r))
        {
            return Rectangle.Empty;
        }
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>
    /// The widest window size seen so far, with its height kept as a matching pair.
    /// </summary>
    public int MaksLebar { get; private set; }
    public int MaksTinggi { get; private set; }

    private void CatatBatas(Rectangle area)
    {
        // Sizes under 400×300 are ignored, and only a strictly wider size replaces the stored one.
        // For example, 1200×800 followed by 1000×900 stays 1200×800.
        if (area.Width < 400 || area.Height < 300)
        {
            return;
        }
        if (area.Width <= MaksLebar)
        {
            return;
        }
        MaksLebar = area.Width;
        MaksTinggi = area.Height;
    }

    /// <summary>True bila jendela masih menjadi child dari <paramref name="induk"/>.</summary>
    public bool MasihAnak(IntPtr induk)
    {
        if (!Siap || induk == IntPtr.Zero)
        {
            return false;
        }
        if (GetParent(Handle) != induk)
        {
            return false;
        }
        // Being embedded requires the child style to be set and the popup style to be clear, not
        // just the right parent.
        var gaya = AmbilGaya(Handle).ToInt64();
        return (gaya & WsChild) != 0 && (gaya & WsPopup) == 0;
    }

    /// <summary>
    /// Ganti handle bila proses kini memiliki jendela utama lain yang lebih layak;
    /// jendela lain dari proses disembunyikan.
    /// </summary>
    public bool PerbaruiHandle()
    {
        var proses = Proses;
        if (proses == null)
        {
            return false;
        }
        try
        {
            // Refresh drops cached process data before the windows are enumerated again.
            proses.Refresh();
            var baru = CariJendelaProgramUtama(proses.Id);
            // When nothing better exists, stray windows of the process are hidden so only the
            // current handle stays visible.
            if (baru == IntPtr.Zero || baru == Handle)
            {
                SembunyikanLain(proses.Id, Handle);
                return false;
            }
            if (!IsWindow(baru))
            {
                return false;
            }
            // LayakGanti protects a working handle from being swapped for a worse candidate.
            if (!LayakGanti(baru))
            {
                SembunyikanLain(proses.Id, Handle);
                return false;
            }
            var lama = Handle;
            if (lama != IntPtr.Zero && lama != baru && IsWindow(lama))
            {
                // The old window is hidden rather than restored; only the new handle is shown from
                // now on.
                Sembunyikan(lama);
            }
            Handle = baru;
            JendelaTerakhir = baru;
            // The reset makes the next Tanam record the new window's own original shape. Tertanam
            // is cleared because the new window is not embedded yet, and a true result tells the
            // caller to embed again.
            _sudahSimpan = false;
            Tertanam = false;
            CatatBatas(Area());
            return true;
        }
        catch { return false; }
    }

    private bool LayakGanti(IntPtr baru)
    {
        // A title outranks size. Between two titled or two untitled windows, only a strictly
        // larger area wins, so on a tie the current handle is kept.
        var baruBertajuk = AdaJudul(baru);
        var lamaBertajuk = AdaJudul(Handle);
        if (baruBertajuk && !lamaBertajuk)
        {
            return true;
        }
        if (!baruBertajuk && lamaBertajuk)
        {
            return false;
        }
        return Luas(baru) > Luas(Handle);
    }

    /// <summary>
    /// Tunggu sampai area jendela tidak berubah selama <paramref name="stabilMs"/>,
    /// paling cepat setelah <paramref name="minimalMs"/>, paling lama <paramref name="batasMs"/>.
    /// </summary>
    public async Task<bool> TungguSettle(int minimalMs, int stabilMs = 1500, int batasMs = 30000)
    {
        // Polls every 200 ms and calls PerbaruiHandle each time, so a handle swap also counts as a
        // change of area.
        var mulai = Environment.TickCount64;
        var area = Area();
        var sejakUbah = mulai;
        while (Environment.TickCount64 - mulai < batasMs)
        {
            await Task.Delay(200);
            PerbaruiHandle();
            var sekarang = Area();
            // Example with minimalMs 3000 and stabilMs 1500: if the area last changed at 2000 ms,
            // the first poll at or after 3500 ms returns true.
            if (sekarang != area)
            {
                area = sekarang;
                sejakUbah = Environment.TickCount64;
            }
            else if (sekarang.Width < 400 || sekarang.Height < 300)
            {
                sejakUbah = Environment.TickCount64;
            }
            else if (Environment.TickCount64 - mulai >= minimalMs && Environment.TickCount64 - sejakUbah >= stabilMs)
            {
                return true;
            }
        }
        return false;
    }

    private bool TungguJendela()
    {
        var proses = Proses;
        if (proses == null)
        {
            return false;
        }
        try
        {
            proses.Refresh();
            // Fallback order: MainWindowHandle, then the main top-level window, then a parented
            // window of at least 100×100, then any window larger than 1×1. The parented case
            // covers a window that is already embedded.
            var h = proses.MainWindowHandle;
            if (h == IntPtr.Zero)
            {
                h = CariJendelaProgramUtama(proses.Id);
            }
            if (h == IntPtr.Zero)
            {
                h = CariJendelaTertanam(proses.Id);
            }
            if (h == IntPtr.Zero)
            {
                h = CariJendelaNyata(proses.Id);
            }
            if (h != IntPtr.Zero)
            {
                Handle = h;
                JendelaTerakhir = h;
                // The original shape is recorded only the first time, so later calls on an
                // embedded window do not overwrite it.
                SimpanBentukAsli();
                return true;
            }
        }
        catch { }
        return false;
    }

    private void SimpanBentukAsli()
    {
        // This must run before Tanam changes the style and parent; otherwise the saved values
        // would be the embedded ones and Lepaskan could not undo them.
        if (_sudahSimpan)
        {
            return;
        }
        _sudahSimpan = true;
        GetWindowRect(Handle, out _rectAsli);
        _gayaAsli = AmbilGaya(Handle);
        _indukAsli = GetParent(Handle);
    }

    /// <summary>Tanamkan jendela client sebagai child dari <paramref name="induk"/>.</summary>
    public bool Tanam(IntPtr induk, int x, int y, int lebar, int tinggi)
    {
        if (!Siap || induk == IntPtr.Zero)
        {
            return false;
        }
        SimpanBentukAsli();
        _rectAsliTerakhir = _rectAsli;
        // The style is switched from popup to child before SetParent, and both are built from the
        // saved original style.
        SetGaya(Handle, GwlStyle, (IntPtr)((_gayaAsli.ToInt64() & ~WsPopup) | WsChild));
        SetParent(Handle, induk);
        // If reparenting did not take effect, the window is restored through Lepaskan and the
        // embed is reported as failed.
        if (GetParent(Handle) != induk)
        {
            Lepaskan(Handle);
            return false;
        }
        Tertanam = true;
        JendelaTerakhir = Handle;
        CatatBatas(Area());
        // As a child, x and y are relative to induk's client area. The frame-changed flag makes
        // the new style take effect.
        SetWindowPos(Handle, IntPtr.Zero, x, y, lebar, tinggi, SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
        ShowWindow(Handle, SwShowNoActivate);
        return true;
    }

    public void Lepas()
    {
        // Tertanam is cleared even when the handle has already died.
        Tertanam = false;
        if (!Siap)
        {
            return;
        }
        // A window that is already top-level has nothing to undo.
        if (GetParent(Handle) == IntPtr.Zero)
        {
            return;
        }
        Lepaskan(Handle);
    }

    /// <summary>
    /// Lepaskan jendela terakhir yang tercatat (bila prosesnya tidak diluncurkan AMS)
    /// kembali menjadi top-level dengan posisi aslinya.
    /// </summary>
    public static bool LepasSemua()
    {
        // Restores the last recorded window from static state, but only for processes this class
        // did not launch; launched ones are left for the close paths.
        var dilepas = false;
        var h = JendelaTerakhir;
        if (h != IntPtr.Zero && IsWindow(h))
        {
            try
            {
                GetWindowThreadProcessId(h, out var pid);
                if (!MilikAms((int)pid))
                {
                    var gaya = AmbilGaya(h).ToInt64();
                    // This reverses Tanam's style change: child is cleared and popup is set before
                    // the window is detached.
                    SetGaya(h, GwlStyle, (IntPtr)((gaya & ~WsChild) | WsPopup));
                    SetParent(h, IntPtr.Zero);
                    var lebar = _rectAsliTerakhir.Right - _rectAsliTerakhir.Left;
                    var tinggi = _rectAsliTerakhir.Bottom - _rectAsliTerakhir.Top;
                    // When the saved rectangle is under 100 px on a side, the window's current
                    // size is used instead, and both sides are then held to at least 200 px.
                    if (lebar < 100 || tinggi < 100)
                    {
                        if (GetWindowRect(h, out var r))
                        {
                            lebar = r.Right - r.Left;
                            tinggi = r.Bottom - r.Top;
                        }
                    }
                    lebar = Math.Max(200, lebar);
                    tinggi = Math.Max(200, tinggi);
                    SetWindowPos(h, IntPtr.Zero, _rectAsliTerakhir.Left, _rectAsliTerakhir.Top, lebar, tinggi, SwpNoZOrder | SwpFrameChanged);
                    ShowWindow(h, SwRestore);
                    dilepas = true;
                }
            }
            catch { }
        }
        return dilepas;
    }

    /// <summary>Jendela client yang terakhir tercatat.</summary>
    public static IntPtr JendelaTerakhir { get; private set; }

    /// <summary>
    /// Setiap jendela yang PID-nya milik proses ini — termasuk child maupun
    /// induk — disertai ukuran dan parent-nya.
    /// </summary>
    private static List<(IntPtr h, int lebar, int tinggi, IntPtr induk)> KumpulkanWindow(int pid)
    {
        // Collects top-level windows and, through EnumChildWindows, their descendants. This finds
        // a client window that has been reparented under another process's window, which
        // EnumWindows alone would miss.
        var hasil = new List<(IntPtr h, int lebar, int tinggi, IntPtr induk)>();
        void Catat(IntPtr h)
        {
            try
            {
                GetWindowThreadProcessId(h, out var p);
                if ((int)p != pid)
                {
                    return;
                }
                if (!GetWindowRect(h, out var r))
                {
                    return;
                }
                hasil.Add((h, r.Right - r.Left, r.Bottom - r.Top, GetParent(h)));
            }
            catch { }
        }
        EnumWindows((h, _) =>
        {
            Catat(h);
            try { EnumChildWindows(h, (c, __) => { Catat(c); return true; }, IntPtr.Zero); }
            catch { }
            return true;
        }, IntPtr.Zero);
        return hasil;
    }

    /// <summary>
    /// Jendela terbesar milik proses dengan ukuran nyata; jendela 1×1
    /// diabaikan.
    /// </summary>
    public static IntPtr CariJendelaNyata(int pid)
    {
        // A window is skipped only when both sides are at most 1 px, so a 1×500 window still
        // counts. Only a strictly larger area wins, so the first window listed wins a tie.
        if (pid <= 0)
        {
            return IntPtr.Zero;
        }
        IntPtr terbaik = IntPtr.Zero;
        var luas = 0;
        foreach (var (h, lebar, tinggi, induk) in KumpulkanWindow(pid))
        {
            if (lebar <= 1 && tinggi <= 1)
            {
                continue;
            }
            var b = lebar * tinggi;
            if (b <= luas)
            {
                continue;
            }
            luas = b;
            terbaik = h;
        }
        return terbaik;
    }

    /// <summary>
    /// Jendela terbesar milik proses yang memiliki parent dan berukuran
    /// minimal 100×100.
    /// </summary>
    public static IntPtr CariJendelaTertanam(int pid)
    {
        // Only windows that have a parent and are at least 100×100 qualify, which picks out an
        // embedded client window.
        if (pid <= 0)
        {
            return IntPtr.Zero;
        }
        IntPtr terbaik = IntPtr.Zero;
        var luas = 0;
        foreach (var (h, lebar, tinggi, induk) in KumpulkanWindow(pid))
        {
            if (induk == IntPtr.Zero)
            {
                continue;
            }
            if (lebar < 100 || tinggi < 100)
            {
                continue;
            }
            var b = lebar * tinggi;
            if (b <= luas)
            {
                continue;
            }
            luas = b;
            terbaik = h;
        }
        return terbaik;
    }



    /// <summary>
    /// Any window of this PID larger than 1×1 counts, including child windows.
    /// </summary>
    public static bool MasihPunyaJendela(int pid) => CariJendelaNyata(pid) != IntPtr.Zero;

    /// <summary>Ada proses PCB_Client yang tidak punya jendela (zombi).</summary>
    public static bool AdaProsesHantu()
    {
        // Returns true at the first process that has no such window.
        foreach (var p in SemuaProses())
        {
            try
            {
                if (!MasihPunyaJendela(p.Id))
                {
                    return true;
                }
            }
            catch { }
            finally
            {
                try { p.Dispose(); } catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// Ada proses PCB_Client lain (selain <paramref name="pidSendiri"/>) yang masih punya jendela.
    /// </summary>
    public static bool AdaProsesTambahan(int pidSendiri)
    {
        // A PID of zero or below returns false at once.
        if (pidSendiri <= 0)
        {
            return false;
        }
        foreach (var p in SemuaProses())
        {
            try
            {
                if (p.Id != pidSendiri && MasihPunyaJendela(p.Id))
                {
                    return true;
                }
            }
            catch { }
            finally
            {
                try { p.Dispose(); } catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// Kills every other PCB_Client process that has a window. Unlike TutupMilikAms, ownership is
    /// not checked and the owned-PID set is left unchanged.
    /// </summary>
    public static int TutupProsesTambahan(int pidSendiri)
    {
        var dibunuh = 0;
        foreach (var p in SemuaProses())
        {
            try
            {
                if (p.Id == pidSendiri)
                {
                    continue;
                }
                if (!MasihPunyaJendela(p.Id))
                {
                    continue;
                }
                p.Kill();
                dibunuh++;
            }
            catch { }
            finally
            {
                try { p.Dispose(); } catch { }
            }
        }
        return dibunuh;
    }

    /// <summary>Proses PCB_Client yang TIDAK punya jendela aktif (zombi).</summary>
    public static int TutupProsesHantu()
    {
        // Only processes without any real window are killed; each Process is disposed in finally.
        Process[] daftar;
        try { daftar = Process.GetProcessesByName(NamaProses); }
        catch { return 0; }
        var dibunuh = 0;
        foreach (var p in daftar)
        {
            try
            {
                if (MasihPunyaJendela(p.Id))
                {
                    continue;
                }
                p.Kill();
                dibunuh++;
            }
            catch { }
            finally
            {
                try { p.Dispose(); } catch { }
            }
        }
        return dibunuh;
    }


    /// <summary>
    /// Kembalikan jendela ke induk aslinya, gaya asli (ditambah popup),
    /// serta posisi dan ukuran aslinya, lalu tampilkan kembali.
    /// </summary>
    private void Lepaskan(IntPtr h)
    {
        // The saved parent and rectangle are used as recorded. When there was no original parent,
        // the rectangle is in screen coordinates, and each side is held to at least 200 px.
        if (h == IntPtr.Zero || !IsWindow(h))
        {
            return;
        }
        SetParent(h, _indukAsli == IntPtr.Zero ? IntPtr.Zero : _indukAsli);
        // The popup bit is added on top of the original style, so the child bit set by Tanam is
        // overwritten by the original value.
        SetGaya(h, GwlStyle, (IntPtr)(_gayaAsli.ToInt64() | WsPopup));
        var lebar = Math.Max(200, _rectAsli.Right - _rectAsli.Left);
        var tinggi = Math.Max(200, _rectAsli.Bottom - _rectAsli.Top);
        SetWindowPos(h, IntPtr.Zero, _rectAsli.Left, _rectAsli.Top, lebar, tinggi, SwpNoZOrder | SwpFrameChanged);
        // SW_RESTORE membawa kembali top-level yang pernah di-minimize.
        ShowWindow(h, SwRestore);
    }

    private static void Sembunyikan(IntPtr h)
    {
        if (h == IntPtr.Zero || !IsWindow(h))
        {
            return;
        }
        // Hiding keeps the process and window alive; ShowWindow can show the window again later.
        try { ShowWindow(h, SwHide); } catch { }
    }

    /// <summary>Membuang isi panel tampilan tanpa mematikan client.</summary>
    public void SembunyikanJendela() => Sembunyikan(Handle);

    /// <summary>Atur posisi aktual jendela Windows client.</summary>
    public void Atur(int x, int y, int lebar, int tinggi)
    {
        if (!Siap)
        {
            return;
        }
        // Each side is held to at least 80 px. Embedded windows are positioned relative to the
        // parent's client area, and top-level windows relative to the screen.
        SetWindowPos(Handle, IntPtr.Zero, x, y, Math.Max(80, lebar), Math.Max(80, tinggi), SwpNoZOrder | SwpFrameChanged);
    }


    /// <summary>
    /// Tutup client seperti pengguna: minta Windows menutup jendela utamanya,
    /// beri jeda agar ia menjalankan penutupan normalnya sendiri, lalu paksa
    /// mematikan prosesnya bila masih hidup.
    /// </summary>
    public async Task<bool> TutupAsync()
    {
        // Posts a close request, polls 25 times at 100 ms (2.5 s), then kills the process. It
        // always returns true, and an error reading HasExited is treated as already closed.
        var target = Handle;
        if (target != IntPtr.Zero && IsWindow(target))
        {
            try { PostMessage(target, WmClose, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
        for (var i = 0; i < 25; i++)
        {
            await Task.Delay(100);
            try { if (Proses == null || Proses.HasExited) { return true; } }
            catch { return true; }
        }
        TutupPaksa();
        return true;
    }

    public void TutupPaksa()
    {
        try { Proses?.Kill(); } catch { }
        // Kill failures are swallowed, so Tertanam is cleared even when the process survives.
        Tertanam = false;
    }

    // ---------------------- Umpan -----------------------------

    /// <summary>
    /// Tangkap jendela client yang sudah berukuran benar.
    /// PrintWindow; BitBlt dari layar sebagai cadangan bila capture kosong.
    /// </summary>
    public static Bitmap? Tangkap(IntPtr hwnd, int maksLebar = MaksLebarCermin)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return null;
        }
        if (!GetWindowRect(hwnd, out var r))
        {
            return null;
        }
        int lebar = r.Right - r.Left, tinggi = r.Bottom - r.Top;
        // Windows under 40 px on a side, dead or unreadable ones, are never captured.
        if (lebar < 40 || tinggi < 40)
        {
            return null;
        }
        var bmp = new Bitmap(lebar, tinggi);
        // Embedded windows are copied from the screen and are refused when hidden or covered,
        // because a screen copy would show whatever lies on top.
        var tertanam = GetParent(hwnd) != IntPtr.Zero;
        if (tertanam && !IsWindowVisible(hwnd))
        {
            bmp.Dispose();
            return null;
        }
        if (tertanam && TerTutupi(hwnd))
        {
            bmp.Dispose();
            return null;
        }
        var ditutupi = false;
        using (var g = Graphics.FromImage(bmp))
        {
            var hdc = g.GetHdc();
            try
            {
                if (tertanam)
                {
                    SalinDariLayar(hdc, r);
                }
                else if (!PrintWindow(hwnd, hdc, 2))
                {
                    ditutupi = TerTutupi(hwnd);
                    if (!ditutupi)
                    {
                        SalinDariLayar(hdc, r);
                    }
                }
            }
            finally { g.ReleaseHdc(hdc); }
        }
        if (ditutupi)
        {
            bmp.Dispose();
            return null;
        }
        // A uniform PrintWindow result is replaced by a screen copy, unless the window is covered.
        if (!tertanam && Seragam(bmp))
        {
            if (TerTutupi(hwnd))
            {
                bmp.Dispose();
                return null;
            }
            using var g2 = Graphics.FromImage(bmp);
            var hdc2 = g2.GetHdc();
            try { SalinDariLayar(hdc2, r); }
            finally { g2.ReleaseHdc(hdc2); }
        }
        // A maksLebar of zero or below means no width limit.
        return Perkecil(bmp, maksLebar > 0 ? maksLebar : int.MaxValue);
    }

    private static void SalinDariLayar(IntPtr hdc, RECT r)
    {
        var hdcLayar = GetDC(IntPtr.Zero);
        // Copies the screen area at the window's position and size, so the result is whatever is
        // visible there.
        try { BitBlt(hdc, 0, 0, r.Right - r.Left, r.Bottom - r.Top, hdcLayar, r.Left, r.Top, 0x00CC0020); }
        finally { ReleaseDC(IntPtr.Zero, hdcLayar); }
    }

    private static Bitmap Perkecil(Bitmap src, int maksLebar)
    {
        if (src.Width <= maksLebar)
        {
            return src;
        }
        // Keeps the aspect ratio: 1920×1080 with a limit of 1280 gives 1080 × 1280 / 1920 = 720,
        // so 1280×720.
        var tinggi = (int)Math.Round(src.Height * (double)maksLebar / src.Width);
        var dst = new Bitmap(maksLebar, Math.Max(1, tinggi));
        using (var g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, new Rectangle(0, 0, dst.Width, dst.Height));
        }
        // The source is disposed here, so callers must only use the returned bitmap.
        src.Dispose();
        return dst;
    }

    /// <summary>
    /// True bila bitmap seragam warna (sampel 8×8 titik).
    /// </summary>
    public static bool Seragam(Bitmap bmp)
    {
        try
        {
            var pertama = bmp.GetPixel(0, 0).ToArgb();
            // The step is max(1, size/8). A width of 1280 samples x = 0, 160, …, 1120 (8 columns);
            // a width of 100 steps by 12 and samples 9 columns.
            for (var y = 0; y < bmp.Height; y += Math.Max(1, bmp.Height / 8))
            {
                for (var x = 0; x < bmp.Width; x += Math.Max(1, bmp.Width / 8))
                {
                    if (bmp.GetPixel(x, y).ToArgb() != pertama)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        catch { return false; }
    }
    private static IntPtr AmbilGaya(IntPtr h)
    {
        // IntPtr.Size is 8 in a 64-bit process, which selects the Ptr entry point.
        return IntPtr.Size == 8
            ? GetWindowLongPtr64(h, GwlStyle)
            : GetWindowLong32(h, GwlStyle);
    }

    private static void SetGaya(IntPtr h, int idx, IntPtr val)
    {
        if (IntPtr.Size == 8)
        {
            SetWindowLongPtr64(h, idx, val);
        }
        else
        {
            SetWindowLong32(h, idx, val);
        }
    }

    public void Dispose()
    {
        // The window is restored before the Process object is disposed; the client process itself
        // keeps running.
        Lepas();
        try { Proses?.Dispose(); } catch { }
    }




}
