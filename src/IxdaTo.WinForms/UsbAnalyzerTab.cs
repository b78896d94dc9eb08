/*
 * Lets the user connect one USB analyzer, over UDP broadcast or a chosen serial port, and shows
 * its latest VBUS, current, power and shunt readings in large labels above a timestamped log. The
 * Connect button toggles. With no device, it builds a transport and a UsbAnalyzerDevice and
 * registers the device with the shared DeviceManager only after ConnectAsync succeeds. With a
 * device, it disconnects and removes it. Device events are marshalled through InvokeIfAlive before
 * touching any control.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>
/// Tab Analisa USB Tipe-C: koneksi UDP (WiFi, ESP) atau Serial USB.
/// Pilih port → Connect → angka besar update langsung.
/// </summary>
public class UsbAnalyzerTab : UserControl
{
    /// <summary>
    /// Non-null while a connection is open or being attempted; ToggleConnectAsync uses it to choose
    /// between connect and disconnect.
    /// </summary>
    private UsbAnalyzerDevice? _device;
    private readonly DeviceManager _deviceManager;

    private readonly ComboBox _cmbMode;
    private readonly ComboBox _cmbPort;
    private readonly Button _btnConnect;
    private readonly Label _lblVbus;
    private readonly Label _lblCurrent;
    private readonly Label _lblPower;
    private readonly Label _lblShunt;
    private readonly Label _lblWifi;
    private readonly TextBox _txtLog;

    public UsbAnalyzerTab(DeviceManager deviceManager)
    {
        _deviceManager = deviceManager;

        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        // ── top bar ──────────────────────────────────────────────
        var topBar = new Panel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8), BackColor = BackColor };
        _cmbMode = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList, Top = 8, Items = { "UDP", "Serial" } };
        _cmbMode.SelectedIndex = 0;
        // Selecting Serial enables the port list; UDP needs no port, so the list is disabled.
        _cmbMode.SelectedIndexChanged += (_, _) => RefreshPortsVisibility();

        _cmbPort = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList, Top = 8, Left = 90 };
        RefreshPorts();

        _btnConnect = new Button { Text = "Connect", Left = 200, Top = 8, Width = 100, Height = 24 };
        _btnConnect.Click += async (_, _) => await ToggleConnectAsync();

        var btnRefresh = new Button { Text = "Refresh COM", Left = 306, Top = 8, Width = 90, Height = 24 };
        btnRefresh.Click += (_, _) => RefreshPorts();

        topBar.Controls.Add(_cmbMode);
        topBar.Controls.Add(_cmbPort);
        topBar.Controls.Add(_btnConnect);
        topBar.Controls.Add(btnRefresh);
        RefreshPortsVisibility();

        // ── big readouts ─────────────────────────────────────────
        var readouts = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(16), BackColor = BackColor };

        _lblVbus = new Label { Text = "VBUS: -", AutoSize = true, Top = 8, Left = 16, Font = new("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(60, 180, 255) };
        _lblCurrent = new Label { Text = "Arus: -", AutoSize = true, Top = 42, Left = 16, Font = new("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(80, 255, 140) };
        _lblPower = new Label { Text = "Daya: -", AutoSize = true, Top = 76, Left = 16, Font = new("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(255, 180, 60) };
        _lblShunt = new Label { Text = "Shunt: -", AutoSize = true, Top = 110, Left = 16, Font = new("Segoe UI", 12), ForeColor = Color.FromArgb(200, 200, 220) };
        _lblWifi = new Label { Text = "WiFi: -", AutoSize = true, Top = 132, Left = 16, Font = new("Segoe UI", 9), ForeColor = Color.FromArgb(140, 150, 170) };

        readouts.Controls.Add(_lblVbus);
        readouts.Controls.Add(_lblCurrent);
        readouts.Controls.Add(_lblPower);
        readouts.Controls.Add(_lblShunt);
        readouts.Controls.Add(_lblWifi);

        // ── log ──────────────────────────────────────────────────
        _txtLog = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9),
            BackColor = Color.FromArgb(24, 32, 50),
            ForeColor = Color.FromArgb(200, 220, 255),
        };

        // The Fill log is added before the Top panels because docking lays out later-added
        // controls first, giving the top bar at the very top, the readouts below it and the log
        // filling the rest.
        Controls.Add(_txtLog);
        Controls.Add(readouts);
        Controls.Add(topBar);
    }

    private void RefreshPorts()
    {
        var previous = _cmbPort.SelectedItem?.ToString();
        _cmbPort.Items.Clear();
        foreach (var port in SerialPort.GetPortNames())
            _cmbPort.Items.Add(port);

        // The earlier selection survives a refresh if that port still exists, otherwise the first
        // port is picked. With no ports nothing is selected, and a serial connect stops at the
        // "Pilih port COM dulu." message.
        if (!string.IsNullOrEmpty(previous) && _cmbPort.Items.Contains(previous))
            _cmbPort.SelectedItem = previous;
        else if (_cmbPort.Items.Count > 0)
            _cmbPort.SelectedIndex = 0;
    }

    private void RefreshPortsVisibility()
    {
        bool serial = _cmbMode.SelectedItem?.ToString() == "Serial";
        _cmbPort.Enabled = serial;
    }

    private async Task ToggleConnectAsync()
    {
        // A click while connected disconnects: the device is awaited to disconnect before the
        // manager removes it, and the button resets for a fresh connect.
        if (_device != null)
        {
            await _device.DisconnectAsync();
            _deviceManager.Remove(_device); // Remove membuang (Dispose) perangkatnya
            _device = null;
            _btnConnect.Text = "Connect";
            Log("Disconnected.");
            return;
        }

        IDeviceTransport transport;
        string portKey;
        string displayName;

        if (_cmbMode.SelectedItem?.ToString() == "UDP")
        {
            // UDP mode ignores the port list and uses a fixed port pair, the broadcast address and
            // the fixed key "USB-ANALYZER-WIFI".
            transport = new UdpTransport(8888, 8889, "255.255.255.255");
            portKey = "USB-ANALYZER-WIFI";
            displayName = "USB Analyzer (WiFi)";
        }
        else
        {
            if (_cmbPort.SelectedItem == null)
            {
                Log("Pilih port COM dulu.");
                return;
            }

            var port = _cmbPort.SelectedItem.ToString()!;
            // Serial runs at 115200 baud, and the port name itself serves as the device key.
            transport = new SerialPortTransport(port, 115200);
            portKey = port;
            displayName = $"USB-Analyzer@{port}";
        }
        _device = new UsbAnalyzerDevice(transport, portKey, displayName);

        // Handlers are attached before ConnectAsync so status changes during the attempt are
        // logged.
        _device.StatusChanged += (_, status) => InvokeIfAlive(() => Log($"Status: {status}"));
        _device.SnapshotReceived += (_, s) => InvokeIfAlive(() => UpdateDisplay(s));

        Log($"Connecting via {_cmbMode.SelectedItem}...");
        // Disabling the button while connecting stops a second click from starting another attempt
        // on the same _device.
        _btnConnect.Enabled = false;
        bool ok = await _device.ConnectAsync();
        _btnConnect.Enabled = true;
        if (ok)
        {
            _deviceManager.Add(_device);
            _btnConnect.Text = "Disconnect";
            _lblWifi.Text = _cmbMode.SelectedItem?.ToString() == "UDP"
                ? "WiFi: menunggu paket ESP…"
                : $"Serial: {_cmbPort.SelectedItem}";
            Log("Connected.");
        }
        else
        {
            Log("Failed to connect.");
            // A failed device never reached the manager, so it is disposed here directly.
            _device.Dispose();
            _device = null;
        }
    }

    private void UpdateDisplay(MeasurementSnapshot s)
    {
        // Missing channels display as zero; for example, vbus 5.1237 with no shunt value gives
        // "VBUS: 5.124 V" and "Shunt: 0.00 mV".
        double vbus = s.GetValue("vbus") ?? 0;
        double current = s.GetValue("current") ?? 0;
        double power = s.GetValue("power") ?? 0;
        double shunt = s.GetValue("shunt_mv") ?? 0;

        _lblVbus.Text = $"VBUS: {vbus:F3} V";
        _lblCurrent.Text = $"Arus: {current:F4} A";
        _lblPower.Text = $"Daya: {power:F4} W";
        _lblShunt.Text = $"Shunt: {shunt:F2} mV";

        // In UDP mode the first snapshot replaces the waiting text, since a received snapshot
        // shows the ESP is sending.
        if (_cmbMode.SelectedItem?.ToString() == "UDP")
            _lblWifi.Text = $"WiFi: ESP online";
    }

    private void InvokeIfAlive(Action action)
    {
        // Skipping a disposed or handle-less control, and catching the two exceptions a closing
        // form can throw, keeps late device events from crashing the app; Invoke blocks the
        // event's thread until the UI action finishes.
        if (IsDisposed || !IsHandleCreated) return;
        try { Invoke(action); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void Log(string message)
    {
        if (IsDisposed) return;
        // CRLF endings are needed for the multiline TextBox to break lines, and AppendText also
        // scrolls to the end.
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
    }
}
