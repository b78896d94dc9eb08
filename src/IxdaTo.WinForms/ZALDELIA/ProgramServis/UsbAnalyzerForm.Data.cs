/*
 * Holds the state of the USB analyzer form: the recording timer and frame count, the latest
 * voltage, current, power and per-signal readings, applied and pending calibration offsets, the
 * UDP and serial transport objects, host panels, running min/max/sum statistics and AI-mode timing
 * constants. The only logic here reads the mode combo box's selected index to choose UDP or
 * serial, and shows or hides the port controls to match.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using ZALDELIA.ProgramServis;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        System.Windows.Forms.Timer? _rekamTimer;
        DateTime _rekamStart;
        int _rekamFrameCount;
        const int MaxSamples = 300;
        Label? _lblPort;
        double _latestVoltage;
        double _latestCurrent;
        double _latestPower;
        double _latestShuntMv;
        int _wifiRssi;
        double _psuCurrentA;
        double _currentOffsetA = 0.0;
        double _voltageOffsetV = 0.0;
        // Nilai kalibrasi offset yang BARU (pending).
        double _pendingCurrentOffsetA = 0.0;
        double _pendingVoltageOffsetV = 0.0;
        bool _calIEditing;
        bool _calVEditing;
        UdpClient? _udp;
        Thread? _recvThread;
        System.IO.Ports.SerialPort? _serial;
        /// <summary>
        /// Volatile, so a write from one thread is seen by another thread without a lock.
        /// </summary>
        volatile bool _running;
        int _packetCount;
        Panel _pnlSpekHost = null!;
        Panel _pnlUjiHost = null!;
        Panel _pnlUjiMatiHost = null!;
        Panel _pnlDeteksiPcHost = null!;
        Panel _pnlAiResultHost = null!;
        Panel _diagPanel = null!;
        PcDetectionForm.DetectionResult _pcDetectionResult;
        System.Windows.Forms.Timer _udpDiscoverTimer = null!;
        string? _lastDevSrcKey = null;
        bool? _lastSrcAnnounced = null;
        CheckBox _chkSumberAuto = null!;
        volatile bool _psuMode = false;
        // Data per-signal terbaru
        double _latestDplus = 0;
        double _latestDminus = 0;
        /// <summary>
        /// Starts at 5 until a reading replaces it.
        /// </summary>
        int _latestQcVoltage = 5;
        bool _latestPdActive = false;
        int _latestPdVoltage = 5;
        int _latestPdCurrentMa = 0;
        // Statistik akumulasi
        double _minV = double.MaxValue, _maxV = double.MinValue, _sumV = 0;
        double _minC = double.MaxValue, _maxC = double.MinValue, _sumC = 0;
        double _minP = double.MaxValue, _maxP = double.MinValue, _sumP = 0;
        bool _suppressKondisiEvents;
        /// <summary>Snapshot terakhir data analyzer.</summary>
        internal UsbAnalyzerSnapshot? CapturedSnapshot { get; private set; }

        // ------------------------------------------------------------------------
        // Mode & Port UI Helpers
        // ------------------------------------------------------------------------
        bool IsUdpMode() => _cmbMode.SelectedIndex == 0; // pilihan pertama = UDP
        /// <summary>
        /// The port picker only matters for serial, so in UDP mode it is hidden and disabled. The
        /// label is null-checked because it may not exist yet.
        /// </summary>
        void ApplyConnectionModeUi()
        {
            bool udp = IsUdpMode();
            if (_lblPort != null) _lblPort.Visible = !udp; // label port hanya tampil saat Serial
            _cmbPort.Visible = !udp;
            _cmbPort.Enabled = !udp;
        }

        // ------------------------------------------------------------------------
        // Mode AI - state
        // ------------------------------------------------------------------------
        ChargingSpec? _chargingSpec;
        const int EspDpdmCmdPort = 8889;
        double _stableSeconds;
        /// <summary>
        /// At the assumed 5 Hz, a 5 to 10 second window spans 25 to 50 samples.
        /// </summary>
        const double AiMinSampleSeconds = 5.0;
        const double AiMaxSampleSeconds = 10.0;
        const double AiAssumedSampleHz = 5.0;

        System.Text.StringBuilder? _serialLineBuffer;

        DateTime _voicePendingSince = DateTime.MinValue;
        bool _voiceForceOnce;
    private long _lastShareMs;
    private bool _autoToggleOn;
    }
}
