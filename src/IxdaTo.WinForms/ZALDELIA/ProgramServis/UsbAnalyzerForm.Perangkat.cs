/*
 * Drives the device-selection side of the analyzer window, covering the device kind, brand and
 * type combos, the powered-on or dead condition with its fault detail list, and the PC-detection
 * result grid. Brand and type lists merge a remote master list with the local catalog and end with
 * "Lainnya". That entry opens a modal manager whose handlers live on LainnyaManagerState and edit
 * only local catalog rows. The current selection is pushed to AmsNota unless _tanpaDorong is set.
 * The rest resizes diagnostic panels to fit their content and sends small JSON commands over UDP
 * to the command IP, including an automatic 5V force when high voltage shows almost no current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ZALDELIA.ProgramServis;

/// <summary>
/// USB Analyzer PRO - Dedicated window for Programmer/Service
/// Complete device detection and diagnostic tool
/// </summary>
public sealed partial class UsbAnalyzerForm : Form
{
    /// <summary>
    /// Runs after the device kind changes. Pending brand and type are cleared first so a later
    /// reload does not reselect a value from the previous kind. The brand reload is started without
    /// awaiting and runs synchronously only up to its first await, so PushDeviceContext here still
    /// sends the old combo values; the reload pushes again if it falls back to the placeholder.
    /// </summary>
    private void OnJenisDeviceChanged()
    {
        UpdateDeviceLabels();
        SinkronSumberDariJenis();
        _pendingMerk = "";
        _pendingType = "";
        _ = LoadMerkDropdownAsync();
        UpdateDiagControlsEnabled();
        PushDeviceContext();
    }

    /// <summary>
    /// Rebuilds the four kind-dependent captions from DeviceWord so they follow the selected device
    /// kind.
    /// </summary>
    private void UpdateDeviceLabels()
    {
        string word = DeviceWord;
        _lblMerkHp.Text = "MERK " + word + ":";
        _lblTypeHp.Text = "TYPE " + word + ":";
        _lblHeaderDeteksiPc.Text = "DETEKSI " + word + " DI PC";
        _btnDeteksiPc.Text = "DETEKSI " + word + " DI PC";
    }

    /// <summary>
    /// Sends kind, brand, type and mode to AmsNota, with brand and type passed through
    /// SelectionOrEmpty and a missing mode sent as "".
    /// </summary>
    private void PushDeviceContext()
    {
        // While a TanpaDorongBalik block is running, selections made by the program are not pushed
        // back.
        if (_tanpaDorong.Value) return;
        try
        {
            // Any exception from the push is swallowed so a failing push never interrupts the UI
            // change that triggered it.
            AmsNota.SelectDevice(
                JenisKatalog,
                SelectionOrEmpty(_cmbMerkHp.SelectedItem?.ToString()),
                SelectionOrEmpty(_cmbTypeHp.SelectedItem?.ToString()),
                _cmbModeHp.SelectedItem?.ToString() ?? "");
        }
        catch { }
    }

    /// <summary>Pilihan combo oleh program di dalam <paramref name="aksi"/> (dan di muat katalog yang dimulainya) tidak didorong ke nota.</summary>
    private void TanpaDorongBalik(Action aksi)
    {
        // The previous value is saved and restored rather than reset to false, so nested
        // TanpaDorongBalik calls leave the outer block still suppressing pushes.
        var sebelum = _tanpaDorong.Value;
        _tanpaDorong.Value = true;
        try { aksi(); }
        finally { _tanpaDorong.Value = sebelum; }
    }

    /// <summary>
    /// Refills the fault-detail combo from DetailMenyala or DetailMati according to _hpMenyala.
    /// With preserveSelection, the old text is reselected by case-insensitive match if the new list
    /// has it; otherwise the first item is selected, or none when the list is empty.
    /// </summary>
    private void ReloadDetailKondisiItems(bool preserveSelection)
    {
        // Captured before Items.Clear, which drops the selection.
        string previous = preserveSelection ? (_cmbKerusakanHp.SelectedItem?.ToString() ?? "") : "";
        string[] items = _hpMenyala ? DetailMenyala : DetailMati;
        // Set during the refill so that handlers checking it can ignore the SelectedIndex changes
        // made here; the finally block clears it even on the early return.
        _suppressKondisiEvents = true;
        try
        {
            _cmbKerusakanHp.Items.Clear();
            foreach (string item in items)
                _cmbKerusakanHp.Items.Add(item);

            if (!string.IsNullOrEmpty(previous))
            {
                for (int i = 0; i < _cmbKerusakanHp.Items.Count; i++)
                {
                    if (string.Equals(_cmbKerusakanHp.Items[i]?.ToString(), previous, StringComparison.OrdinalIgnoreCase))
                    {
                        _cmbKerusakanHp.SelectedIndex = i;
                        // The match path applies the detail and returns inside the try, so the
                        // ApplyDetailFromUi after the finally runs only on the fallback path and
                        // the detail is applied once either way.
                        ApplyDetailFromUi();
                        return;
                    }
                }
            }

            // Fallback when nothing was preserved or the old text is not in the new list, for
            // example after switching from the powered-on list to the dead list.
            _cmbKerusakanHp.SelectedIndex = _cmbKerusakanHp.Items.Count > 0 ? 0 : -1;
        }
        finally
        {
            _suppressKondisiEvents = false;
        }

        ApplyDetailFromUi();
    }

    /// <summary>
    /// Reads the mode combo, resets both measurement grids to a single waiting row, reloads the
    /// fault details, then refits the grids, pushes the context and redraws.
    /// </summary>
    private void ApplyModeFromUi(bool resetDetailToDefault)
    {
        // A null selection is treated as "MENYALA", so an unselected mode combo counts as powered
        // on.
        string mode = _cmbModeHp.SelectedItem?.ToString() ?? "MENYALA";
        // Substring match, so any mode text containing MENYALA in any case counts as powered on
        // and everything else as dead.
        _hpMenyala = mode.Contains("MENYALA", StringComparison.OrdinalIgnoreCase);

        _gridUji.Rows.Clear();
        _gridUji.Rows.Add("Status", "(menunggu data pengukuran)");
        _gridUjiMati.Rows.Clear();
        _gridUjiMati.Rows.Add("Status", "(menunggu data pengukuran)");

        // Passing !resetDetailToDefault keeps the old detail when not resetting. When resetting,
        // the reload selects the first item and applies it, and the next line applies it a second
        // time.
        ReloadDetailKondisiItems(!resetDetailToDefault);
        if (resetDetailToDefault)
            ApplyDetailFromUi();

        UpdateDiagControlsEnabled();
        FitDiagGridSection(_gridUji, _pnlUjiHost, 60);
        FitDiagGridSection(_gridUjiMati, _pnlUjiMatiHost, 60);
        PushDeviceContext();
        RefreshDisplay();
    }

    /// <summary>
    /// Stores the selected detail in _customKerusakanLabel and then refreshes the controls and
    /// display.
    /// </summary>
    private void ApplyDetailFromUi()
    {
        string detail = _cmbKerusakanHp.SelectedItem?.ToString()?.Trim() ?? "";
        // An empty detail and the two neutral values "NORMAL" and "TIDAK SHORT" are stored as
        // typed; any other detail is upper-cased, for example "short vcc" becomes "SHORT VCC".
        if (string.IsNullOrEmpty(detail) ||
            string.Equals(detail, "NORMAL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(detail, "TIDAK SHORT", StringComparison.OrdinalIgnoreCase))
        {
            _customKerusakanLabel = detail;
        }
        else
        {
            _customKerusakanLabel = detail.ToUpperInvariant();
        }

        UpdateDiagControlsEnabled();
        RefreshDisplay();
    }

    /// <summary>
    /// Sets the condition and detail from code rather than from the user. An empty or null detail
    /// leaves the first item selected by the reload.
    /// </summary>
    private void SetModeAndDetail(bool menyala, string detail)
    {
        _suppressKondisiEvents = true;
        try
        {
            _hpMenyala = menyala;
            // Relies on the mode combo order: index 0 is the powered-on mode and index 1 the dead
            // mode.
            _cmbModeHp.SelectedIndex = menyala ? 0 : 1;
            // The list is reloaded without preserving the selection so that only the requested
            // detail, not the old one, can be selected below.
            ReloadDetailKondisiItems(false);

            // Matching is trimmed and case-insensitive. If no item matches, the reload's
            // first-item default stays.
            string wanted = (detail ?? "").Trim();
            if (!string.IsNullOrEmpty(wanted))
            {
                for (int i = 0; i < _cmbKerusakanHp.Items.Count; i++)
                {
                    if (string.Equals(_cmbKerusakanHp.Items[i]?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        _cmbKerusakanHp.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        finally
        {
            _suppressKondisiEvents = false;
        }

        // Applied after the suppression flag is cleared, so the final selection reaches
        // _customKerusakanLabel exactly once here.
        ApplyDetailFromUi();
        UpdateDiagControlsEnabled();
        RefreshDisplay();
    }

    /// <summary>
    /// Opens the PC detection dialog only when diagnosis is enabled and the device is in the dead
    /// condition, warning and returning otherwise.
    /// </summary>
    private void DeteksiPcDiPanel()
    {
        if (!_toggleDiag.Checked)
        {
            AmsNotify.Show(this, "Aktifkan toggle DIAGNOSA dulu.", "Deteksi PC",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Detection is limited to the dead condition; the message tells the user which condition
        // to pick.
        if (_hpMenyala)
        {
            AmsNotify.Show(this,
                "Deteksi PC hanya untuk " + DeviceWord + " MATI TOTAL.\nPilih KONDISI DEVICE = MATI TOTAL dulu.",
                "Deteksi PC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The using block disposes the dialog once it closes. Its result is stored in
        // _pcDetectionResult and shown only when the user confirmed with OK and a result exists.
        using (PcDetectionForm form = new PcDetectionForm())
        {
            if (form.ShowDialog(this) == DialogResult.OK && form.Result != null)
            {
                _pcDetectionResult = form.Result;
                TampilkanDeteksiPc(form.Result);
                RefreshDisplay();
            }
        }
    }

    /// <summary>
    /// Refills the detection grid as label/value rows and colours them by detected device type. A
    /// null result gives a single status row.
    /// </summary>
    private void TampilkanDeteksiPc(PcDetectionForm.DetectionResult result)
    {
        _gridDeteksiPc.Rows.Clear();
        if (result == null)
        {
            _gridDeteksiPc.Rows.Add("Status", "Tidak ada hasil");
            return;
        }

        // The type row is always present; COM port, name, diagnosis and steps rows are added only
        // when they have content, so the grid has between one and five rows.
        _gridDeteksiPc.Rows.Add("Tipe Device", GetDeviceTypeShort(result.Type));
        if (!string.IsNullOrEmpty(result.ComPort))
            _gridDeteksiPc.Rows.Add("COM Port", result.ComPort);
        if (!string.IsNullOrEmpty(result.FriendlyName))
            _gridDeteksiPc.Rows.Add("Nama", result.FriendlyName);
        if (!string.IsNullOrEmpty(result.DiagnosisHint))
            _gridDeteksiPc.Rows.Add("Diagnosis", result.DiagnosisHint);
        if (result.NextSteps != null && result.NextSteps.Count > 0)
            _gridDeteksiPc.Rows.Add("Langkah", string.Join(" | ", result.NextSteps));

        // Each known detection type gets its own text colour; any other value, including an
        // unknown type, falls to the neutral default.
        Color color = result.Type switch
        {
            PcDetectionForm.DeviceType.Qualcomm9008 => Color.FromArgb(255, 120, 80),
            PcDetectionForm.DeviceType.Qualcomm900E => Color.FromArgb(255, 160, 100),
            PcDetectionForm.DeviceType.MtkPreLoader => Color.FromArgb(120, 200, 255),
            PcDetectionForm.DeviceType.MtkDownloadAgent => Color.FromArgb(100, 180, 255),
            PcDetectionForm.DeviceType.SamsungOdin => Color.FromArgb(180, 140, 255),
            PcDetectionForm.DeviceType.AndroidAdb => Color.FromArgb(80, 255, 140),
            PcDetectionForm.DeviceType.GenericSerial => Color.FromArgb(180, 190, 210),
            _ => Color.FromArgb(160, 160, 170)
        };

        // The colour is set on every row, so the whole grid takes the type's colour.
        foreach (DataGridViewRow row in _gridDeteksiPc.Rows)
            row.DefaultCellStyle.ForeColor = color;

        FitDiagGridSection(_gridDeteksiPc, _pnlDeteksiPcHost, 60);
    }

    /// <summary>
    /// Refits the four diagnostic grid panels and the AI result panel, for example after layout or
    /// content changes.
    /// </summary>
    private void FitAllDiagSections()
    {
        FitDiagGridSection(_gridSpek, _pnlSpekHost, 60);
        FitDiagGridSection(_gridUji, _pnlUjiHost, 60);
        FitDiagGridSection(_gridUjiMati, _pnlUjiMatiHost, 60);
        FitDiagGridSection(_gridDeteksiPc, _pnlDeteksiPcHost, 60);
        FitAiResultSection();
    }

    /// <summary>
    /// Sizes the host panel so the whole grid shows without scrolling. Disposed or null controls
    /// are skipped and any layout exception is ignored.
    /// </summary>
    private void FitDiagGridSection(DataGridView grid, Panel host, int minHeight = 60)
    {
        if (grid == null || host == null || grid.IsDisposed || host.IsDisposed)
            return;

        try
        {
            // Scroll bars are turned off because the panel is grown to the content height instead.
            grid.ScrollBars = ScrollBars.None;
            if (grid.RowCount > 0)
                grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders);

            // Height is the header height when headers are shown, plus each visible, non-new row
            // with a floor of 18 pixels per row.
            int total = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Visible && !row.IsNewRow)
                    total += Math.Max(row.Height, 18);
            }

            // Worked example: visible headers of 25 and three rows of 22 give 91; adding 6 and a
            // vertical padding of 0 gives 97, and Math.Max with 60 keeps 97. An empty grid without
            // headers gets 6 and falls back to the 60 minimum.
            total += 6 + host.Padding.Vertical;
            int height = Math.Max(minHeight, total);
            // The height is only assigned when it changes, avoiding a needless relayout.
            if (host.Height != height)
                host.Height = height;
        }
        catch { }
    }

    /// <summary>
    /// Grows the AI result panel to the measured height of its wrapped text plus the status label,
    /// within fixed bounds.
    /// </summary>
    private void FitAiResultSection()
    {
        if (_txtAiResult == null || _pnlAiResultHost == null || _txtAiResult.IsDisposed || _pnlAiResultHost.IsDisposed)
            return;

        try
        {
            _txtAiResult.ScrollBars = ScrollBars.None;
            int statusHeight = _lblAiStatus.Height;
            int width = _txtAiResult.ClientSize.Width;
            // Before the text box has a usable width, the width is estimated from the host panel
            // minus 20, never below 40.
            if (width < 40)
                width = Math.Max(40, _pnlAiResultHost.ClientSize.Width - 20);

            using (Graphics g = _txtAiResult.CreateGraphics())
            {
                Size measured = TextRenderer.MeasureText(
                    g,
                    string.IsNullOrEmpty(_txtAiResult.Text) ? " " : _txtAiResult.Text,
                    _txtAiResult.Font,
                    new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                // Worked example: a measured height of 200 gives 216 for the text; with a status
                // height of 20 and padding of 10 the panel gets 246. Results are clamped to at
                // least 80 and at most 1200.
                int textHeight = Math.Max(40, measured.Height + 16);
                int height = Math.Max(80, textHeight + statusHeight + _pnlAiResultHost.Padding.Vertical);
                height = Math.Min(height, 1200);
                if (_pnlAiResultHost.Height != height)
                    _pnlAiResultHost.Height = height;
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds and shows a modal manager for local brand entries (isMerk) or for the types of
    /// parentMerk. All controls are created in code, and the click, key and close handlers are
    /// methods on a LainnyaManagerState that holds the controls they need.
    /// </summary>
    private void ShowLainnyaManagerDialog(bool isMerk, string parentMerk)
    {
        // Local helper that places every action button in the right-hand column at x 394 with the
        // same size and flat style; only the text, vertical position and colour differ.
        Button MkBtn(string text, int y, Color bg)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(394, y),
                Size = new Size(140, 32),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = bg,
                ForeColor = Color.White
            };
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 90);
            btn.UseVisualStyleBackColor = false;
            return btn;
        }

        // The kind catalog and DeviceWord are read once, so the dialog keeps working on the kind
        // that was selected when it opened.
        LainnyaManagerState state = new LainnyaManagerState();
        state.isMerk = isMerk;
        state.parentMerk = parentMerk;
        state.owner = this;
        state.katalog = JenisKatalog;
        string word = DeviceWord;

        state.dlg = new Form();
        state.dlg.Text = state.isMerk
            ? "Data Lainnya - MERK " + word
            : $"Data Lainnya - TYPE {word} ({state.parentMerk})";
        state.dlg.Size = new Size(560, 460);
        state.dlg.StartPosition = FormStartPosition.CenterParent;
        state.dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        state.dlg.MaximizeBox = false;
        state.dlg.MinimizeBox = false;
        state.dlg.BackColor = Color.FromArgb(24, 30, 42);
        state.dlg.KeyPreview = true;
        // No CancelButton is set; KeyPreview and OnDialogKeyDown close the dialog on Escape
        // instead.
        state.dlg.CancelButton = null;

        Label lblHeader = new Label();
        lblHeader.Text = state.isMerk
            ? "Daftar MERK " + word + " (Hostinger + Lokal):"
            : $"Daftar TYPE {word} untuk '{state.parentMerk}' (Hostinger + Lokal):";
        lblHeader.Location = new Point(12, 10);
        lblHeader.Size = new Size(520, 20);
        lblHeader.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblHeader.ForeColor = Color.FromArgb(200, 210, 230);

        state.lst = new ListBox();
        state.lst.Location = new Point(12, 36);
        state.lst.Size = new Size(370, 290);
        state.lst.Font = new Font("Segoe UI", 9f);
        state.lst.BackColor = Color.FromArgb(30, 38, 54);
        state.lst.ForeColor = Color.White;
        state.lst.BorderStyle = BorderStyle.FixedSingle;

        state.txtInput = new TextBox();
        state.txtInput.Location = new Point(12, 334);
        state.txtInput.Size = new Size(370, 24);
        state.txtInput.Font = new Font("Segoe UI", 9f);
        state.txtInput.BackColor = Color.FromArgb(40, 48, 64);
        state.txtInput.ForeColor = Color.White;
        state.txtInput.BorderStyle = BorderStyle.FixedSingle;

        Button btnTambah = MkBtn("TAMBAH", 36, Color.FromArgb(40, 100, 60));
        Button btnEdit = MkBtn("EDIT", 76, Color.FromArgb(40, 80, 140));
        Button btnHapus = MkBtn("HAPUS", 116, Color.FromArgb(140, 40, 40));
        state.btnSimpan = MkBtn("SIMPAN", 156, Color.FromArgb(100, 70, 160));
        // SIMPAN stays disabled until EDIT loads an item into the input box.
        state.btnSimpan.Enabled = false;
        Button btnTutup = MkBtn("TUTUP", 334, Color.FromArgb(60, 60, 70));

        // A one-element array shared by the handlers holds the value being edited; null or empty
        // means no edit is in progress.
        state.editingOldValue = new string[1];

        btnTambah.Click += state.OnTambahClick;
        btnEdit.Click += state.OnEditClick;
        state.btnSimpan.Click += state.OnSimpanClick;
        btnHapus.Click += state.OnHapusClick;
        btnTutup.Click += state.OnTutupClick;
        state.dlg.KeyDown += state.OnDialogKeyDown;
        // On close, the owner's dropdowns are reloaded so local changes made in the dialog appear
        // in the combos.
        state.dlg.FormClosed += state.OnDialogClosed;

        state.dlg.Controls.AddRange(new Control[]
        {
            lblHeader, state.lst, state.txtInput, btnTambah, btnEdit, btnHapus, state.btnSimpan, btnTutup
        });

        // The list is filled before the modal loop starts; ShowDialog blocks until the dialog is
        // closed.
        state.ReloadList();
        state.dlg.ShowDialog(this);
    }

    private sealed partial class LainnyaManagerState
    {
        /// <summary>
        /// True when managing brands, false when managing the types of parentMerk.
        /// </summary>
        public bool isMerk;
        public string parentMerk;
        public UsbAnalyzerForm owner;
        public string katalog;
        public Form dlg;
        public ListBox lst;
        public TextBox txtInput;
        public Button btnSimpan;
        /// <summary>
        /// Slot 0 holds the original value of the item being edited, set by OnEditClick and cleared
        /// by OnSimpanClick.
        /// </summary>
        public string[] editingOldValue;
    }

    private sealed partial class LainnyaManagerState
    {
        /// <summary>
        /// Source tag written on rows added through this dialog.
        /// </summary>
        const string SumberManual = "lainnya-manual";

        /// <summary>
        /// An empty or whitespace katalog matches every kind; otherwise the entry's trimmed kind
        /// must equal it, ignoring case.
        /// </summary>
        bool JenisCocok(LocalMerkTypeCatalog.Entry e)
            => string.IsNullOrWhiteSpace(katalog) || string.Equals((e.Jenis ?? "").Trim(), katalog.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Baris katalog lokal milik item (MERK: semua baris merk itu; TYPE: baris merk+type).</summary>
        List<LocalMerkTypeCatalog.Entry> BarisItem(string nilai)
            => LocalMerkTypeCatalog.LoadAllWithSource()
                .Where(e => JenisCocok(e) && (isMerk
                    ? string.Equals((e.Merk ?? "").Trim(), nilai, StringComparison.OrdinalIgnoreCase)
                    : string.Equals((e.Merk ?? "").Trim(), parentMerk ?? "", StringComparison.OrdinalIgnoreCase)
                      && string.Equals((e.Type ?? "").Trim(), nilai, StringComparison.OrdinalIgnoreCase)))
                .ToList();

        /// <summary>Isi daftar: item yang hanya ada dari Hostinger ditandai [Hostinger] (tidak bisa diubah).</summary>
        public void ReloadList()
        {
            // Values come from the local catalog filtered by kind. For types, the list is limited
            // to parentMerk, with null treated as "".
            lst.Items.Clear();
            var nilai = isMerk
                ? LocalMerkTypeCatalog.ListDistinctMerks(katalog)
                : LocalMerkTypeCatalog.ListTypesForMerk(parentMerk ?? "", katalog);
            foreach (var n in nilai)
            {
                // An item shows unprefixed when at least one of its rows has a source
                // IsProtectedSource does not protect; otherwise it gets the bracketed prefix and
                // the edit and delete handlers refuse it.
                bool lokal = BarisItem(n).Any(e => !IsProtectedSource(e.Source));
                lst.Items.Add(lokal ? n : "[Hostinger] " + n);
            }
        }

        /// <summary>
        /// Adds a trimmed value as a local row tagged with SumberManual. A brand row is stored with
        /// an empty type, and a type row is stored under parentMerk.
        /// </summary>
        public void OnTambahClick(object sender, EventArgs e)
        {
            string val = txtInput.Text.Trim();
            if (val.Length == 0)
            {
                AmsNotify.Show(dlg, "Isi dulu kolom input.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The duplicate check counts rows from any source, so a value that already exists only
            // as a protected row cannot be added again, whatever its case.
            if (BarisItem(val).Count > 0)
            {
                AmsNotify.Show(dlg, (isMerk ? "Merk" : "Type") + " sudah ada.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (isMerk) LocalMerkTypeCatalog.UpsertLocal(katalog, val, "", SumberManual);
            else LocalMerkTypeCatalog.UpsertLocal(katalog, parentMerk ?? "", val, SumberManual);
            txtInput.Clear();
            ReloadList();
        }

        /// <summary>
        /// Loads the selected unlocked item into the input box and enables SIMPAN; the rename
        /// itself happens in OnSimpanClick.
        /// </summary>
        public void OnEditClick(object sender, EventArgs e)
        {
            if (lst.SelectedItem == null)
            {
                AmsNotify.Show(dlg, "Pilih item dulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string selected = lst.SelectedItem.ToString() ?? "";
            if (IsLockedHostingerValue(selected))
            {
                AmsNotify.Show(dlg, "Data Hostinger tidak bisa diedit.\nGunakan MASTER DATA.", "Tidak Bisa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Display suffixes are removed so the stored value matches catalog rows in BarisItem.
            editingOldValue[0] = StripLainnyaSuffix(selected);
            txtInput.Text = editingOldValue[0];
            txtInput.Focus();
            txtInput.SelectAll();
            btnSimpan.Enabled = true;
        }

        /// <summary>
        /// Renames every unprotected row of the edited item to the new trimmed value, keeping kind,
        /// and brand or type, as they were. Protected rows with the same value are left unchanged.
        /// </summary>
        public void OnSimpanClick(object sender, EventArgs e)
        {
            string lama = editingOldValue[0] ?? "";
            string baru = txtInput.Text.Trim();
            // With no edit in progress the click does nothing, so a SIMPAN that is still enabled
            // cannot rename anything.
            if (lama.Length == 0) return;
            if (baru.Length == 0)
            {
                AmsNotify.Show(dlg, "Nilai baru tidak boleh kosong.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            foreach (var r in BarisItem(lama).Where(r => !IsProtectedSource(r.Source)))
            {
                if (isMerk) LocalMerkTypeCatalog.UpdateLocal(r.Jenis, r.Merk, r.Type, r.Jenis, baru, r.Type);
                else LocalMerkTypeCatalog.UpdateLocal(r.Jenis, r.Merk, r.Type, r.Jenis, r.Merk, baru);
            }
            // Clearing the slot ends the edit; a second SIMPAN then returns at the empty check.
            editingOldValue[0] = null;
            txtInput.Clear();
            btnSimpan.Enabled = false;
            ReloadList();
        }

        /// <summary>
        /// After confirmation, deletes every unprotected row of the selected item. For a brand this
        /// removes all of its local type rows as well, since BarisItem matches on brand alone.
        /// </summary>
        public void OnHapusClick(object sender, EventArgs e)
        {
            if (lst.SelectedItem == null)
            {
                AmsNotify.Show(dlg, "Pilih item dulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string selected = lst.SelectedItem.ToString() ?? "";
            if (IsLockedHostingerValue(selected))
            {
                AmsNotify.Show(dlg, "Data Hostinger tidak bisa dihapus.\nGunakan MASTER DATA.", "Tidak Bisa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string val = StripLainnyaSuffix(selected);
            if (AmsNotify.Show(dlg, $"Hapus '{val}'?", "Konfirmasi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            foreach (var r in BarisItem(val).Where(r => !IsProtectedSource(r.Source)))
                LocalMerkTypeCatalog.DeleteLocal(r.Jenis, r.Merk, r.Type);
            ReloadList();
        }

        public void OnTutupClick(object sender, EventArgs e) => dlg.Close();

        public void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) dlg.Close();
        }

        /// <summary>
        /// Both reloads are started without awaiting; the type list is reloaded only for the type
        /// dialog.
        /// </summary>
        public void OnDialogClosed(object sender, FormClosedEventArgs e)
        {
            _ = owner.LoadMerkDropdownAsync();
            if (!isMerk) _ = owner.LoadTypeDropdownAsync();
        }
    }

    /// <summary>
    /// Builds the brand list from the remote master list and the local catalog and refills the
    /// brand combo on the UI thread. Every failure, remote or local, is swallowed, leaving the
    /// combo as it was.
    /// </summary>
    private async Task LoadMerkDropdownAsync()
    {
        try
        {
            string katalog = JenisKatalog;
            HashSet<string> merkSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so after the await the
                // method continues on the UI thread when it was started there.
                var result = await AtlasManagementApiClient.ListMasterMerkTypeAsync(null, null, 5000).ConfigureAwait(true);
                if (result.Ok && result.Items.Count > 0)
                {
                    foreach (MerkTypeItem item in result.Items)
                    {
                        string merk = (item.Merk ?? "").Trim();
                        // Blank brands, the literal "XIIAOMI" and "Lainnya" are skipped, and only
                        // items whose kind matches the current catalog through CocokKatalog are
                        // kept; "Lainnya" is appended at the end instead.
                        if (!string.IsNullOrWhiteSpace(merk) &&
                            !merk.Equals("XIIAOMI", StringComparison.OrdinalIgnoreCase) &&
                            !merk.Equals("Lainnya", StringComparison.OrdinalIgnoreCase) &&
                            CocokKatalog(item.Jenis, katalog))
                        {
                            merkSet.Add(merk);
                        }
                    }

                    // The remote items are copied into the local catalog under a fixed source tag
                    // so they remain available when the remote call fails later; import errors are
                    // ignored.
                    try { LocalMerkTypeCatalog.ImportFromRemote(result.Items, "hostinger-usb-analyzer"); } catch { }
                }
            }
            catch { }

            // Local brands are merged into a set that ignores case, so "Abc" and "ABC" appear
            // once, in whichever form was added first.
            foreach (string merk in LocalMerkTypeCatalog.ListDistinctMerks(katalog))
            {
                if (!string.IsNullOrWhiteSpace(merk))
                    merkSet.Add(merk.Trim());
            }

            // Final order is the placeholder, the merged brands sorted case-insensitively, then
            // "Lainnya".
            List<string> brands = new List<string> { "(pilih merk...)" };
            brands.AddRange(merkSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            brands.Add("Lainnya");

            _cmbMerkHp.Invoke(new Action(() =>
            {
                string current = _cmbMerkHp.SelectedItem?.ToString();
                _cmbMerkHp.Items.Clear();
                foreach (string brand in brands)
                    _cmbMerkHp.Items.Add(brand);

                // The previous brand is kept if it is still listed, except "Lainnya", so a reload
                // never reopens the manager choice and falls back to the placeholder.
                if (!string.IsNullOrEmpty(current) && current != "Lainnya" && _cmbMerkHp.Items.Contains(current))
                    _cmbMerkHp.SelectedItem = current;
                else
                    _cmbMerkHp.SelectedIndex = 0;

                // A pending brand set elsewhere takes priority over the kept selection and is
                // consumed once it is found by exact match.
                if (!string.IsNullOrEmpty(_pendingMerk) && _cmbMerkHp.FindStringExact(_pendingMerk) >= 0)
                {
                    _cmbMerkHp.SelectedIndex = _cmbMerkHp.FindStringExact(_pendingMerk);
                    _pendingMerk = "";
                }
            }));

            // Read after the refill; with no real brand selected, the type combo is reset to its
            // placeholder and the context is pushed again.
            string selected = _cmbMerkHp.SelectedItem?.ToString() ?? "";
            if (selected.Length == 0 || selected.StartsWith("(pilih", StringComparison.Ordinal))
            {
                _cmbTypeHp.Invoke(new Action(() =>
                {
                    _cmbTypeHp.Items.Clear();
                    _cmbTypeHp.Items.Add("(pilih type...)");
                    _cmbTypeHp.SelectedIndex = 0;
                }));
                PushDeviceContext();
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the type list for the selected brand from remote and local sources. With no brand,
    /// the placeholder or "Lainnya" selected, the type combo is reset synchronously before any
    /// await.
    /// </summary>
    private async Task LoadTypeDropdownAsync()
    {
        string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
        if (string.IsNullOrEmpty(merk) || merk == "(pilih merk...)" || merk == "Lainnya")
        {
            _cmbTypeHp.Items.Clear();
            _cmbTypeHp.Items.Add("(pilih type...)");
            _cmbTypeHp.SelectedIndex = 0;
            return;
        }

        try
        {
            HashSet<string> typeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string katalog = JenisKatalog;

            try
            {
                // Remote items are matched to the selected brand ignoring case, and blank types,
                // "Lainnya" types, the "XIIAOMI" brand and other kinds are skipped. Unlike the
                // brand load, these items are not imported into the local catalog here.
                var result = await AtlasManagementApiClient.ListMasterMerkTypeAsync(null, null, 5000).ConfigureAwait(true);
                if (result.Ok && result.Items.Count > 0)
                {
                    foreach (MerkTypeItem item in result.Items)
                    {
                        string itemMerk = (item.Merk ?? "").Trim();
                        string itemType = (item.Type ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(itemType) &&
                            string.Equals(itemMerk, merk, StringComparison.OrdinalIgnoreCase) &&
                            !itemMerk.Equals("XIIAOMI", StringComparison.OrdinalIgnoreCase) &&
                            !itemType.Equals("Lainnya", StringComparison.OrdinalIgnoreCase) &&
                            CocokKatalog(item.Jenis, katalog))
                        {
                            typeSet.Add(itemType);
                        }
                    }
                }
            }
            catch { }

            foreach (string type in LocalMerkTypeCatalog.ListTypesForMerk(merk, katalog))
            {
                if (!string.IsNullOrWhiteSpace(type))
                    typeSet.Add(type.Trim());
            }

            List<string> types = new List<string> { "(pilih type...)" };
            types.AddRange(typeSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            types.Add("Lainnya");

            // Same selection rules as the brand combo: keep the old type unless it is "Lainnya" or
            // missing, then let a pending type override and consume it.
            _cmbTypeHp.Invoke(new Action(() =>
            {
                string current = _cmbTypeHp.SelectedItem?.ToString();
                _cmbTypeHp.Items.Clear();
                foreach (string type in types)
                    _cmbTypeHp.Items.Add(type);

                if (!string.IsNullOrEmpty(current) && current != "Lainnya" && _cmbTypeHp.Items.Contains(current))
                    _cmbTypeHp.SelectedItem = current;
                else
                    _cmbTypeHp.SelectedIndex = 0;

                if (!string.IsNullOrEmpty(_pendingType) && _cmbTypeHp.FindStringExact(_pendingType) >= 0)
                {
                    _cmbTypeHp.SelectedIndex = _cmbTypeHp.FindStringExact(_pendingType);
                    _pendingType = "";
                }
            }));
        }
        catch { }
    }

    /// <summary>
    /// As shown, returns "off" for every input, so every set_dpdm command built from it carries
    /// mode "off".
    /// </summary>
    private static string ResolveDpdmFirmwareMode(string chargingTech, string merk)
    {
        return "off";
    }

    /// <summary>
    /// Because the resolver returns "off", the first check rejects only a blank brand. After that,
    /// a match on one of four brand substrings or one of three charging-technology keywords, all
    /// ignoring case, decides the result.
    /// </summary>
    private static bool IsVoocFamily(string chargingTech, string merk)
    {
        if (!string.Equals(ResolveDpdmFirmwareMode(chargingTech, merk), "off", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(merk))
            return false;

        if (merk.Contains("oppo", StringComparison.OrdinalIgnoreCase) ||
            merk.Contains("realme", StringComparison.OrdinalIgnoreCase) ||
            merk.Contains("oneplus", StringComparison.OrdinalIgnoreCase) ||
            merk.Contains("one plus", StringComparison.OrdinalIgnoreCase))
            return true;

        string tech = chargingTech ?? "";
        return tech.Contains("vooc", StringComparison.OrdinalIgnoreCase) ||
               tech.Contains("dash", StringComparison.OrdinalIgnoreCase) ||
               tech.Contains("warp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends the resolved D+/D- mode as a UDP JSON command ({"cmd":"set_dpdm","mode":...}) to the
    /// command IP. It does nothing in PSU mode, and unless force is set it does nothing when the
    /// mode equals the last one sent.
    /// </summary>
    private void TryPushDpdmModeToEsp(bool force)
    {
        if (_psuMode)
            return;

        string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
        string mode = ResolveDpdmFirmwareMode(_chargingSpec?.ChargingTech, merk);
        if (!force && string.Equals(mode, _lastDpdmModeSent, StringComparison.OrdinalIgnoreCase))
            return;

        // The explicit command IP is preferred; the Wi-Fi IP is the fallback, and with neither
        // there is nowhere to send.
        string ip = (_espCommandIp ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(_wifiIp))
            ip = _wifiIp.Trim();
        if (string.IsNullOrWhiteSpace(ip))
            return;

        try
        {
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["cmd"] = "set_dpdm",
                ["mode"] = mode
            }));
            using (UdpClient udp = new UdpClient())
            {
                udp.Send(payload, payload.Length, ip, EspDpdmCmdPort);
                // Recorded only after Send returns without throwing. UDP gives no acknowledgement,
                // so this records what was sent, not what the device applied.
                _lastDpdmModeSent = mode;
                try
                {
                    string label = "D+/D- OFF (tap dilepas — hanya V/I/P)";
                    // The status text is queued onto the UI thread with BeginInvoke, and only once
                    // the label's handle exists, since BeginInvoke needs a handle.
                    if (_lblStatus.IsHandleCreated)
                        BeginInvoke(new Action(() => _lblStatus.Text = "ESP " + ip + ": " + label));
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Sends force_5v to the same IP and port, optionally preceded by set_dpdm "off" on the same
    /// socket so the mode command is sent first. Unlike TryPushDpdmModeToEsp, PSU mode does not
    /// stop this method.
    /// </summary>
    private void TryForceEsp5vDrop(bool alsoSetModeOff)
    {
        string ip = (_espCommandIp ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(_wifiIp))
            ip = _wifiIp.Trim();
        if (string.IsNullOrWhiteSpace(ip))
            return;

        try
        {
            using (UdpClient udp = new UdpClient())
            {
                if (alsoSetModeOff)
                {
                    byte[] modePayload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["cmd"] = "set_dpdm",
                        ["mode"] = "off"
                    }));
                    udp.Send(modePayload, modePayload.Length, ip, EspDpdmCmdPort);
                    _lastDpdmModeSent = "off";
                }

                byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["cmd"] = "force_5v"
                }));
                udp.Send(payload, payload.Length, ip, EspDpdmCmdPort);
                // This timestamp drives the 5-second cooldown in MaybeAutoForce5vOnFakeHighV.
                _lastForce5vSentUtc = DateTime.UtcNow;
                try
                {
                    if (_lblStatus.IsHandleCreated)
                        BeginInvoke(new Action(() => _lblStatus.Text = "ESP " + ip + ": FORCE_5V (QC latch → 5V)"));
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Watches each measurement for high voltage with almost no current and forces 5V once that
    /// state has lasted long enough, rate-limited by a cooldown.
    /// </summary>
    private void MaybeAutoForce5vOnFakeHighV(double vMeas, double aMeas)
    {
        // Example: 9.0 V at 0.02 A qualifies, while 9.0 V at 0.5 A or 5.1 V at any current resets
        // the timer.
        if (vMeas >= 8.5 && aMeas < 0.05)
        {
            // MinValue marks that no qualifying episode is running; the first qualifying sample
            // starts the timer.
            if (_fakeHighVSinceUtc == DateTime.MinValue)
                _fakeHighVSinceUtc = DateTime.UtcNow;

            // The state must persist for 2.5 seconds before acting, so short spikes are ignored.
            bool settled = (DateTime.UtcNow - _fakeHighVSinceUtc).TotalSeconds >= 2.5;
            // At least 5 seconds must pass since the last force_5v, so a continuing episode
            // repeats the command at most once per 5 seconds.
            bool cooledDown = (DateTime.UtcNow - _lastForce5vSentUtc).TotalSeconds >= 5d;
            if (settled && cooledDown)
            {
                string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
                // With the resolver returning "off", modeOff is true and the mode-off command is
                // sent along with force_5v.
                bool modeOff = ResolveDpdmFirmwareMode(_chargingSpec?.ChargingTech, merk) == "off";
                TryForceEsp5vDrop(modeOff);
            }
        }
        else
        {
            // Any sample outside the condition ends the episode, so the 2.5-second wait starts
            // over next time.
            _fakeHighVSinceUtc = DateTime.MinValue;
        }
    }
}
