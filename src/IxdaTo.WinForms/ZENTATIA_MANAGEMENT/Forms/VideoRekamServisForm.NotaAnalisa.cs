/*
 * Partial form logic that binds the video-recording form to a selected service record (nota), or
 * to a device-only mode when no record is chosen. Selecting a record fills the brand, type and
 * damage fields, the save folder and the file name base, then rebuilds the editable analysis rows
 * and the time estimate from the record's payload. The analysis rows can be turned into numbered
 * text and a rupiah total, merged back into the record, and sent as a WA confirmation draft. The
 * file also holds the file-name builders, the video writer codec fallback, the microphone list and
 * level meter, and the step that attaches finished recordings to the record.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using OpenCvSharp;
using ZALDELIA;
using ZALDELIA.ProgramServis;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Text.Json;

namespace ZENTATIA_MANAGEMENT.Forms
{
    public sealed partial class VideoRekamServisForm : Form
    {
        private void OnNotaSelected()
        {
            // While _notaSync is set, selection changes return here at once, so neither AmsNota
            // nor the form fields are updated.
            if (_notaSync) return;
            var rec = (_cmbNota.SelectedItem as NotaItem)?.Rec;
            // Clearing the combo passes an empty reference and a null record; otherwise the case
            // number wins over the nota number.
            AmsNota.Select(rec != null ? FirstNonEmpty(rec.NomerKasus, rec.NoNota) ?? "" : "", rec);
            ApplyNotaCombo(rec);
        }

        /// <summary>
        /// Sets _record, which later steps read: save, the WA button and attaching recordings all
        /// do nothing while it is null.
        /// </summary>
        private void ApplyNotaCombo(LocalServisRecord rec)
        {
            _record = rec;
            // A null record means no nota is chosen; only then may the user type a custom
            // recording name.
            var modeMandiri = rec == null;
            _lblCustomName.Enabled = modeMandiri;
            _txtCustomName.Enabled = modeMandiri;
            if (modeMandiri)
            {
                // Without a record, brand and type come from the device AmsNota reports, and files
                // go to the general folder instead of a per-nota phase folder.
                var device = AmsNota.EffectiveDevice();
                _nota = "";
                _merk = device.Merk;
                _tipe = device.Type;
                _kerusakan = "";
                _saveDir = _generalDir;
                ApplyCustomRecordName();
                // The info line shows the device only when device.Ada is true; otherwise it says
                // that the custom name will be used for general recordings.
                _lblNotaInfo.Text = device.Ada
                    ? $"DEVICE tanpa nota: {device.Jenis} {device.Merk} {device.Type}" + (device.Kondisi.Length > 0 ? " · " + device.Kondisi : "")
                    : "Nama kustom dipakai untuk file rekaman umum.";
                _lblNotaInfo.ForeColor = device.Ada ? Color.Teal : Color.DimGray;
                _lblKondisi.Text = "KONDISI: " + (device.Kondisi.Length > 0 ? device.Kondisi : "—");
                // Called on this branch too, so the WA button turns off once no record is chosen.
                RefreshWaKonfirmasiButton();
                return;
            }

            _nota = FirstNonEmpty(rec.NomerKasus, rec.NoNota) ?? "";
            _merk = (rec.Merk ?? "").Trim();
            _tipe = (rec.Type ?? "").Trim();
            _kerusakan = (rec.Kerusakan ?? "").Trim();
            // The file base puts together the nota, owner, brand, type, damage and the phase tag,
            // and is then cleaned and capped at 120 characters by BuildFileNameBase.
            _fileNameBase = BuildFileNameBase(ProgramServis.ServisDokStore.FileBase(
                _nota, rec.NamaPemilik, _merk, _tipe, _kerusakan, PhaseStatusTag()));
            // Each media phase of the same nota gets its own save folder.
            _saveDir = ProgramServis.ServisDokStore.PhaseDir(_nota, _mediaPhase);
            this.Text = "Rekam Video — " + _fileNameBase;
            var jenis = string.IsNullOrWhiteSpace(rec.Jenis) ? "DEVICE" : rec.Jenis.Trim();
            _lblNotaInfo.Text = $"{jenis} · {_merk} {_tipe} · {_kerusakan} — {rec.NamaPemilik}";
            _lblNotaInfo.ForeColor = Color.Navy;
            _lblKondisi.Text = BuildKondisiInfo(rec);
            // Rows are rebuilt before the estimate is set, so the WA button state reflects the
            // loaded rows when RefreshWaKonfirmasiButton runs last.
            LoadAnalisaRowsFromRecord(rec);
            SetEstimasiFromText(ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "estimasiPengerjaan"));
            _txtEstimasiAlasan.Text = FirstNonEmpty(
                ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "estimasiAlasan"));
            RefreshWaKonfirmasiButton();
        }

        /// <summary>
        /// Joins only the non-empty parts with " · " in a fixed order: live condition, pre-service
        /// condition, past-service history from the payload, then completeness.
        /// </summary>
        private static string BuildKondisiInfo(LocalServisRecord rec)
        {
            var parts = new List<string>();
            var liveCond = (rec.KondisiDevice ?? "").Trim();
            if (liveCond.Length > 0) parts.Add(liveCond);
            var preCond = (rec.Kondisi ?? "").Trim();
            if (preCond.Length > 0) parts.Add("pra-servis: " + preCond);
            var exHist = ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "exServisRiwayat");
            if (!string.IsNullOrWhiteSpace(exHist)) parts.Add("EX SERVIS: " + exHist.Trim());
            var kel = (rec.Kelengkapan ?? "").Trim();
            if (kel.Length > 0) parts.Add("kelengkapan: " + kel);
            // With no parts at all, returns a hint to write the condition in the analysis rows
            // instead of an empty label.
            if (parts.Count == 0)
                return "KONDISI: tidak ada catatan di nota awal — tulis di baris analisa.";
            return "KONDISI: " + string.Join(" · ", parts);
        }

        private void LoadAnalisaRowsFromRecord(LocalServisRecord rec)
        {
            // Rows are removed from the end, and each host control is taken off the panel and
            // disposed, so no stale controls stay behind.
            while (_analisaRows.Count > 0)
            {
                var row = _analisaRows[_analisaRows.Count - 1];
                _analisaRows.RemoveAt(_analisaRows.Count - 1);
                _analisaRowsHost?.Controls.Remove(row.Host);
                row.Host.Dispose();
            }

            // Sources are tried in order: the structured JSON list, then the older text fields,
            // then the record's damage text split into parts, and last a single blank row.
            var itemsJson = ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "analisaItems");
            var loaded = false;
            if (!string.IsNullOrWhiteSpace(itemsJson))
            {
                try
                {
                    // A payload that is not valid JSON, or whose root is not an array, throws and
                    // is swallowed. Rows added before the error stay, and loaded is true once one
                    // row was added.
                    using var doc = JsonDocument.Parse(itemsJson);
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        var analisa = el.TryGetProperty("analisa", out var aEl) ? aEl.GetString() ?? "" : "";
                        // A missing aksi stays null rather than empty; AddAnalisaRow receives it
                        // as it is.
                        var aksi = el.TryGetProperty("aksi", out var kEl) ? kEl.GetString() : null;
                        var item = el.TryGetProperty("item", out var iEl) ? iEl.GetString() ?? "" : "";
                        var biaya = el.TryGetProperty("biaya", out var bEl) ? bEl.GetString() ?? "" : "";
                        AddAnalisaRow(analisa, aksi, item, biaya);
                        loaded = true;
                    }
                }
                catch
                {
                    /* ignore */
                }
            }

            if (!loaded)
            {
                // Older fallback: the local analysis text is preferred over the technician text,
                // and a single row is made only if there is analysis text or a cost.
                var analisa = FirstNonEmpty(
                    ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "analisaKerusakanLokal"),
                    ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "analisaTeknisi")) ?? "";
                var biaya = ProgramServis.LocalServisWorkflow.ReadPayloadString(rec, "estimasiBiaya");
                if (!string.IsNullOrWhiteSpace(analisa) || !string.IsNullOrWhiteSpace(biaya))
                    AddAnalisaRow(analisa, null, "", biaya);
            }

            if (_analisaRows.Count == 0)
            {
                // Each part of the damage text becomes its own row with no action, item or cost.
                var items = KerusakanHardcode.SplitKerusakanParts(rec.Kerusakan);
                if (items.Count > 0)
                    foreach (var k in items)
                        AddAnalisaRow(k, null, "", "");
            }

            if (_analisaRows.Count == 0)
                AddAnalisaRow("", null, "", "");
        }

        /// <summary>
        /// The WA confirmation is enabled only with a record and at least one row that has both
        /// analysis text and a cost.
        /// </summary>
        private void RefreshWaKonfirmasiButton()
        {
            var hasTeknisi = _analisaRows.Any(r =>
                !string.IsNullOrWhiteSpace(r.Analisa.Text) && !string.IsNullOrWhiteSpace(r.Biaya.Text));
            _btnWaKonfirmasi.Enabled = _record != null && hasTeknisi;
        }

        /// <summary>
        /// For example, a value of 2 with unit "hari" gives "2 hari"; the decimal value is cut to
        /// an integer.
        /// </summary>
        private string EstimasiText() => $"{(int)_numEstimasi.Value} {_cmbEstimasiUnit.Text}";

        /// <summary>Total biaya baris analisa → format Rp untuk konfirmasi.</summary>
        private string TotalBiayaRp()
        {
            // An empty string is returned when the total is zero or less, so the confirmation
            // carries no zero price.
            var total = SumBiayaRows();
            return total > 0 ? CurrencyHelper.FormatRupiah(total) : "";
        }

        /// <summary>
        /// "minggu" always counts as over three days, "hari" only above 3, and "jam" never.
        /// </summary>
        private bool EstimasiMelebihi3Hari()
        {
            var unit = (_cmbEstimasiUnit.Text ?? "").Trim().ToLowerInvariant();
            if (unit == "minggu") return true;
            return unit == "hari" && _numEstimasi.Value > 3;
        }

        private void UpdateAlasanVisibility()
        {
            var show = EstimasiMelebihi3Hari();
            if (_alasanRow != null)
                _alasanRow.Visible = show;
            // Row 5 of the root layout holds the reason field; its height is set to 0 to collapse
            // it when hidden, and this step is skipped if the layout has too few rows.
            if (_notaRoot != null && _notaRoot.RowStyles.Count > 5)
                _notaRoot.RowStyles[5].Height = show ? 34 : 0;
        }

        /// <summary>
        /// Parses a stored estimate back into the number box and the unit combo, using 1 and "hari"
        /// by default.
        /// </summary>
        private void SetEstimasiFromText(string text)
        {
            var t = (text ?? "").Trim();
            var qty = 1;
            var unit = "hari";
            if (t.Length > 0)
            {
                // Splitting on spaces and dashes means "2-3 hari" gives ["2","3","hari"], so qty
                // is 2 and parts[1] is "3", which maps to "hari". "15 jam" gives qty 10 after
                // clamping, with unit "jam".
                var parts = t.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && int.TryParse(parts[0], out var q))
                    qty = Math.Clamp(q, 1, 10);
                if (parts.Length > 1)
                {
                    var u = parts[1].Trim().ToLowerInvariant();
                    if (u.StartsWith("jam")) unit = "jam";
                    else if (u.StartsWith("minggu")) unit = "minggu";
                    else unit = "hari";
                }
            }
            _numEstimasi.Value = qty;
            _cmbEstimasiUnit.SelectedItem = unit;
            // Re-evaluated here because the loaded unit or number may show or hide the reason row.
            UpdateAlasanVisibility();
        }

        /// <summary>
        /// Builds one numbered line per row that has analysis text. Empty rows are skipped and do
        /// not use up a number.
        /// </summary>
        private string ComposeAnalisaText()
        {
            var sb = new StringBuilder();
            var line = 0;
            foreach (var row in _analisaRows)
            {
                var analisa = row.Analisa.Text.Trim();
                if (analisa.Length == 0) continue;
                line++;
                var aksi = (row.Aksi.Text ?? "").Trim();
                // An empty action defaults to "PERBAIKAN", the same default PersistAnalisaToNota
                // writes.
                if (aksi.Length == 0) aksi = "PERBAIKAN";
                var item = row.Item.Text.Trim();
                var biaya = row.Biaya.Text.Trim();
                sb.Append(line).Append(". ").Append(analisa);
                if (item.Length > 0)
                {
                    // With action "GANTI LCD" and item "LCD original", the name after "GANTI " is
                    // found in the item, so the line shows "GANTI LCD original" instead of "GANTI
                    // LCD LCD original".
                    var itemNama = aksi.StartsWith("GANTI ", StringComparison.OrdinalIgnoreCase)
                        ? aksi.Substring(6).Trim()
                        : "";
                    var itemDuplikat = itemNama.Length > 0 &&
                        item.IndexOf(itemNama, StringComparison.OrdinalIgnoreCase) >= 0;
                    var prefix = itemDuplikat ? "GANTI " + item : aksi + " " + item;
                    sb.Append(" → ").Append(prefix);
                }
                if (biaya.Length > 0)
                    sb.Append(" — ").Append(biaya);
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Adds up the parsed cost of every row, including rows with no analysis text, which
        /// ComposeAnalisaText leaves out.
        /// </summary>
        private double SumBiayaRows()
        {
            var total = 0.0;
            foreach (var row in _analisaRows)
                total += CurrencyHelper.ParseRupiahToDouble(row.Biaya.Text.Trim());
            return total;
        }

        /// <summary>
        /// Writes the rows and the estimate into the record's payload, using the keys
        /// LoadAnalisaRowsFromRecord and SetEstimasiFromText read back.
        /// </summary>
        private void PersistAnalisaToNota(LocalServisRecord rec)
        {
            var structured = new List<Dictionary<string, string>>();
            foreach (var row in _analisaRows)
            {
                var analisa = row.Analisa.Text.Trim();
                if (analisa.Length == 0) continue;
                structured.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["analisa"] = analisa,
                    ["aksi"] = string.IsNullOrWhiteSpace(row.Aksi.Text) ? "PERBAIKAN" : row.Aksi.Text.Trim(),
                    ["item"] = row.Item.Text.Trim(),
                    ["biaya"] = row.Biaya.Text.Trim()
                });
            }

            var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The structured list, the combined text and the cost are written only when at least
            // one row has analysis text. The same text goes to both text keys so that older
            // readers of either key see it.
            if (structured.Count > 0)
            {
                updates["analisaItems"] = JsonSerializer.Serialize(structured);
                var analisaGabungan = ComposeAnalisaText();
                updates["analisaKerusakanLokal"] = analisaGabungan;
                updates["analisaTeknisi"] = analisaGabungan;
                var total = SumBiayaRows();
                if (total > 0)
                    updates["estimasiBiaya"] = CurrencyHelper.FormatRupiah(total);
            }
            // The estimate is stored both as display text and as separate number and unit fields.
            updates["estimasiPengerjaan"] = EstimasiText();
            updates["estimasiPengerjaanQty"] = ((int)_numEstimasi.Value).ToString();
            updates["estimasiPengerjaanUnit"] = (_cmbEstimasiUnit.Text ?? "hari").Trim();
            var alasan = _txtEstimasiAlasan.Text.Trim();
            // The reason is stored only when the estimate is over three days and the reason box is
            // not empty.
            if (EstimasiMelebihi3Hari() && alasan.Length > 0)
            {
                updates["estimasiAlasan"] = alasan;
            }

            if (updates.Count == 0) return;
            try
            {
                // Any failure while merging is swallowed so that saving never stops the form.
                LocalServisDb.TryMergePayloadFields(rec.CloudDocId, FirstNonEmpty(rec.NomerKasus, rec.NoNota), updates);
            }
            catch
            {
                /* simpan nota tidak boleh gagal total */
            }
        }

        private void BtnSimpanAnalisa_Click()
        {
            var rec = _record;
            if (rec == null)
            {
                // Without a chosen record, the user is told to pick a nota first, and nothing is
                // written.
                AmsNotify.Show(this, "Pilih nota dulu.", "Simpan Analisa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PersistAnalisaToNota(rec);
            _lblStatus.Text = "Analisa kerusakan tersimpan ke nota " + _nota;
        }

        private void BtnWaKonfirmasi_Click()
        {
            var baseRec = _record;
            if (baseRec == null) return;
            // The analysis is saved first, then the record is read back so the draft uses the
            // merged payload, with the in-memory record used if the lookup finds nothing.
            PersistAnalisaToNota(baseRec);
            var rec = LocalServisDb.FindForCase(baseRec.CloudDocId, FirstNonEmpty(baseRec.NomerKasus, baseRec.NoNota)) ?? baseRec;
            try
            {
                // The record is marked as waiting and the video send step is shown only when the
                // draft call returns true; a thrown error becomes a warning dialog instead.
                if (ProgramServis.ProgramServisWhatsApp.OpenAnalisaFromRecord(
                        this,
                        rec,
                        ComposeAnalisaText(),
                        TotalBiayaRp(),
                        announceVideo: true))
                {
                    MarkWaitingKonfirmasi(rec);
                    ShowVideoManualSend(rec);
                }
            }
            catch (Exception ex)
            {
                AmsNotify.Show(
                    this,
                    "Gagal membuka draft WA konfirmasi: " + ex.Message,
                    "Konfirmasi Biaya",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Marks the record as waiting for confirmation with status PENDING, and stamps the time in
        /// UTC using the round-trip "o" format. Errors are swallowed.
        /// </summary>
        private static void MarkWaitingKonfirmasi(LocalServisRecord rec)
        {
            try
            {
                LocalServisDb.TryMergePayloadFields(
                    rec.CloudDocId,
                    FirstNonEmpty(rec.NomerKasus, rec.NoNota),
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["menungguKonfirmasiBiayaAdmin"] = "true",
                        ["konsumenKonfirmasiStatus"] = "PENDING",
                        ["konsumenKonfirmasiAt"] = DateTime.UtcNow.ToString("o")
                    });
            }
            catch
            {
            }
        }

        /// <summary>Rekaman ditempel ke nota aktif.</summary>
        private void AttachRecordingsToNota()
        {
            var rec = _record;
            // Does nothing without a chosen record or without any recording paths.
            if (rec == null || RecordedPaths.Count == 0) return;
            try
            {
                var notaRef = FirstNonEmpty(rec.NomerKasus, rec.NoNota) ?? "";
                // The first recording goes to videoDevicePath; any others are joined with ";" into
                // videoPengerjaanPaths.
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["videoDevicePath"] = RecordedPaths[0]
                };
                if (RecordedPaths.Count > 1)
                    fields["videoPengerjaanPaths"] = string.Join(";", RecordedPaths.Skip(1));
                LocalServisDb.TryMergePayloadFields(rec.CloudDocId, notaRef, fields);

                // The index file is keyed by the cloud id or by "local:" plus the nota reference;
                // characters not allowed in file names are replaced with "_" so the key can serve
                // as a file name.
                var docKey = !string.IsNullOrWhiteSpace(rec.CloudDocId) ? rec.CloudDocId : "local:" + notaRef;
                var dir = Path.Combine(AppDataPaths.Root, "CONTOSO SERVIS", "pengerjaan_images");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir,
                    string.Join("_", docKey.Split(Path.GetInvalidFileNameChars())) + ".json");
                // An existing list is loaded and added to, so earlier entries in the same index
                // are kept.
                var items = !File.Exists(path)
                    ? new List<Dictionary<string, string>>()
                    : JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(path)) ?? new();

                foreach (var p in RecordedPaths)
                {
                    // Paths that no longer exist on disk are skipped, as are paths already listed
                    // under "url" (compared ignoring case), so running this again adds no
                    // duplicates.
                    if (!File.Exists(p)) continue;
                    if (items.Any(x => x.TryGetValue("url", out var u) && string.Equals(u, p, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    items.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["id"] = Guid.NewGuid().ToString("N"),
                        ["category"] = "Rekaman video",
                        ["fileName"] = Path.GetFileName(p),
                        ["url"] = p,
                        ["storagePath"] = "local"
                    });
                }

                File.WriteAllText(path, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }


        /// <summary>
        /// A blank base becomes "video-" plus the local date and time, for example
        /// "video-20240102-153000" for that moment; the result is cleaned and capped at 120
        /// characters.
        /// </summary>
        public static string BuildFileNameBase(string fileNameBase)
            => SanitizeFilePart(string.IsNullOrWhiteSpace(fileNameBase) ? "video-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") : fileNameBase.Trim(), 120);

        /// <summary>
        /// Opens the USB analyzer with the current nota, brand, type and damage, filled in from the
        /// stored record where possible.
        /// </summary>
        private void OpenUsbAnalyzerBoundToOpenNota()
        {
            try
            {
                var nota = _nota ?? "";
                var merk = _merk ?? "";
                var tipe = _tipe ?? "";
                var kerusakan = _kerusakan ?? "";

                UsbAiAnalyzer.DeviceSpecContext usbCtx = null;
                if (!string.IsNullOrWhiteSpace(nota))
                {
                    try
                    {
                        // A found record supplies the canonical nota number and fills only the
                        // fields that are still blank. If the record lookup or building the spec
                        // context fails, the values already on the form are used.
                        var rec = LocalServisDb.FindForCase(null, nota);
                        if (rec != null)
                        {
                            var number = FirstNonEmpty(rec.NomerKasus, rec.NoNota);
                            if (!string.IsNullOrWhiteSpace(number)) nota = number;
                            if (string.IsNullOrWhiteSpace(merk)) merk = (rec.Merk ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(tipe)) tipe = (rec.Type ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(kerusakan)) kerusakan = (rec.Kerusakan ?? "").Trim();
                            try { usbCtx = UsbAiAnalyzer.DeviceSpecContext.FromLocalRecord(rec); } catch { usbCtx = null; }
                        }
                    }
                    catch { /* abaikan, fallback nomor asli */ }
                }

                ZALDELIA.ProgramServis.UsbAnalyzerForm.Open(
                    this,
                    nota,
                    merk,
                    tipe,
                    kerusakan,
                    usbCtx);
                // The status line tells the user to press MULAI in the analyzer so the data lands
                // in the slot.
                _lblStatus.Text = !string.IsNullOrWhiteSpace(nota)
                    ? "USB Analyzer terikat nota " + nota + " - klik MULAI di analyzer agar data masuk slot."
                    : "USB Analyzer dibuka - klik MULAI di analyzer agar data masuk slot.";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Gagal buka USB Analyzer: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or null if none
        /// qualifies; callers add ?? "" where they need a string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }

        /// <summary>
        /// For example, "00_abc" loses its leading zeros to give "_abc", then its leading
        /// underscore to give "abc".
        /// </summary>
        private string PhaseStatusTag() => _mediaPhase.TrimStart('0').TrimStart('_');

        /// <summary>
        /// Parts are joined with "_" in the order nota, first word of the owner, brand, type,
        /// damage and status. Owner and status are added only when given, and the result is cleaned
        /// and capped at 140 characters.
        /// </summary>
        public static string ComposeFileNameBase(
            string nota, string merk, string tipe, string kerusakan, string pemilik = null, string status = null)
        {
            var notaPart = NilaiAtauLabel(nota, "NOTA");
            var merkPart = NilaiAtauLabel(merk, "MERK");
            var tipePart = NilaiAtauLabel(tipe, "TIPE");
            var kerusakanPart = NilaiAtauLabel(kerusakan, "KERUSAKAN");
            var parts = new List<string> { notaPart };
            if (!string.IsNullOrWhiteSpace(pemilik))
                parts.Add(NilaiAtauLabel((pemilik ?? "").Split(' ')[0], "PEMILIK"));
            parts.Add(merkPart);
            parts.Add(tipePart);
            parts.Add(kerusakanPart);
            if (!string.IsNullOrWhiteSpace(status))
                parts.Add(NilaiAtauLabel(status, "STATUS"));
            var composed = string.Join("_", parts);
            return SanitizeFilePart(composed, 140);
        }

        /// <summary>
        /// Nama file foto sesuai format standar:
        ///   {nota}_{Merk}_{Tipe}_{Kerusakan}_{role}.{ext}
        /// Ekstensi tanpa titik diberi titik di depannya.
        /// </summary>
        public static string ComposePhotoFileName(
            string nota, string merk, string tipe, string kerusakan,
            string role, string ext)
        {
            var baseName = ComposeFileNameBase(nota, merk, tipe, kerusakan);
            // A role that cleans to nothing becomes "foto", a blank extension becomes ".jpg", and
            // "png" becomes ".png".
            var r = SanitizeFilePart(role ?? "", 40);
            if (string.IsNullOrWhiteSpace(r)) r = "foto";
            var e = (ext ?? "").Trim();
            if (string.IsNullOrWhiteSpace(e)) e = ".jpg";
            if (!e.StartsWith(".")) e = "." + e;
            return baseName + "_" + r + e;
        }

        /// <summary>
        /// Blank input gives an empty string. Control characters, invalid file-name characters,
        /// spaces, "/", "\", ":", "|" and "+" each become "_".
        /// </summary>
        internal static string SanitizeFilePart(string s, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (var c in s.Trim())
            {
                if (c <= 31 || Array.IndexOf(invalid, c) >= 0 || c == ' ' || c == '/' || c == '\\' || c == ':' || c == '|' || c == '+')
                {
                    sb.Append('_');
                    continue;
                }
                sb.Append(c);
            }
            // Runs of "_" are collapsed and trimmed, so " a  ||b " becomes "a_b". Cutting to
            // maxLen can leave a trailing "_", which is trimmed again.
            var compact = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
            if (compact.Length > maxLen) compact = compact.Substring(0, maxLen).Trim('_');
            return compact;
        }

        private string BuildRecordFileName(string role, string stamp)
        {
            var baseName = string.IsNullOrWhiteSpace(_fileNameBase) ? "video" : _fileNameBase;
            // The "quad" recording takes the plain base name, and gets the stamp added only if
            // that file already exists in the save folder; other roles always get role and stamp.
            if (string.Equals(role, "quad", StringComparison.OrdinalIgnoreCase))
            {
                var fixedName = baseName + ".mp4";
                return File.Exists(Path.Combine(_saveDir, fixedName))
                    ? baseName + "_" + stamp + ".mp4"
                    : fixedName;
            }

            return $"{baseName}_{role}_{stamp}.mp4";
        }

        internal static OpenCvSharp.VideoWriter OpenWaFriendlyWriter(string path, int w, int h)
        {
            // The order in which codecs are tried depends on FindFfmpeg: with it, MP4V comes
            // first, then avc1; without it, the H.264 variants come first and MP4V last.
            var codecs = new List<FourCC>();
            if (FindFfmpeg() != null)
            {
                codecs.Add(FourCC.MP4V);
                codecs.Add(FourCC.FromString("avc1"));
            }
            else
            {
                codecs.Add(FourCC.FromString("avc1"));
                codecs.Add(FourCC.FromString("H264"));
                codecs.Add(FourCC.FromString("X264"));
                codecs.Add(FourCC.MP4V);
            }

            foreach (var codec in codecs)
            {
                try
                {
                    // The first writer that opens is returned and any that fail to open are
                    // disposed. If creating one throws, any partial file at the path is deleted,
                    // and null is returned when no codec works.
                    var vw = new VideoWriter(path, codec, RecordFps, new OpenCvSharp.Size(w, h), true);
                    if (vw.IsOpened()) return vw;
                    vw.Dispose();
                }
                catch
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
                }
            }
            return null;
        }

        private void IsiDaftarMic()
        {
            // The previous combo choice is kept, falling back to the saved mic setting, and then
            // to the first entry, the Windows default.
            var terpilihSebelumnya = (_cmbMic.SelectedItem as MicItem)?.Id ?? _micSettings.DeviceId;
            _cmbMic.Items.Clear();
            _cmbMic.Items.Add(new MicItem("", "★ MIC DEFAULT WINDOWS"));
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // Only active capture endpoints are listed; an enumeration error leaves just the
                // default entry.
                foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    _cmbMic.Items.Add(new MicItem(dev.ID, dev.FriendlyName));
            }
            catch { }

            var pilih = _cmbMic.Items.OfType<MicItem>().FirstOrDefault(m => m.Id == terpilihSebelumnya)
                        ?? _cmbMic.Items.OfType<MicItem>().FirstOrDefault(m => m.Id == _micSettings.DeviceId);
            _cmbMic.SelectedItem = pilih ?? _cmbMic.Items[0];
        }

        private void PerbaruiMeterMic()
        {
            var cap = _audioCapture;
            // Without a capture or a mic WAV path, the meter shows "MIC ---" in gray.
            if (cap == null || string.IsNullOrWhiteSpace(cap.MicWavPath))
            {
                _lblMicMeter.Text = "MIC ---";
                _lblMicMeter.ForeColor = Color.Gray;
                return;
            }
            var lvl = cap.MicPeakDb;
            // The highest level seen so far is kept so that silence can be judged over the whole
            // recording, not from one reading.
            if (lvl > _micPuncakTahan) _micPuncakTahan = lvl;

            // Each 6 dB above -60 adds one bar, from 1 to 10 bars, so -30 dB gives 5 bars and -60
            // dB or less gives none. Above -40 the text is green, above -55 orange, and below that
            // red.
            var bars = lvl <= -60f ? "" : new string('#', Math.Max(1, Math.Min(10, (int)((lvl + 60f) / 6f))));
            _lblMicMeter.Text = "MIC " + lvl.ToString("0") + " dB " + bars;
            _lblMicMeter.ForeColor = lvl > -40f ? Color.ForestGreen : lvl > -55f ? Color.DarkOrange : Color.Firebrick;

            // The warning is raised once per recording, only after 3 seconds and only if the peak
            // never rose above -60 dB.
            if (!_micSenyapDilaporkan && _micPuncakTahan < -60f && _recordSw.Elapsed.TotalSeconds > 3)
            {
                _micSenyapDilaporkan = true;
                LaporMicSenyap();
            }
        }

        /// <summary>Peringatan keras: mic aktif tapi senyap total selama 3 detik pertama → kemungkinan pemancar/pairing.</summary>
        private void LaporMicSenyap()
        {
            // Shows the warning, then turns the status line red so it stays visible after the
            // dialog is closed; the recording keeps running.
            AmsNotify.Warn("Mic tidak mengirim suara selama 3 detik pertama.\n\nCek pemancar mic-nya: sudah menyala dan pair dengan receiver?\nRekaman tetap berjalan — hentikan dan ulangi setelah mic hidup.");
            _lblStatus.Text = "⚠ MIC SENYAP — periksa pemancar/pairing";
            _lblStatus.ForeColor = Color.Firebrick;
        }
    }
}
