/*
 * Provides a tab that connects to a capture device over TCP or a serial port, takes waveform
 * frames in a loop or one at a time, and shows them with live measurements. ToggleConnectAsync
 * builds the transport and device and hooks its events. Captured frames come back through the
 * FrameCaptured event rather than as return values. OnFrame marshals each frame onto the UI
 * thread, places a window around the trigger point and hands it to WaveformView for drawing.
 * _device, _running and _runCts are shared by the connect, run and stop paths, and Log can be
 * called from any thread.
 */
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

public sealed class OscilloscopeTab : UserControl
{
    /// <summary>
    /// Registry shared with the rest of the program: a device is added only after a successful
    /// connect and removed on disconnect.
    /// </summary>
    private readonly DeviceManager _deviceManager;
    /// <summary>
    /// Null while disconnected; the run loop and CaptureOnceAsync both stop or return when it is
    /// null.
    /// </summary>
    private PicoScopeDevice? _device;
    private bool _running;
    /// <summary>
    /// Exists only while Run is active; StopRun cancels it and sets it back to null, so every Run
    /// gets a fresh source.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Holds the most recent frame passed to OnFrame.
    /// </summary>
    private ScopeFrame? _lastFrame;

    // UI controls
    private readonly ComboBox _cmbMode = new();
    private readonly ComboBox _cmbPort = new();
    private readonly TextBox _txtHost = new();
    private readonly ComboBox _cmbSr = new();
    private readonly ComboBox _cmbNsamp = new();
    private readonly ComboBox _cmbVdiv = new();
    private readonly ComboBox _cmbTdiv = new();
    private readonly ComboBox _cmbEdge = new();
    private readonly TextBox _txtTrigLevel = new();
    private readonly Button _btnConnect = new();
    private readonly Button _btnRun = new();
    private readonly Button _btnSingle = new();
    private readonly Button _btnSave = new();
    private readonly WaveformView _view = new();
    private readonly TextBox _txtLog = new();
    private readonly Label _lblFreq = new();
    private readonly Label _lblDuty = new();
    private readonly Label _lblVpp = new();
    private readonly Label _lblVavg = new();
    private readonly Label _lblRise = new();

    public OscilloscopeTab(DeviceManager deviceManager)
    {
        _deviceManager = deviceManager;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        // Top header
        var header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = BackColor };
        // Running left edge for the header controls: each control is placed at x and x then moves
        // past its width plus a 6 px gap.
        int x = 8;

        // Mode selector (Serial or Wi-Fi)
        _cmbMode.SetBounds(x, 8, 90, 24);
        _cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbMode.Items.AddRange(new object[] { "WiFi/TCP", "Serial" });
        _cmbMode.SelectedIndex = 0;
        // Switching mode only swaps which address input is visible; the mode is read again when
        // Connect is pressed.
        _cmbMode.SelectedIndexChanged += (_, _) => RefreshModeVisibility();
        x += 96;

        // Host (Wi-Fi)
        _txtHost.SetBounds(x, 8, 130, 24);
        // Text in host:port form, split apart by ToggleConnectAsync.
        _txtHost.Text = "192.168.4.1:8090";
        x += 136;

        // COM (serial)
        _cmbPort.SetBounds(x, 8, 90, 24);
        _cmbPort.DropDownStyle = ComboBoxStyle.DropDownList;
        x += 96;
        var btnPorts = new Button { Text = "Refresh COM", Width = 88, Height = 24, Left = x, Top = 8 };
        x += 94; btnPorts.Click += (_, _) => RefreshPorts();

        _btnConnect.Text = "Connect"; _btnConnect.SetBounds(x, 8, 90, 24); x += 96;
        _btnConnect.Click += async (_, _) => await ToggleConnectAsync();

        _btnRun.Text = "Run"; _btnRun.SetBounds(x, 8, 70, 24); x += 76;
        _btnRun.Click += (_, _) => ToggleRun();

        _btnSingle.Text = "Single"; _btnSingle.SetBounds(x, 8, 70, 24); x += 76;
        _btnSingle.Click += async (_, _) => await CaptureOnceAsync();

        _btnSave.Text = "Simpan ke Nota"; _btnSave.SetBounds(x, 8, 120, 24);
        _btnSave.Click += (_, _) => SaveSnapshot();

        header.Controls.AddRange(new Control[] { _cmbMode, _txtHost, _cmbPort, btnPorts, _btnConnect, _btnRun, _btnSingle, _btnSave });

        // Config panel
        var cfg = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = BackColor };
        int cx = 8;
        // Local helpers that capture cx, so each label or combo is placed right after the previous
        // one.
        void AddLabel(string t) { var lb = new Label { Text = t, AutoSize = true, Top = 12, Left = cx, ForeColor = Color.FromArgb(180, 190, 210) }; cfg.Controls.Add(lb); cx += lb.PreferredWidth + 4; }
        void AddCombo(ComboBox c, int w, string[] items, int sel) { c.SetBounds(cx, 8, w, 24); c.DropDownStyle = ComboBoxStyle.DropDownList; c.Items.AddRange(items); c.SelectedIndex = sel; cfg.Controls.Add(c); cx += w + 10; }

        // Item order must match the index switch in SelectedSampleRate; default index 3 is 100
        // kS/s.
        AddLabel("SampleRate"); AddCombo(_cmbSr, 110, new[] { "5 kS/s", "20 kS/s", "50 kS/s", "100 kS/s", "250 kS/s", "500 kS/s" }, 3);
        // SelectedSamples parses this text directly, so every item must be a plain integer.
        AddLabel("Samples"); AddCombo(_cmbNsamp, 90, new[] { "2048", "4096", "8192", "16384", "32768" }, 2);
        AddLabel("V/div"); AddCombo(_cmbVdiv, 80, new[] { "0.5", "1", "2", "5", "10" }, 1);
        // Item order must match the index switch in SelectedTimePerDivS.
        AddLabel("t/div"); AddCombo(_cmbTdiv, 90, new[] { "100 µs", "200 µs", "500 µs", "1 ms", "2 ms", "5 ms", "10 ms" }, 3);
        AddLabel("Trigger"); AddCombo(_cmbEdge, 90, new[] { "Rising", "Falling" }, 0);
        _txtTrigLevel.SetBounds(cx, 8, 60, 24); _txtTrigLevel.Text = "10"; cfg.Controls.Add(_txtTrigLevel); cx += 66;
        var lblV = new Label { Text = "V", AutoSize = true, Top = 12, Left = cx, ForeColor = Color.FromArgb(180, 190, 210) };
        cfg.Controls.Add(lblV);

        // These only repaint. WaveformView keeps the window and scale from the last SetFrame call,
        // so new settings show up with the next frame.
        _cmbTdiv.SelectedIndexChanged += (_, _) => _view.Invalidate();
        _cmbVdiv.SelectedIndexChanged += (_, _) => _view.Invalidate();
        _cmbEdge.SelectedIndexChanged += (_, _) => _view.Invalidate();
        _txtTrigLevel.TextChanged += (_, _) => _view.Invalidate();

        // Measurement strip
        var meas = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(14, 20, 32) };
        int mx = 16;
        void AddMeasureLabel(Label l, string name, Color c) { l.AutoSize = true; l.Top = 8; l.Left = mx;
            l.Font = new Font("Segoe UI", 11, FontStyle.Bold); l.ForeColor = c; l.Text = name + ": -"; meas.Controls.Add(l); mx += l.PreferredWidth + 28; }
        AddMeasureLabel(_lblFreq, "Freq", Color.FromArgb(80, 255, 140));
        AddMeasureLabel(_lblDuty, "Duty", Color.FromArgb(255, 200, 80));
        AddMeasureLabel(_lblVpp, "Vpp", Color.FromArgb(60, 180, 255));
        AddMeasureLabel(_lblVavg, "Vavg", Color.FromArgb(200, 200, 255));
        AddMeasureLabel(_lblRise, "Rise", Color.FromArgb(255, 140, 140));

        // Waveform + log
        _view.Dock = DockStyle.Fill;
        _txtLog.Multiline = true; _txtLog.ReadOnly = true; _txtLog.ScrollBars = ScrollBars.Vertical;
        _txtLog.Dock = DockStyle.Bottom; _txtLog.Height = 90;
        _txtLog.Font = new Font("Consolas", 8.5f); _txtLog.BackColor = Color.FromArgb(24, 32, 50); _txtLog.ForeColor = Color.FromArgb(180, 200, 230);

        // Docking is laid out from the last-added control back. The log takes the bottom first,
        // then the header, config and measurement panels stack at the top, and the view fills the
        // rest.
        Controls.Add(_view);
        Controls.Add(meas);
        Controls.Add(cfg);
        Controls.Add(header);
        Controls.Add(_txtLog);

        // Fills the port list before visibility is set, so serial mode has a selection ready if
        // any ports exist.
        RefreshPorts();
        RefreshModeVisibility();
    }

    private void RefreshModeVisibility()
    {
        // Index 1 is "Serial" because of the item order set above.
        bool isSerial = _cmbMode.SelectedIndex == 1;
        _cmbPort.Visible = isSerial;
        _txtHost.Visible = !isSerial;
    }

    private void RefreshPorts()
    {
        _cmbPort.Items.Clear();
        // With no ports the list stays empty with no selection, and Connect then logs a message
        // and returns.
        _cmbPort.Items.AddRange(SerialPort.GetPortNames().Cast<object>().ToArray());
        if (_cmbPort.Items.Count > 0) _cmbPort.SelectedIndex = 0;
    }

    /// <summary>
    /// Any unexpected index falls back to 100 kS/s.
    /// </summary>
    private int SelectedSampleRate => _cmbSr.SelectedIndex switch
    {
        0 => 5_000, 1 => 20_000, 2 => 50_000, 3 => 100_000, 4 => 250_000, 5 => 500_000, _ => 100_000
    };
    private int SelectedSamples => int.Parse(_cmbNsamp.Text);
    /// <summary>
    /// Invariant culture makes "0.5" parse no matter what decimal separator the machine uses.
    /// </summary>
    private double SelectedVoltsPerDiv => double.Parse(_cmbVdiv.Text, CultureInfo.InvariantCulture);
    private double SelectedTimePerDivS => _cmbTdiv.SelectedIndex switch
    {
        0 => 100e-6, 1 => 200e-6, 2 => 500e-6, 3 => 1e-3, 4 => 2e-3, 5 => 5e-3, 6 => 10e-3, _ => 1e-3
    };

    /// <summary>
    /// Acts as a toggle. When already connected it disconnects; otherwise it builds a transport
    /// from the selected mode and tries to connect.
    /// </summary>
    private async Task ToggleConnectAsync()
    {
        if (_device != null)
        {
            // disconnect
            StopRun();
            _deviceManager.Remove(_device);
            _device = null;
            _btnConnect.Text = "Connect"; _btnRun.Enabled = _btnSingle.Enabled = _btnSave.Enabled = false;
            Log("Disconnected.");
            return;
        }

        IDeviceTransport transport;
        string deviceId;
        if (_cmbMode.SelectedIndex == 1)
        {
            if (_cmbPort.SelectedItem == null) { Log("Pilih COM port dulu."); return; }
            var port = _cmbPort.SelectedItem.ToString()!;
            transport = new SerialPortTransport(port, 115200);
            deviceId = port;
        }
        else
        {
            var hostStr = _txtHost.Text.Trim();
            int tcpPort = 8090;
            int idx = hostStr.LastIndexOf(':');
            if (idx > 0 && int.TryParse(hostStr[(idx + 1)..], out int p)) { tcpPort = p; hostStr = hostStr[..idx]; }
            if (string.IsNullOrWhiteSpace(hostStr)) { Log("Isi IP ESP32 (default AP: 192.168.4.1)."); return; }
            transport = new TcpTransport(hostStr, tcpPort);
            deviceId = hostStr + ":" + tcpPort;
        }

        var dev = new PicoScopeDevice(transport, "scope@" + deviceId, "ESP32 Scope");
        dev.LogLine += (_, l) => Log(l);
        // OnFrame updates controls, so the handler queues it onto the UI thread with BeginInvoke.
        dev.FrameCaptured += (_, f) => BeginInvoke(() => OnFrame(f));

        Log("Connect ke " + deviceId + "...");
        // If the connect fails, the device is disposed and never registered, and _device stays
        // null.
        if (await dev.ConnectAsync())
        {
            _device = dev;
            _deviceManager.Add(dev);
            _btnConnect.Text = "Disconnect"; _btnRun.Enabled = _btnSingle.Enabled = _btnSave.Enabled = true;
            Log("Connected. Siap capture.");
        }
        else { dev.Dispose(); Log("Gagal connect."); }
    }

    private void ToggleRun()
    {
        if (_running) { StopRun(); return; }
        _running = true;
        _runCts = new CancellationTokenSource();
        _btnRun.Text = "Stop";
        // Fire-and-forget: the loop's results arrive through FrameCaptured, not through this task.
        _ = RunLoopAsync(_runCts.Token);
    }

    private void StopRun()
    {
        _running = false;
        // Cancelling ends the capture in progress and makes the loop condition fail.
        _runCts?.Cancel();
        _runCts = null;
        _btnRun.Text = "Run";
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The combos are read again on every pass, so sample rate and count changes apply to the
        // next capture.
        while (_running && !ct.IsCancellationRequested && _device != null)
        {
            try
            {
                await _device.CaptureAsync(SelectedSampleRate, SelectedSamples, 5000, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log("Capture gagal: " + ex.Message);
                await Task.Delay(300, ct);
            }
        }
    }

    private async Task CaptureOnceAsync()
    {
        if (_device == null) return;
        // Like Run, the resulting frame reaches the display only through the FrameCaptured
        // handler.
        try { await _device.CaptureAsync(SelectedSampleRate, SelectedSamples); }
        catch (Exception ex) { Log("Capture gagal: " + ex.Message); }
    }

    private void OnFrame(ScopeFrame frame)
    {
        _lastFrame = frame;
        // A trigger level that cannot be parsed counts as 0 V.
        double triggerV = double.TryParse(_txtTrigLevel.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double tv) ? tv : 0;
        bool rising = _cmbEdge.SelectedIndex == 0;
        int triggerIdx = ScopeAnalyzer.FindTriggerIndex(frame, triggerV, rising);

        // Window = 10 divs horizontal
        int windowSamples = Math.Max(64, (int)(SelectedTimePerDivS * 10.0 * frame.SampleRateHz));
        // Puts the trigger a quarter of the way into the window. Example: trigger 3000, window
        // 1000 gives start 2750. A negative index means no trigger was found, and the window
        // starts at sample 0.
        int start = triggerIdx >= 0 ? Math.Max(0, triggerIdx - windowSamples / 4) : 0;
        // Cut off at the end of the buffer. Example: 8192 samples, start 7500, window 1000 gives
        // count 692.
        int count = Math.Min(windowSamples, frame.Samples.Length - start);

        _view.SetFrame(frame, start, count, SelectedVoltsPerDiv, triggerV);

        // Only the displayed window is measured, unlike SaveSnapshot, which measures the whole
        // frame.
        var m = ScopeAnalyzer.Measure(frame, start, count);
        // Picks the unit by size. Example: 12 500 Hz shows as "12.5 kHz".
        _lblFreq.Text = m.HasValidFreq
            ? "Freq: " + (m.FrequencyHz >= 1_000_000 ? $"{m.FrequencyHz / 1_000_000:F2} MHz"
                : m.FrequencyHz >= 1000 ? $"{m.FrequencyHz / 1000:F1} kHz"
                : $"{m.FrequencyHz:F1} Hz")
            : "Freq: -";
        _lblDuty.Text = $"Duty: {m.DutyPercent:F1}%";
        _lblVpp.Text = $"Vpp: {m.Vpp:F2} V";
        _lblVavg.Text = $"Vavg: {m.VAvg:F2} V";
        // Rise time is shown in µs; a value of zero or less shows "-".
        _lblRise.Text = m.RiseTimeS > 0 ? "Rise: " + (m.RiseTimeS * 1e6).ToString("F1") + " µs" : "Rise: -";
    }

    private void SaveSnapshot()
    {
        // Reads the device's own LastFrame, not _lastFrame.
        if (_device?.LastFrame == null) { Log("Belum ada frame untuk disimpan."); return; }
        var m = ScopeAnalyzer.Measure(_device.LastFrame);
        var snap = new MeasurementSnapshot
        {
            DeviceId = _device.DeviceId,
            Source = "pico-scope",
            Timestamp = DateTimeOffset.UtcNow,
            Values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["scope_vpp"] = m.Vpp,
                ["scope_vmax"] = m.VMax,
                ["scope_vmin"] = m.VMin,
                ["scope_vavg"] = m.VAvg,
                ["scope_freq_hz"] = m.FrequencyHz,
                ["scope_duty_pct"] = m.DutyPercent,
                ["scope_rise_s"] = m.RiseTimeS
            },
            Note = $"Scope {SelectedSampleRate / 1e6:F1} MS/s, {SelectedSamples} samples",
            NotaId = ZENTATIA_MANAGEMENT.AmsNota.Current ?? "",
        };
        _device.PublishSnapshot(snap);
        Log($"Snapshot disimpan: Vpp={m.Vpp:F2}V Freq={(m.HasValidFreq ? m.FrequencyHz.ToString("F0") + " Hz" : "-")}");
    }

    private void Log(string msg)
    {
        // Device events may call this from other threads, so the call is re-queued onto the UI
        // thread before the TextBox is touched.
        if (InvokeRequired) { BeginInvoke(() => Log(msg)); return; }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The run loop is stopped before the device is disposed.
            StopRun();
            _device?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Draws a 10×8 division grid, a dashed trigger line and the sample window last given to SetFrame,
/// with 0 V on the horizontal centre line.
/// </summary>
internal sealed class WaveformView : Control
{
    private ScopeFrame? _frame;
    private int _start, _count;
    private double _triggerV;
    private double _vPerDiv = 1;

    /// <summary>
    /// Double buffering keeps the frequent repaints from flickering.
    /// </summary>
    public WaveformView() { DoubleBuffered = true; BackColor = Color.FromArgb(10, 14, 24); }

    public void SetFrame(ScopeFrame frame, int start, int count, double vPerDiv, double triggerV)
    {
        _frame = frame; _start = start; _count = count; _vPerDiv = vPerDiv; _triggerV = triggerV;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int w = Width, h = Height;
        float cy = h / 2f;

        // Grid
        using var gridPen = new Pen(Color.FromArgb(40, 48, 66), 1);
        using var axisPen = new Pen(Color.FromArgb(70, 80, 110), 1);
        // The 10 horizontal divisions match the 10-division window in OnFrame; the centre line (i
        // == 5) is drawn brighter.
        for (int i = 0; i <= 10; i++)
        {
            float gx = i * w / 10f;
            g.DrawLine(i == 5 ? axisPen : gridPen, gx, 0, gx, h);
        }
        // 8 vertical divisions; pxPerVolt below divides the height by this same 8.
        for (int i = 0; i <= 8; i++)
        {
            float gy = i * h / 8f;
            g.DrawLine(i == 4 ? axisPen : gridPen, 0, gy, w, gy);
        }

        if (_frame == null || _count <= 0 || _frame.Samples.Length == 0) return;

        // Example: height 400 and 1 V/div give 50 px per volt, so a 2 V trigger is drawn 100 px
        // above the centre.
        double pxPerVolt = h / (8.0 * _vPerDiv);
        float triggerY = cy - (float)(_triggerV * pxPerVolt);
        using var triggerPen = new Pen(Color.FromArgb(200, 180, 80), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        g.DrawLine(triggerPen, 0, triggerY, w, triggerY);

        using var waveformPen = new Pen(Color.FromArgb(80, 255, 140), 1.4f);
        var data = _frame.Samples;
        int end = Math.Min(_start + _count, data.Length);
        int n = end - _start;
        // At least two points are needed to draw a line segment.
        if (n < 2) return;
        // Thins the data to about one point per pixel column. Example: 1000 samples across 500 px
        // gives step 2; fewer samples than pixels gives step 1.
        int step = Math.Max(1, n / w);

        float? prevX = null, prevY = null;
        for (int i = _start; i < end; i += step)
        {
            double v = _frame.SampleToVolts(data[i]);
            float x = (i - _start) / (float)n * w;
            float y = cy - (float)(v * pxPerVolt);
            // Voltages outside the screen are pinned to the top or bottom edge.
            y = Math.Clamp(y, 0, h);
            // The first point only sets the start; each later point is joined to the one before
            // it.
            if (prevX.HasValue) g.DrawLine(waveformPen, prevX.Value, prevY!.Value, x, y);
            prevX = x; prevY = y;
        }
    }
}
