/*
 * Builds the nota panel of the video recording form: a nota picker, a custom recording name box, a
 * condition label, an editable list of analysis rows (damage, action, item, cost), an estimate
 * selector with an optional reason row, and a WA cost confirmation button. BuildNotaPanel creates
 * the layout, stores several of its containers in shared fields and wires control events to
 * OnNotaSelected, ApplyCustomRecordName, UpdateAlasanVisibility and RefreshWaKonfirmasiButton.
 * LoadPendingNotas fills the picker from LocalServisDb, skipping records whose status marks them
 * finished, and SetNota lets outside code choose a nota with the same matching rules. The
 * _notaSync flag is held true while the picker is rebuilt, and _biayaFormatting stops the cost
 * formatter from reacting to its own rewrites. Cost fields are shown as "Rp" amounts grouped with
 * the id-ID culture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace ZENTATIA_MANAGEMENT.Forms
{
    public sealed partial class VideoRekamServisForm : Form
    {
        /// <summary>
        /// Creates the whole panel, stores _notaRoot, _analisaRowsHost and _alasanRow for later
        /// use, starts with one empty analysis row and fills the picker last, so every control and
        /// handler already exists when the picker's selection first changes.
        /// </summary>
        private Panel BuildNotaPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 236,
                Padding = new Padding(6, 4, 6, 4)
            };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Margin = Padding.Empty,
            };
            _notaRoot = root;
            // Row 3 takes whatever height the fixed rows leave: 236 minus 8 of vertical padding is
            // 228, and 228 minus 26+18+18+34 leaves 132 pixels for the analysis rows. Row 5 starts
            // at zero height, so the hidden reason row takes no space.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f)); // 0 nota pick
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f)); // 1 kondisi
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f)); // 2 analisa header
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 3 analisa rows
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f)); // 4 aksi biaya opsional
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));  // 5 alasan estimasi
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var rowPick = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                Margin = Padding.Empty,
            };
            // Fixed widths for the "NOTA:" label (56), the picker (210), the name label (108) and
            // the name box (220). The info label gets the rest.
            rowPick.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));
            rowPick.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210f));
            rowPick.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
            rowPick.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
            rowPick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _cmbNota.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbNota.Dock = DockStyle.Fill;
            _cmbNota.Margin = new Padding(0, 2, 6, 2);
            // Rebuilding the list in LoadPendingNotas or SetNota also raises this event, with
            // _notaSync set to true during the rebuild.
            _cmbNota.SelectedIndexChanged += (_, _) => OnNotaSelected();
            rowPick.Controls.Add(MkLabel("NOTA:"), 0, 0);
            rowPick.Controls.Add(_cmbNota, 1, 0);

            _lblCustomName.Text = "NAMA REKAMAN:";
            _lblCustomName.Dock = DockStyle.Fill;
            _lblCustomName.ForeColor = Color.DimGray;
            _lblCustomName.TextAlign = ContentAlignment.MiddleLeft;
            _txtCustomName.Dock = DockStyle.Fill;
            _txtCustomName.Margin = new Padding(0, 2, 6, 2);
            _txtCustomName.PlaceholderText = "mis. Bongkar IC Charger";
            _txtCustomName.MaxLength = 100;
            // Every keystroke recomputes the file name base, but ApplyCustomRecordName returns at
            // once while a record is attached.
            _txtCustomName.TextChanged += (_, _) => ApplyCustomRecordName();
            rowPick.Controls.Add(_lblCustomName, 2, 0);
            rowPick.Controls.Add(_txtCustomName, 3, 0);

            _lblNotaInfo.Dock = DockStyle.Fill;
            _lblNotaInfo.ForeColor = Color.DimGray;
            _lblNotaInfo.TextAlign = ContentAlignment.MiddleLeft;
            _lblNotaInfo.AutoEllipsis = true;
            _lblNotaInfo.Text = "— pilih nota yang menunggu analisa teknisi —";
            rowPick.Controls.Add(_lblNotaInfo, 4, 0);
            root.Controls.Add(rowPick, 0, 0);

            _lblKondisi.Dock = DockStyle.Fill;
            _lblKondisi.ForeColor = Color.DarkSlateGray;
            _lblKondisi.TextAlign = ContentAlignment.MiddleLeft;
            _lblKondisi.AutoEllipsis = true;
            _lblKondisi.Font = new Font("Segoe UI", 8.0f, FontStyle.Italic);
            _lblKondisi.Text = "KONDISI: —";
            root.Controls.Add(_lblKondisi, 0, 1);

            // The header uses the same column template as each analysis row, so titles line up
            // with the inputs. The fifth 26-pixel column, which holds the delete button, has no
            // title.
            var colsH = MkAnalisaCols();
            colsH.Controls.Add(MkLabel("ANALISA KERUSAKAN"), 0, 0);
            colsH.Controls.Add(MkLabel("AKSI"), 1, 0);
            colsH.Controls.Add(MkLabel("ITEM PERBAIKAN / PERGANTIAN"), 2, 0);
            colsH.Controls.Add(MkLabel("BIAYA"), 3, 0);
            root.Controls.Add(colsH, 0, 2);

            _analisaRowsHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Margin = Padding.Empty,
                BackColor = Color.White
            };
            // Rows are added with Dock None to a top-down flow panel, so their widths must be set
            // by hand. Width is client width minus 26 with a floor of 300: a 700-pixel client
            // gives 674, and a 250-pixel client gives 300.
            _analisaRowsHost.Resize += (_, _) =>
            {
                var w = Math.Max(300, _analisaRowsHost.ClientSize.Width - 26);
                foreach (var ar in _analisaRows)
                    ar.Host.Width = w;
            };
            root.Controls.Add(_analisaRowsHost, 0, 3);
            // One row always exists from the start, and RemoveAnalisaRow refuses to remove the
            // last one.
            AddAnalisaRow();

            var pnlBottomRow = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
            };

            // The bottom row is laid out by absolute position rather than by a layout panel. The x
            // positions 0, 130, 262, 326, 374 and 456 must stay in step if any width changes.
            var btnTambah = new Button
            {
                Text = "+ TAMBAH", FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = Color.FromArgb(30, 90, 160),
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                Location = new Point(0, 3), Size = new Size(124, 28)
            };
            btnTambah.FlatAppearance.BorderColor = Color.FromArgb(20, 60, 110);
            btnTambah.Click += (_, _) => AddAnalisaRow();

            var btnSimpan = new Button
            {
                Text = "SIMPAN ANALISA", FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = Color.FromArgb(0, 120, 60),
                Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                Location = new Point(130, 3), Size = new Size(124, 28)
            };
            btnSimpan.FlatAppearance.BorderColor = Color.FromArgb(0, 90, 45);
            btnSimpan.Click += (_, _) => BtnSimpanAnalisa_Click();

            var lblEst = MkLabel("ESTIMASI:");
            lblEst.Dock = DockStyle.None;
            lblEst.Location = new Point(262, 3);
            lblEst.Size = new Size(62, 28);
            // The estimate is a count from 1 to 10 plus a unit chosen from jam, hari or minggu.
            // The default is 1 hari.
            _numEstimasi.Minimum = 1;
            _numEstimasi.Maximum = 10;
            _numEstimasi.Value = 1;
            _numEstimasi.Location = new Point(326, 5);
            _numEstimasi.Size = new Size(44, 24);

            _cmbEstimasiUnit.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbEstimasiUnit.Items.AddRange(new object[] { "jam", "hari", "minggu" });
            _cmbEstimasiUnit.SelectedIndex = 1; // hari
            _cmbEstimasiUnit.Location = new Point(374, 5);
            _cmbEstimasiUnit.Size = new Size(74, 24);

            // Both estimate controls update the visibility of the reason row before refreshing the
            // WA button, so the refresh sees the current visibility state.
            _numEstimasi.ValueChanged += (_, _) => { UpdateAlasanVisibility(); RefreshWaKonfirmasiButton(); };
            _cmbEstimasiUnit.SelectedIndexChanged += (_, _) => { UpdateAlasanVisibility(); RefreshWaKonfirmasiButton(); };

            _btnWaKonfirmasi.Text = "KIRIM WA KONFIRMASI BIAYA";
            _btnWaKonfirmasi.Location = new Point(456, 3);
            _btnWaKonfirmasi.Size = new Size(300, 28);
            _btnWaKonfirmasi.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            _btnWaKonfirmasi.FlatStyle = FlatStyle.Flat;
            _btnWaKonfirmasi.ForeColor = Color.DarkGreen;
            _btnWaKonfirmasi.Font = new Font("Verdana", 8.25f, FontStyle.Bold);
            // The button starts disabled and is enabled only through RefreshWaKonfirmasiButton.
            _btnWaKonfirmasi.Enabled = false;
            _btnWaKonfirmasi.Click += (_, _) => BtnWaKonfirmasi_Click();

            pnlBottomRow.Controls.Add(btnTambah);
            pnlBottomRow.Controls.Add(btnSimpan);
            pnlBottomRow.Controls.Add(lblEst);
            pnlBottomRow.Controls.Add(_numEstimasi);
            pnlBottomRow.Controls.Add(_cmbEstimasiUnit);
            pnlBottomRow.Controls.Add(_btnWaKonfirmasi);
            // Stretches the WA button to the panel's right edge minus 4 pixels, with a minimum of
            // 120. For example, a width of 900 gives 900 − 456 − 4 = 440.
            pnlBottomRow.Resize += (_, _) =>
            {
                _btnWaKonfirmasi.Width = Math.Max(120, pnlBottomRow.ClientSize.Width - _btnWaKonfirmasi.Left - 4);
            };
            // A local function, so it can be called above its declaration. It makes dim,
            // left-aligned, ellipsised labels that fill their cell.
            Label MkLabel(string s) => new() { Text = s, Dock = DockStyle.Fill, ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0), AutoEllipsis = true };
            root.Controls.Add(pnlBottomRow, 0, 4);

            // Starts hidden and is kept in _alasanRow, so its visibility can be toggled when the
            // estimate passes the limit named in its label.
            var rowEstimasiAlasan = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Visible = false,
            };
            rowEstimasiAlasan.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            rowEstimasiAlasan.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var lblAlasanEstimasi = MkLabel("ALASAN ESTIMASI > 3 HARI:");
            lblAlasanEstimasi.ForeColor = Color.DarkRed;
            rowEstimasiAlasan.Controls.Add(lblAlasanEstimasi, 0, 0);
            _txtEstimasiAlasan.Dock = DockStyle.Fill;
            _txtEstimasiAlasan.Margin = new Padding(0, 2, 6, 2);
            _txtEstimasiAlasan.BorderStyle = BorderStyle.FixedSingle;
            _txtEstimasiAlasan.PlaceholderText = "mis. menunggu sparepart / antrian servis panjang";
            rowEstimasiAlasan.Controls.Add(_txtEstimasiAlasan, 1, 0);
            _alasanRow = rowEstimasiAlasan;
            root.Controls.Add(rowEstimasiAlasan, 0, 5);

            panel.Controls.Add(root);
            // Called after the picker's SelectedIndexChanged handler is attached, so the initial
            // selection goes through OnNotaSelected.
            LoadPendingNotas();
            return panel;
        }

        /// <summary>
        /// The shared five-column template for the header and each row: analysis 36%, action 152
        /// px, item 30%, cost 34%, delete 26 px. The percentages split the width left after the
        /// fixed columns, so a 674-pixel row leaves 496 pixels, which become about 178.6, 148.8 and
        /// 168.6.
        /// </summary>
        private static TableLayoutPanel MkAnalisaCols()
        {
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 5,
                RowCount = 1,
                Margin = Padding.Empty,
                Height = 30
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26f));
            return t;
        }

        /// <summary>Just inserts "Rp " prefix on a number-only biaya string. Non-numbers pass through.</summary>
        private static string FormatBiayaRp(string raw)
        {
            // Keeps only the digits. Any character other than a digit, '.', ',', a space or the
            // letters R/P in either case counts as foreign. With no digits, any foreign character,
            // or more digits than a long can hold, the trimmed input comes back unchanged. So "rp
            // 1.500.000" becomes "Rp 1.500.000", "350k" stays as it is, and "1,5" becomes "Rp 15".
            var t = (raw ?? "").Trim();
            if (t.Length == 0) return "";
            var digits = new string(t.Where(char.IsDigit).ToArray());
            var nondigits = new string(t.Where(c => !char.IsDigit(c) && c != '.' && c != ',' && c != ' ' && c != 'R' && c != 'r' && c != 'P' && c != 'p').ToArray());
            if (digits.Length == 0 || nondigits.Length > 0 || !long.TryParse(digits, out var n)) return t;
            // The id-ID culture uses '.' as the group separator, so 350000 is written "350.000".
            return "Rp " + n.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("id-ID"));
        }

        /// <summary>Live format: while the tech types, the TextBox auto-rewrites as "Rp 1.500.000". Cursor lands at end.</summary>
        private void FormatBiayaLive(TextBox tb)
        {
            // Setting tb.Text below raises TextChanged again, which calls this method again. The
            // flag makes that nested call return at once.
            if (_biayaFormatting) return;
            var raw = tb.Text;
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            var extras = new string(raw.Where(c => !char.IsDigit(c) && c != '.' && c != ',' && c != ' ' && c != 'R' && c != 'r' && c != 'P' && c != 'p').ToArray());
            if (extras.Length > 0) return; // tech typed letters etc → leave alone
            // Only allowed punctuation is left, for example "Rp " after the last digit of "Rp 5"
            // is deleted, so the box is cleared instead of keeping a bare prefix.
            if (digits.Length == 0)
            {
                if (raw.Length > 0)
                {
                    _biayaFormatting = true;
                    tb.Text = "";
                    _biayaFormatting = false;
                }
                return;
            }
            if (!long.TryParse(digits, out var n)) return;
            var nice = "Rp " + n.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("id-ID"));
            // The box is rewritten only when the text differs, which avoids extra TextChanged
            // events. After a rewrite the caret always goes to the end, even if the edit was made
            // in the middle.
            if (!string.Equals(nice, raw, StringComparison.Ordinal))
            {
                _biayaFormatting = true;
                tb.Text = nice;
                tb.SelectionStart = tb.Text.Length;
                _biayaFormatting = false;
            }
        }

        /// <summary>
        /// Adds one analysis row, optionally prefilled. A null action becomes PERBAIKAN, and the
        /// value "PERGANTIAN" (in any case) is shown as GANTI INTERFACE. The action box is a
        /// free-text DropDown, so an unknown action is appended to its list so it can still be
        /// selected.
        /// </summary>
        private void AddAnalisaRow(string analisa = "", string? aksi = null, string item = "", string biaya = "")
        {
            // Does nothing before BuildNotaPanel has created the host panel.
            if (_analisaRowsHost == null) return;
            var row = new AnalisaRow();

            var cols = MkAnalisaCols();
            cols.Dock = DockStyle.None;
            cols.Width = Math.Max(300, _analisaRowsHost.ClientSize.Width - 26);

            row.Analisa = new TextBox { Dock = DockStyle.Fill, Text = analisa, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 4, 2), PlaceholderText = "mis. mati total — short sebelum on 0,3A" };
            row.Aksi = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(0, 2, 4, 2) };
            row.Aksi.Items.AddRange(new object[] { "PERBAIKAN", "GANTI IC", "GANTI BATERAI", "GANTI LCD", "GANTI INTERFACE", "GANTI INTEGRATED CIRCUIT", "GANTI MOTHERBOARD" });
            var aksiNorm = string.Equals(aksi, "PERGANTIAN", StringComparison.OrdinalIgnoreCase) ? "GANTI INTERFACE" : (aksi ?? "PERBAIKAN");
            if (row.Aksi.Items.IndexOf(aksiNorm) < 0) row.Aksi.Items.Add(aksiNorm);
            row.Aksi.SelectedItem = aksiNorm;
            row.Item = new TextBox { Dock = DockStyle.Fill, Text = item, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 4, 2), PlaceholderText = "mis. IC power / baterai" };
            // Prefilled cost text is formatted once here. Typed text is then reformatted by
            // FormatBiayaLive on each change.
            row.Biaya = new TextBox { Dock = DockStyle.Fill, Text = FormatBiayaRp(biaya), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 4, 2), PlaceholderText = "mis. Rp 350.000" };
            row.Biaya.TextChanged += (_, _) => FormatBiayaLive(row.Biaya);
            // Restore "Rp <n>" formatting if tech leaves the field after typing a plain number.
            row.Biaya.Leave += (_, _) =>
            {
                var v = FormatBiayaRp(row.Biaya.Text);
                if (!string.Equals(v, row.Biaya.Text, StringComparison.Ordinal)) row.Biaya.Text = v;
            };
            var btnDel = new Button
            {
                Text = "×", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.DarkRed, Margin = new Padding(0, 2, 0, 2)
            };
            // The lambda captures this row, so each delete button removes only its own row.
            btnDel.Click += (_, _) => RemoveAnalisaRow(row);

            cols.Controls.Add(row.Analisa, 0, 0);
            cols.Controls.Add(row.Aksi, 1, 0);
            cols.Controls.Add(row.Item, 2, 0);
            cols.Controls.Add(row.Biaya, 3, 0);
            cols.Controls.Add(btnDel, 4, 0);

            row.Host = cols;
            // The row is registered in _analisaRows before its host is added and before the
            // refresh at the end, so the resize handler and RefreshWaKonfirmasiButton both see it.
            _analisaRows.Add(row);
            _analisaRowsHost.Controls.Add(cols);

            // These handlers are attached after the cost formatter, so on each cost change the
            // refresh runs after the text has been rewritten.
            foreach (var ctl in new Control[] { row.Analisa, row.Item, row.Biaya })
                ctl.TextChanged += (_, _) => RefreshWaKonfirmasiButton();
            row.Aksi.SelectedIndexChanged += (_, _) => RefreshWaKonfirmasiButton();
            row.Aksi.TextChanged += (_, _) => RefreshWaKonfirmasiButton();

            RefreshWaKonfirmasiButton();
        }

        private void RemoveAnalisaRow(AnalisaRow row)
        {
            if (_analisaRowsHost == null) return;
            // Keeps at least one row: pressing × on the only remaining row does nothing.
            if (_analisaRows.Count <= 1) return;
            _analisaRows.Remove(row);
            _analisaRowsHost.Controls.Remove(row.Host);
            // Disposing the host also disposes the row's text boxes, combo box and delete button
            // inside it.
            row.Host.Dispose();
            RefreshWaKonfirmasiButton();
        }

        /// <summary>
        /// Selects a nota from outside code. The call is skipped when the trimmed nota equals the
        /// current one, ignoring case, and a record is already loaded. Otherwise the matching
        /// record is looked up, the picker is rebuilt under _notaSync, and ApplyNotaCombo applies
        /// the chosen entry.
        /// </summary>
        internal void SetNota(string? nota)
        {
            var newNota = (nota ?? "").Trim();
            if (string.Equals(newNota, _nota ?? "", StringComparison.OrdinalIgnoreCase)
                && _record != null) return;

            var rec = newNota.Length == 0 ? null : LocalServisDb.FindForCase(null, newNota);

            _notaSync = true;
            try
            {
                _nota = newNota;
                LoadPendingNotas();
                // The picker lists only unfinished records, so a record found by FindForCase may
                // be absent. In that case, or when the selected entry matches neither NomerKasus
                // nor NoNota, the looked-up record is used instead.
                var picked = (_cmbNota.SelectedItem as NotaItem)?.Rec;
                if (!(picked != null && (string.Equals(picked.NomerKasus, newNota, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(picked.NoNota, newNota, StringComparison.OrdinalIgnoreCase))))
                {
                    if (rec != null) picked = rec;
                }
                ApplyNotaCombo(picked);
                // If no LocalServisRecord matches, still apply the nota-based folder and filename.
                if (newNota.Length > 0 && rec == null)
                {
                    _nota = newNota;
                    _saveDir = ServisDokStore.PhaseDir(newNota, _mediaPhase);
                    _fileNameBase = BuildFileNameBase(
                        ServisDokStore.FileBase(newNota, null, _merk, _tipe, _kerusakan, PhaseStatusTag()));
                    Text = "Rekam Video — " + _fileNameBase;
                    _lblNotaInfo.Text = "nota " + newNota + " — rekaman disimpan ke folder nota";
                    _lblNotaInfo.ForeColor = Color.Navy;
                }
            }
            finally { _notaSync = false; }
        }

        /// <summary>
        /// Uses the phase folder of the current nota if one is set, and _saveDir otherwise,
        /// creating the folder if needed. Explorer then opens with the newest .mp4 (by last write
        /// time in UTC) selected, or on the folder itself if it holds none. Any failure is shown in
        /// the status label instead of being thrown.
        /// </summary>
        private void OpenVideoFolder()
        {
            try
            {
                var dir = !string.IsNullOrWhiteSpace(_nota)
                    ? ServisDokStore.PhaseDir(_nota!, _mediaPhase)
                    : _saveDir;
                Directory.CreateDirectory(dir);
                var latest = Directory.GetFiles(dir, "*.mp4")
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (latest != null)
                    Process.Start("explorer.exe", "/select,\"" + latest + "\"");
                else
                    Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex) { _lblStatus.Text = "Buka folder gagal: " + ex.Message; }
        }

        private void LoadPendingNotas()
        {
            // The earlier flag value is saved and restored rather than cleared, so a call made
            // from SetNota, which already holds _notaSync true, leaves it true.
            var prevSync = _notaSync;
            var previousNota = _nota;
            _notaSync = true;
            try
            {
                _cmbNota.Items.Clear();
                // The placeholder at index 0 is always present, even if reading the database
                // throws.
                _cmbNota.Items.Add("— tanpa nota (rekam umum) —");
                try
                {
                    foreach (var r in LocalServisDb.ListRecent(300))
                    {
                        var st = (r.Status ?? "").Trim().ToUpperInvariant();
                        // Records whose status is BERHASIL, GAGAL, LUNAS, DIAMBIL or SELESAI
                        // (checked after trimming and upper-casing) are left out of the picker.
                        if (st is "BERHASIL" or "GAGAL" or "LUNAS" or "DIAMBIL" or "SELESAI") continue;
                        _cmbNota.Items.Add(new NotaItem(r));
                    }
                }
                catch { /* keep going with at least the none entry */ }
                _cmbNota.SelectedIndex = 0;
                bool anyMatch = false;
                if (!string.IsNullOrWhiteSpace(previousNota))
                {
                    // Starts at 1 to skip the placeholder. The first entry whose case number or
                    // nota number matches the earlier nota, ignoring case, is selected.
                    for (int i = 1; i < _cmbNota.Items.Count; i++)
                    {
                        if (_cmbNota.Items[i] is NotaItem ni &&
                            (string.Equals(ni.Rec.NomerKasus, previousNota, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(ni.Rec.NoNota, previousNota, StringComparison.OrdinalIgnoreCase)))
                        {
                            _cmbNota.SelectedIndex = i;
                            anyMatch = true;
                            break;
                        }
                    }
                }
                // When nothing matches, _nota is reset to the value captured on entry, so
                // selecting the placeholder does not leave it changed.
                if (!anyMatch) _nota = previousNota;
            }
            finally { _notaSync = prevSync; }
        }

        /// <summary>
        /// Used only while no record is attached. An empty name falls back to "video-" plus the
        /// local time formatted yyyyMMdd-HHmmss, and the window title follows the new base.
        /// </summary>
        private void ApplyCustomRecordName()
        {
            if (_record != null) return;
            var custom = (_txtCustomName.Text ?? "").Trim();
            _fileNameBase = BuildFileNameBase(custom.Length > 0 ? custom : "video-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Text = "Rekam Video — " + _fileNameBase;
        }
    }
}
