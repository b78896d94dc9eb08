/*
 * Builds and wires the main window of a USB power meter: voltage, current, power and shunt cards,
 * min/max/avg cards, a live graph, a right-hand diagnosis column, and a bottom bar for connection
 * mode, port, recording and I/V calibration offsets. The constructor only lays out controls and
 * hooks their events to methods of the partial class, so each user action goes straight to a
 * handler there. Voltage and current samples sit in two queues guarded by _lock and capped at
 * MaxSamples. A 500 ms timer drives PSU sampling, the connection watch, zero-padding while stopped
 * and every refresh. Closing the form stops listening and clears the live hub.
 */
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Net.Sockets;
using IxdaTo.WinForms;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        /// <summary>
        /// These four metric labels are reassigned in the constructor to the labels that
        /// MakeMetricCard returns. A readonly field may be set again inside a constructor, so the
        /// Label from this initializer is replaced before it is ever added to a container, and
        /// later text updates reach the card label instead.
        /// </summary>
        private readonly Label _lblVoltage = new();
        private readonly Label _lblCurrent = new();
        private readonly Label _lblPower = new();
        private readonly Label _lblShunt = new();
        private readonly Label _lblStatus = new();
        private readonly Label _lblWifi = new();
        /// <summary>
        /// The three statistics labels start with dash placeholders for min, max and average. They
        /// are positioned by Location and Size inside their stat cards rather than docked, so they
        /// keep a fixed 300 by 36 pixel box whatever the card width.
        /// </summary>
        private readonly Label _lblStatsV = new();
        private readonly Label _lblStatsC = new();
        private readonly Label _lblStatsP = new();
        /// <summary>
        /// The panel's only Paint handler passes the event's Graphics straight to DrawGraph, so all
        /// chart drawing lives in that method and nothing is kept between paints here.
        /// </summary>
        private readonly DoubleBufferedPanel _pnlGraph = new();
        private readonly Button _btnStart = new();
        private readonly Button _btnStop = new();
        private readonly Button _btnClear = new();
        /// <summary>
        /// Recording length in seconds, kept in step with _cmbDurasiRekam by that combo's handler.
        /// The initial 15 matters because the combo's first selection is made before its handler is
        /// attached.
        /// </summary>
        private readonly Button _btnRekam = new();
        private readonly ComboBox _cmbDurasiRekam = new();
        private int _rekamDurationSec = 15;
        private string _rekamFolder = "";
        private readonly Label _lblPackets = new();
        private readonly ComboBox _cmbMode = new();
        private readonly ComboBox _cmbPort = new();
        /// <summary>
        /// Both offset sliders run from -100 to 100, and each step is read as 0.01 of a unit. An
        /// offset therefore spans -1.00 to +1.00 A for current and -1.00 to +1.00 V for voltage.
        /// The sliders are disabled except while the matching EDIT mode is on.
        /// </summary>
        private readonly TrackBar _trkCurrentOffset = new();
        private readonly TrackBar _trkVoltageOffset = new();
        private readonly Label _lblCalCurrent = new();
        private readonly Label _lblCalVoltage = new();
        /// <summary>
        /// Each axis has an EDIT, a SIMPAN and a BATAL button. At rest only EDIT is visible; EDIT
        /// swaps itself out for the other two until one of them ends the edit.
        /// </summary>
        private readonly Button _btnEditI = new();
        private readonly Button _btnSaveI = new();
        private readonly Button _btnCancelI = new();
        private readonly Button _btnEditV = new();
        private readonly Button _btnSaveV = new();
        private readonly Button _btnCancelV = new();

        /// <summary>
        /// Rolling voltage and current histories, pre-sized to MaxSamples and trimmed back to that
        /// count after each append in the timer. Queue&lt;T&gt; is not thread-safe, so the
        /// constructor touches them only under _lock, and any other code that shares them has to
        /// take the same lock.
        /// </summary>
        private readonly Queue<double> _voltageHistory = new(MaxSamples);
        private readonly Queue<double> _currentHistory = new(MaxSamples);
        /// <summary>
        /// Lock object for the two history queues. The timer holds it across both appends, so the
        /// queues are padded together as one step.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Starts at DateTime.MinValue, like the other timestamp fields below. Any elapsed time
        /// computed from it before a first real assignment is therefore huge rather than small.
        /// </summary>
        private DateTime _latestTime = DateTime.MinValue;

        private string _wifiIp = "";

        private readonly Panel _psuStrip = new();
        private readonly ToggleSwitch _tglSumberPsu = new();
        private readonly Label _lblSumberState = new();
        private readonly Label _lblSumberNote = new();
        /// <summary>
        /// The setting object is loaded once here. Field initializers run before the constructor
        /// body, so _asSet is already populated when BuildPsuStrip and SinkronSumberDariJenis run
        /// at the end of the constructor.
        /// </summary>
        private readonly AsistenShortSetting _asSet = AsistenShortSetting.Load();
        private DateTime _psuTungguSejak = DateTime.MinValue;
        private string _latestProtocol = "Standard";   // protokol USB varian terkini
        private string _latestProtocolDetail = "";

        private readonly Label _lblDiagCategory = new();
        private readonly Label _lblDiagTitle = new();
        private readonly TextBox _txtDiagDesc = new();
        private readonly ListBox _lstDiagSteps = new();
        /// <summary>
        /// Starts unchecked. The constructor calls UpdateDiagControlsEnabled while it is off, and
        /// its CheckedChanged handler is the place in this constructor that re-applies that method
        /// after a user toggle.
        /// </summary>
        private readonly ToggleSwitch _toggleDiag = new();
        private readonly Label _lblToggleState = new();

        // Dropdown analisa HP
        private readonly ComboBox _cmbModeHp = new();
        private readonly ComboBox _cmbJenisDevice = new();
        private readonly ComboBox _cmbKerusakanHp = new();
        private readonly Label _lblModeHp = new();
        private readonly Label _lblJenisDevice = new();
        private readonly Label _lblDetailKondisi = new();
        private readonly Label _lblDiagStable = new();
        private readonly Button _btnCekDeteksiPc = new();
        private string _selectedKerusakan = "";
        // Dropdown analisa kasus
        private readonly ComboBox _cmbKerusakan = new();
        // Service & Nota
        private string _serviceNota = "";
        private string _pendingMerk = "";
        private string _pendingType = "";
        // Konteks tab lain diikuti / daftar merk-type disegarkan (juga muat katalog yang dimulainya): tidak didorong balik ke nota.
        private readonly AsyncLocal<bool> _tanpaDorong = new();
        private UsbAiAnalyzer.DeviceSpecContext _deviceSpec = new();
        private readonly Label _lblServiceNota = new();


        // Status HP (ON/OFF) untuk skenario kerusakan
        private bool _hpMenyala = true;
        private string _customKerusakanLabel = "";

        // Dropdown merk & type HP
        private readonly ComboBox _cmbMerkHp = new();
        private readonly ComboBox _cmbTypeHp = new();
        private readonly Label _lblMerkHp = new();
        private readonly Label _lblTypeHp = new();

        // Dropdown analisa kasus - JENIS KERUSAKAN + NOMOR NOTA
        private readonly ComboBox _cmbKerusakanCase = new();
        /// <summary>
        /// Despite its name this is a read-only TextBox, not a Label. The nota number shown in it
        /// can be selected and copied but not edited, and it starts with a dash placeholder.
        /// </summary>
        private readonly TextBox _lblNotaCase = new();
        private readonly Label _lblKerusakanHp = new();

        // Panel UJI
        private readonly Button _btnUjiSpekAi = new();
        private readonly Button _btnUjiPengisian = new();

        private readonly Button _btnAiAnalisa = new();
        private readonly Button _btnAiSettings = new();
        private readonly TextBox _txtAiResult = new();
        private readonly Label _lblAiStatus = new();
        private readonly Label _lblUjiPengisian = new();
        private readonly Label _lblSpekAi = new();
        private readonly DataGridView _gridSpek = new();        // Panel 3: SPESIFIKASI PENGISIAN DAYA
        private readonly DataGridView _gridUji = new();         // Panel 4: ANALISA PENGISIAN DAYA - HP MENYALA
        private readonly DataGridView _gridUjiMati = new();     // Panel 5: ANALISA PENGISIAN DAYA - HP MATI TOTAL
        private readonly DataGridView _gridDeteksiPc = new();   // Panel 6: DETEKSI DI PC
        private readonly Label _lblHeaderUjiMenyala = new();
        private readonly Label _lblHeaderUjiMati = new();
        private readonly Label _lblHeaderDeteksiPc = new();
        private readonly Button _btnDeteksiPc = new();

        private string _espCommandIp = "";
        private string _lastDpdmModeSent = "";
        private DateTime _fakeHighVSinceUtc = DateTime.MinValue;


        private DateTime _lastForce5vSentUtc = DateTime.MinValue;

        // Result label besar untuk perbandingan
        private readonly Label _lblCompareResult = new();
        private readonly Label _lblCompareTitle = new();
        private readonly Label _lblAnalisaMatiTitle = new();

        /// <summary>
        /// Starts at double.MinValue, far below any real current. A difference taken against it
        /// before a first reading is stored comes out enormous.
        /// </summary>
        private double _prevCurrentA = double.MinValue;
        private DateTime _stableSince = DateTime.MinValue;
        private DateTime _aiSampleWindowStart = DateTime.MinValue;

        // Ucapan TTS: sebut tegangan saat berubah
        private double _voiceAnnouncedV = double.NaN;
        /// <summary>
        /// Both spoken-voltage fields start as NaN. NaN is unequal to every number, itself
        /// included, so an equality test against them fails, and double.IsNaN is how to tell that
        /// no voltage has been announced or queued yet.
        /// </summary>
        private double _voicePendingV = double.NaN;


        /// <summary>
        /// The constructor builds the UI in this order: title, stats row, graph, diagnosis column,
        /// bottom bar, then the PSU strip. Only after that does it add the top-level containers to
        /// Controls. The order of those final Add calls, not the order of creation, decides where
        /// each part sits on screen.
        /// </summary>
        public UsbAnalyzerForm()
        {
            // The window caption and the header label both go through StoreDisplayName.WithStore
            // with the same base text, so the two show the same title.
            Text = StoreDisplayName.WithStore("USB ANALYZER BY NORTHWIND LAB");
            StartPosition = FormStartPosition.CenterScreen;
            // The minimum size keeps the fixed-width parts from crushing the graph and the
            // percentage columns. These parts are the 380-pixel diagnosis column, the 280-pixel
            // WiFi card and the fixed bottom-bar columns.
            Size = new Size(1180, 830);
            MinimumSize = new Size(1080, 720);
            Font = new Font("Segoe UI", 9f);
            MinimizeBox = true;
            MaximizeBox = true;
            BackColor = Color.FromArgb(18, 22, 30);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.Sizable;

            // The title block is a 4x2 grid with four columns of 25 percent each. The first row is
            // 30 pixels and holds the header across three columns plus the nota label in the
            // fourth; the second row is 100 pixels and holds the metric cards.
            var title = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 140,
                BackColor = Color.FromArgb(24, 30, 42),
                ColumnCount = 4,
                RowCount = 2,
                Padding = new Padding(16, 8, 16, 8)
            };
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            title.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            title.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
            var lblHeader = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 180, 60), Text = StoreDisplayName.WithStore("USB ANALYZER BY NORTHWIND LAB"), TextAlign = ContentAlignment.BottomLeft };
            title.Controls.Add(lblHeader, 0, 0);
            title.SetColumnSpan(lblHeader, 3);

            // Service & Nota ID label (right column, row 0)
            _lblServiceNota.AutoSize = false;
            _lblServiceNota.Dock = DockStyle.Fill;
            _lblServiceNota.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _lblServiceNota.ForeColor = Color.FromArgb(180, 220, 255);
            _lblServiceNota.TextAlign = ContentAlignment.BottomRight;
            _lblServiceNota.Text = "";
            title.Controls.Add(_lblServiceNota, 3, 0);

            // Each card call passes a distinct index from 0 to 3, one per title column. The accent
            // colors match the ones used elsewhere for the same quantity: blue for voltage in the
            // stats heading and Cal V label, green for current, and amber for power.
            _lblVoltage = MakeMetricCard(title, "TEGANGAN", "Volt",    Color.FromArgb(60,180,255), 0);
            _lblCurrent = MakeMetricCard(title, "ARUS",      "Ampere", Color.FromArgb(80,255,140), 1);
            _lblPower   = MakeMetricCard(title, "DAYA",      "Watt",   Color.FromArgb(255,180,60), 2);
            _lblShunt   = MakeMetricCard(title, "SHUNT",     "mV",     Color.FromArgb(220,120,255), 3);

            // Panel statistik TEGANGAN (V), ARUS (A), DAYA (W)
            var statsRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Color.FromArgb(20, 26, 38),
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(16, 6, 16, 6)
            };
            // The WiFi card column is a fixed 280 pixels, enough for its 260-pixel labels placed 8
            // pixels in. The three stat cards split the remaining width 33/33/34, so the
            // percentages add up to 100.
            statsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,280f));
            statsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            statsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            statsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            statsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // WiFi/UDP status card
            var pnlWifi = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 36, 52),
                Margin = new Padding(0, 0, 6, 0)
            };
            var lblWifiTitle = new Label
            {
                AutoSize = false,
                Location = new Point(8, 4), Size = new Size(260, 16),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(140, 150, 170),
                Text = "WIFI / UDP STATUS"
            };
            // Sized and placed by hand inside its card, like the stats labels. It starts with a
            // fixed not-connected text and is changed only by code outside this constructor.
            _lblWifi.AutoSize = false;
            _lblWifi.Location = new Point(8, 22);
            _lblWifi.Size = new Size(260, 36);
            _lblWifi.Font = new Font("Segoe UI", 8.5f);
            _lblWifi.ForeColor = Color.FromArgb(180, 190, 210);
            _lblWifi.Text = "Tidak terhubung";
            pnlWifi.Controls.Add(lblWifiTitle);
            pnlWifi.Controls.Add(_lblWifi);
            statsRow.Controls.Add(pnlWifi, 0, 0);

            // Statistik Tegangan
            var pnlStatsV = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 36, 52),
                Margin = new Padding(6, 0, 6, 0)
            };
            var lblSV = new Label { AutoSize = false, Location = new Point(8,4), Size = new Size(300,16), Font = new Font("Segoe UI",7.5f,FontStyle.Bold), ForeColor = Color.FromArgb(60,180,255), Text = "STATISTIK TEGANGAN (V)" };
            _lblStatsV.AutoSize = false; _lblStatsV.Location = new Point(8,22); _lblStatsV.Size = new Size(300,36);
            _lblStatsV.Font = new Font("Segoe UI",8.5f); _lblStatsV.ForeColor = Color.FromArgb(180,190,210);
            _lblStatsV.Text = "Min: —  Max: —  Avg: —";
            pnlStatsV.Controls.Add(lblSV); pnlStatsV.Controls.Add(_lblStatsV);
            statsRow.Controls.Add(pnlStatsV, 1, 0);

            // Statistik Arus
            var pnlStatsC = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 36, 52),
                Margin = new Padding(6, 0, 0, 0)
            };
            var lblSC = new Label { AutoSize=false, Location=new Point(8,4), Size=new Size(300,16), Font=new Font("Segoe UI",7.5f,FontStyle.Bold), ForeColor=Color.FromArgb(80,255,140), Text="STATISTIK ARUS (A)" };
            _lblStatsC.AutoSize=false; _lblStatsC.Location=new Point(8,22); _lblStatsC.Size=new Size(300,36);
            _lblStatsC.Font=new Font("Segoe UI",8.5f); _lblStatsC.ForeColor=Color.FromArgb(180,190,210);
            _lblStatsC.Text="Min: —  Max: —  Avg: —";
            pnlStatsC.Controls.Add(lblSC); pnlStatsC.Controls.Add(_lblStatsC);
            statsRow.Controls.Add(pnlStatsC, 2, 0);

            // Statistik Daya
            var pnlStatsP = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 36, 52),
                Margin = new Padding(6, 0, 0, 0)
            };
            var lblSP = new Label { AutoSize=false, Location=new Point(8,4), Size=new Size(300,16), Font=new Font("Segoe UI",7.5f,FontStyle.Bold), ForeColor=Color.FromArgb(255,180,60), Text="STATISTIK DAYA (W)" };
            _lblStatsP.AutoSize=false; _lblStatsP.Location=new Point(8,22); _lblStatsP.Size=new Size(300,36);
            _lblStatsP.Font=new Font("Segoe UI",8.5f); _lblStatsP.ForeColor=Color.FromArgb(180,190,210);
            _lblStatsP.Text="Min: —  Max: —  Avg: —";
            pnlStatsP.Controls.Add(lblSP); pnlStatsP.Controls.Add(_lblStatsP);
            statsRow.Controls.Add(pnlStatsP, 3, 0);

            // Docked Fill, so the graph gets whatever area the title, PSU strip, stats row, bottom
            // bar and diagnosis column leave. That works because it is the first control added to
            // the form's Controls further down.
            _pnlGraph.Dock = DockStyle.Fill;
            _pnlGraph.BackColor = Color.FromArgb(12, 16, 22);
            _pnlGraph.Paint += (_, e) => DrawGraph(e.Graphics);
            // A fixed 380-pixel column on the right with AutoScroll on. When its stacked sections
            // are taller than the window a scroll bar appears instead of the lower sections being
            // cut off.
            _diagPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 380,
                BackColor = Color.FromArgb(24, 30, 42),
                AutoScroll = true,
            };

            // ================================================================
            // PANEL DIAGNOSA
            // ================================================================
            // ROW 1: MERK HP | TYPE HP
            var rowMerk = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 56,
                ColumnCount = 2, RowCount = 2,
                BackColor = Color.FromArgb(24, 30, 42),
                Padding = new Padding(10, 2, 10, 2)
            };
            // Merk and type share one 2x2 table: a 16-pixel caption row over a 28-pixel combo row,
            // in two equal columns. The jenis/kondisi row below reuses the same pattern.
            rowMerk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowMerk.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowMerk.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            rowMerk.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            _lblMerkHp.AutoSize = false; _lblMerkHp.Dock = DockStyle.Fill;
            _lblMerkHp.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _lblMerkHp.ForeColor = Color.FromArgb(140, 150, 170);
            _lblMerkHp.Text = "MERK HP:"; _lblMerkHp.TextAlign = ContentAlignment.BottomLeft;
            rowMerk.Controls.Add(_lblMerkHp, 0, 0);
            _lblTypeHp.AutoSize = false; _lblTypeHp.Dock = DockStyle.Fill;
            _lblTypeHp.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _lblTypeHp.ForeColor = Color.FromArgb(140, 150, 170);
            _lblTypeHp.Text = "TYPE HP:"; _lblTypeHp.TextAlign = ContentAlignment.BottomLeft;
            rowMerk.Controls.Add(_lblTypeHp, 1, 0);
            // DropDownList style blocks typed entries, so SelectedItem is always one of Items. The
            // string comparisons in the handlers below therefore only ever see list values.
            _cmbMerkHp.Dock = DockStyle.Fill; _cmbMerkHp.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbMerkHp.Font = new Font("Segoe UI", 8.5f);
            _cmbMerkHp.BackColor = Color.FromArgb(40, 48, 64); _cmbMerkHp.ForeColor = Color.White;
            // Index 0 is a placeholder, not a brand. The VisibleChanged refresh treats index 0 as
            // nothing chosen and skips the type reload for it.
            _cmbMerkHp.Items.Add("(pilih merk...)"); _cmbMerkHp.SelectedIndex = 0;
            // Choosing a real merk runs three steps in this order: reload the type list for that
            // merk, call TryPushDpdmModeToEsp(false), then push the device context.
            _cmbMerkHp.SelectedIndexChanged += (_, _) => {
                // The "Lainnya" entry is not a brand; it opens the manager dialog instead.
                // BeginInvoke queues the dialog on the message loop, so it opens after this
                // handler and the combo's own selection processing have finished. The early return
                // skips the type reload and both pushes for that entry.
                if (string.Equals(_cmbMerkHp.SelectedItem?.ToString(), "Lainnya", StringComparison.OrdinalIgnoreCase))
                {
                    // Buka dialog kelola merk setelah selesai event
                    BeginInvoke(new Action(() => ShowLainnyaManagerDialog(true, null)));
                    return;
                }
                LoadTypeDropdownAsync();
                TryPushDpdmModeToEsp(false);
                PushDeviceContext();
            };
            rowMerk.Controls.Add(_cmbMerkHp, 0, 1);
            _cmbTypeHp.Dock = DockStyle.Fill; _cmbTypeHp.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbTypeHp.Font = new Font("Segoe UI", 8.5f);
            _cmbTypeHp.BackColor = Color.FromArgb(40, 48, 64); _cmbTypeHp.ForeColor = Color.White;
            _cmbTypeHp.Items.Add("(pilih type...)"); _cmbTypeHp.SelectedIndex = 0;
            _cmbTypeHp.SelectedIndexChanged += (_, _) => {
                if (string.Equals(_cmbTypeHp.SelectedItem?.ToString(), "Lainnya", StringComparison.OrdinalIgnoreCase))
                {
                    // The merk text is read now, before BeginInvoke, so the dialog receives the
                    // merk selected at this moment even if the merk combo changes before the
                    // queued call runs. A null selection becomes an empty string.
                    string parentMerk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
                    BeginInvoke(new Action(() => ShowLainnyaManagerDialog(false, parentMerk)));
                    return;
                }
                // A type change alone neither reloads a list nor calls TryPushDpdmModeToEsp; it
                // only pushes the device context.
                PushDeviceContext();
            };
            rowMerk.Controls.Add(_cmbTypeHp, 1, 1);


            // Jenis Device + Kondisi Device (MENYALA / MATI TOTAL)
            var rowMerkMode = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 56,
                ColumnCount = 2, RowCount = 2,
                BackColor = Color.FromArgb(24, 30, 42),
                Padding = new Padding(10, 2, 10, 2)
            };
            rowMerkMode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowMerkMode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowMerkMode.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            rowMerkMode.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            _lblJenisDevice.AutoSize = false; _lblJenisDevice.Dock = DockStyle.Fill;
            _lblJenisDevice.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _lblJenisDevice.ForeColor = Color.FromArgb(140, 150, 170);
            _lblJenisDevice.Text = "JENIS DEVICE:"; _lblJenisDevice.TextAlign = ContentAlignment.BottomLeft;
            rowMerkMode.Controls.Add(_lblJenisDevice, 0, 0);

            _lblModeHp.AutoSize = false; _lblModeHp.Dock = DockStyle.Fill;
            _lblModeHp.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _lblModeHp.ForeColor = Color.FromArgb(140, 150, 170);
            _lblModeHp.Text = "KONDISI DEVICE:"; _lblModeHp.TextAlign = ContentAlignment.BottomLeft;
            rowMerkMode.Controls.Add(_lblModeHp, 1, 0);

            _cmbJenisDevice.Dock = DockStyle.Fill; _cmbJenisDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbJenisDevice.Font = new Font("Segoe UI", 8.5f);
            _cmbJenisDevice.BackColor = Color.FromArgb(40, 48, 64); _cmbJenisDevice.ForeColor = Color.White;
            // Filled once here from whatever catalog data is already on hand, and again on each
            // dropdown open when the pull below succeeds.
            IsiJenisDevice();
            // Refresh katalog device tiap dropdown dibuka
            _cmbJenisDevice.DropDown += async (_, _) =>
            {
                // Each time the list drops down, a catalog pull runs with the arguments false and
                // 10. The list is rebuilt only when that call returns true; on false the current
                // items stay. Because the handler awaits, the rebuild resumes on the UI thread
                // after the pull, which can be while the list is already open.
                if (await KatalogHostinger.TarikAsync(false, 10))
                    IsiJenisDevice();
            };
            // The jenis, kondisi and detail combos all return early while _suppressKondisiEvents
            // is set. Code that refills or reselects them can therefore do so without triggering
            // OnJenisDeviceChanged, ApplyModeFromUi or ApplyDetailFromUi.
            _cmbJenisDevice.SelectedIndexChanged += (_, _) => { if (_suppressKondisiEvents) return; OnJenisDeviceChanged(); };
            rowMerkMode.Controls.Add(_cmbJenisDevice, 0, 1);

            _cmbModeHp.Dock = DockStyle.Fill; _cmbModeHp.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbModeHp.Font = new Font("Segoe UI", 8.5f);
            _cmbModeHp.BackColor = Color.FromArgb(40, 48, 64); _cmbModeHp.ForeColor = Color.White;
            // Two fixed modes. Index 0 is selected before the handler is attached, so
            // ApplyModeFromUi is not called for this initial choice.
            _cmbModeHp.Items.AddRange(new object[] { "MENYALA", "MATI TOTAL" });
            _cmbModeHp.SelectedIndex = 0;
            _cmbModeHp.SelectedIndexChanged += (_, _) => { if (_suppressKondisiEvents) return; ApplyModeFromUi(true); };
            rowMerkMode.Controls.Add(_cmbModeHp, 1, 1);

            // Detail Kondisi + NOMOR NOTA
            var rowDetail = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 96,
                ColumnCount = 2,
                RowCount = 4,
                BackColor = Color.FromArgb(24, 30, 42),
                Padding = new Padding(10, 2, 10, 2)
            };
            rowDetail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowDetail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rowDetail.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            rowDetail.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            rowDetail.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            rowDetail.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            // Detail Kondisi text (spans both columns)
            _lblDetailKondisi.AutoSize = false; _lblDetailKondisi.Dock = DockStyle.Fill;
            _lblDetailKondisi.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _lblDetailKondisi.ForeColor = Color.FromArgb(140, 150, 170);
            _lblDetailKondisi.Text = "DETAIL KERUSAKAN:"; _lblDetailKondisi.TextAlign = ContentAlignment.BottomLeft;
            rowDetail.Controls.Add(_lblDetailKondisi, 0, 0);
            rowDetail.SetColumnSpan(_lblDetailKondisi, 2);

            // This combo receives no items here. ReloadDetailKondisiItems(false), called once the
            // nota row is built, fills it.
            _cmbKerusakanHp.Dock = DockStyle.Fill; _cmbKerusakanHp.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbKerusakanHp.Font = new Font("Segoe UI", 8.5f);
            _cmbKerusakanHp.BackColor = Color.FromArgb(40, 48, 64); _cmbKerusakanHp.ForeColor = Color.White;
            _cmbKerusakanHp.SelectedIndexChanged += (_, _) => { if (_suppressKondisiEvents) return; ApplyDetailFromUi(); };
            rowDetail.Controls.Add(_cmbKerusakanHp, 0, 1);
            rowDetail.SetColumnSpan(_cmbKerusakanHp, 2);

            // NOMOR NOTA label + box
            var lblNotaCaseTitle = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Color.FromArgb(140, 150, 170), Text = "NOMER NOTA:", TextAlign = ContentAlignment.BottomLeft };
            rowDetail.Controls.Add(lblNotaCaseTitle, 0, 2);
            rowDetail.SetColumnSpan(lblNotaCaseTitle, 2);
            _lblNotaCase.Dock = DockStyle.Fill;
            _lblNotaCase.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblNotaCase.ForeColor = Color.FromArgb(180, 220, 255);
            _lblNotaCase.BackColor = Color.FromArgb(40, 48, 64);
            _lblNotaCase.ReadOnly = true;
            _lblNotaCase.BorderStyle = BorderStyle.FixedSingle;
            _lblNotaCase.Text = "—";
            rowDetail.Controls.Add(_lblNotaCase, 0, 3);
            rowDetail.SetColumnSpan(_lblNotaCase, 2);

            // Isi dropdown kondisi HP default (& pertama kali)
            ReloadDetailKondisiItems(false);

            // ========================================================================
            // TOGGLE ON/OFF DIAGNOSA
            // ========================================================================
            var trow = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.FromArgb(24, 30, 42) };
            // The switch and its state label are both set to the off state here, so the first
            // UpdateDiagControlsEnabled call further down sees diagnosis off.
            _toggleDiag.Size = new Size(56, 24);
            _toggleDiag.Location = new Point(10, 4);
            _toggleDiag.Checked = false;
            // A toggle updates the state label text and color, re-applies which diagnosis controls
            // are enabled, and then refreshes the display at once instead of waiting up to 500 ms
            // for the next timer tick.
            _toggleDiag.CheckedChanged += (_, _) =>
            {
                _lblToggleState.Text = _toggleDiag.Checked ? "DIAGNOSA AKTIF" : "DIAGNOSA OFF";
                _lblToggleState.ForeColor = _toggleDiag.Checked ? Color.FromArgb(80, 255, 140) : Color.FromArgb(140, 150, 170);
                UpdateDiagControlsEnabled();
                RefreshDisplay();
            };
            trow.Controls.Add(_toggleDiag);

            _lblToggleState.AutoSize = false;
            _lblToggleState.Location = new Point(76, 6);
            _lblToggleState.Size = new Size(200, 20);
            _lblToggleState.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblToggleState.ForeColor = Color.FromArgb(140, 150, 170);
            _lblToggleState.Text = "DIAGNOSA OFF";
            _lblToggleState.TextAlign = ContentAlignment.MiddleLeft;
            trow.Controls.Add(_lblToggleState);


            // This title is the last section added to the diagnosis column, so it sits at the very
            // top of the stack.
            var lblDiagAnalisaTitle = new Label
            {
                AutoSize = false, Dock = DockStyle.Top, Height = 30,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 180, 60),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Text = "ANALISA BERDASAR ARUS CHARGER",
                BackColor = Color.FromArgb(28, 34, 48)
            };



            // Panel 3: SPESIFIKASI PENGISIAN DAYA (Parameter | Nilai)
            _pnlSpekHost = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(24, 30, 42), Padding = new Padding(8, 2, 8, 4) };
            // The four result grids (spek, uji, uji mati, deteksi PC) are set up the same way
            // except for the header color and the placeholder row. Each has two columns weighted
            // 45/55, is read-only, has no row headers, and does not let the user add, delete or
            // resize rows.
            _gridSpek.Dock = DockStyle.Fill; _gridSpek.BackgroundColor = Color.FromArgb(30, 38, 54); _gridSpek.BorderStyle = BorderStyle.FixedSingle;
            _gridSpek.AllowUserToAddRows = false; _gridSpek.AllowUserToDeleteRows=false; _gridSpek.AllowUserToResizeRows=false; _gridSpek.ReadOnly=true;
            _gridSpek.RowHeadersVisible=false; _gridSpek.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            _gridSpek.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(40, 80, 140); _gridSpek.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            _gridSpek.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _gridSpek.DefaultCellStyle.BackColor=Color.FromArgb(30,38,54); _gridSpek.DefaultCellStyle.ForeColor=Color.White;
            _gridSpek.DefaultCellStyle.Font = new Font("Segoe UI", 8f);
            // The selection colors equal the normal cell colors, so a selected cell looks
            // unselected and the grid reads as a static table.
            _gridSpek.DefaultCellStyle.SelectionBackColor=Color.FromArgb(30,38,54); _gridSpek.DefaultCellStyle.SelectionForeColor=Color.White;
            _gridSpek.EnableHeadersVisualStyles=false;
            // With scroll bars off and rows auto-sized to wrapped text, a grid grows its row
            // heights instead of scrolling. The host panel's height of 80 or 100 pixels is only a
            // starting value; the fit methods hooked to Shown and SizeChanged run once layout
            // exists.
            _gridSpek.ScrollBars = ScrollBars.None;
            _gridSpek.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _gridSpek.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gridSpek.Columns.Add("param","Parameter"); _gridSpek.Columns.Add("value","Nilai");
            _gridSpek.Columns[0].FillWeight=45f; _gridSpek.Columns[1].FillWeight=55f;
            // Each grid starts with a single Status row whose text tells the user which action to
            // take first.
            _gridSpek.Rows.Add("Status","(klik tombol di atas)");
            _pnlSpekHost.Controls.Add(_gridSpek);

            // Tombol SPESIFIKASI PENGISIAN DAYA (di atas grid, rata penuh)
            var trowSpek = new TableLayoutPanel { Dock=DockStyle.Top, Height=36, ColumnCount=1, RowCount=1, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,2) };
            trowSpek.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            // The button calls UjiSpekChargingAi directly. It is added after the spek grid host,
            // so it sits above that grid in the docked stack.
            _btnUjiSpekAi.Text = "SPESIFIKASI PENGISIAN DAYA"; _btnUjiSpekAi.Dock=DockStyle.Fill; _btnUjiSpekAi.Margin=new Padding(0);
            _btnUjiSpekAi.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _btnUjiSpekAi.BackColor=Color.FromArgb(40,80,140); _btnUjiSpekAi.ForeColor=Color.White;
            _btnUjiSpekAi.FlatStyle=FlatStyle.Flat; _btnUjiSpekAi.FlatAppearance.BorderSize=1; _btnUjiSpekAi.FlatAppearance.BorderColor=Color.FromArgb(80,120,180); _btnUjiSpekAi.Cursor=Cursors.Hand;
            _btnUjiSpekAi.Click += (_, _) => { UjiSpekChargingAi(); };
            trowSpek.Controls.Add(_btnUjiSpekAi, 0, 0);

            // Tombol ANALISA AI
            var trowAi = new TableLayoutPanel { Dock=DockStyle.Top, Height=36, ColumnCount=2, RowCount=1, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,2) };
            // The AI row gives the analyze button all the remaining width and the settings button
            // a fixed 40 pixels.
            trowAi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f)); trowAi.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,40));
            _btnAiAnalisa.Text = "ANALISA AI (5–10 dtk)"; _btnAiAnalisa.Dock=DockStyle.Fill; _btnAiAnalisa.Margin=new Padding(0,0,4,0);
            _btnAiAnalisa.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _btnAiAnalisa.BackColor=Color.FromArgb(120,60,160); _btnAiAnalisa.ForeColor=Color.White;
            _btnAiAnalisa.FlatStyle=FlatStyle.Flat; _btnAiAnalisa.FlatAppearance.BorderSize=1; _btnAiAnalisa.FlatAppearance.BorderColor=Color.FromArgb(160,120,200); _btnAiAnalisa.Cursor=Cursors.Hand;
            // AnalisaAiAsync is called without being awaited, so the click handler returns at once
            // and any progress or result display happens inside that method.
            _btnAiAnalisa.Click += (_, _) => { AnalisaAiAsync(); };
            trowAi.Controls.Add(_btnAiAnalisa, 0, 0);
            _btnAiSettings.Text = "⚙"; _btnAiSettings.Dock=DockStyle.Fill; _btnAiSettings.Margin=new Padding(0);
            _btnAiSettings.Font = new Font("Segoe UI", 10f, FontStyle.Bold); _btnAiSettings.BackColor=Color.FromArgb(40,50,70); _btnAiSettings.ForeColor=Color.White;
            _btnAiSettings.FlatStyle=FlatStyle.Flat; _btnAiSettings.FlatAppearance.BorderSize=1; _btnAiSettings.FlatAppearance.BorderColor=Color.FromArgb(80,90,110); _btnAiSettings.Cursor=Cursors.Hand;
            _btnAiSettings.Click += (_, _) => { OpenAiSettings(); };
            trowAi.Controls.Add(_btnAiSettings, 1, 0);

            // Header ANALISA PENGISIAN - HP MENYALA
            var hrMenyalaUji = new Panel { Dock=DockStyle.Top, Height=22, BackColor=Color.FromArgb(28,34,48) };
            _lblHeaderUjiMenyala.Dock=DockStyle.Fill; _lblHeaderUjiMenyala.Font=new Font("Segoe UI",8f,FontStyle.Bold);
            _lblHeaderUjiMenyala.ForeColor=Color.FromArgb(80,200,140); _lblHeaderUjiMenyala.Text="ANALISA PENGISIAN DAYA - HP MENYALA";
            _lblHeaderUjiMenyala.TextAlign=ContentAlignment.MiddleLeft; _lblHeaderUjiMenyala.Padding=new Padding(8,0,0,0);
            hrMenyalaUji.Controls.Add(_lblHeaderUjiMenyala);

            // Panel 4: ANALISA PENGISIAN DAYA - HP MENYALA
            _pnlUjiHost = new Panel { Dock=DockStyle.Top, Height=100, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,4) };
            _gridUji.Dock = DockStyle.Fill; _gridUji.BackgroundColor = Color.FromArgb(30, 38, 54); _gridUji.BorderStyle=BorderStyle.FixedSingle;
            _gridUji.AllowUserToAddRows=false; _gridUji.AllowUserToDeleteRows=false; _gridUji.AllowUserToResizeRows=false;
            _gridUji.ReadOnly=true; _gridUji.RowHeadersVisible=false; _gridUji.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            _gridUji.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(40, 100, 60); _gridUji.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            _gridUji.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _gridUji.DefaultCellStyle.BackColor=Color.FromArgb(30,38,54); _gridUji.DefaultCellStyle.ForeColor=Color.White;
            _gridUji.DefaultCellStyle.Font = new Font("Segoe UI", 8f);
            _gridUji.DefaultCellStyle.SelectionBackColor=Color.FromArgb(30,38,54); _gridUji.DefaultCellStyle.SelectionForeColor=Color.White;
            _gridUji.EnableHeadersVisualStyles=false;
            _gridUji.ScrollBars = ScrollBars.None;
            _gridUji.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _gridUji.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gridUji.Columns.Add("param","Parameter"); _gridUji.Columns.Add("value","Nilai");
            _gridUji.Columns[0].FillWeight=45f; _gridUji.Columns[1].FillWeight=55f;
            _gridUji.Rows.Add("Status","(klik SPESIFIKASI dulu, lalu ukur arus)");
            _pnlUjiHost.Controls.Add(_gridUji);
            // Header ANALISA PENGISIAN - HP MATI TOTAL
            var hrMatiUji = new Panel { Dock=DockStyle.Top, Height=22, BackColor=Color.FromArgb(28,34,48) };
            _lblHeaderUjiMati.Dock=DockStyle.Fill; _lblHeaderUjiMati.Font=new Font("Segoe UI",8f,FontStyle.Bold);
            _lblHeaderUjiMati.ForeColor=Color.FromArgb(220,100,100); _lblHeaderUjiMati.Text="ANALISA PENGISIAN DAYA - HP MATI TOTAL";
            _lblHeaderUjiMati.TextAlign=ContentAlignment.MiddleLeft; _lblHeaderUjiMati.Padding=new Padding(8,0,0,0);
            hrMatiUji.Controls.Add(_lblHeaderUjiMati);

            // Panel 5: ANALISA PENGISIAN DAYA - HP MATI TOTAL
            _pnlUjiMatiHost = new Panel { Dock=DockStyle.Top, Height=80, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,4) };
            _gridUjiMati.Dock = DockStyle.Fill; _gridUjiMati.BackgroundColor = Color.FromArgb(30, 38, 54); _gridUjiMati.BorderStyle=BorderStyle.FixedSingle;
            _gridUjiMati.AllowUserToAddRows=false; _gridUjiMati.AllowUserToDeleteRows=false; _gridUjiMati.AllowUserToResizeRows=false;
            _gridUjiMati.ReadOnly=true; _gridUjiMati.RowHeadersVisible=false; _gridUjiMati.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            _gridUjiMati.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(140, 40, 40); _gridUjiMati.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            _gridUjiMati.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _gridUjiMati.DefaultCellStyle.BackColor=Color.FromArgb(30,38,54); _gridUjiMati.DefaultCellStyle.ForeColor=Color.White;
            _gridUjiMati.DefaultCellStyle.Font = new Font("Segoe UI", 8f);
            _gridUjiMati.DefaultCellStyle.SelectionBackColor=Color.FromArgb(30,38,54); _gridUjiMati.DefaultCellStyle.SelectionForeColor=Color.White;
            _gridUjiMati.EnableHeadersVisualStyles=false;
            _gridUjiMati.ScrollBars = ScrollBars.None;
            _gridUjiMati.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _gridUjiMati.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gridUjiMati.Columns.Add("param","Parameter"); _gridUjiMati.Columns.Add("value","Nilai");
            _gridUjiMati.Columns[0].FillWeight=45f; _gridUjiMati.Columns[1].FillWeight=55f;
            _gridUjiMati.Rows.Add("Status","(menunggu data pengukuran)");
            _pnlUjiMatiHost.Controls.Add(_gridUjiMati);

            // Header DETEKSI SMARTPHONE DI PC
            var hrDeteksiPc = new Panel { Dock=DockStyle.Top, Height=22, BackColor=Color.FromArgb(28,34,48) };
            _lblHeaderDeteksiPc.Dock=DockStyle.Fill; _lblHeaderDeteksiPc.Font=new Font("Segoe UI",8f,FontStyle.Bold);
            _lblHeaderDeteksiPc.ForeColor=Color.FromArgb(180,140,255); _lblHeaderDeteksiPc.Text="DETEKSI SMARTPHONE DI PC";
            _lblHeaderDeteksiPc.TextAlign=ContentAlignment.MiddleLeft; _lblHeaderDeteksiPc.Padding=new Padding(8,0,0,0);
            hrDeteksiPc.Controls.Add(_lblHeaderDeteksiPc);

            // Panel 6: DETEKSI SMARTPHONE DI PC
            _pnlDeteksiPcHost = new Panel { Dock=DockStyle.Top, Height=80, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,4) };
            _gridDeteksiPc.Dock = DockStyle.Fill; _gridDeteksiPc.BackgroundColor = Color.FromArgb(30, 38, 54); _gridDeteksiPc.BorderStyle=BorderStyle.FixedSingle;
            _gridDeteksiPc.AllowUserToAddRows=false; _gridDeteksiPc.AllowUserToDeleteRows=false; _gridDeteksiPc.AllowUserToResizeRows=false;
            _gridDeteksiPc.ReadOnly=true; _gridDeteksiPc.RowHeadersVisible=false; _gridDeteksiPc.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            _gridDeteksiPc.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(100, 60, 140); _gridDeteksiPc.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            _gridDeteksiPc.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _gridDeteksiPc.DefaultCellStyle.BackColor=Color.FromArgb(30,38,54); _gridDeteksiPc.DefaultCellStyle.ForeColor=Color.White;
            _gridDeteksiPc.DefaultCellStyle.Font = new Font("Segoe UI", 8f);
            _gridDeteksiPc.DefaultCellStyle.SelectionBackColor=Color.FromArgb(30,38,54); _gridDeteksiPc.DefaultCellStyle.SelectionForeColor=Color.White;
            _gridDeteksiPc.EnableHeadersVisualStyles=false;
            _gridDeteksiPc.ScrollBars = ScrollBars.None;
            _gridDeteksiPc.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _gridDeteksiPc.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gridDeteksiPc.Columns.Add("param","Parameter"); _gridDeteksiPc.Columns.Add("value","Nilai");
            _gridDeteksiPc.Columns[0].FillWeight=45f; _gridDeteksiPc.Columns[1].FillWeight=55f;
            _gridDeteksiPc.Rows.Add("Status","(klik tombol di atas)");
            _pnlDeteksiPcHost.Controls.Add(_gridDeteksiPc);

            var trowDeteksiPc = new TableLayoutPanel { Dock=DockStyle.Top, Height=36, ColumnCount=1, RowCount=1, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,2) };
            trowDeteksiPc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            _btnDeteksiPc.Text = "DETEKSI SMARTPHONE DI PC"; _btnDeteksiPc.Dock=DockStyle.Fill; _btnDeteksiPc.Margin=new Padding(0);
            _btnDeteksiPc.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _btnDeteksiPc.BackColor=Color.FromArgb(80,60,140); _btnDeteksiPc.ForeColor=Color.White;
            _btnDeteksiPc.FlatStyle=FlatStyle.Flat; _btnDeteksiPc.FlatAppearance.BorderSize=1; _btnDeteksiPc.FlatAppearance.BorderColor=Color.FromArgb(140,100,180); _btnDeteksiPc.Cursor=Cursors.Hand;
            // DeteksiPcDiPanel runs on click. This button row is added after the grid and its
            // header, so on screen it sits above both.
            _btnDeteksiPc.Click += (_, _) => { DeteksiPcDiPanel(); };
            trowDeteksiPc.Controls.Add(_btnDeteksiPc, 0, 0);

            // Label HASIL ANALISA AI
            var lblAiResultTitle = new Panel { Dock=DockStyle.Top, Height=22, BackColor=Color.FromArgb(28,34,48) };
            var lblAiTitleLbl = new Label { Dock=DockStyle.Fill, Font=new Font("Segoe UI",8f,FontStyle.Bold),
                ForeColor=Color.FromArgb(180,120,220), Text="HASIL ANALISA AI — PERGERAKAN ARUS", TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(8,0,0,0) };
            lblAiResultTitle.Controls.Add(lblAiTitleLbl);

            _pnlAiResultHost = new Panel { Dock=DockStyle.Top, Height=100, BackColor=Color.FromArgb(24,30,42), Padding=new Padding(8,2,8,4) };
            // Multiline and read-only with scroll bars off, so long analysis text does not scroll
            // in this box. Its hand cursor and click handler point the user to the larger viewer.
            _txtAiResult.Dock = DockStyle.Fill;
            _txtAiResult.Multiline = true;
            _txtAiResult.ScrollBars = ScrollBars.None;
            _txtAiResult.ReadOnly = true;
            _txtAiResult.BackColor = Color.FromArgb(30, 38, 54);
            _txtAiResult.ForeColor = Color.White;
            _txtAiResult.Font = new Font("Segoe UI", 8.5f);
            _txtAiResult.BorderStyle = BorderStyle.FixedSingle;
            _txtAiResult.Cursor = Cursors.Hand;
            _txtAiResult.Text = "Klik \"ANALISA AI (5–10 dtk)\" setelah START.\nAI menunggu minimal 5 detik (maks window 10 detik) pembacaan arus & tegangan.\nAktifkan DIAGNOSA dulu, isi API key lewat tombol ⚙ bila perlu.\nSetelah hasil muncul, klik di sini untuk tampilan besar.";
            // The text box, the status label and the host panel each open OpenAiResultViewer on
            // click, and all three carry the hand cursor. A click anywhere in the section
            // therefore opens the large view.
            _txtAiResult.Click += (_, _) => { OpenAiResultViewer(); };
            // Docked Bottom in the same host as the Fill text box. The text box is added first and
            // this label second, which gives the bottom 18 pixels to the label and the rest to the
            // text box.
            _lblAiStatus.Dock=DockStyle.Bottom; _lblAiStatus.Height=18; _lblAiStatus.Font = new Font("Segoe UI", 7.5f); _lblAiStatus.ForeColor = Color.FromArgb(120, 140, 160);
            _lblAiStatus.Text="Klik hasil analisa untuk memperbesar."; _lblAiStatus.TextAlign=ContentAlignment.MiddleLeft; _lblAiStatus.Padding=new Padding(4,0,0,0);
            _lblAiStatus.Cursor = Cursors.Hand;
            _lblAiStatus.Click += (_, _) => { OpenAiResultViewer(); };
            _pnlAiResultHost.Cursor = Cursors.Hand;
            _pnlAiResultHost.Click += (_, _) => { OpenAiResultViewer(); };
            _pnlAiResultHost.Controls.Add(_txtAiResult);
            _pnlAiResultHost.Controls.Add(_lblAiStatus);

            // Compose docked panels (bottom-up: yang terakhir ditambah tampil paling atas)
            _diagPanel.Controls.Add(_pnlDeteksiPcHost);  // DETEKSI SMARTPHONE DI PC
            // Reading the Add calls in reverse gives the on-screen order from the top: analysis
            // title, toggle, jenis/kondisi, merk/type, detail/nota, spek button, spek grid, AI
            // button, AI title, AI result, menyala header and grid, mati header and grid, then the
            // deteksi button, header and grid. Jenis/kondisi therefore appears above merk/type
            // even though it is built later.
            _diagPanel.Controls.Add(hrDeteksiPc);        // header DETEKSI SMARTPHONE DI PC
            _diagPanel.Controls.Add(trowDeteksiPc);      // tombol DETEKSI SMARTPHONE DI PC
            _diagPanel.Controls.Add(_pnlUjiMatiHost);    // ANALISA PENGISIAN - HP MATI TOTAL
            _diagPanel.Controls.Add(hrMatiUji);          // header HP MATI TOTAL
            _diagPanel.Controls.Add(_pnlUjiHost);        // ANALISA PENGISIAN - HP MENYALA (grid)
            _diagPanel.Controls.Add(hrMenyalaUji);        // header HP MENYALA
            _diagPanel.Controls.Add(_pnlAiResultHost);   // HASIL ANALISA AI
            _diagPanel.Controls.Add(lblAiResultTitle);   // label HASIL ANALISA AI
            _diagPanel.Controls.Add(trowAi);             // tombol ANALISA AI
            _diagPanel.Controls.Add(_pnlSpekHost);       // SPESIFIKASI PENGISIAN DAYA (grid)
            _diagPanel.Controls.Add(trowSpek);           // tombol SPESIFIKASI PENGISIAN DAYA
            _diagPanel.Controls.Add(rowDetail);          // Detail Kondisi / Nota
            _diagPanel.Controls.Add(rowMerk);            // MERK & TYPE HP
            _diagPanel.Controls.Add(rowMerkMode);        // JENIS DEVICE & KONDISI DEVICE
            _diagPanel.Controls.Add(trow);               // TOGGLE DIAGNOSA
            _diagPanel.Controls.Add(lblDiagAnalisaTitle);// ANALISA BERDASAR ARUS CHARGER (paling atas panel teks)

            // Auto fit tinggi panel saat form pertama kali tampil & saat diubah ukurannya.
            Shown += (_, _) => FitAllDiagSections();
            // Shown calls FitAllDiagSections once. Every later size change calls only
            // FitAiResultSection, not the all-sections method.
            SizeChanged += (_, _) => FitAiResultSection();

            // The first merk load starts during construction and is not awaited, so the combo may
            // still hold only the placeholder when the form first appears.
            LoadMerkDropdownAsync();
            // Freshness: reload merk & type HP tiap form tampil, debounce 30 dtk.
            var lastMerkReload = DateTime.MinValue;
            // Reloads on becoming visible, at most once per 30 seconds. lastMerkReload is a local
            // captured by the lambda and shared only by its calls. Because it starts at MinValue,
            // the first show always reloads, even right after the constructor's load. For example:
            // shown at t = 0 s it reloads, re-shown at t = 20 s it is skipped, at t = 45 s it
            // reloads. Hiding also raises VisibleChanged but returns at once, and the timestamp is
            // set only when a reload ran.
            VisibleChanged += (_, _) => TanpaDorongBalik(() => {
                if (!Visible) return;
                if ((DateTime.Now - lastMerkReload).TotalSeconds < 30) return;
                // The type list is reloaded only when a real merk is selected: a non-blank string
                // at an index above 0 that is not "Lainnya". The placeholder and the dialog entry
                // leave the type list alone.
                LoadMerkDropdownAsync();
                if (_cmbMerkHp.SelectedItem is string m && !string.IsNullOrWhiteSpace(m)
                    && _cmbMerkHp.SelectedIndex > 0
                    && !string.Equals(m, "Lainnya", StringComparison.OrdinalIgnoreCase))
                    LoadTypeDropdownAsync();
                lastMerkReload = DateTime.Now;
            });
            // Refresh saat user klik dropdown merk.
            _cmbMerkHp.Enter += (_, _) => TanpaDorongBalik(() => LoadMerkDropdownAsync());

            // Terapkan dropdown diagnosa agar selalu berada di balik OFF dulu
            UpdateDiagControlsEnabled();

            // Bar bawah: status + mode koneksi + Port COM + MULAI
            var topRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 134,
                BackColor = Color.FromArgb(24, 30, 42),
                ColumnCount = 7,
                RowCount = 2,
                Padding = new Padding(16, 8, 16, 8)
            };
            // Bottom bar columns are 160 for status, 60 for the packet count, 56 for the mode
            // caption, 80 for the mode combo, 40 for the port caption and 90 for the port combo;
            // the button panel takes the rest. Row 0 is 42 pixels for these controls, and row 1 is
            // 80 pixels for the calibration table.
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            topRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

            _lblStatus.AutoSize = false;
            _lblStatus.Dock = DockStyle.Fill;
            _lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            _lblStatus.ForeColor = Color.FromArgb(160, 170, 190);
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.Text = "Belum dimulai.";

            _lblPackets.AutoSize = false;
            _lblPackets.Dock = DockStyle.Fill;
            _lblPackets.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblPackets.ForeColor = Color.FromArgb(120, 200, 255);
            _lblPackets.TextAlign = ContentAlignment.MiddleLeft;
            _lblPackets.Text = "0 paket";

            var lblModeTitle = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(180, 190, 210), Text = "Mode:", TextAlign = ContentAlignment.MiddleRight };
            _cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbMode.Dock = DockStyle.Fill;
            _cmbMode.Font = new Font("Segoe UI", 8.5f);
            _cmbMode.BackColor = Color.FromArgb(40, 48, 64);
            _cmbMode.ForeColor = Color.White;
            // UDP is the default at index 0. The index is set before the handler is hooked, so
            // ApplyConnectionModeUi does not run here; the Load handler calls it instead.
            _cmbMode.Items.AddRange(new object[] { "UDP", "Serial" });
            _cmbMode.SelectedIndex = 0;
            _cmbMode.SelectedIndexChanged += (_, _) => ApplyConnectionModeUi();

            _lblPort = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(180, 190, 210), Text = "Port:", TextAlign = ContentAlignment.MiddleRight };
            _cmbPort.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbPort.Dock = DockStyle.Fill;
            _cmbPort.Font = new Font("Segoe UI", 8.5f);
            _cmbPort.BackColor = Color.FromArgb(40, 48, 64);
            _cmbPort.ForeColor = Color.White;
            // The port list is filled here and again on Load. Both calls swallow any exception, so
            // a failure to list ports leaves the combo as it was instead of stopping the form from
            // opening.
            try { RefreshComPorts(); } catch { }

            // Panel kecil berisi baris MULAI | REKAM | Durasi | STOP | BERSIHKAN,
            // diposisikan di tengah pada kolom paling kanan bar.
            var pnlTombol = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(24, 30, 42),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(2),
                Margin = new Padding(0)
            };
            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 1,
                Padding = new Padding(2),
                Margin = new Padding(0),
                AutoScroll = false
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // The flow panel sizes itself to its controls and, with Anchor None inside a
            // single-cell table, is centered in that cell. WrapContents false keeps all five
            // controls on one line even when the cell is narrower than they are.
            var flowTombol = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.None, Dock = DockStyle.None,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoScroll = false, Padding = new Padding(0), Margin = new Padding(0),
            };

            _btnStart.Text = "MULAI";
            _btnStart.Size = new Size(72, 34); _btnStart.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _btnStart.FlatStyle = FlatStyle.Flat; _btnStart.BackColor = Color.FromArgb(30, 120, 60); _btnStart.ForeColor = Color.White; _btnStart.FlatAppearance.BorderColor = Color.FromArgb(40, 180, 90);
            _btnStart.Cursor = Cursors.Hand; _btnStart.Margin = new Padding(12, 0, 12, 0);
            _btnStart.Click += (_, _) => StartListening();

            _cmbDurasiRekam.Items.AddRange(new object[] { "15 dtk", "30 dtk", "45 dtk", "60 dtk" });
            // Index 0 is selected before the SelectedIndexChanged handler below is attached, so
            // that handler does not run now, and _rekamDurationSec relies on its own initial 15.
            _cmbDurasiRekam.SelectedIndex = 0;
            _cmbDurasiRekam.Size = new Size(62, 34);
            _cmbDurasiRekam.Font = new Font("Segoe UI", 8.5f);
            _cmbDurasiRekam.BackColor = Color.FromArgb(40, 48, 64);
            _cmbDurasiRekam.ForeColor = Color.White;
            _cmbDurasiRekam.FlatStyle = FlatStyle.Flat;
            _cmbDurasiRekam.Margin = new Padding(0, 0, 12, 0);
            _cmbDurasiRekam.SelectedIndexChanged += (_, _) =>
            {
                var s = _cmbDurasiRekam.SelectedItem?.ToString() ?? "15 dtk";
                // The duration comes from the item text, not the index. "30 dtk", "45 dtk" and "60
                // dtk" map to 30, 45 and 60. Anything else gives 15, including "15 dtk" and a null
                // selection, which is first turned into "15 dtk". An item renamed without updating
                // this switch falls back to 15.
                _rekamDurationSec = s switch { "30 dtk" => 30, "45 dtk" => 45, "60 dtk" => 60, _ => 15 };
            };

            _btnRekam.Text = "REKAM";
            _btnRekam.Size = new Size(72, 34); _btnRekam.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _btnRekam.FlatStyle = FlatStyle.Flat; _btnRekam.BackColor = Color.FromArgb(140, 30, 30); _btnRekam.ForeColor = Color.White; _btnRekam.FlatAppearance.BorderColor = Color.FromArgb(200, 60, 60);
            _btnRekam.Cursor = Cursors.Hand; _btnRekam.Margin = new Padding(12, 0, 12, 0);
            _btnRekam.Click += (_, _) => MulaiRekam();

            _btnStop.Text = "STOP";
            _btnStop.Size = new Size(72, 34); _btnStop.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _btnStop.FlatStyle = FlatStyle.Flat; _btnStop.BackColor = Color.FromArgb(140, 30, 30); _btnStop.ForeColor = Color.White; _btnStop.FlatAppearance.BorderColor = Color.FromArgb(220, 60, 60);
            // STOP is created disabled, while MULAI, REKAM and BERSIHKAN start enabled.
            _btnStop.Cursor = Cursors.Hand; _btnStop.Enabled = false;
            _btnStop.Margin = new Padding(12, 0, 12, 0);
            _btnStop.Click += (_, _) => StopListening();

            _btnClear.Text = "BERSIHKAN";
            _btnClear.Size = new Size(82, 34); _btnClear.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _btnClear.FlatStyle = FlatStyle.Flat; _btnClear.BackColor = Color.FromArgb(60, 60, 80); _btnClear.ForeColor = Color.White; _btnClear.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 160);
            _btnClear.Cursor = Cursors.Hand;
            _btnClear.Margin = new Padding(12, 0, 12, 0);
            _btnClear.Click += (_, _) => ClearHistory();

            // The add order sets the left-to-right order on screen: MULAI, REKAM, duration combo,
            // STOP, BERSIHKAN.
            flowTombol.Controls.Add(_btnStart);
            flowTombol.Controls.Add(_btnRekam);
            flowTombol.Controls.Add(_cmbDurasiRekam);
            flowTombol.Controls.Add(_btnStop);
            flowTombol.Controls.Add(_btnClear);
            bar.Controls.Add(flowTombol, 0, 0);
            pnlTombol.Controls.Add(bar);

            // ---- KALIBRASI I/V ----
            _trkCurrentOffset.Minimum = -100; _trkCurrentOffset.Maximum = 100; _trkCurrentOffset.Value = 0; _trkCurrentOffset.TickFrequency = 10;
            _trkCurrentOffset.Dock = DockStyle.Fill; _trkCurrentOffset.BackColor = Color.FromArgb(24, 30, 42); _trkCurrentOffset.Margin = new Padding(4, 6, 4, 6);
            _trkCurrentOffset.Enabled = false;
            // Scroll only updates the pending offset and its label; the offset in use changes only
            // on SIMPAN. For example, moving the slider to -37 gives a pending -0.37 and the label
            // "Cal I: -0.37A". The three-part format prints a plus sign for positive values and a
            // bare "0.00" for zero. Scroll fires only on user movement, not when code sets Value,
            // so the Value assignments in EDIT and BATAL leave the pending value and the label
            // alone.
            _trkCurrentOffset.Scroll += (_, _) => { _pendingCurrentOffsetA = _trkCurrentOffset.Value / 100.0; _lblCalCurrent.Text = $"Cal I: {_pendingCurrentOffsetA:+0.00;-0.00;0.00}A"; };

            _trkVoltageOffset.Minimum = -100; _trkVoltageOffset.Maximum = 100; _trkVoltageOffset.Value = 0; _trkVoltageOffset.TickFrequency = 10;
            _trkVoltageOffset.Dock = DockStyle.Fill; _trkVoltageOffset.BackColor = Color.FromArgb(24, 30, 42); _trkVoltageOffset.Margin = new Padding(4, 6, 4, 6);
            _trkVoltageOffset.Enabled = false;
            // Works the same as the current slider with _pendingVoltageOffsetV. For example,
            // position 50 gives a pending +0.50 and the label "Cal V: +0.50V".
            _trkVoltageOffset.Scroll += (_, _) => { _pendingVoltageOffsetV = _trkVoltageOffset.Value / 100.0; _lblCalVoltage.Text = $"Cal V: {_pendingVoltageOffsetV:+0.00;-0.00;0.00}V"; };

            // Shared styling for the six calibration buttons. Dock Fill means the table cell, not
            // the 56 by 26 size set here, decides each button's final size.
            void StyleCalBtn(Button b, string text, Color back, Color border)
            {
                b.Text = text; b.Size = new Size(56, 26);
                b.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                b.FlatStyle = FlatStyle.Flat; b.BackColor = back; b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = border; b.Cursor = Cursors.Hand;
                b.Margin = new Padding(2, 0, 2, 0);
                b.Dock = DockStyle.Fill;
            }

            // The labels start with "+0.00" text, while the format used after any change prints
            // zero as "0.00". A zero offset therefore reads differently before and after the first
            // save or cancel.
            _lblCalCurrent.Text = "Cal I: +0.00A"; _lblCalCurrent.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblCalCurrent.ForeColor = Color.FromArgb(80, 255, 140); _lblCalCurrent.Dock = DockStyle.Fill; _lblCalCurrent.TextAlign = ContentAlignment.MiddleRight;
            _lblCalCurrent.Margin = new Padding(0, 0, 4, 0);

            _lblCalVoltage.Text = "Cal V: +0.00V"; _lblCalVoltage.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _lblCalVoltage.ForeColor = Color.FromArgb(60, 180, 255); _lblCalVoltage.Dock = DockStyle.Fill; _lblCalVoltage.TextAlign = ContentAlignment.MiddleRight;
            _lblCalVoltage.Margin = new Padding(8, 0, 4, 0);

            StyleCalBtn(_btnEditI, "EDIT", Color.FromArgb(50, 70, 110), Color.FromArgb(90, 140, 220));
            StyleCalBtn(_btnSaveI, "SIMPAN", Color.FromArgb(30, 100, 50), Color.FromArgb(60, 180, 90));
            StyleCalBtn(_btnCancelI, "BATAL", Color.FromArgb(100, 40, 40), Color.FromArgb(200, 80, 80));
            // SIMPAN and BATAL stay hidden until EDIT. On each axis the handlers below show either
            // EDIT alone or the SIMPAN/BATAL pair, never both.
            _btnSaveI.Visible = false; _btnCancelI.Visible = false;

            // EDIT copies the offset in use into the pending value and moves the slider to it, so
            // editing starts from the committed offset and not from an earlier unsaved slider
            // position. The label is not rewritten here because after a save or cancel it already
            // shows the committed value.
            _btnEditI.Click += (_, _) => {
                _calIEditing = true; _pendingCurrentOffsetA = _currentOffsetA;
                _trkCurrentOffset.Value = (int)(_currentOffsetA * 100);
                _trkCurrentOffset.Enabled = true; _btnEditI.Visible = false; _btnSaveI.Visible = true; _btnCancelI.Visible = true;
            };
            // SIMPAN makes the pending offset the one in use, locks the slider, restores the
            // button set and rewrites the label from the committed value.
            _btnSaveI.Click += (_, _) => {
                _currentOffsetA = _pendingCurrentOffsetA; _calIEditing = false;
                _trkCurrentOffset.Enabled = false; _btnEditI.Visible = true; _btnSaveI.Visible = false; _btnCancelI.Visible = false;
                _lblCalCurrent.Text = $"Cal I: {_currentOffsetA:+0.00;-0.00;0.00}A";
            };
            // BATAL moves the slider back to the committed offset and rewrites the label from it.
            // _pendingCurrentOffsetA keeps the dropped value until the next EDIT overwrites it.
            _btnCancelI.Click += (_, _) => {
                _calIEditing = false; _trkCurrentOffset.Enabled = false; _trkCurrentOffset.Value = (int)(_currentOffsetA * 100);
                _btnEditI.Visible = true; _btnSaveI.Visible = false; _btnCancelI.Visible = false;
                _lblCalCurrent.Text = $"Cal I: {_currentOffsetA:+0.00;-0.00;0.00}A";
            };

            StyleCalBtn(_btnEditV, "EDIT", Color.FromArgb(50, 70, 110), Color.FromArgb(90, 140, 220));
            StyleCalBtn(_btnSaveV, "SIMPAN", Color.FromArgb(30, 100, 50), Color.FromArgb(60, 180, 90));
            StyleCalBtn(_btnCancelV, "BATAL", Color.FromArgb(100, 40, 40), Color.FromArgb(200, 80, 80));
            _btnSaveV.Visible = false; _btnCancelV.Visible = false;

            // The voltage EDIT, SIMPAN and BATAL handlers mirror the current ones, using
            // _calVEditing, _voltageOffsetV and _pendingVoltageOffsetV. A change to one axis's
            // handling has to be repeated on the other.
            _btnEditV.Click += (_, _) => {
                _calVEditing = true; _pendingVoltageOffsetV = _voltageOffsetV;
                _trkVoltageOffset.Value = (int)(_voltageOffsetV * 100);
                _trkVoltageOffset.Enabled = true; _btnEditV.Visible = false; _btnSaveV.Visible = true; _btnCancelV.Visible = true;
            };
            _btnSaveV.Click += (_, _) => {
                _voltageOffsetV = _pendingVoltageOffsetV; _calVEditing = false;
                _trkVoltageOffset.Enabled = false; _btnEditV.Visible = true; _btnSaveV.Visible = false; _btnCancelV.Visible = false;
                _lblCalVoltage.Text = $"Cal V: {_voltageOffsetV:+0.00;-0.00;0.00}V";
            };
            _btnCancelV.Click += (_, _) => {
                _calVEditing = false; _trkVoltageOffset.Enabled = false; _trkVoltageOffset.Value = (int)(_voltageOffsetV * 100);
                _btnEditV.Visible = true; _btnSaveV.Visible = false; _btnCancelV.Visible = false;
                _lblCalVoltage.Text = $"Cal V: {_voltageOffsetV:+0.00;-0.00;0.00}V";
            };

            // Row 0 of the bottom bar holds one control per column, from left: status, packet
            // count, mode caption and combo, port caption and combo, then the button panel.
            topRow.Controls.Add(_lblStatus, 0, 0);
            topRow.Controls.Add(_lblPackets, 1, 0);
            topRow.Controls.Add(lblModeTitle, 2, 0);
            topRow.Controls.Add(_cmbMode, 3, 0);
            topRow.Controls.Add(_lblPort, 4, 0);
            topRow.Controls.Add(_cmbPort, 5, 0);
            topRow.Controls.Add(pnlTombol, 6, 0);

            // Baris 2: kalibrasi I/V
            var calTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 10, RowCount = 2,
                BackColor = Color.FromArgb(28, 34, 48),
                Padding = new Padding(8, 4, 8, 4)
            };
            // Urutan: EDIT | SIMPAN | BATAL di samping setiap slider (Cal I: kiri, Cal V: kanan)
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); // Cal I label
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); // slider I
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); // EDIT I
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62)); // SIMPAN I
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56)); // BATAL I
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); // Cal V label
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); // slider V
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); // EDIT V
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62)); // SIMPAN V
            calTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56)); // BATAL V
            calTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); // baris atas = kalibrasi
            calTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); // baris bawah = kosong
            // Baris atas: Cal I | slider | EDIT | SIMPAN | BATAL || Cal V | slider | EDIT | SIMPAN | BATAL
            calTable.Controls.Add(_lblCalCurrent, 0, 0);
            calTable.Controls.Add(_trkCurrentOffset, 1, 0);
            calTable.Controls.Add(_btnEditI, 2, 0);
            calTable.Controls.Add(_btnSaveI, 3, 0);
            calTable.Controls.Add(_btnCancelI, 4, 0);
            calTable.Controls.Add(_lblCalVoltage, 5, 0);
            calTable.Controls.Add(_trkVoltageOffset, 6, 0);
            calTable.Controls.Add(_btnEditV, 7, 0);
            calTable.Controls.Add(_btnSaveV, 8, 0);
            calTable.Controls.Add(_btnCancelV, 9, 0);
            // The calibration table fills row 1 across all seven columns, so its own ten columns
            // ignore the row-0 widths. After the fixed label and button columns, its two sliders
            // share the remaining width 50/50.
            topRow.Controls.Add(calTable, 0, 1);
            topRow.SetColumnSpan(calTable, 7);

            // BuildPsuStrip runs before the top-level panels are added to the form and before
            // SinkronSumberDariJenis.
            BuildPsuStrip();

            // Docking is laid out from the last-added control back to the first. topRow takes the
            // bottom, then title, _psuStrip and statsRow stack downward from the top. The
            // right-docked diagnosis column then spans only the height between the stats row and
            // the bottom bar, and the graph, added first, fills what is left.
            Controls.Add(_pnlGraph);
            Controls.Add(_diagPanel);
            Controls.Add(statsRow);
            Controls.Add(_psuStrip); // tepat di bawah title
            Controls.Add(title);
            Controls.Add(topRow);
            // Called once here, after IsiJenisDevice has filled the jenis combo and after
            // BuildPsuStrip, so both already exist when it runs.
            SinkronSumberDariJenis();

            // A WinForms timer raises Tick on the UI thread, so this handler can touch controls
            // directly. At 500 ms it ticks twice per second.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                // A PSU sample is recorded only when _psuMode is set, the session is running and
                // _serial is null. With a serial link open, this path is skipped.
                if (_psuMode && _running && _serial == null) CatatSamplePsu();
                // The PSU connection check runs on every tick, whether or not a session is
                // running.
                AwasiKoneksiPsu();
                // While stopped, each tick appends one zero to both histories if either still
                // holds data, then trims each back to MaxSamples. The trace keeps scrolling and
                // drains to zero: a queue of N samples holds only zeros after N more ticks, which
                // is N/2 seconds. Once full of zeros the queues stay non-empty, so padding
                // continues every tick until something empties them. If only one queue had data,
                // both still receive a zero, so their lengths can differ until both reach
                // MaxSamples.
                if (!_running)
                {
                    // The lock covers the emptiness check and both appends together, so another
                    // holder of _lock never sees one queue padded and the other not.
                    lock (_lock)
                    {
                        if (_currentHistory.Count > 0 || _voltageHistory.Count > 0)
                        {
                            _voltageHistory.Enqueue(0);
                            _currentHistory.Enqueue(0);
                            while (_voltageHistory.Count > MaxSamples) _voltageHistory.Dequeue();
                            while (_currentHistory.Count > MaxSamples) _currentHistory.Dequeue();
                        }
                    }
                }
                // The refresh runs on every tick whatever the state, and it comes after the
                // padding, so the screen includes the zero just added.
                RefreshDisplay();
            };
            timer.Start();
            // The timer is stopped and disposed when the form closes, so it no longer fires into a
            // closed form.
            FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); };

            // On Load the port list is read again, and ApplyConnectionModeUi runs for the default
            // UDP choice. Setting the mode index in the constructor did not trigger it, because
            // the handler was attached afterwards.
            Load += (_, _) =>
            {
                try { RefreshComPorts(); } catch { }
                ApplyConnectionModeUi();
            };
            // StopListening runs first, so data intake stops before the live hub is emptied.
            // ClearAsync is called without being awaited, so closing does not wait for it. If
            // either clear call throws before returning, the catch tries the hub clear alone once
            // more and ignores a second failure, so these calls cannot stop the close with an
            // exception.
            FormClosing += (_, _) =>
            {
                StopListening();
                try
                {
                    UsbAnalyzerLiveHub.Clear();
                    ModularComposition.UsbLive.ClearAsync();
                }
                catch
                {
                    try { UsbAnalyzerLiveHub.Clear(); } catch { }
                }
            };
        }
    }
}
