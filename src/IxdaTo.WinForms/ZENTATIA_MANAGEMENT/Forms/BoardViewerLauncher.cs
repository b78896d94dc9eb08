/*
 * Finds a board-viewer executable, starts it on a CAD file, and lays its top-level window over a
 * WinForms host control, then reads and drives the viewer's part selection through Win32 messages,
 * with UI Automation (FlaUI) as a fallback. FindExe tries the bundled folder, a fixed install
 * path, the saved JSON setting, a list of candidate paths and then a recursive search, and saves
 * whichever one it finds. A caller usually runs Start, then WaitForMainWindow, then Embed, and
 * calls Fit when the host resizes and HideOverlay, ShowRestored or Detach when visibility changes.
 * Reading prefers the viewer's combo boxes and falls back to ranking designator-like text, while
 * TrySearch selects a part through combo messages, then UI Automation, then simulated keystrokes.
 * The static OwnedDock flag is the only shared mutable state: Embed sets it and Detach clears it.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>Launcher + embed BoardViewer / OpenBoardView (jendela Win32 yang di-own form host).</summary>
internal static class BoardViewerLauncher
{
    /// <summary>
    /// Fixed install folder and exe path. FindExe checks them before the saved setting, and
    /// PromptPickExe uses the folder as its start directory.
    /// </summary>
    const string KnownInstallDir = @"F:\BOARDVIEW LAPTOP\BoardViewer 2.1.0.8";
    const string KnownExe = @"F:\BOARDVIEW LAPTOP\BoardViewer 2.1.0.8\BoardViewer.exe";
    /// <summary>
    /// Lowercase extensions with a leading dot, compared against the lowercased result of
    /// Path.GetExtension. IsFilePathTitle also searches for them as plain substrings of window
    /// text.
    /// </summary>
    static readonly string[] CadExt = { ".brd", ".cad", ".bdv", ".fz", ".fvx", ".fvb", ".bvr", ".bv", ".asc", ".pcb", ".cae", ".xzz", ".tvw", ".cst", ".gr", ".bd2", ".brd2" };
    /// <summary>
    /// File names matched case-insensitively during the recursive search, and probed inside each
    /// candidate directory.
    /// </summary>
    static readonly string[] ExeNames = { "BoardViewer.exe", "openboardview.exe", "OpenBoardView.exe", "FlexBV.exe" };
    /// <summary>
    /// Case-insensitive property matching lets the stored ExePath key load whatever its casing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    static readonly string SettingsPath = Path.Combine(AppDataPaths.Root, "ZentaTia",
        "MANAJEMEN SERVIS", "board-viewer.json");

    /// <summary>
    /// Word-bounded token of one to three letters, one to four digits and up to two letters. For
    /// example, "Selected pu4501a" yields "pu4501a", which ExtractDesignator uppercases to PU4501A.
    /// </summary>
    static readonly Regex DesignatorRx = new(
        @"\b([A-Za-z]{1,3}\d{1,4}[A-Za-z]{0,2})\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored, uppercase-only form of the same shape. It is tested against designators that have
    /// already been uppercased.
    /// </summary>
    static readonly Regex GoodPartRx = new(
        @"^[A-Z]{1,3}\d{1,4}[A-Z]{0,2}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// N followed by at least four digits, such as N1234. RankDesignator checks this first, so
    /// these tokens rank last even though they also fit GoodPartRx.
    /// </summary>
    static readonly Regex NetIdRx = new(
        @"^N\d{4,}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// V plus up to three letters and up to three digits, such as VCC3 or V5. These are checked
    /// before GoodPartRx, so they rank 20 instead of 1.
    /// </summary>
    static readonly Regex PowerNetRx = new(
        @"^V[A-Z]{0,3}\d{0,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// GetWindowLongPtr indexes. On a top-level window, GwlHwndParent sets the owner, not the
    /// parent.
    /// </summary>
    const int GwlStyle = -16, GwlExStyle = -20, GwlHwndParent = -8;
    /// <summary>
    /// Style bits that Embed removes or adds to turn the viewer frame into a borderless popup.
    /// </summary>
    const int WsCaption = 0x00C00000, WsSysMenu = 0x00080000, WsThickFrame = 0x00040000,
        WsMinimizeBox = 0x00020000, WsMaximizeBox = 0x00010000, WsMaximize = 0x01000000,
        WsChild = 0x40000000, WsVisible = 0x10000000, WsClipSiblings = 0x04000000,
        WsClipChildren = 0x02000000, WsPopup = unchecked((int)0x80000000);
    const int WsExAppWindow = 0x00040000, WsExDlgModalFrame = 0x00000001, WsExControlParent = 0x00010000;
    /// <summary>
    /// ShowWindow commands used by Embed, HideOverlay, SetVisible, ShowRestored and TrySearch.
    /// </summary>
    const int SwRestore = 9, SwShowNormal = 1, SwShow = 5, SwHide = 0;
    /// <summary>
    /// SetWindowPos flags. SwpFrameChanged makes Windows apply style bits changed with
    /// SetWindowLongPtr.
    /// </summary>
    const uint SwpNoCopyBits = 0x0100, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010,
        SwpShowWindow = 0x0040, SwpHideWindow = 0x0080, SwpFrameChanged = 0x0020;

    /// <summary>
    /// Z-order handles for SetWindowPos. Fit uses the top position, and HideOverlay sends the
    /// window to the bottom.
    /// </summary>
    static readonly IntPtr HwndTop = IntPtr.Zero;
    static readonly IntPtr HwndBottom = new(1);
    /// <summary>
    /// GW_OWNER query. FindLargestWindow uses it to skip owned windows such as dialogs.
    /// </summary>
    const uint GwOwner = 4;
    const uint GaRoot = 2;
    /// <summary>
    /// Combo box messages. Item indexes are zero-based, and a negative reply means no selection or
    /// no match.
    /// </summary>
    const int CbGetCount = 0x146, CbGetLbText = 0x148, CbGetCurSel = 0x147,
        CbFindString = 0x14C, CbFindStringExact = 0x158,
        CbSetCurSel = 0x14E, CbShowDropDown = 0x14F;
    const int WmCommand = 0x0111;
    /// <summary>
    /// Notification codes that TrySelectComboItem packs into the high word of a WM_COMMAND wParam.
    /// </summary>
    const int CbnSelChange = 1, CbnSelEndOk = 9;
    const int BmClick = 0x00F5;
    /// <summary>
    /// Set by Embed and cleared by Detach. While true, IsEmbedded accepts an unparented window that
    /// sits over the host.
    /// </summary>
    static bool OwnedDock;

    #region Win32

    /// <summary>
    /// Enumeration callback. Returning true continues the walk and returning false stops it.
    /// </summary>
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
    [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
    [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr hWnd);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr SendMessagePtr(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    static extern int SendMessageStr(IntPtr hWnd, int msg, int wParam, string lParam);
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    static extern int SendMessageSb(IntPtr hWnd, int msg, int wParam, StringBuilder lParam);

    /// <summary>
    /// A null path becomes an empty extension and returns false. "Board.BRD" lowercases to ".brd"
    /// and returns true.
    /// </summary>
    public static bool IsCadFile(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return CadExt.Contains(ext);
    }

    /// <summary>
    /// Dialog filter as description|patterns pairs: CAD formats, PDF, images, and all files.
    /// </summary>
    public static string CadOpenFilter =>
        "Boardview CAD|*.brd;*.cad;*.bdv;*.fz;*.fvx;*.fvb;*.bvr;*.bv;*.asc;*.pcb;*.cae;*.xzz;*.tvw|PDF|*.pdf|Gambar|*.jpg;*.jpeg;*.png;*.webp;*.bmp|Semua|*.*";

    #endregion

    #region Exe discovery

    /// <summary>
    /// Returns the stored path only if it still exists on disk. A missing file, bad JSON or blank
    /// value all give null.
    /// </summary>
    public static string? SavedExePath()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return null;
            var s = File.ReadAllText(SettingsPath);
            var path = JsonSerializer.Deserialize<Settings>(s, JsonOpt)?.ExePath?.Trim();
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Write errors are swallowed, so a caller still gets its path even when the setting cannot be
    /// saved.
    /// </summary>
    public static void SaveExePath(string exe)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(new Settings { ExePath = exe }, JsonOpt));
        }
        catch { }
    }

    /// <summary>
    /// Returns the first application directory that has a BoardViewer subfolder containing
    /// BoardViewer.exe.
    /// </summary>
    public static string? BundledExePath()
    {
        foreach (var baseDir in AppDirs())
        {
            var exe = Path.Combine(baseDir, "BoardViewer", "BoardViewer.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    /// <summary>
    /// The bundled copy and the fixed install path are checked before the saved setting, so an exe
    /// picked by hand is replaced whenever either of them exists. Each hit except the saved one is
    /// written back through SaveExePath.
    /// </summary>
    public static string? FindExe()
    {
        var bundled = BundledExePath();
        if (bundled != null)
        {
            SaveExePath(bundled);
            return bundled;
        }

        if (File.Exists(KnownExe))
        {
            SaveExePath(KnownExe);
            return KnownExe;
        }

        var saved = SavedExePath();
        if (saved != null) return saved;

        foreach (var c in CandidateExes()) if (File.Exists(c)) { SaveExePath(c); return c; }

        foreach (var root in SearchRoots())
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                // Lazy enumeration stops at the first matching name. An access error anywhere
                // under a root abandons that root, and the loop moves on to the next one.
                var found = Directory.EnumerateFiles(root, "*.exe", SearchOption.AllDirectories)
                    .Where(f =>
                    {
                        var n = Path.GetFileName(f);
                        return ExeNames.Any(e =>
                            string.Equals(e, n, StringComparison.OrdinalIgnoreCase));
                    })
                    .Take(1)
                    .FirstOrDefault();
                if (found != null) { SaveExePath(found); return found; }
            }
            catch { }
        }

        return null;
    }

    /// <summary>Dialog manual untuk memilih exe Board Viewer.</summary>
    public static string? PromptPickExe(IWin32Window owner)
    {
        // Start folder is the bundled viewer's folder, otherwise the fixed install folder if it
        // exists, otherwise Program Files.
        using var dlg = new OpenFileDialog
        {
            Title = "Pilih Board Viewer (BoardViewer.exe / OpenBoardView.exe)",
            Filter = "Board Viewer|BoardViewer.exe;openboardview.exe;OpenBoardView.exe;FlexBV.exe|Program (*.exe)|*.exe",
            CheckFileExists = true,
            InitialDirectory = Path.GetDirectoryName(BundledExePath())
                ?? (Directory.Exists(KnownInstallDir) ? KnownInstallDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
        };
        // Cancelling returns null and leaves the saved setting unchanged.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        SaveExePath(dlg.FileName);
        return dlg.FileName;
    }
    #endregion

    #region Launch + embed (seperti MpointFormCadImage)

    /// <summary>
    /// Returns null when the CAD file is missing. With a valid exe it starts that exe with the path
    /// quoted as its only argument. Otherwise it shell-opens the CAD file, so whatever program is
    /// associated with the extension runs, and Process.Start may then return null.
    /// </summary>
    public static Process? Start(string cadPath, string? exePath)
    {
            if (string.IsNullOrWhiteSpace(cadPath) || !File.Exists(cadPath)) return null;

            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
            {
                return Process.Start(new ProcessStartInfo(exePath)
                {
                    Arguments = $"\"{cadPath}\"",
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                });
            }

            return Process.Start(new ProcessStartInfo(cadPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(cadPath) ?? "" });
    }

    /// <summary>Tunggu window utama (bisa beberapa detik untuk .exe berat).</summary>
    public static IntPtr WaitForMainWindow(Process proc, int timeoutMs = 15000)
    {
        // TickCount64 does not wrap, so the deadline comparison stays valid during long sessions.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            try
            {
                proc.Refresh();
                if (proc.HasExited) return IntPtr.Zero;
                // The window found by FindLargestWindow is preferred over MainWindowHandle.
                // Polling every 150 ms over the default 15000 ms makes roughly 100 attempts.
                var w = FindLargestWindow(proc.Id);
                if (w != IntPtr.Zero) return w;
                if (proc.MainWindowHandle != IntPtr.Zero) return proc.MainWindowHandle;
            }
            catch { return IntPtr.Zero; }
            Thread.Sleep(150);
        }

        // One last scan after the deadline, in case the window appeared during the final sleep.
        try { return FindLargestWindow(proc.Id); } catch { return IntPtr.Zero; }
    }

    /// <summary>Tampilkan di panel host — normal window yang di-own form host.</summary>
    public static void Embed(IntPtr hwnd, Control host, bool ownedByHostForm = true)
    {
        // Exits without action for a zero handle or a null host. Fit, called at the end, also
        // needs the host's handle.
        if (hwnd == IntPtr.Zero || host == null) return;

        // Reading Handle forces the handle to be created, so RectangleToScreen in Fit and
        // FindForm().Handle below have a real window to work with.
        if (!host.IsHandleCreated) _ = host.Handle;

        host.Visible = true;
        host.BringToFront();
        host.Update();

        // Restores first so that a minimized or maximized viewer returns to normal placement
        // before its style is changed.
        ShowWindow(hwnd, SwRestore);
        ShowWindow(hwnd, SwShowNormal);
        EnableWindow(hwnd, true);

        // Clears the child, caption, frame, min/max and maximized bits and sets the popup bits.
        // The viewer stays a borderless top-level window, and the size set by Fit is not
        // overridden by a maximized state.
        var st = GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
        st &= ~(long)WsChild & ~(long)WsCaption & ~(long)WsSysMenu & ~(long)WsThickFrame &
              ~(long)WsMinimizeBox & ~(long)WsMaximizeBox & ~(long)WsMaximize;
        st |= WsPopup | WsClipSiblings | WsClipChildren | WsVisible;
        SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)st);

        var ex = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        // WS_EX_APPWINDOW is removed so an owned viewer has no taskbar button of its own. It is
        // added back when the viewer is not owned.
        ex &= ~(long)WsExDlgModalFrame & ~(long)WsExAppWindow;
        if (!ownedByHostForm) ex |= WsExAppWindow;
        SetWindowLongPtr(hwnd, GwlExStyle, (IntPtr)ex);

        if (ownedByHostForm)
        {
            // Setting the owner keeps the viewer above the host form in z-order and hides it when
            // the form is minimized.
            var hostForm = host.FindForm();
            if (hostForm != null)
                SetWindowLongPtr(hwnd, GwlHwndParent, hostForm.Handle);
            OwnedDock = true;
        }
        else
        {
            // Clearing the owner lets the viewer move independently of the host form.
            try { SetWindowLongPtr(hwnd, GwlHwndParent, IntPtr.Zero); } catch { }
            OwnedDock = true;
        }

        Fit(hwnd, host, activate: true);
        ShowWindow(hwnd, SwShow);
    }

    /// <summary>
    /// Positions in screen coordinates because the viewer is a top-level popup, not a child. A host
    /// smaller than 40 px either way is skipped, so a 600x30 host leaves the viewer where it is.
    /// </summary>
    public static void Fit(IntPtr hwnd, Control host, bool activate = false)
    {
        if (hwnd == IntPtr.Zero || host == null || !host.IsHandleCreated) return;

        var r = host.RectangleToScreen(host.ClientRectangle);
        if (r.Width < 40 || r.Height < 40) return;

        var flags = SwpShowWindow | SwpFrameChanged | SwpNoCopyBits;
        if (!activate) flags |= SwpNoActivate;
        // HwndTop with SwpFrameChanged brings the viewer to the front and applies the style
        // changes made by Embed.
        SetWindowPos(hwnd, HwndTop, r.X, r.Y, r.Width, r.Height, flags);
    }

    /// <summary>Pause view viewer tanpa menutup CAD (saat ganti tab / minimize).</summary>
    public static void HideOverlay(IntPtr hwnd)
    {
        // Hides the window and parks it off-screen at 8x8 at the bottom of the z-order while the
        // process keeps running. Fit or ShowRestored brings it back.
        if (hwnd == IntPtr.Zero) return;
        try { ShowWindow(hwnd, SwHide); } catch { }
        try { SetWindowPos(hwnd, HwndBottom, -32000, -32000, 8, 8, SwpHideWindow | SwpNoActivate | SwpNoCopyBits | SwpFrameChanged); } catch { }
    }

    /// <summary>
    /// True when the viewer is a real child of the host. Otherwise, only while OwnedDock is set, it
    /// is true when the viewer's top-left corner is within 80 px of the host's and the viewer is
    /// larger than 80x80. For example, a host at (100,200) and a window at (130,250)-(900,700)
    /// gives offsets of 30 and 50 and a size of 770x450, so the result is true.
    /// </summary>
    public static bool IsEmbedded(IntPtr hwnd, Control host)
    {
        if (hwnd == IntPtr.Zero || host == null || !host.IsHandleCreated) return false;
        try
        {
            if (GetParent(hwnd) == host.Handle) return true;
            if (!OwnedDock) return false;
            var r = host.RectangleToScreen(host.ClientRectangle);
            if (!GetWindowRect(hwnd, out var wr)) return false;
            return Math.Abs(wr.Left - r.Left) < 80 && Math.Abs(wr.Top - r.Top) < 80 &&
                   wr.Right - wr.Left > 80 && wr.Bottom - wr.Top > 80;
        }
        catch { return false; }
    }

    /// <summary>
    /// Clears the owner and the parent and resets OwnedDock, so afterwards IsEmbedded relies only
    /// on GetParent.
    /// </summary>
    public static void Detach(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        OwnedDock = false;
        try { SetWindowLongPtr(hwnd, GwlHwndParent, IntPtr.Zero); } catch { }
        try { SetParent(hwnd, IntPtr.Zero); } catch { }
    }

    /// <summary>
    /// Unlike HideOverlay, this neither moves the window nor catches errors.
    /// </summary>
    public static void SetVisible(IntPtr hwnd, bool visible)
    {
        if (hwnd == IntPtr.Zero) return;
        ShowWindow(hwnd, visible ? SwShow : SwHide);
    }

    /// <summary>Pulihkan jendela persis seperti program asli (bukan fullscreen).</summary>
    public static void ShowRestored(IntPtr hwnd)
    {
        // Each step is wrapped separately so that a failure in one does not skip the next.
        if (hwnd == IntPtr.Zero) return;
        try { ShowWindow(hwnd, SwRestore); } catch { }
        try { ShowWindow(hwnd, SwShow); } catch { }
        try { EnableWindow(hwnd, true); } catch { }
    }

    #endregion

    #region Read Part selection

    /// <summary>
    /// Reads only the combo boxes. It returns the Parts text when it is not blank, otherwise the
    /// Nets text.
    /// </summary>
    public static string? TryReadSelection(IntPtr hwnd)
    {
        var (parts, nets, _) = TryReadBothCombos(hwnd);
        return string.IsNullOrWhiteSpace(parts) ? nets : parts;
    }

    /// <summary>
    /// Tries the combos first. If both are blank, it ranks designators taken from the window title,
    /// then from child window texts, then through UI Automation. Only the combo path can return a
    /// Nets value.
    /// </summary>
    public static (string? Parts, string? Nets) TryReadSelectionBoth(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return (null, null);

        var debugLines = new List<string>();

        try
        {
            var (parts, nets, comboDebug) = TryReadBothCombos(hwnd);
            debugLines.AddRange(comboDebug);
            if (!string.IsNullOrWhiteSpace(parts) || !string.IsNullOrWhiteSpace(nets))
            {
                debugLines.Add($"== result: Parts={parts ?? "(null)"} Nets={nets ?? "(null)"}");
                DumpDebugLog(debugLines);
                return (parts, nets);
            }
        }
        catch
        {
        }

        // A lower rank wins, and a tie keeps the earlier candidate, so the title beats child texts
        // of equal rank.
        string? best = null;
        int bestRank = int.MaxValue;
        var boardFileName = "";

        try
        {
            var title = WindowText(hwnd);
            debugLines.Add($"[title] {title}");
            if (!string.IsNullOrWhiteSpace(title))
            {
                // A title that looks like a file path supplies the board file name, which is then
                // excluded from child texts instead of being treated as a part.
                if (IsFilePathTitle(title))
                {
                    boardFileName = Path.GetFileNameWithoutExtension(title);
                    debugLines.Add($"[title] boardFileName={boardFileName}");
                }
                else
                {
                    var des = ExtractDesignator(title);
                    if (des != null)
                    {
                        best = des;
                        bestRank = RankDesignator(des, title);
                        debugLines.Add($"  → pick: {des} (rank {bestRank})");
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            // Checks every descendant window's text. The callback always returns true, so
            // enumeration runs to the end and the best rank across all texts is kept.
            EnumChildWindows(hwnd, (h, _) =>
            {
                var text = WindowText(h);
                if (string.IsNullOrWhiteSpace(text)) return true;

                debugLines.Add($"[child] {text}");
                if (IsFilePathTitle(text)) return true;
                if (boardFileName.Length > 0 && string.Equals(text, boardFileName, StringComparison.OrdinalIgnoreCase))
                {
                    debugLines.Add("  → skip (board filename)");
                    return true;
                }

                var des = ExtractDesignator(text);
                if (des == null) return true;

                var rank = RankDesignator(des, text);
                debugLines.Add($"  → cand: {des} (rank {rank}) from '{text}'");
                if (rank < bestRank) { bestRank = rank; best = des; }
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
        }

        // UI Automation runs only when neither the title nor any child produced a candidate,
        // because it is the slowest source.
        if (best == null)
        {
            try
            {
                var (flaBest, flaLines) = TryReadSelectionFlaUi(hwnd);
                best = flaBest;
                debugLines.AddRange(flaLines);
            }
            catch
            {
            }
        }

        debugLines.Add($"== result: {best ?? "(null)"}");
        DumpDebugLog(debugLines);

        return (best, null);
    }

    /// <summary>
    /// Returns only the Parts side of TryReadBothCombos and copies its debug lines into the
    /// caller's list.
    /// </summary>
    static string? TryReadPartsComboSelection(IntPtr hwnd, List<string> debug)
    {
        var (parts, _, comboDebug) = TryReadBothCombos(hwnd);
        debug.AddRange(comboDebug);
        if (!string.IsNullOrWhiteSpace(parts))
        {
            debug.Add($"[combo] return Parts: {parts}");
            return parts;
        }
        return null;
    }

    static string? TryReadNetsComboSelection(IntPtr hwnd, List<string> debug)
    {
        var (_, nets, comboDebug) = TryReadBothCombos(hwnd);
        debug.AddRange(comboDebug);
        if (!string.IsNullOrWhiteSpace(nets))
        {
            debug.Add($"[combo] return Nets: {nets}");
            return nets;
        }
        return null;
    }

    /// <summary>
    /// Collects every descendant whose class name contains ComboBox and orders them by screen left
    /// edge. The leftmost is read as Parts and the rightmost as Nets, and with a single combo Nets
    /// stays null.
    /// </summary>
    static (string? Parts, string? Nets, List<string> Debug) TryReadBothCombos(IntPtr hwnd)
    {
        var debug = new List<string>();
        var combos = new List<(IntPtr handle, int count, Rect rect)>();

        try
        {
            EnumChildWindows(hwnd, (h, _) =>
            {
                var cls = ClassName(h);
                if (cls.IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) < 0) return true;
                // CB_GETCOUNT. An error reply is negative, and GetSel treats that as empty.
                var count = SendMessagePtr(h, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
                GetWindowRect(h, out var r);
                debug.Add($"[combo] class={cls} count={count} pos=({r.Left},{r.Top})");
                combos.Add((h, count, r));
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
        }

        if (combos.Count == 0)
            return (null, null, debug);

        combos.Sort((a, b) => a.rect.Left.CompareTo(b.rect.Left));

        var leftCombo = combos[0];
        var rightCombo = combos.Count > 1 ? combos[^1] : leftCombo;

        // Reads the selected item's text through CB_GETCURSEL and CB_GETLBTEXT. It returns null
        // when there is no selection or the text is blank.
        string? GetSel(IntPtr handle, int count, string label)
        {
            if (handle == IntPtr.Zero || count <= 0) return null;
            var curSel = SendMessagePtr(handle, CbGetCurSel, IntPtr.Zero, IntPtr.Zero).ToInt32();
            debug.Add($"[combo:{label}] curSel={curSel} (count={count})");
            if (curSel < 0) return null;
            var sb = new StringBuilder(256);
            SendMessageSb(handle, CbGetLbText, curSel, sb);
            var t = sb.ToString().Trim();
            debug.Add($"[combo:{label}] item={t}");
            return t.Length > 0 ? t : null;
        }

        var parts = GetSel(leftCombo.handle, leftCombo.count, "Parts");
        var nets = rightCombo.handle != leftCombo.handle ? GetSel(rightCombo.handle, rightCombo.count, "Nets") : null;

        return (parts, nets, debug);
    }

    /// <summary>
    /// Looks for a UI Automation combo whose Name or AutomationId contains "Parts" and matches it
    /// to a Win32 combo whose top-left corner is within 20 px. It returns a zero handle when there
    /// is no match.
    /// </summary>
    static (IntPtr handle, List<string> debug) TryFindPartsComboFlaUi(IntPtr hwnd, List<(IntPtr handle, int count, Rect rect)> combos, List<string> debug)
    {
        using var auto = new FlaUI.UIA3.UIA3Automation();
        var root = auto.FromHandle(hwnd);
        if (root == null) return (IntPtr.Zero, new List<string>());

        var cf = root.ConditionFactory;
        var flaLines = new List<string>();

        try
        {
            foreach (var el in root.FindAllDescendants(cf.ByControlType(FlaUI.Core.Definitions.ControlType.ComboBox)))
            {
                var name = (el.Name ?? "").Trim();
                var aid = (el.AutomationId ?? "").Trim();
                flaLines.Add($"[flaui-combo] name='{name}' autoId='{aid}'");

                if (name.IndexOf("Parts", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    aid.IndexOf("Parts", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        var rect = el.BoundingRectangle;
                        flaLines.Add($"[flaui-combo] rect={rect.X},{rect.Y},{rect.Width},{rect.Height}");

                        foreach (var (h, _, r) in combos)
                        {
                            if (Math.Abs(r.Left - rect.X) < 20 && Math.Abs(r.Top - rect.Y) < 20)
                            {
                                flaLines.Add($"[flaui-combo] → matched Win32 handle: {h}");
                                return (h, flaLines);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        return (IntPtr.Zero, flaLines);
    }

    /// <summary>
    /// Writes only when the flag file exists in the temp folder. Each call overwrites the log, so
    /// only the latest poll is kept.
    /// </summary>
    static void DumpDebugLog(List<string> lines)
    {
        try
        {
            var flagPath = Path.Combine(Path.GetTempPath(), "atlas-boardview-debug.flag");
            if (!File.Exists(flagPath)) return;
            var logPath = Path.Combine(Path.GetTempPath(), "atlas-boardview-poll.log");
            File.WriteAllText(logPath,
                DateTime.Now.ToString("HH:mm:ss.fff") + "\r\n" + string.Join("\r\n", lines) + "\r\n\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Any CAD extension substring, backslash or colon counts as a path, so a text such as "Part:
    /// U12" is treated as a path too.
    /// </summary>
    static bool IsFilePathTitle(string title)
    {
        var u = title.ToLowerInvariant();
        foreach (var ext in CadExt)
            if (u.Contains(ext)) return true;
        if (title.Contains('\\') || title.Contains(':')) return true;
        return false;
    }

    /// <summary>
    /// Checks control types in the listed order. For each element the text is the Name, otherwise
    /// the HelpText, otherwise the value read as a text box, and the lowest-ranked designator found
    /// is kept.
    /// </summary>
    static (string? Best, List<string> Debug) TryReadSelectionFlaUi(IntPtr hwnd)
    {
        var debug = new List<string>();
        using var auto = new FlaUI.UIA3.UIA3Automation();
        var root = auto.FromHandle(hwnd);
        if (root == null) return (null, debug);

        string? best = null;
        int bestRank = int.MaxValue;
        var cf = root.ConditionFactory;

        var types = new[]
        {
            FlaUI.Core.Definitions.ControlType.Text,
            FlaUI.Core.Definitions.ControlType.Edit,
            FlaUI.Core.Definitions.ControlType.StatusBar,
            FlaUI.Core.Definitions.ControlType.Button,
            FlaUI.Core.Definitions.ControlType.MenuItem,
            FlaUI.Core.Definitions.ControlType.ListItem,
        };

        foreach (var ct in types)
        {
            try
            {
                foreach (var el in root.FindAllDescendants(cf.ByControlType(ct)))
                {
                    var text = (el.Name ?? "").Trim();
                    if (text.Length == 0) text = (el.HelpText ?? "").Trim();
                    if (text.Length == 0)
                    {
                        try { text = (el.AsTextBox()?.Text ?? "").Trim(); }
                        catch { }
                    }
                    if (text.Length == 0) continue;

                    debug.Add($"[flaui:{ct}] {text}");

                    var des = ExtractDesignator(text);
                    if (des == null) continue;

                    var rank = RankDesignator(des, text);
                    debug.Add($"  → cand: {des} (rank {rank}) from '{text}'");
                    if (rank < bestRank) { bestRank = rank; best = des; }
                }
            }
            catch { }
        }

        return (best, debug);
    }

    static string ClassName(IntPtr h)
    {
        var sb = new StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// Reads at most 511 characters of window text, trimmed.
    /// </summary>
    static string WindowText(IntPtr h)
    {
        var sb = new StringBuilder(512);
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Public entry to the same extraction used internally, so callers normalize typed input the
    /// same way.
    /// </summary>
    public static string? NormalizePart(string? text) => ExtractDesignator(text);

    /// <summary>
    /// Rejects texts shorter than two characters, bare menu labels and anything containing
    /// "Device". Text longer than 48 characters takes the last match and shorter text takes the
    /// first, so "R12 10K 0402" gives R12.
    /// </summary>
    static string? ExtractDesignator(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length < 2) return null;
        if (SkipLabel(t)) return null;
        if (t.IndexOf("Device", StringComparison.OrdinalIgnoreCase) >= 0) return null;

        if (t.Length > 48)
        {
            var matches = DesignatorRx.Matches(t);
            if (matches.Count == 0) return null;
            return matches[^1].Groups[1].Value.ToUpperInvariant();
        }

        var m = DesignatorRx.Match(t);
        if (!m.Success) return null;
        return m.Groups[1].Value.ToUpperInvariant();
    }

    /// <summary>
    /// Lower is better. For example, PU4501A ranks 1, VCC3 ranks 20 and N1234 ranks 30. The order
    /// of the checks matters because N1234 also fits GoodPartRx.
    /// </summary>
    static int RankDesignator(string part, string source)
    {
        if (NetIdRx.IsMatch(part)) return 30;
        if (PowerNetRx.IsMatch(part)) return 20;
        if (GoodPartRx.IsMatch(part)) return 1;
        return 10;
    }

    /// <summary>
    /// Whole-string, case-insensitive matches of labels that would otherwise look like plain text,
    /// not designators.
    /// </summary>
    static bool SkipLabel(string t) =>
        t.Equals("File", StringComparison.OrdinalIgnoreCase)
        || t.Equals("View", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Options", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Help", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Top", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Bottom", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Part", StringComparison.OrdinalIgnoreCase)
        || t.Equals("Device", StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Search / highlight part (via Parts combo)

    /// <summary>
    /// Returns false for a blank query. Without a handle, it uses the main window of the first
    /// running process with one of the listed names.
    /// </summary>
    public static bool TrySearch(IntPtr hwnd, string query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return false;

        var target = hwnd;
        if (target == IntPtr.Zero)
        {
            try
            {
                foreach (var name in new[] { "BoardViewer", "openboardview", "OpenBoardView", "FlexBV" })
                {
                    var p = Process.GetProcessesByName(name).FirstOrDefault();
                    if (p?.MainWindowHandle is { } mw && mw != IntPtr.Zero) { target = mw; break; }
                }
            }
            catch { }
        }

        if (target == IntPtr.Zero) return false;

        try
        {
            // Climbs to the root window, since the given handle may be a child control.
            var root = GetAncestor(target, GaRoot);
            if (root == IntPtr.Zero) root = target;

            ShowWindow(root, SwRestore);
            SetForegroundWindow(root);

            // Sends BM_CLICK to the first visible non-static control titled "Part" before trying
            // to select anything.
            ClickNamedControl(root, "Part");
            if (SelectPartInCombos(root, q))
                return true;

            if (SelectPartWithFlaUi(root, q))
                return true;

            // Last resort. It returns true as soon as any combo receives the keystrokes, without
            // confirming a selection.
            return TypeIntoPartsCombo(root, q);
        }
        catch { return false; }
    }

    /// <summary>
    /// Stops after the first click. Static labels with the same text are skipped.
    /// </summary>
    static void ClickNamedControl(IntPtr root, string name)
    {
        EnumChildWindows(root, (h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            if (!WindowText(h).Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            var cls = ClassName(h);
            if (cls.IndexOf("Static", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            SendMessagePtr(h, BmClick, IntPtr.Zero, IntPtr.Zero);
            return false;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// Tries each combo in enumeration order and stops at the first one that accepts the query.
    /// </summary>
    static bool SelectPartInCombos(IntPtr root, string q)
    {
        var combos = new List<IntPtr>();
        EnumChildWindows(root, (h, _) =>
        {
            if (ClassName(h).IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) >= 0)
                combos.Add(h);
            return true;
        }, IntPtr.Zero);

        foreach (var combo in combos)
        {
            if (TrySelectComboItem(combo, q))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Opens the dropdown and waits 40 ms, then makes three passes: an exact or designator match, a
    /// prefix match with a digit guard, and finally the Win32 search messages.
    /// </summary>
    static bool TrySelectComboItem(IntPtr combo, string q)
    {
        SendMessagePtr(combo, CbShowDropDown, (IntPtr)1, IntPtr.Zero);
        Thread.Sleep(40);

        var n = SendMessagePtr(combo, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32();

        // Pass 1: exact match on the full item string or the extracted designator.
        var exactIdx = -1;
        // At most 20000 items are scanned per pass.
        for (var i = 0; i < n && i < 20000; i++)
        {
            var sb = new StringBuilder(256);
            SendMessageSb(combo, CbGetLbText, i, sb);
            var t = sb.ToString().Trim();
            if (t.Length == 0) continue;
            if (string.Equals(t, q, StringComparison.OrdinalIgnoreCase)) { exactIdx = i; break; }
            var des = ExtractDesignator(t);
            if (des != null && string.Equals(des, q, StringComparison.OrdinalIgnoreCase)) { exactIdx = i; break; }
        }

        // Pass 2: prefix match. `TL540` must NOT match `TL5400` or `TL5400-B`, so
        // reject any match that is followed directly by another digit.
        var idx = exactIdx;
        if (idx < 0)
        {
            for (var i = 0; i < n && i < 20000; i++)
            {
                var sb = new StringBuilder(256);
                SendMessageSb(combo, CbGetLbText, i, sb);
                var t = sb.ToString().Trim();
                if (t.Length == 0) continue;
                if (!t.StartsWith(q, StringComparison.OrdinalIgnoreCase)) continue;
                // For the query "TL540", the item "TL540-A" is accepted because "-" follows the
                // prefix, while "TL5400" is rejected.
                if (t.Length == q.Length || !char.IsDigit(t[q.Length])) { idx = i; break; }
            }
        }

        // Pass 3: Win32 CB_FINDSTRING as a last resort.
        if (idx < 0)
        {
            // Index -1 tells CB_FINDSTRINGEXACT to search the whole list from the start, ignoring
            // case.
            idx = SendMessageStr(combo, CbFindStringExact, -1, q);
            if (idx < 0)
            {
                idx = SendMessageStr(combo, CbFindString, -1, q);
                if (idx >= 0)
                {
                    var sb = new StringBuilder(256);
                    SendMessageSb(combo, CbGetLbText, idx, sb);
                    var t = sb.ToString().Trim();
                    // Applies the same guard against a following digit to the prefix hit from
                    // CB_FINDSTRING.
                    if (t.Length > q.Length && char.IsDigit(t[q.Length])) idx = -1;
                }
            }
        }

        if (idx < 0)
        {
            SendMessagePtr(combo, CbShowDropDown, IntPtr.Zero, IntPtr.Zero);
            return false;
        }

        // CB_SETCURSEL does not notify the parent, so the selection change and end notifications
        // are sent by hand below.
        SendMessagePtr(combo, CbSetCurSel, (IntPtr)idx, IntPtr.Zero);

        var parent = GetParent(combo);
        // The wParam is built as (code << 16) | id. For a control ID of 1001, CbnSelChange gives
        // 65536 + 1001 = 66537.
        int ctrlId = GetDlgCtrlID(combo) & 0xFFFF;
        if (parent != IntPtr.Zero)
        {
            SendMessagePtr(parent, WmCommand, (IntPtr)((CbnSelChange << 16) | ctrlId), combo);
            SendMessagePtr(parent, WmCommand, (IntPtr)((CbnSelEndOk << 16) | ctrlId), combo);
        }

        SendMessagePtr(combo, CbShowDropDown, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    /// <summary>
    /// Accepts only exact item text or an exact designator match, with no prefix matching, and
    /// collapses each combo after checking it.
    /// </summary>
    static bool SelectPartWithFlaUi(IntPtr hwnd, string q)
    {
        try
        {
            using var auto = new FlaUI.UIA3.UIA3Automation();
            var root = auto.FromHandle(hwnd);
            if (root == null) return false;

            var cf = root.ConditionFactory;
            foreach (var el in root.FindAllDescendants(cf.ByControlType(FlaUI.Core.Definitions.ControlType.ComboBox)))
            {
                var combo = el.AsComboBox();
                if (combo == null) continue;
                try { combo.Expand(); } catch { }
                Thread.Sleep(30);
                foreach (var item in combo.Items)
                {
                    var t = (item.Text ?? "").Trim();
                    if (string.Equals(t, q, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ExtractDesignator(t), q, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Select();
                        try { combo.Collapse(); } catch { }
                        return true;
                    }
                }
                try { combo.Collapse(); } catch { }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Focuses the first combo found, selects its text with Ctrl+A, types the escaped query and
    /// presses Enter. The keys go to whichever window has focus at that moment.
    /// </summary>
    static bool TypeIntoPartsCombo(IntPtr root, string q)
    {
        var combo = IntPtr.Zero;
        EnumChildWindows(root, (h, _) =>
        {
            if (ClassName(h).IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) < 0) return true;
            combo = h;
            return false;
        }, IntPtr.Zero);
        if (combo == IntPtr.Zero) return false;

        SetForegroundWindow(root);
        SetFocus(combo);
        Thread.Sleep(60);
        SendKeys.SendWait("^a");
        SendKeys.SendWait(EscapeSendKeys(q));
        SendKeys.SendWait("{ENTER}");

        return true;
    }

    /// <summary>
    /// Wraps each SendKeys special character in braces. For example, "C1+" becomes "C1{+}".
    /// </summary>
    static string EscapeSendKeys(string s)
    {
        var special = new[] { '{', '}', '+', '^', '%', '~', '(', ')' };
        return string.Concat(s.Select(c => special.Contains(c) ? "{" + c + "}" : c.ToString()));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Collects the base, startup and process directories, skipping any that throw or are blank,
    /// and removes case-insensitive duplicates.
    /// </summary>
    static IEnumerable<string> AppDirs()
    {
        var list = new List<string>();
        if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory)) list.Add(AppContext.BaseDirectory);
        try { if (!string.IsNullOrWhiteSpace(Application.StartupPath)) list.Add(Application.StartupPath); } catch { }
        try
        {
            var p = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
        }
        catch { }
        return list.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Considers only visible, unowned top-level windows of the process. It returns the largest one
    /// whose title contains "Board Viewer", otherwise the largest overall, otherwise zero.
    /// </summary>
    static IntPtr FindLargestWindow(int pid)
    {
        IntPtr best = IntPtr.Zero;
        var bestArea = 0;
        IntPtr named = IntPtr.Zero;
        var namedArea = 0;
        var buf = new StringBuilder(512);

        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var wp);
            if ((int)wp != pid) return true;
            if (!IsWindowVisible(h)) return true;
            if (GetWindow(h, GwOwner) != IntPtr.Zero) return true;
            if (!GetWindowRect(h, out var r)) return true;
            // Negative widths or heights are clamped to zero, so an invalid rectangle never wins.
            var area = Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
            if (area > bestArea) { bestArea = area; best = h; }

            buf.Clear();
            GetWindowText(h, buf, buf.Capacity);
            var title = buf.ToString();
            if (title.IndexOf("Board Viewer", StringComparison.OrdinalIgnoreCase) >= 0 &&
                area > namedArea)
            {
                namedArea = area;
                named = h;
            }
            return true;
        }, IntPtr.Zero);

        return named != IntPtr.Zero ? named : best;
    }

    /// <summary>
    /// Lazy sequence, so FindExe stops probing at the first path that exists.
    /// </summary>
    static IEnumerable<string> CandidateExes()
    {
        var bundled = BundledExePath();
        if (bundled != null) yield return bundled;

        yield return KnownExe;
        foreach (var n in ExeNames)
            yield return Path.Combine(KnownInstallDir, n);

        var local = AppDataPaths.Root;
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        foreach (var dir in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "BoardViewer"),
                     @"F:\BOARDVIEW LAPTOP",
                     Path.Combine(local, "BoardViewer"),
                     Path.Combine(pf, "BoardViewer"),
                     Path.Combine(pf86, "BoardViewer"),
                     Path.Combine(pf, "OpenBoardView"),
                     Path.Combine(pf86, "OpenBoardView"),
                     Path.Combine(local, "Programs", "OpenBoardView"),
                     desk,
                 })
        foreach (var n in ExeNames)
            yield return Path.Combine(dir, n);
    }

    /// <summary>
    /// Roots for the recursive search. Missing ones are skipped by the caller.
    /// </summary>
    static IEnumerable<string> SearchRoots()
    {
        foreach (var baseDir in AppDirs())
            yield return Path.Combine(baseDir, "BoardViewer");

        yield return KnownInstallDir;
        yield return @"F:\BOARDVIEW LAPTOP";

        var local = AppDataPaths.Root;
        yield return Path.Combine(local, "BoardViewer");
        yield return Path.Combine(local, "Apps");
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
    }

    /// <summary>
    /// Shape of the JSON settings file. It holds only the chosen executable path.
    /// </summary>
    sealed class Settings
    {
        public string? ExePath { get; set; }
    }

    /// <summary>
    /// Sequential layout matching the Win32 RECT structure filled by GetWindowRect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    #endregion
}
