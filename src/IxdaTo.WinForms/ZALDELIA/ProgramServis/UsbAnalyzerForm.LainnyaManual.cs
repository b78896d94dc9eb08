/*
 * Builds a modal dialog that adds, renames, deletes and searches locally stored brand or model
 * names tagged "lainnya-manual", and refreshes the owner form's dropdowns when it closes. A static
 * hub takes raw USB analyzer samples under one lock. It keeps the latest raw reading for archiving
 * and a separate exponentially smoothed display value that is held through short gaps. It also
 * feeds a capped rolling voltage/current history for charts. A snapshot class turns a finished
 * analyzer result into charging fields and a metadata dictionary for the measurement schema. A
 * double-buffered panel and a small overlay-button factory support the drawing.
 */
using ZALDELIA.Config;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        /// <summary>Dialog Add/Edit Merk / Type — CRUD LOKAL (lainnya-manual), tidak nyentuh DB Hostinger.</summary>
        private static void TampilkanDialogLainnyaManual(UsbAnalyzerForm form, string katalog, string? parentMerk, bool isMerk)
        {
            // isMerk picks between two modes for every label, list source and write call below:
            // brand mode (parentMerk unused) and model mode (entries scoped under parentMerk).
            string judul = isMerk ? "Kelola Merek Lainnya" : $"Kelola Type untuk merk '{parentMerk}'";
            string cari = isMerk ? "cari merek (contoh: SAMSUNG)" : "cari type (contoh: GALAXY S25 ULTRA)";
            string tabel = isMerk ? "PHONE_BRAND (lokal)" : "PHONE_MODEL (lokal)";
            var dlg = new Form
            {
                Text = judul,
                Size = new Size(680, 480),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                BackColor = Color.FromArgb(245, 247, 250)
            };
            // Centres on the primary screen, not on the owner form. For example, a 1920×1080
            // screen at 0,0 gives (1920-680)/2 = 620 and (1080-480)/2 = 300.
            dlg.Location = new Point(
                Screen.PrimaryScreen.Bounds.X + (Screen.PrimaryScreen.Bounds.Width - dlg.Width) / 2,
                Screen.PrimaryScreen.Bounds.Y + (Screen.PrimaryScreen.Bounds.Height - dlg.Height) / 2
            );
            // KeyPreview lets the form's KeyDown see Escape even while a text box or list has
            // focus.
            dlg.KeyPreview = true;
            dlg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) dlg.Close(); };

            var lblTabel = new Label
            {
                Text = $"{tabel}  ·  Jenis/Katalog: {katalog}",
                Location = new Point(24, 14), AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235)
            };
            var lblInput = new Label
            {
                Text = $"Tambah {(isMerk ? "Merek" : "Type")} baru:",
                Location = new Point(24, 40), AutoSize = true, Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(55, 65, 81)
            };
            var txtInput = new TextBox
            {
                Location = new Point(24, 62), Size = new Size(620, 26),
                Font = new Font("Segoe UI", 11),
                PlaceholderText = $"Masukkan nama {(isMerk ? "merek" : "type")} baru"
            };
            var btnSimpan = new Button
            {
                Text = "SIMPAN", Location = new Point(24, 100), Size = new Size(92, 30),
                BackColor = Color.IndianRed, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnSimpan.FlatAppearance.BorderSize = 0;

            var lblSearch = new Label
            {
                Text = $"Cari {(isMerk ? "merek" : "type")}:",
                Location = new Point(130, 106), AutoSize = true, Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(55, 65, 81)
            };
            // The search box shows the hint text `cari` in gray as its starting Text. LoadLainnya
            // treats that exact text as "no filter".
            var txtSearch = new TextBox
            {
                Name = "searchBoxLainnya",
                Location = new Point(220, 102), Size = new Size(324, 26),
                Font = new Font("Segoe UI", 11),
                Text = cari, ForeColor = Color.Gray
            };
            // Together with LostFocus this imitates a placeholder: focus clears the hint, and
            // leaving the box empty puts the gray hint back.
            txtSearch.GotFocus += (s, e) => { if (txtSearch.Text == cari) { txtSearch.Text = ""; txtSearch.ForeColor = Color.Black; } };
            txtSearch.LostFocus += (s, e) => { if (string.IsNullOrEmpty(txtSearch.Text)) { txtSearch.Text = cari; txtSearch.ForeColor = Color.Gray; } };

            // IntegralHeight = false keeps the list at exactly 260 px instead of snapping to a
            // whole number of rows.
            var lst = new ListBox
            {
                Location = new Point(24, 142), Size = new Size(620, 260),
                Font = new Font("Segoe UI", 10), BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false
            };

            // State edit (per-dialog, lokal)
            var editingOldValue = new string?[] { null };

            // Rebuilds the list from the local catalog, showing only "lainnya-manual" entries. It
            // keeps items containing the search text as a case-insensitive substring ("gal"
            // matches "GALAXY S25") and sorts them case-insensitively.
            void LoadLainnya()
            {
                // The list is cleared before the try, so a failed load leaves it empty rather than
                // stale.
                lst.Items.Clear();
                try
                {
                    var filterText = txtSearch.Text.Trim();
                    // The placeholder text counts as no filter, so an unfocused, untouched search
                    // box lists everything.
                    var hasFilter = !string.IsNullOrEmpty(filterText) && filterText != cari;

                    List<string> items;

                    if (isMerk)
                    {
                        items = LocalMerkTypeCatalog.ListDistinctMerks(katalog, onlyLainnyaManual: true)
                            .Where(x => !hasFilter || x.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToList();
                    }
                    else
                    {
                        items = LocalMerkTypeCatalog.ListTypesForMerk(parentMerk ?? "", katalog, onlyLainnyaManual: true)
                            .Where(x => !hasFilter || x.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToList();
                    }

                    items.Sort(StringComparer.OrdinalIgnoreCase);
                    lst.Items.AddRange(items.ToArray());
                }
                catch (Exception ex)
                {
                    AmsNotify.Show(dlg, $"Error loading: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Add path. It returns at once while an edit is pending (editingOldValue holds a
            // value), so the rename handler attached later on the same button can act instead.
            btnSimpan.Click += (_, _) =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(editingOldValue[0])) return;
                    var val = txtInput.Text.Trim();
                    if (string.IsNullOrWhiteSpace(val))
                    {
                        AmsNotify.Show(dlg, "Isi dulu kolom input.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (isMerk)
                    {
                        // The duplicate check calls ListDistinctMerks without the
                        // onlyLainnyaManual: true argument that LoadLainnya passes, and compares
                        // case-insensitively. "samsung" is therefore refused when "SAMSUNG" is
                        // returned.
                        var exists = LocalMerkTypeCatalog.ListDistinctMerks(katalog)
                            .Any(x => string.Equals(x, val, StringComparison.OrdinalIgnoreCase));
                        if (exists) { AmsNotify.Show(dlg, "Merk sudah ada.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        // A brand row is stored with an empty type and the "lainnya-manual" source
                        // tag.
                        LocalMerkTypeCatalog.UpsertLocal(katalog, val, "", "lainnya-manual");
                    }
                    else
                    {
                        var exists = LocalMerkTypeCatalog.ListTypesForMerk(parentMerk, katalog)
                            .Any(x => string.Equals(x, val, StringComparison.OrdinalIgnoreCase));
                        if (exists)
                        {
                            AmsNotify.Show(dlg, "Type sudah ada.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
                        }
                        // A model row is stored under the parent brand (empty string when
                        // parentMerk is null) with the same source tag.
                        LocalMerkTypeCatalog.UpsertLocal(katalog, parentMerk ?? "", val, "lainnya-manual");
                    }
                    txtInput.Clear();
                    // Reloads so the new entry appears, still filtered by the current search text.
                    LoadLainnya();
                }
                catch (Exception ex)
                {
                    AmsNotify.Show(dlg, $"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // EDIT: tahan nilai lama di state.
            var btnEdit = MkBtnOver("EDIT", Color.FromArgb(255, 165, 79), new Point(124, 66));
            // Starts an edit. It stores the selected item's stripped text as the old key, copies
            // it into the input box and relabels the save button. Nothing is written until the
            // save handler runs.
            btnEdit.Click += (_, _) =>
            {
                try
                {
                    if (lst.SelectedItem == null) { AmsNotify.Show(dlg, "Pilih item dulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    var selected = lst.SelectedItem?.ToString() ?? "";
                    // Items flagged by IsLockedHostingerValue cannot be edited here, and the
                    // message points to MASTER DATA.
                    if (IsLockedHostingerValue(selected))
                    {
                        AmsNotify.Show(dlg, "Data Hostinger tidak bisa diedit.\nGunakan MASTER DATA.", "Tidak Bisa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The list text goes through StripLainnyaSuffix before it is used as the
                    // stored key for UpdateLocal.
                    editingOldValue[0] = StripLainnyaSuffix(selected);
                    txtInput.Text = editingOldValue[0];
                    txtInput.Focus();
                    txtInput.SelectAll();
                    btnSimpan.Enabled = true;
                    btnSimpan.Text = "SIMPAN EDIT";
                }
                catch (Exception ex)
                {
                    AmsNotify.Show(dlg, $"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // SIMPAN EDIT: UPDATE WHERE TYPE/MERK = old. Source immutable.
            btnSimpan.Click += (_, _) =>
            {
                try
                {
                    // This second Click handler on btnSimpan does the rename. It requires the old
                    // value stored by EDIT.
                    if (string.IsNullOrEmpty(editingOldValue[0]))
                    {
                        AmsNotify.Show(dlg, "Klik EDIT dulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var newVal = txtInput.Text.Trim();
                    if (string.IsNullOrWhiteSpace(newVal))
                    {
                        AmsNotify.Show(dlg, "Nilai baru tidak boleh kosong.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (isMerk)
                    {
                        // Brand rename: the row keyed (katalog, old, "") becomes (katalog, newVal,
                        // "") and keeps the "lainnya-manual" tag.
                        LocalMerkTypeCatalog.UpdateLocal(katalog, editingOldValue[0], "", katalog, newVal, "", "lainnya-manual");
                    }
                    else
                    {
                        // Model rename keeps katalog and the parent brand and only swaps the type,
                        // as the footer label states.
                        LocalMerkTypeCatalog.UpdateLocal(katalog, parentMerk ?? "", editingOldValue[0], katalog, parentMerk ?? "", newVal, "lainnya-manual");
                    }
                    txtInput.Clear();
                    // Clearing the stored old value returns the dialog to add mode, and the button
                    // label is reset to match.
                    editingOldValue[0] = null;
                    btnSimpan.Enabled = true;
                    btnSimpan.Text = "SIMPAN";
                    LoadLainnya();
                }
                catch (Exception ex)
                {
                    AmsNotify.Show(dlg, $"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Delete sits at the right end of the search row. MkBtnOver keeps it drawn above
            // neighbouring controls.
            var btnHapus = MkBtnOver("HAPUS", Color.FromArgb(220, 38, 38), new Point(578, 100));
            btnHapus.Click += (_, _) =>
            {
                try
                {
                    if (lst.SelectedItem == null) { AmsNotify.Show(dlg, "Pilih item dulu.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    var selected = lst.SelectedItem?.ToString() ?? "";
                    if (IsLockedHostingerValue(selected))
                    {
                        AmsNotify.Show(dlg, "Data Hostinger tidak bisa dihapus.\nGunakan MASTER DATA.", "Tidak Bisa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // As with EDIT, the displayed text is stripped before it is matched against
                    // stored rows.
                    var val = StripLainnyaSuffix(selected);
                    if (AmsNotify.Show(dlg, $"Hapus '{val}'?", "Konfirmasi",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    if (isMerk)
                    {
                        // Deleting a brand removes every stored row in this catalog whose trimmed
                        // brand matches case-insensitively, including its model rows. Rows whose
                        // Source passes IsProtectedSource are kept.
                        var toDel = LocalMerkTypeCatalog.LoadAllWithSource()
                            .Where(x => string.Equals(x.Merk?.Trim(), val, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(x.Jenis, katalog, StringComparison.OrdinalIgnoreCase)
                                        && !IsProtectedSource(x.Source))
                            .ToList();
                        foreach (var u in toDel) LocalMerkTypeCatalog.DeleteLocal(u.Jenis, u.Merk, u.Type);
                    }
                    else
                    {
                        // Deleting a model removes only the single (katalog, parent brand, type)
                        // row.
                        LocalMerkTypeCatalog.DeleteLocal(katalog, parentMerk ?? "", val);
                    }
                    LoadLainnya();
                }
                catch (Exception ex)
                {
                    AmsNotify.Show(dlg, $"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // The close button overlaps the right end of the search box. MkBtnOver brings it to
            // the front when it is added.
            var btnTutup = MkBtnOver(AtLanguage.NonHardcod("Tutup"), Color.Gray, new Point(510, 102));
            btnTutup.Click += (_, _) => dlg.Close();

            var lblInfo = new Label
            {
                Text = isMerk
                    ? "INSERT → MERK (PHONE_MODEL)  ·  SIMPAN EDIT → UPDATE MERK  ·  RECORD_SOURCE = lainnya-manual"
                    : "INSERT → TYPE (PHONE_MODEL: MERK + TYPE)  ·  SIMPAN EDIT → UPDATE TYPE  ·  MERK tidak berubah  ·  RECORD_SOURCE = lainnya-manual",
                Location = new Point(24, 424), AutoSize = true,
                Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(100, 116, 139)
            };

            // Controls are added in one batch. Each MkBtnOver button raises itself to the top of
            // the z-order when its parent is set.
            dlg.Controls.AddRange(new Control[] {
                lblTabel, lblInput, txtInput, btnSimpan, btnEdit, btnHapus,
                lblSearch, txtSearch, lst, btnTutup, lblInfo
            });

            // After closing, the owner form reloads its brand dropdown. It reloads the type
            // dropdown only in model mode with a non-empty parent brand. Any exception is
            // swallowed, so closing the dialog cannot throw.
            dlg.FormClosed += (_, _) =>
            {
                try
                {
                    form.LoadMerkDropdownAsync();
                    if (!isMerk && !string.IsNullOrEmpty(parentMerk))
                        form.LoadTypeDropdownAsync();
                }
                catch { }
            };

            // The list is filled before ShowDialog, which blocks until the dialog closes.
            LoadLainnya();
            dlg.ShowDialog();
        }

        /// <summary>Tombol datar kecil yang selalu di atas kontrol lain di dialog (menumpuk kotak input/cari).</summary>
        private static Button MkBtnOver(string text, Color back, Point location)
        {
            // Builds a 62×28 flat button with no border, in the given colour, at the given
            // position.
            var btn = new Button
            {
                Text = text, Location = location, Size = new Size(62, 28),
                BackColor = back, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), UseVisualStyleBackColor = false
            };
            btn.FlatAppearance.BorderSize = 0;
            // When the button is added to a container it moves to the top of that container's
            // z-order. This is what keeps overlay buttons visible over the input and search boxes.
            btn.ParentChanged += (_, _) => { if (btn.Parent != null) btn.BringToFront(); };
            return btn;
        }
    }

    /// <summary>
    /// Panel dengan DoubleBuffered aktif — menghilangkan flicker saat gambar gauge diganti.
    /// </summary>
    internal sealed class DoubleBufferedPanel : Panel
    {
        /// <summary>
        /// Paints into an off-screen buffer and skips the separate background erase
        /// (AllPaintingInWmPaint), so redrawing a gauge image does not flash.
        /// </summary>
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    /// <summary>
    /// INSTINCT STREAMER: snapshot pembacaan terakhir. Demonstrasi kualitas tak butuh
    /// pemalsuan nilai (prinsip "nunjukin aja"); yang dirapikan hanyalah tampilannya —
    /// smoothing halus + nilai di-HOLD saat kabel DIGUNAKAN mendadak putus, supaya angka
    /// tidak jumping liar ke 0 lalu balik saat kabel dicolok ulang.
    /// </summary>
    internal static class UsbAnalyzerLiveHub
    {
        /// <summary>
        /// Every static field below is read and written only while holding Gate, so publisher
        /// threads and UI polling see consistent values.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Raw last sample with no smoothing. The default (all zero, null Protocol) holds until the
        /// first Publish and again after Clear.
        /// </summary>
        private static Reading _latest;
        // Rolling history dipertahankan agar chart bisa menggambar riwayat voltase dan arus.
        private static readonly Queue<double> VoltHist = new Queue<double>();
        private static readonly Queue<double> CurrHist = new Queue<double>();
        /// <summary>
        /// Each history queue keeps at most 120 points. With appends spaced at least 66 ms apart,
        /// that covers at least about 7.9 seconds.
        /// </summary>
        private const int HistMax = 120;
        /// <summary>
        /// EMA weight of each new sample in the display values. Change it through EmaAlpha, which
        /// clamps it.
        /// </summary>
        private static double _emaAlpha = 0.28;
        /// <summary>Hasil yang ditampilkan/grafik: smoothing-display, HOLD saat putus mendadak, tidak memengaruhi arsip analyzer.</summary>
        private static bool _hasDisplay;
        private static double _dispV;
        private static double _dispC;
        private static double _dispP;
        private static double _dispShunt;
        private static string _dispProtocol = "";
        /// <summary>
        /// Time of the last sample published with receiving = true. It drives both the 2-second
        /// hold window and the stop of graph appends.
        /// </summary>
        private static DateTime _lastGoodUtc;
        private static DateTime _lastDisplayPaintUtc;
        private static DateTime _lastGraphAppendUtc;
        private static readonly TimeSpan HoldSilence = TimeSpan.FromSeconds(2);
        /// <summary>Batasi smoothing-display ±8/detik (terasa live, tidak flicker).</summary>
        private static readonly TimeSpan DisplayMinInterval = TimeSpan.FromMilliseconds(125);
        private static readonly TimeSpan GraphAppendInterval = TimeSpan.FromMilliseconds(66);
        private static bool _analyzerRunning;

        /// <summary>Koefisien smoothing-display (0.2–0.35 disarankan). Arsip analyzer memakai nilai mentah.</summary>
        public static double EmaAlpha
        {
            get { lock (Gate) return _emaAlpha; }
            // Clamped to [0.01, 1]. At 1 the display simply follows each accepted sample; near
            // 0.01 it barely moves.
            set { lock (Gate) _emaAlpha = Math.Clamp(value, 0.01d, 1d); }
        }

        /// <summary>
        /// Always replaces the raw reading. The display and graph are updated only when receiving
        /// is true, so a non-receiving publish leaves the held display values untouched.
        /// </summary>
        public static void Publish(double voltageV, double currentA, double powerW, double shuntMv, string protocol, bool receiving)
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                _analyzerRunning = receiving;
                _latest = new Reading
                {
                    VoltageV = voltageV,
                    CurrentA = currentA,
                    PowerW = powerW,
                    ShuntMv = shuntMv,
                    Protocol = protocol ?? "",
                    UpdatedAt = now,
                    Receiving = receiving,
                    HasHeldValues = receiving || _hasDisplay
                };

                // Grafik berhenti mendadak saat data terputus — tidak lanjut HOLD (GTM/ZTE).
                if (receiving)
                {
                    // The first receiving sample seeds the display directly, so the gauge does not
                    // ramp up from zero.
                    if (!_hasDisplay)
                    {
                        _dispV = voltageV; _dispC = currentA; _dispP = powerW; _dispShunt = shuntMv;
                        _dispProtocol = protocol ?? "";
                        _hasDisplay = true;
                        _lastDisplayPaintUtc = now;
                    }
                    else if (now - _lastDisplayPaintUtc >= DisplayMinInterval)
                    {
                        // Smoothing HANYA untuk display (tidak pernah mengubah _latest / arsip analyzer).
                        _dispV = _emaAlpha * voltageV + (1d - _emaAlpha) * _dispV;
                        // Blend example with alpha 0.28: a display of 5.0 V and a new 9.0 V sample
                        // give 0.28×9 + 0.72×5 = 6.12 V. Samples that arrive within 125 ms of the
                        // last blend are skipped for display, but they still update the raw
                        // reading.
                        _dispC = _emaAlpha * currentA + (1d - _emaAlpha) * _dispC;
                        _dispP = _emaAlpha * powerW + (1d - _emaAlpha) * _dispP;
                        _dispShunt = _emaAlpha * shuntMv + (1d - _emaAlpha) * _dispShunt;
                        // A blank protocol string never overwrites a known protocol on the
                        // display.
                        if (!string.IsNullOrWhiteSpace(protocol))
                            _dispProtocol = protocol;
                        _lastDisplayPaintUtc = now;
                    }

                    // Every receiving sample refreshes the hold clock, including samples skipped
                    // by the display throttle.
                    _lastGoodUtc = now;
                    // The graph point records the smoothed display values, not the raw sample.
                    AppendGraphLocked(now, false);
                }
            }
        }

        /// <summary>Sinyal heartbeat analyzer masih berjalan walau pembacaan daya opsional belum menghasilkan angka baru.</summary>
        public static void SetReceiving(bool receiving)
        {
            // Changes only the running flag and Receiving. The raw values and UpdatedAt are copied
            // unchanged, so IsFresh still measures age from the last Publish.
            lock (Gate)
            {
                _analyzerRunning = receiving;
                _latest = new Reading
                {
                    VoltageV = _latest.VoltageV,
                    CurrentA = _latest.CurrentA,
                    PowerW = _latest.PowerW,
                    ShuntMv = _latest.ShuntMv,
                    Protocol = _latest.Protocol,
                    UpdatedAt = _latest.UpdatedAt,
                    Receiving = receiving,
                    HasHeldValues = _hasDisplay
                };
            }
        }

        /// <summary>Kabel DIGUNAKAN lalu PAUSE: buang display HOLD + history grafik agar nol total, bukan garis sisa.</summary>
        public static void Clear()
        {
            // Returns the hub to its initial state. Afterwards GetDisplayReading yields zeros and
            // the graph stays empty until a new receiving sample arrives.
            lock (Gate)
            {
                _latest = default;
                VoltHist.Clear();
                CurrHist.Clear();
                _hasDisplay = false;
                _dispV = _dispC = _dispP = _dispShunt = 0;
                _dispProtocol = "";
                _lastGoodUtc = default;
                _lastDisplayPaintUtc = default;
                _lastGraphAppendUtc = default;
                _analyzerRunning = false;
            }
        }

        /// <summary>Nilai mentah terakhir — dipakai arsip analyzer, jangan di-smooth di sini.</summary>
        public static Reading GetLatest()
        {
            lock (Gate) return _latest;
        }

        /// <summary>Nilai gauge + grafik yang sudah di-HOLD saat idle/putus mendadak; bukan data arsip.</summary>
        public static Reading GetDisplayReading()
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // Polling also advances the graph, at most one point per 66 ms. The chart keeps
                // moving with held values while no new samples arrive.
                AppendGraphLocked(now, false);

                // A hub that has never received a good sample counts as silent forever.
                var silence = _lastGoodUtc == default ? TimeSpan.MaxValue : now - _lastGoodUtc;
                // Hanya miss HID tunggal (Send XX fluktuatif, Zyper) — biarkan sampai HoldSilence.
                if (!_hasDisplay || (silence > HoldSilence && !_analyzerRunning && silence > HoldSilence))
                {
                    // The zero reading keeps the last protocol and timestamp. For example, with
                    // the last good sample 3 s ago and the analyzer stopped it returns zeros; if
                    // the analyzer is still running it returns the held values.
                    return new Reading
                    {
                        VoltageV = 0,
                        CurrentA = 0,
                        PowerW = 0,
                        ShuntMv = 0,
                        Protocol = _dispProtocol ?? "",
                        UpdatedAt = _lastGoodUtc,
                        Receiving = _analyzerRunning,
                        HasHeldValues = false
                    };
                }

                return new Reading
                {
                    VoltageV = _dispV,
                    CurrentA = _dispC,
                    PowerW = _dispP,
                    ShuntMv = _dispShunt,
                    Protocol = _dispProtocol ?? "",
                    UpdatedAt = _lastGoodUtc,
                    Receiving = _analyzerRunning,
                    HasHeldValues = true
                };
            }
        }

        /// <summary>
        /// The caller's lists are cleared and then filled oldest first, as a copy taken under the
        /// lock. Later appends do not change them.
        /// </summary>
        public static void CopyHistory(List<double> volts, List<double> currents)
        {
            volts.Clear();
            currents.Clear();
            lock (Gate)
            {
                AppendGraphLocked(DateTime.UtcNow, false);
                volts.AddRange(VoltHist);
                currents.AddRange(CurrHist);
            }
        }

        /// <summary>
        /// Must be called while holding Gate. The force argument is false in every call shown here,
        /// so the 66 ms throttle always applies.
        /// </summary>
        private static void AppendGraphLocked(DateTime now, bool force)
        {
            if (!_hasDisplay)
                return;

            // ZTE/BSM232: jangan lanjutkan HOLD saat analyzer sudah berhenti terima.
            if (!force
                && _lastGraphAppendUtc != default
                && now - _lastGraphAppendUtc < GraphAppendInterval)
                return;

            // Appending stops once the analyzer is not running and the last good sample is more
            // than 2 seconds old, so the chart freezes instead of drawing a flat held line.
            var silence = _lastGoodUtc == default ? TimeSpan.MaxValue : now - _lastGoodUtc;
            if (!_analyzerRunning && silence > HoldSilence)
                return;

            VoltHist.Enqueue(_dispV);
            CurrHist.Enqueue(_dispC);

            // Drops the oldest points so each queue keeps at most HistMax entries.
            while (VoltHist.Count > HistMax)
                VoltHist.Dequeue();
            while (CurrHist.Count > HistMax)
                CurrHist.Dequeue();

            _lastGraphAppendUtc = now;
        }

        /// <summary>
        /// Immutable value returned by both the raw and the display getters. A default instance has
        /// a null Protocol.
        /// </summary>
        public readonly struct Reading
        {
            public double VoltageV { get; init; }
            public double CurrentA { get; init; }
            public double PowerW { get; init; }
            public double ShuntMv { get; init; }
            public string Protocol { get; init; }
            public DateTime UpdatedAt { get; init; }
            public bool Receiving { get; init; }
            /// <summary>True jika punya nilai tertahan/terbaru yang boleh dipakai dialog pengukuran.</summary>
            public bool HasHeldValues { get; init; }

            /// <summary>
            /// Fresh means Receiving, a set timestamp and an age within maxAge. For example, a
            /// reading 1.5 s old passes with maxAge 2 s only if Receiving is true.
            /// </summary>
            public bool IsFresh(TimeSpan maxAge)
                => Receiving && UpdatedAt != default && DateTime.UtcNow - UpdatedAt <= maxAge;
        }
    }

    /// <summary>
    /// Immutable result of one analyzer run. It is applied to measurement form values and also
    /// serialised as metadata.
    /// </summary>
    internal sealed class UsbAnalyzerSnapshot
    {
        public double VoltageV { get; init; }
        public double CurrentA { get; init; }
        public double CurrentMinA { get; init; }
        public double CurrentMaxA { get; init; }
        public double PowerW { get; init; }
        public string Protocol { get; init; } = "";
        public string ModeHp { get; init; } = "";
        public string DiagnosisTitle { get; init; } = "";
        public string DiagnosisCategory { get; init; } = "";
        public string RecordingFolder { get; init; } = "";
        /// <summary>
        /// Defaults to the UTC time the object was constructed unless the creator sets it.
        /// </summary>
        public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
        /// <summary>True = STOP setelah ANALYZER — sudah ada hasil perekaman nyata.</summary>
        public bool HasLiveSample { get; init; }

        /// <summary>
        /// Satu-satunya pintu masuk dari analyzer ke PengukuranAwalSchema.FieldValues.
        /// Mengisi Charging — angka dari Arus (min–maks), seperti ranah VoltCheck.
        /// </summary>
        public void ApplyToFieldValues(Forms.PengukuranAwalSchema.FieldValues vals, bool isLaptop)
        {
            // Converts amps to milliamps and treats negative current as zero.
            static double ToMa(double a) => Math.Max(0, a) * 1000.0;
            static string Fmt(double ma) => Forms.PengukuranAwalSchema.FormatCurrentNumber(ma, "mA");

            if (vals == null) return;

            // Satuan arus di dialog pengukuran = mA (sama seperti VoltCheck CURRENT mA).
            vals.ChargingCurrentUnit = "mA";
            var durAvgMa = ToMa(CurrentA);
            var minMa = ToMa(CurrentMinA);
            var maxMa = ToMa(CurrentMaxA);
            // Repairs the min/max range around the average. For example, average 1.2 A, min 0 and
            // max 1.0 A give max 1200, then min 1200 (zero min replaced by the average), then min
            // stays ≤ max, so all three are 1200 mA.
            if (maxMa < durAvgMa) maxMa = durAvgMa;
            if (minMa <= 0 && durAvgMa > 0) minMa = durAvgMa;
            if (minMa > maxMa) minMa = maxMa;

            var titles = new List<string>();
            if (!string.IsNullOrWhiteSpace(DiagnosisTitle)) titles.Add(DiagnosisTitle.Trim());
            // The category is added only when it differs from the title, ignoring case, so a
            // repeated label appears once in the note.
            if (!string.IsNullOrWhiteSpace(DiagnosisCategory)
                && !string.Equals(DiagnosisCategory, DiagnosisTitle, StringComparison.OrdinalIgnoreCase))
                titles.Add(DiagnosisCategory.Trim());

            // Without any diagnosis text the note falls back to measured values, for example "USB
            // Analyzer: 5.1V / 1200 mA".
            vals.ChargingNote = titles.Count > 0
                ? $"USB Analyzer: {string.Join(" — ", titles)}"
                : $"USB Analyzer: {VoltageV:0.##}V / {durAvgMa:0} mA";

            // Laptops and anything at 17 V or more are filed as standard 19 V. The headline
            // current is the maximum, and the fast-charge fields are cleared.
            if (isLaptop || VoltageV >= 17.0)
            {
                vals.StdVoltage = "19";
                vals.StdCurrentMin = Fmt(minMa);
                vals.StdCurrentMax = Fmt(maxMa);
                vals.StdCurrent = Fmt(maxMa);
                vals.FastVoltage = "";
                vals.FastCurrent = "";
                vals.FastCurrentMin = "";
                vals.FastCurrentMax = "";
            }
            else if (VoltageV >= 8.0)
            {
                // From 8 V up to 17 V the voltage is rounded and clamped to 9–15. For example,
                // 11.6 V becomes 12. If IsAllowedFastVoltage rejects that value, 9 is used.
                var fast = (int)Math.Round(VoltageV);
                if (fast < 9) fast = 9;
                if (fast > 15) fast = 15;
                if (!Forms.PengukuranAwalSchema.IsAllowedFastVoltage(fast)) fast = 9;
                vals.FastVoltage = fast.ToString(System.Globalization.CultureInfo.InvariantCulture);
                vals.FastCurrentMin = Fmt(minMa);
                vals.FastCurrentMax = Fmt(maxMa);
                vals.FastCurrent = Fmt(maxMa);
                vals.StdVoltage = "";
                vals.StdCurrent = "";
                vals.StdCurrentMin = "";
                vals.StdCurrentMax = "";
            }
            else
            {
                // Below 8 V the reading is filed as standard 5 V charging, with the fast-charge
                // fields cleared.
                vals.StdVoltage = "5";
                vals.StdCurrentMin = Fmt(minMa);
                vals.StdCurrentMax = Fmt(maxMa);
                vals.StdCurrent = Fmt(maxMa);
                vals.FastVoltage = "";
                vals.FastCurrent = "";
                vals.FastCurrentMin = "";
                vals.FastCurrentMax = "";
            }

            // Attaches the full metadata so the unrounded context travels with the form values.
            vals.UsbAnalyzerMeta = ToMetaDictionary();
        }

        /// <summary>
        /// Builds a new case-insensitive dictionary on each call. Numbers are rounded to 3–4
        /// decimals, null strings become empty, and the capture time uses the round-trip "o" ISO
        /// 8601 format.
        /// </summary>
        public Dictionary<string, object?> ToMetaDictionary() => new(StringComparer.OrdinalIgnoreCase)
        {
            ["source"] = "usb_analyzer",
            ["voltageV"] = Math.Round(VoltageV, 3),
            ["currentA"] = Math.Round(CurrentA, 4),
            ["currentMinA"] = Math.Round(CurrentMinA, 4),
            ["currentMaxA"] = Math.Round(CurrentMaxA, 4),
            ["powerW"] = Math.Round(PowerW, 3),
            ["protocol"] = Protocol ?? "",
            ["modeHp"] = ModeHp ?? "",
            ["diagnosisTitle"] = DiagnosisTitle ?? "",
            ["diagnosisCategory"] = DiagnosisCategory ?? "",
            ["recordingFolder"] = RecordingFolder ?? "",
            ["capturedAt"] = CapturedAtUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
