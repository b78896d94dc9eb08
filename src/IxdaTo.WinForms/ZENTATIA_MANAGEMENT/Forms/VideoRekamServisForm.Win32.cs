/*
 * Holds the form's constants, state fields and the user32, gdi32 and dwmapi imports used for
 * window capture, cursor drawing and DWM thumbnails, along with a small read-only surface that
 * lets other code inspect the recorder. The slot accessors walk slots 0 to MaxCam-1, pair each
 * enabled slot with its combo selection or a one-based fallback label, and hand out cloned preview
 * images. A static setter stores the latest PSU voltage and current, forcing small readings to
 * zero. Current exposes the live instance but hides one that has been disposed.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using OpenCvSharp;

namespace ZENTATIA_MANAGEMENT.Forms {
    /// <summary>Perekam Video di Teknisi &amp; Servis.</summary>
    public sealed partial class VideoRekamServisForm : Form {
        /// <summary>
        /// Upper bound for every slot loop and index check below, so valid slots are 0 to 3.
        /// </summary>
        private const int MaxCam = 4;
        /// <summary>
        /// All screen source codes are negative, so none can equal a camera slot index in
        /// 0..MaxCam-1.
        /// </summary>
        private const int ScreenUsbAnalyzer = -2;
        private const int ScreenWindow = -4;
        private const int ScreenProgram = -5;
        private const int ScreenPsu = -6;
        private const int ScreenMeter = -7;
        private const int ScreenAsisten = -8;
        private const int ScreenHasilUkur = -9;
        private const int ScreenInjeksi = -10;
        private const int ScreenThermalPane = -11;
        private const int CamW = 640;
        private const int CamH = 480;
        /// <summary>
        /// Backing field for Current; it can still hold a disposed form, which the getter filters
        /// out.
        /// </summary>
        private static VideoRekamServisForm? _current;
        private Bitmap? _quadPrevBmp;
        private bool _quadPrevWanted;
        private long _lastQuadPrevMs;
        private long _quadPrevStamp;
        private string _saveDir;
        private readonly string _generalDir;
        private readonly string _mediaPhase;
        private string _fileNameBase;
        private string _nota;
        private bool _notaSync;
        private string _merk;
        private string _tipe;
        private string _kerusakan;
        private int _encodeAntre;
        private bool _micSenyapDilaporkan;
        private RecordingAudioCapture? _audioCapture;
        private TableLayoutPanel? _tblQuad;
        private Panel? _pnlBottomBar;
        private Control? _pnlNotaPanel;
        private bool _susunGuard;
        private bool _daftarSumberSiap;
        private bool _rasioTerpasang;
        private long _tkTicks;
        private long _tkTotal;
        private long _tkGrab;
        private long _tkWrite;
        private long _tkQuad;
        private long _tkDue;
        private long _lastPreviewMs;
        private OpenCvSharp.Mat? _quadLastWritten;
        private int _quadFramesWritten;
        private Control? _alasanRow;
        private TableLayoutPanel? _notaRoot;
        private LocalServisRecord? _record;
        private FlowLayoutPanel? _analisaRowsHost;
        private bool _tanpaKameraFisik;
        private VideoWriter? _quadWriter;
        private bool _recording;
        private bool _recordPaused;
        private bool _biayaFormatting;
        private bool _liveLayoutReady;
        private bool _atlasLiveActive;
        private readonly string _defaultWhatsApp;
        private const int CameraSlotCount = 3;
        private const int RecordFps = 15;
        private static Thread? PwThread;
        /// <summary>
        /// CURSOR_SHOWING bit of CURSORINFO.flags; with no cursor visible there is nothing to draw.
        /// </summary>
        private const int CursorShowing = 0x00000001;
        /// <summary>
        /// DI_NORMAL, which draws both the image and the mask of the cursor icon.
        /// </summary>
        private const int DiNormal = 0x0003;
        /// <summary>
        /// SM_CXCURSOR and SM_CYCURSOR give the system cursor size to pass to DrawIconEx.
        /// </summary>
        private const int SmCxCursor = 13;
        private const int SmCyCursor = 14;
        /// <summary>
        /// DWM_TNP_* bits that tell DwmUpdateThumbnailProperties which fields of the properties
        /// struct to apply.
        /// </summary>
        private const int DwmTnpRectDest = 0x01;
        private const int DwmTnpOpacity = 0x04;
        private const int DwmTnpVisible = 0x08;
        private const int DwmTnpSrcClient = 0x10;
        private const string TeksCaptionWa = "KUNJUNGI WEBSITE KAMI, SERVISKITA.EXAMPLE, UNTUK MENDAPATKAN INFO TENTANG MANAJEMEN SERVIS YANG TERINTEGRASI DENGAN IXDATO SYSTEM";
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(nint hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
        [DllImport("user32.dll")]
        private static extern nint GetParent(nint hWnd);
        [DllImport("user32.dll")]
        private static extern nint WindowFromPoint(POINT p);
        [DllImport("user32.dll")]
        private static extern bool IsChild(nint hWndParent, nint hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);
        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(
            nint hdc, int x, int y, nint hIcon,
            int cx, int cy, int istepIfAniCur, nint hbrFlickerFreeDraw, int diFlags);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);
        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        private static extern bool ClientToScreen(nint hWnd, ref POINT lpPoint);
        /// <summary>
        /// GetIconInfo hands back mask and colour bitmap handles that the caller must free with
        /// this.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(nint hObject);
        /// <summary>
        /// A thumbnail handle from DwmRegisterThumbnail must be configured with
        /// DwmUpdateThumbnailProperties before it shows, and released with DwmUnregisterThumbnail.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmRegisterThumbnail(nint dest, nint src, out nint phThumbnailId);
        [DllImport("dwmapi.dll")]
        private static extern int DwmUpdateThumbnailProperties(nint hThumbnailId, ref DwmThumbnailProperties ptnProperties);
        [DllImport("dwmapi.dll")]
        private static extern int DwmUnregisterThumbnail(nint hThumbnailId);

        /// <summary>
        /// Skips disabled slots and labels each enabled one with its selected item; for example,
        /// slot 2 enabled with nothing selected yields (2, "SEL 3").
        /// </summary>
        public List<(int slotIndex, string name)> PresentActiveSlots() {
            List<(int slotIndex, string name)> result = new();
            for (int i = 0; i < MaxCam; i++) {
                if (!_camEnabled[i]) {
                    continue;
                }
                string name = _cmbCam[i].SelectedItem?.ToString() ?? $"SEL {i + 1}";
                result.Add((i, name));
            }
            return result;
        }

        /// <summary>
        /// Returns a clone so the caller owns and disposes its copy while the preview control keeps
        /// replacing its own image; gives null for an out-of-range slot or an empty preview.
        /// </summary>
        public Image? SnapshotPresent(int slot) {
            if (slot < 0 || slot >= MaxCam) {
                return null;
            }
            return _preview[slot].Image is Image image ? (Image)image.Clone() : null;
        }

        /// <summary>
        /// Null is turned into an empty string so callers never need a null check.
        /// </summary>
        public string PresentNota => _nota ?? "";

        public string PresentPhase => _mediaPhase ?? "";

        /// <summary>
        /// Uses the same one-based "SEL n" fallback as PresentActiveSlots, so names from both
        /// agree; an out-of-range slot gives "".
        /// </summary>
        public string PresentSlotName(int slot) {
            if (slot < 0 || slot >= MaxCam) {
                return "";
            }
            return _cmbCam[slot].SelectedItem?.ToString() ?? $"SEL {slot + 1}";
        }

        /// <summary>
        /// A NaN argument keeps the stored value, yet the timestamp is updated regardless.
        /// </summary>
        public static void SetPsuReading(double v, double i) {
            // Voltage under 0.25 is treated as zero.
            if (!double.IsNaN(v)) _psuV = v < 0.25 ? 0 : v;
            // Relies on the voltage just stored, so the order matters: with v = 0.1 and i = 1.5,
            // voltage becomes 0 and current is then forced to 0 as well; current under 0.02 is
            // also zeroed.
            if (!double.IsNaN(i)) _psuI = _psuV == 0 || i < 0.02 ? 0 : i;
            _psuAt = DateTime.Now;
        }

        /// <summary>
        /// Returns null both when no instance is set and when the stored form is already disposed.
        /// </summary>
        internal static VideoRekamServisForm? Current {
            get {
                // Reads the field once so the null and disposed checks test the same instance.
                VideoRekamServisForm? c = _current;
                if (c == null || c.IsDisposed) {
                    return null;
                }

                return _current;
            }
            // Only the form itself can register or clear the current instance.
            private set => _current = value;
        }
    }
}
