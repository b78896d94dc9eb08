/*
 * Hosts a modeless window that listens for power-supply voltage and current telemetry over UDP,
 * shows the live values and a rolling graph, and records current-over-time profiles of a phone. A
 * 150 ms timer is the heartbeat: it reads the latest UDP values (or the shared PsuTelemetry
 * values), appends them to the graph history and, while recording, to the sample list. A finished
 * recording is either saved to PowerSequenceLibrary as a new baseline or, in compare mode, checked
 * against the baseline picked from the library list. Compare results fill a three-row deviation
 * grid and a verdict label, and the custom ComparePanel overlays the baseline and measured curves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZALDELIA.ProgramServis;
using static ZALDELIA.ProgramServis.PowerSequenceLibrary;

namespace ZALDELIA.Forms
{
    /// <summary>Power Sequence — profil daya HP (Merk/Type/RAM/ROM, SIM/WiFi/Fase) + library baseline + pembanding.</summary>
    public class PowerSequenceForm : Form
    {
        /// <summary>
        /// Single open instance, reset to null by FormClosed so the next Open builds a fresh
        /// window.
        /// </summary>
        private static PowerSequenceForm? _open;
        public static void Open(IWin32Window owner)
        {
            // A second Open call only focuses the existing window instead of creating another one.
            if (_open != null && !_open.IsDisposed) { _open.BringToFront(); _open.Activate(); return; }
            _open = new PowerSequenceForm();
            _open.FormClosed += (_, _) => _open = null;
            _open.Show();
            // Modeless agar bisa berdampingan dgn probe/telemetri.
        }

        /// <summary>
        /// The combos use DropDown style, so the user may type values not in the lists; the
        /// recorded profile takes whatever Text holds.
        /// </summary>
        private readonly ComboBox _cmbMerk = new(), _cmbType = new(), _cmbRam = new(), _cmbRom = new();
        private readonly ComboBox _cmbSim = new(), _cmbWifi = new(), _cmbFase = new();
        private readonly Label _lblLive = new(), _lblStatus = new();
        private readonly ComparePanel _pnlGraph = new();
        private readonly Button _btnRecord = new(), _btnCompare = new();
        private readonly ListBox _lstLibrary = new();
        private readonly DataGridView _gridDev = new();
        private readonly Label _lblVerdict = new();

        private readonly System.Windows.Forms.Timer _timer;
        private UdpClient? _udp;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Telemetry arrives on port 8888; commands are broadcast to port 8889.
        /// </summary>
        private const int TelemetryPort = 8888, EspPort = 8889;

        // Live telemetry (diambil real-time via UDP langsung).
        private double _liveV = double.NaN, _liveI = double.NaN;
        /// <summary>
        /// Rolling histories for the live graph, capped at 500 entries in TimerTick; at 150 ms per
        /// tick that is about 75 seconds of data.
        /// </summary>
        private readonly Queue<double> _histV = new(500), _histI = new(500);
        // Recording state.
        private readonly List<Sample> _rec = new();
        /// <summary>
        /// Sample times are seconds since this moment.
        /// </summary>
        private DateTime _recStart;
        /// <summary>
        /// _recordingForCompare is fixed when recording starts, so either button's stop follows the
        /// mode chosen at start.
        /// </summary>
        private bool _recording, _recordingForCompare;

        // Baseline untuk compare mode.
        private PowerSequenceLibrary.Profile? _baseline;
        private string? _baselinePath;

        /// <summary>
        /// Builds the four docked areas, fills the catalogs and library list, then starts the UDP
        /// listener and the refresh timer.
        /// </summary>
        public PowerSequenceForm()
        {
            Text = StoreDisplayName.WithStore("POWER SEQUENCE — Library & Pembanding"); StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 740); MinimumSize = new Size(1000, 660); Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(18, 22, 30); DoubleBuffered = true;

            // ---- TOP: judul + live V/I ----
            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(24, 30, 42), ColumnCount = 2, RowCount = 1, Padding = new Padding(16, 8, 16, 8) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            var title = new Label { Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 180, 60), Text = "POWER SEQUENCE — profil daya HP (PSU M3005D → baterai)", TextAlign = ContentAlignment.MiddleLeft };
            _lblLive.Dock = DockStyle.Fill; _lblLive.Font = new Font("Consolas", 14f, FontStyle.Bold); _lblLive.ForeColor = Color.FromArgb(80, 255, 140); _lblLive.Text = "-- V   -- A"; _lblLive.TextAlign = ContentAlignment.MiddleRight;
            top.Controls.Add(title, 0, 0); top.Controls.Add(_lblLive, 1, 0);

            // ---- LEFT: pilih identitas + rekam ----
            var left = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = Color.FromArgb(20, 26, 38), Padding = new Padding(10) };
            var p1 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 118)); // identity grid (Merk/Type/RAM/ROM)
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));  // fase grid (SIM/WiFi/Fase)
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // rekam
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // bandingkan
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // folder library
            p1.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); // status
            p1.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            p1.Controls.Add(MkLabel("IDENTITAS DEVICE"), 0, 0);
            var iGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
            iGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); iGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddComboRow(iGrid, "Merk", _cmbMerk, 0); AddComboRow(iGrid, "Type", _cmbType, 1); AddComboRow(iGrid, "RAM", _cmbRam, 2); AddComboRow(iGrid, "ROM", _cmbRom, 3);
            _cmbRam.Items.AddRange(new object[] { "2GB", "3GB", "4GB", "6GB", "8GB", "12GB", "16GB", "24GB" });
            _cmbRom.Items.AddRange(new object[] { "16GB", "32GB", "64GB", "128GB", "256GB", "512GB", "1TB" });
            _cmbMerk.SelectedIndexChanged += (_, _) => RefreshTypes();
            p1.Controls.Add(iGrid, 0, 1);

            var fGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            fGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); fGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddComboRow(fGrid, "SIM", _cmbSim, 0); AddComboRow(fGrid, "WiFi", _cmbWifi, 1); AddComboRow(fGrid, "Fase", _cmbFase, 2);
            _cmbSim.Items.AddRange(new object[] { "IN", "OUT" }); _cmbWifi.Items.AddRange(new object[] { "ON", "OFF" }); _cmbFase.Items.AddRange(new object[] { "IDLE", "BOOT", "CHARGING" });
            // Defaults: SIM IN, WiFi OFF, phase IDLE.
            _cmbSim.SelectedIndex = 0; _cmbWifi.SelectedIndex = 1; _cmbFase.SelectedIndex = 0;
            p1.Controls.Add(fGrid, 0, 2);

            _btnRecord.Text = "MULAI REKAM"; _btnRecord.Dock = DockStyle.Fill; StyleBtn(_btnRecord, Color.FromArgb(30, 120, 60), Color.FromArgb(40, 180, 90));
            _btnRecord.Click += (_, _) => ToggleRecord();
            p1.Controls.Add(_btnRecord, 0, 3);

            _btnCompare.Text = "REKAM & BANDINGKAN baseline"; _btnCompare.Dock = DockStyle.Fill; StyleBtn(_btnCompare, Color.FromArgb(120, 80, 20), Color.FromArgb(200, 140, 40));
            _btnCompare.Click += (_, _) => ToggleCompareRecord();
            p1.Controls.Add(_btnCompare, 0, 4);

            var btnFolder = new Button { Text = "BUKA FOLDER LIBRARY", Dock = DockStyle.Fill };
            StyleBtn(btnFolder, Color.FromArgb(40, 60, 90), Color.FromArgb(80, 120, 170));
            // Any failure to open the folder is ignored.
            btnFolder.Click += (_, _) => { try { System.Diagnostics.Process.Start("explorer.exe", PowerSequenceLibrary.RootDir); } catch { /* best-effort */ } };
            p1.Controls.Add(btnFolder, 0, 5);

            _lblStatus.Dock = DockStyle.Fill; _lblStatus.ForeColor = Color.FromArgb(140, 150, 170); _lblStatus.Font = new Font("Segoe UI", 8f);
            _lblStatus.Text = "Library: " + PowerSequenceLibrary.RootDir;
            p1.Controls.Add(_lblStatus, 0, 6);
            left.Controls.Add(p1);

            // ---- RIGHT: library + compare ----
            var right = new Panel { Dock = DockStyle.Right, Width = 330, BackColor = Color.FromArgb(20, 26, 38), Padding = new Padding(10) };
            var p2 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            p2.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            p2.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            p2.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            p2.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            p2.Controls.Add(MkLabel("BASELINE LIBRARY (pilih untuk banding)"), 0, 0);

            _lstLibrary.Dock = DockStyle.Fill; _lstLibrary.BackColor = Color.FromArgb(12, 16, 22); _lstLibrary.ForeColor = Color.FromArgb(200, 210, 230); _lstLibrary.Font = new Font("Consolas", 8.5f);
            _lstLibrary.SelectedIndexChanged += (_, _) => PickBaseline();
            p2.Controls.Add(_lstLibrary, 0, 1);

            _gridDev.Dock = DockStyle.Fill; _gridDev.ReadOnly = true; _gridDev.AllowUserToAddRows = false; _gridDev.RowHeadersVisible = false;
            _gridDev.BackgroundColor = Color.FromArgb(12, 16, 22); _gridDev.EnableHeadersVisualStyles = false;
            _gridDev.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(24, 30, 42); _gridDev.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(200, 210, 230);
            _gridDev.DefaultCellStyle.BackColor = Color.FromArgb(12, 16, 22); _gridDev.DefaultCellStyle.ForeColor = Color.FromArgb(200, 210, 230);
            _gridDev.GridColor = Color.FromArgb(35, 42, 56); _gridDev.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _gridDev.Columns.Add("metrik", "METRIK");
            _gridDev.Columns.Add("base", "BASELINE"); _gridDev.Columns.Add("ukur", "TERUKUR"); _gridDev.Columns.Add("dev", "DEVIASI");
            // The three rows are addressed by index 0–2 in ShowCompare, so their order must match
            // the Row calls there.
            _gridDev.Rows.Add("IDLE rata2", "-", "-", "-");
            _gridDev.Rows.Add("PEAK arus", "-", "-", "-");
            _gridDev.Rows.Add("BURST maks", "-", "-", "-");
            p2.Controls.Add(_gridDev, 0, 2);

            _lblVerdict.Dock = DockStyle.Fill; _lblVerdict.ForeColor = Color.FromArgb(200, 210, 230); _lblVerdict.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _lblVerdict.Text = "Verdict: —"; _lblVerdict.TextAlign = ContentAlignment.TopLeft;
            p2.Controls.Add(_lblVerdict, 0, 3);
            right.Controls.Add(p2);

            // ---- CENTER: graph ----
            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            _pnlGraph.Dock = DockStyle.Fill; center.Controls.Add(_pnlGraph);

            // The fill panel is added first so the docked top, left and right panels claim their
            // strips and the center takes the remaining space.
            Controls.Add(center); Controls.Add(right); Controls.Add(left); Controls.Add(top);

            LoadMerks();
            RefreshLibraryList();

            // Listen UDP for telemetry.
            StartListen();

            // Timer 150ms: update live V/I from UDP, record buffer, repaint graph.
            _timer = new System.Windows.Forms.Timer { Interval = 150 }; _timer.Tick += TimerTick; _timer.Start();
        }

        private static Label MkLabel(string t) { return new Label { Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = Color.FromArgb(140, 150, 170), Text = t, TextAlign = ContentAlignment.MiddleLeft }; }
        private static void StyleBtn(Button b, Color bg, Color border) { b.FlatStyle = FlatStyle.Flat; b.BackColor = bg; b.ForeColor = Color.FromArgb(235, 240, 250); b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.FlatAppearance.BorderColor = border; }
        /// <summary>
        /// Puts a caption in column 0 and a styled, fill-docked combo in column 1 of the given row.
        /// </summary>
        private static void AddComboRow(TableLayoutPanel p, string label, ComboBox cmb, int row)
        {
            p.Controls.Add(new Label { Dock = DockStyle.Fill, Text = label, ForeColor = Color.FromArgb(160, 170, 190), TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            cmb.Dock = DockStyle.Fill; cmb.DropDownStyle = ComboBoxStyle.DropDown; cmb.BackColor = Color.FromArgb(12, 16, 22); cmb.ForeColor = Color.FromArgb(220, 228, 244); cmb.FlatStyle = FlatStyle.Flat;
            p.Controls.Add(cmb, 1, row);
        }

        // ------------------------------------------------------------------ data loading

        private void LoadMerks()
        {
            // Catalog errors leave the brand list empty rather than stopping the form from
            // opening.
            try
            {
                _cmbMerk.Items.Clear();
                foreach (var m in LocalMerkTypeCatalog.ListDistinctMerks("SMARTPHONE")) _cmbMerk.Items.Add(m);
            }
            catch { }
        }
        /// <summary>
        /// Reloads the types for whatever brand text is current; it runs on each brand selection
        /// change.
        /// </summary>
        private void RefreshTypes()
        {
            try
            {
                _cmbType.Items.Clear();
                foreach (var t in LocalMerkTypeCatalog.ListTypesForMerk(_cmbMerk.Text, "SMARTPHONE")) _cmbType.Items.Add(t);
            }
            catch { }
        }
        /// <summary>
        /// Profiles whose Load returns null are left out of the list.
        /// </summary>
        private void RefreshLibraryList()
        {
            _lstLibrary.Items.Clear();
            foreach (var f in ListFiles())
            {
                var p = PowerSequenceLibrary.Load(f);
                if (p != null) _lstLibrary.Items.Add(new LibItem(p, f));
            }
        }
        /// <summary>
        /// Picking a library entry sets the baseline and hands its (time, current) points to the
        /// graph, which switches the panel from the live view to the comparison view.
        /// </summary>
        private void PickBaseline()
        {
            if (_lstLibrary.SelectedItem is not LibItem item) return;
            _baseline = item.Profile; _baselinePath = item.Path;
            _pnlGraph.Baseline = _baseline.Samples.Select(s => (s.T, s.I)).ToList();
            _pnlGraph.Invalidate();
            // Example: a baseline with idle 0.120 A shows as "idle=0.120A" in the label until a
            // comparison overwrites it.
            _lblVerdict.Text = $"Baseline: {item}\nidle={_baseline.Stats.IdleAvgA:0.000}A peak={_baseline.Stats.PeakA:0.000}A burst={_baseline.Stats.BurstMaxA:0.000}A";
        }

        // ------------------------------------------------------------------ UDP listen (teknisi menonton)

        private void StartListen()
        {
            // If anything here throws, the error goes to the status label and the timer still
            // shows PsuTelemetry values as a fallback.
            try
            {
                _udp = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress plus non-exclusive use let other listeners on this machine bind
                // port 8888 at the same time.
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.ExclusiveAddressUse = false;
                _udp.Client.Bind(new IPEndPoint(IPAddress.Any, TelemetryPort));
                try { _udp.EnableBroadcast = true; } catch { }
                _cts = new CancellationTokenSource();
                // The receive loop runs without being awaited; it stops when _cts is cancelled or
                // the socket is closed in OnFormClosed.
                _ = ReceiveLoop(_cts.Token);
                // discover ESP supaya telemetri mengalir
                SendCmd("{\"cmd\":\"discover\",\"from\":\"pc-pwrseq\"}");
            }
            catch (Exception ex) { _lblStatus.Text = "UDP gagal: " + ex.Message; }
        }
        private void SendCmd(string json)
        {
            // Uses a throwaway client per command and broadcasts to every host on port 8889; send
            // errors are swallowed.
            try { byte[] d = Encoding.UTF8.GetBytes(json); using var u = new UdpClient(AddressFamily.InterNetwork); u.EnableBroadcast = true; u.Send(d, d.Length, new IPEndPoint(IPAddress.Broadcast, EspPort)); } catch { }
        }
        /// <summary>
        /// Reads datagrams as UTF-8 JSON and keeps psu_v and psu_i as the latest live values.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _udp != null)
            {
                UdpReceiveResult r;
                // A receive failure, including cancellation or a closed socket, ends the loop for
                // good.
                try { r = await _udp.ReceiveAsync(ct); } catch { break; }
                try
                {
                    using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(r.Buffer));
                    var root = doc.RootElement;
                    bool hasV = root.TryGetProperty("psu_v", out var pv), hasI = root.TryGetProperty("psu_i", out var pi);
                    // Packets with neither field are skipped without touching the live values.
                    if (!hasV && !hasI) continue;
                    double v = hasV && pv.ValueKind == JsonValueKind.Number ? pv.GetDouble() : double.NaN;
                    // A field that is present but not a JSON number becomes NaN, so TimerTick
                    // falls back to PsuTelemetry for it.
                    double i = hasI && pi.ValueKind == JsonValueKind.Number ? pi.GetDouble() : double.NaN;
                    _liveV = v; _liveI = i;
                    PsuTelemetry.Set(v, i); // juga ke PsuTelemetry statis
                }
                catch { /* parse gagal — skip paket */ }
            }
        }

        // ------------------------------------------------------------------ record & compare

        private void ToggleRecord()
        {
            // Either button stops an active recording and always goes through FinishRecord with
            // save true.
            if (_recording) { FinishRecord(save: true); return; }
            StartRecord(forCompare: false);
        }
        private void ToggleCompareRecord()
        {
            if (_recording) { FinishRecord(save: true); return; }
            // Compare recording needs a baseline first; without one a warning is shown and nothing
            // starts.
            if (_baseline == null)
            {
                AmsNotify.Show(this, "Pilih baseline di library dulu.", "POWER SEQUENCE", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            StartRecord(forCompare: true);
        }
        /// <summary>
        /// Clears earlier samples and relabels both buttons as stop buttons.
        /// </summary>
        private void StartRecord(bool forCompare)
        {
            _rec.Clear(); _recording = true; _recordingForCompare = forCompare; _recStart = DateTime.Now;
            _btnRecord.Text = "STOP & SIMPAN"; _btnCompare.Text = "STOP & BANDINGKAN";
            _lblStatus.Text = forCompare ? "Merekam suspect… baseline terpasang" : "Merekam profil baru…";
        }
        /// <summary>
        /// Restores the button captions, then builds a profile from the combos and the recorded
        /// samples.
        /// </summary>
        private void FinishRecord(bool save)
        {
            _recording = false; _btnRecord.Text = "MULAI REKAM"; _btnCompare.Text = "REKAM & BANDINGKAN baseline";
            // Fewer than 5 samples counts as cancelled; at 150 ms per tick that is under about
            // 0.75 seconds of recording with a valid current.
            if (!save || _rec.Count < 5) { _lblStatus.Text = "Rekaman dibatalkan (sampel terlalu sedikit)."; return; }

            // SIM, WiFi and phase are upper-cased so typed "in" and picked "IN" match; the sample
            // list is copied so a new recording cannot change it.
            var p = new PowerSequenceLibrary.Profile
            {
                Merk = _cmbMerk.Text.Trim(), Type = _cmbType.Text.Trim(), Ram = _cmbRam.Text.Trim(), Rom = _cmbRom.Text.Trim(),
                Sim = _cmbSim.Text.Trim().ToUpperInvariant(), Wifi = _cmbWifi.Text.Trim().ToUpperInvariant(), Fase = _cmbFase.Text.Trim().ToUpperInvariant(),
                RecordedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Teknisi = SessionManager.Current?.CurrentUser?.DisplayName ?? "",
                Samples = new List<Sample>(_rec)
            };
            p.Stats = PowerSequenceLibrary.ComputeSummary(p.Samples);
            // A compare recording is only shown against the baseline and is not saved to the
            // library.
            if (_recordingForCompare && _baseline != null)
            {
                ShowCompare(p);
                return;
            }
            // Save ke library.
            try { PowerSequenceLibrary.Save(p); _lblStatus.Text = "Tersimpan: " + p.Merk + " " + p.Type; RefreshLibraryList(); }
            catch (Exception ex) { AmsNotify.Show(this, "Gagal simpan: " + ex.Message, "POWER SEQUENCE", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Called only when _baseline is set, which FinishRecord checks before calling it.
        /// </summary>
        private void ShowCompare(PowerSequenceLibrary.Profile suspect)
        {
            var cmp = PowerSequenceLibrary.Compare(_baseline!, suspect);
            // Fills one grid row; deviation is rounded to whole percent with an explicit sign,
            // e.g. 12.4 becomes "+12%" and -3.6 becomes "-4%".
            void Row(int i, string m, double b, double s, double dev)
            {
                _gridDev.Rows[i].Cells[1].Value = b.ToString("0.000") + " A"; _gridDev.Rows[i].Cells[2].Value = s.ToString("0.000") + " A";
                _gridDev.Rows[i].Cells[3].Value = (dev >= 0 ? "+" : "") + dev.ToString("0") + "%";
                // Deviations whose absolute value exceeds AmbangDeviasiPct are shown red, all
                // others green.
                _gridDev.Rows[i].Cells[3].Style.ForeColor = Math.Abs(dev) > AmbangDeviasiPct ? Color.FromArgb(255, 90, 90) : Color.FromArgb(80, 255, 140);
            }
            Row(0, "IDLE rata2", _baseline!.Stats.IdleAvgA, suspect.Stats.IdleAvgA, cmp.IdleDevPct);
            Row(1, "PEAK arus", _baseline.Stats.PeakA, suspect.Stats.PeakA, cmp.PeakDevPct);
            Row(2, "BURST maks", _baseline.Stats.BurstMaxA, suspect.Stats.BurstMaxA, cmp.BurstDevPct);
            // Any verdict text that does not start with "ABNORMAL" is treated as normal and
            // colored green.
            bool normal = !cmp.Verdict.StartsWith("ABNORMAL");
            _lblVerdict.ForeColor = normal ? Color.FromArgb(80, 255, 140) : Color.FromArgb(255, 90, 90);
            _lblVerdict.Text = "Verdict: " + cmp.Verdict;
            _pnlGraph.Measured = suspect.Samples.Select(s => (s.T, s.I)).ToList();
            _pnlGraph.Invalidate();
        }

        /// <summary>
        /// Runs every 150 ms on the UI thread and drives both the live display and the recording.
        /// </summary>
        private void TimerTick(object? s, EventArgs e)
        {
            // A NaN from UDP falls back to the static PsuTelemetry value.
            double v = double.IsNaN(_liveV) ? PsuTelemetry.Voltage : _liveV;
            double i = double.IsNaN(_liveI) ? PsuTelemetry.Current : _liveI;
            if (!double.IsNaN(v) || !double.IsNaN(i))
            {
                _lblLive.Text = (double.IsNaN(v) ? "-- V" : $"{v:0.00} V") + "   " + (double.IsNaN(i) ? "-- A" : $"{i:0.000} A");
                _histV.Enqueue(double.IsNaN(v) ? 0 : v); _histI.Enqueue(double.IsNaN(i) ? 0 : i);
                if (_histV.Count > 500) _histV.Dequeue();
                if (_histI.Count > 500) _histI.Dequeue();
            }
            // A tick is recorded only when current is known; voltage may still be NaN in the
            // sample.
            if (_recording && !double.IsNaN(i))
                _rec.Add(new Sample { T = (DateTime.Now - _recStart).TotalSeconds, V = v, I = i });
            // The graph gets snapshot arrays, so later queue changes do not affect a paint in
            // progress.
            _pnlGraph.V = _histV.ToArray(); _pnlGraph.I = _histI.ToArray(); _pnlGraph.Invalidate();
        }

        /// <summary>
        /// Stops the timer, cancels the receive loop and closes the socket; each step ignores its
        /// own errors.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try { _timer.Stop(); _timer.Dispose(); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _udp?.Close(); } catch { }
        }

        // ------------------------------------------------------------------ helpers

        private sealed class LibItem
        {
            public readonly PowerSequenceLibrary.Profile Profile; public readonly string Path;
            public LibItem(PowerSequenceLibrary.Profile p, string path) { Profile = p; Path = path; }
            /// <summary>
            /// This text is what the library list shows and what the baseline label prints.
            /// </summary>
            public override string ToString() => $"{Profile.Merk} {Profile.Type} ({Profile.Ram}/{Profile.Rom}) SIM-{Profile.Sim} WiFi-{Profile.Wifi} {Profile.Fase}";
        }

        // ---------------- ComparePanel (custom paint: baseline vs measured) ----------------
        private sealed class ComparePanel : Panel
        {
            /// <summary>
            /// Baseline and Measured are (seconds, amps) points; a baseline with at least two
            /// points selects the comparison view over the live V/I view.
            /// </summary>
            public List<(double t, double i)>? Baseline, Measured;
            public double[] V = Array.Empty<double>(), I = Array.Empty<double>();
            public ComparePanel() { DoubleBuffered = true; }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.Clear(Color.FromArgb(12, 16, 22));
                int w = ClientSize.Width, h = ClientSize.Height;
                if (w < 8 || h < 8) return;
                using var gridPen = new Pen(Color.FromArgb(35, 42, 56));
                // Draws about 10 vertical and 6 horizontal grid lines; Math.Max keeps the step at
                // least 1 pixel.
                for (int x = 0; x <= w; x += Math.Max(1, w / 10)) g.DrawLine(gridPen, x, 0, x, h);
                for (int y = 0; y <= h; y += Math.Max(1, h / 6)) g.DrawLine(gridPen, 0, y, w, y);

                if (Baseline != null && Baseline.Count > 1)
                {
                    // Hijau = suspect, abu-abu = baseline.
                    double allMax = Math.Max(0.01, Baseline.Max(p => p.i));
                    if (Measured != null && Measured.Count > 0) allMax = Math.Max(allMax, Measured.Max(p => p.i));
                    allMax *= 1.15;
                    // The time axis ends at the later of the two last timestamps, at least 0.1 s;
                    // this relies on samples being in time order, as recording appends them.
                    double tMax = Baseline.Last().t;
                    if (Measured != null && Measured.Count > 0) tMax = Math.Max(tMax, Measured.Last().t);
                    tMax = Math.Max(0.1, tMax);

                    void Draw(List<(double t, double i)> pts, Color c)
                    {
                        using var pen = new Pen(c, 1.6f);
                        for (int k = 1; k < pts.Count; k++)
                        {
                            float x1 = (float)(pts[k - 1].t / tMax * (w - 1)), x2 = (float)(pts[k].t / tMax * (w - 1));
                            // Current maps from 4 px above the bottom (0 A) to 4 px below the top
                            // (full scale).
                            float y1 = (float)(h - 4 - pts[k - 1].i / allMax * (h - 8)), y2 = (float)(h - 4 - pts[k].i / allMax * (h - 8));
                            g.DrawLine(pen, x1, y1, x2, y2);
                        }
                    }
                    Draw(Baseline, Color.FromArgb(140, 150, 170));
                    if (Measured != null && Measured.Count > 1) Draw(Measured, Color.FromArgb(80, 255, 140));

                    using var bGray = new SolidBrush(Color.FromArgb(140, 150, 170)); using var bGreen = new SolidBrush(Color.FromArgb(80, 255, 140));
                    using var f = new Font("Segoe UI", 7.5f);
                    g.DrawString("abu-abu = baseline", f, bGray, 6, 4);
                    g.DrawString("hijau = terukur", f, bGreen, 6, 16);
                    return;
                }
                // No baseline → just live graph.
                if (V.Length < 2) { using var br = new SolidBrush(Color.FromArgb(100, 110, 130)); g.DrawString("Grafik V/I — data live M3005D", new Font("Segoe UI", 8f), br, 6, 4); return; }
                // Example: a 4.2 V peak picks 5 V (4.2 ≤ 4.5), while 4.6 V picks 10 V; a 1.0 A
                // peak picks 1.5 A.
                double vScale = NiceScale(V.Max(), new[] { 5.0, 10.0, 15.0, 20.0, 25.0, 30.0 });
                double cScale = NiceScale(I.Max(), new[] { 0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 5.0 });
                using (var font = new Font("Segoe UI", 6.5f))
                using (var brCurrentLbl = new SolidBrush(Color.FromArgb(80, 255, 140)))
                using (var brVoltLbl = new SolidBrush(Color.FromArgb(60, 180, 255)))
                {
                    // Finer number formats are used for small scales so the six tick labels stay
                    // distinct, e.g. 0.5 A / 6 shows as 0.083.
                    string cFmt = cScale >= 2 ? "0.#" : "0.0##";
                    string vFmt = vScale >= 10 ? "0" : "0.#";
                    for (int step = 1; step <= 6; step++)
                    {
                        // Step 6 lands at y = 4, the top of the plot area, matching the curve
                        // mapping below.
                        float y = h - 4 - (h - 8) * step / 6;
                        string leftLbl = (cScale * step / 6.0).ToString(cFmt);   // arus pada skala kiri
                        string rightLbl = (vScale * step / 6.0).ToString(vFmt);  // tegangan pada skala kanan
                        g.DrawString(leftLbl, font, brCurrentLbl, 2, y - 7);
                        var sizeR = g.MeasureString(rightLbl, font);
                        g.DrawString(rightLbl, font, brVoltLbl, w - sizeR.Width - 2, y - 7);
                    }
                }
                using var pv = new Pen(Color.FromArgb(60, 180, 255), 1.5f); using var pc = new Pen(Color.FromArgb(80, 255, 140), 1.5f);
                for (int k = 1; k < V.Length; k++)
                {
                    // Points are spread evenly over the width by index, not by time, so the oldest
                    // history entry is at the left edge.
                    int x1 = (k - 1) * (w - 1) / (V.Length - 1), x2 = k * (w - 1) / (V.Length - 1);
                    g.DrawLine(pv, x1, (float)(h - 4 - V[k - 1] / vScale * (h - 8)), x2, (float)(h - 4 - V[k] / vScale * (h - 8)));
                    g.DrawLine(pc, x1, (float)(h - 4 - I[k - 1] / cScale * (h - 8)), x2, (float)(h - 4 - I[k] / cScale * (h - 8)));
                }
                using var br2 = new SolidBrush(Color.FromArgb(140, 150, 170));
                g.DrawString($"skala: V maks {vScale:0.0}V  ·  I maks {cScale:0.00}A", new Font("Segoe UI", 7f), br2, 4, 2);
            }
            /// <summary>
            /// Returns the first step that leaves at least 10% headroom over max; values above 90%
            /// of the last step take the last step, and the curve can then pass the top.
            /// </summary>
            private static double NiceScale(double max, double[] steps)
            {
                double m = Math.Max(0, max);
                foreach (var s in steps) if (m <= s * 0.9) return s;
                return steps[^1];
            }
        }
    }
}
