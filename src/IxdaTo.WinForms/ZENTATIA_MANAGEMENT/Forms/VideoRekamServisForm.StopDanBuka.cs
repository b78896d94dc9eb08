/*
 * Finishes a recording session and hands the results on. StopRecord stops audio, pads every open
 * video writer (four cell writers plus one quad writer) with its last frame so all files match the
 * stopwatch duration, and keeps only files over 1000 bytes. It then asks the user to save, delete
 * or redo, remuxes the audio WAVs into each kept file and queues H.264 encoding. Next it either
 * remembers the files for a later WhatsApp send, opens the cost-confirmation draft, or shows a
 * share dialog. Finally it closes the window or resets it for another take. The static openers
 * either reuse an open recorder form or create a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace ZENTATIA_MANAGEMENT.Forms;

public sealed partial class VideoRekamServisForm : Form
{
    /// <summary>
    /// The _recording guard makes a repeated Stop click return at once; after each await, the rest
    /// continues on the UI thread through the WinForms synchronization context, so controls can be
    /// touched directly.
    /// </summary>
    private async void StopRecord()
    {
        if (!_recording) return;
        _recording = false;
        _recordPaused = false;
        _recordSw.Stop();
        _timer.Tick -= UpdateDur;
        // The WAV list is emptied before the await and refilled from Item1, the tracks
        // HentikanAudioAsync reports; Item2 is only a note.
        _audioWavs.Clear();
        var audioStop = await HentikanAudioAsync();
        var audioTracks = audioStop.Item1;
        var audioNote = audioStop.Item2;
        _audioWavs.AddRange(audioTracks);
        // The note is shown only when no track came back, so a partial failure with some tracks
        // stays silent here.
        if (audioTracks.Count == 0 && !string.IsNullOrWhiteSpace(audioNote))
            _lblStatus.Text = "Suara tidak terekam: " + audioNote;
        _chkAudio.Enabled = _cmbSumberAudio.Enabled = _cmbMic.Enabled = _chkMonitor.Enabled = true;
        _lblMicMeter.Text = "MIC ---";
        _lblMicMeter.ForeColor = Color.Gray;
        // Hitung jumlah frame yang SEHARUSNYA ada berdasarkan durasi kenyataan,
        // lalu tambal frame terakhir agar semua file rekaman panjangnya sama
        // dengan durasi di label.
        var elapsedSec = _recordSw.Elapsed.TotalSeconds;
        // Example: 12.4 s at a RecordFps of 30 gives Math.Round(372.0) = 372 target frames; a cell
        // that wrote 360 frames gets 12 copies of its last frame, while one that already has 372
        // or more is left as is, never trimmed.
        var targetFrames = (int)Math.Round(elapsedSec * RecordFps);
        _lblStatus.Text = "⏳ Menyelesaikan video…";
        await Task.Run(() =>
        {
            // Padding runs on a worker thread and only touches a writer that is open and has a
            // stored last frame; the quad writer gets the same treatment below.
            for (var i = 0; i < 4; i++)
            {
                var vw = _writers[i];
                var last = _lastWritten[i];
                if (vw != null && last != null && vw.IsOpened())
                {
                    var missing = targetFrames - _framesWritten[i];
                    if (missing > 0)
                    {
                        // If a write throws, padding for that cell stops, the exception type is
                        // logged and the cell's frame counter keeps its old value.
                        try { for (var f = 0; f < missing; f++) vw.Write(last); _framesWritten[i] += missing; DiagLog($"sel{i + 1}: +{missing} frame agar durasi {elapsedSec:0.0}s"); } catch (Exception ex) { DiagLog($"sel{i + 1}: tambal frame gagal — {ex.GetType().Name}"); }
                    }
                }
            }
            if (_quadWriter != null && _quadLastWritten != null && _quadWriter.IsOpened())
            {
                var missing = targetFrames - _quadFramesWritten;
                if (missing > 0)
                {
                    try { for (var f = 0; f < missing; f++) _quadWriter.Write(_quadLastWritten); _quadFramesWritten += missing; DiagLog($"quad: +{missing} frame agar durasi {elapsedSec:0.0}s"); } catch { }
                }
            }
            // Writers are released inside the same task, after all padding writes, so every padded
            // frame is in the file before it is finalized.
            for (var i = 0; i < 4; i++)
            {
                try { _writers[i]?.Release(); _writers[i]?.Dispose(); } catch { }
                _writers[i] = null;
            }
            try { _quadWriter?.Release(); _quadWriter?.Dispose(); } catch { }
            _quadWriter = null;
        });
        // The stored last frames are disposed only after the task has finished, because the
        // padding loop reads them.
        for (var i = 0; i < 4; i++) { _lastWritten[i]?.Dispose(); _lastWritten[i] = null; }
        _quadLastWritten?.Dispose(); _quadLastWritten = null;
        _quadFramesWritten = 0;
        for (var i = 0; i < 4; i++)
        {
            var src = _recordPaths[i];
            if (!string.IsNullOrWhiteSpace(src))
            {
                // A size of -1 in the log means the file does not exist.
                var fi = File.Exists(src) ? new FileInfo(src).Length : -1;
                DiagLog($"sel{i + 1}: stop — frame tertulis {_framesWritten[i]}, file {fi} byte");
            }
        }
        DiagLog("=== REKAM selesai ===");
        _btnStart.Enabled = true;
        _btnStop.Enabled = false;
        _btnPause.Enabled = false;
        _btnPause.Text = "PAUSE";
        _lblStatus.ForeColor = Color.DimGray;
        // The quad file is checked first, so when kept it becomes the first entry of
        // RecordedPaths; anything of 1000 bytes or less is deleted.
        if (!string.IsNullOrWhiteSpace(_quadPath) && File.Exists(_quadPath) && new FileInfo(_quadPath).Length > 1000)
            RecordedPaths.Add(_quadPath);
        else
            try { if (File.Exists(_quadPath)) File.Delete(_quadPath); } catch { }
        foreach (var p in _recordPaths)
            if (!string.IsNullOrWhiteSpace(p))
            {
                // Each cell file uses the same 1000-byte threshold; smaller or absent files are
                // logged and deleted and never reach RecordedPaths.
                if (File.Exists(p) && new FileInfo(p).Length > 1000)
                    RecordedPaths.Add(p);
                else
                {
                    DiagLog($"file kosong dihapus: {Path.GetFileName(p)} ({(File.Exists(p) ? new FileInfo(p).Length : 0)} byte)");
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
                }
            }
        // With nothing kept, the WAVs are discarded too and the Start button stays enabled from
        // above.
        if (RecordedPaths.Count == 0)
        {
            _lblStatus.Text = "Rekaman gagal/kosong.";
            DiscardAudioWavs();
            return;
        }
        var choice = AskRecordChoice(RecordedPaths.Count);
        // Both Hapus and Ulangi delete every kept file and the WAVs; only Ulangi starts a new
        // recording right away.
        if (choice != RecordChoice.Simpan)
        {
            foreach (var f in RecordedPaths)
            {
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
            RecordedPaths.Clear();
            DiscardAudioWavs();
            if (choice == RecordChoice.Ulangi)
            {
                _lblStatus.Text = "Rekaman dihapus — merekam ulang…";
                _lblStatus.ForeColor = Color.DarkRed;
                StartRecord();
            }
            else
                _lblStatus.Text = "Rekaman dihapus.";
            return;
        }

        // Start and Stop stay disabled during the remux so no new take can begin while files are
        // being rewritten.
        _btnStart.Enabled = false;
        _btnStop.Enabled = false;
        _lblStatus.ForeColor = Color.DarkOrange;
        // A copy of the WAV list is taken so the worker-thread remux reads a fixed list.
        var audioTracks2 = _audioWavs.ToList();
        var audioOk = 0;
        for (var i = 0; i < RecordedPaths.Count; i++)
        {
            var src = RecordedPaths[i];
            _lblStatus.Text = (audioTracks2.Count > 0 ? "⏳ Menyiapkan video + suara (" : "⏳ Menyiapkan video untuk WA (") + (i + 1) + "/" + RecordedPaths.Count + ")…";
            (string Path, bool AudioOk) res;
            // RemuxVideo yields the path to keep (possibly a new file) and whether audio was
            // merged; if it throws, the original path stays in the list with audio counted as not
            // merged.
            try { res = await Task.Run(() => RemuxVideo(src, audioTracks2)); }
            catch { res = (src, false); }
            RecordedPaths[i] = res.Path;
            if (res.AudioOk) audioOk++;
        }
        // Suara sudah tergabung → WAV mentah tak perlu disimpan di rekam_pengerjaan.
        if (audioTracks2.Count > 0 && audioOk == RecordedPaths.Count)
            DiscardAudioWavs();
        // If the form was closed during the remux, the recordings are still attached and the
        // method returns before touching any control.
        if (IsDisposed)
        {
            // Form ditutup saat remux masih jalan — tetap tautkan hasilnya.
            try { AttachRecordingsToNota(); } catch { }
            return;
        }

        _btnStart.Enabled = true;
        _lblStatus.ForeColor = Color.DimGray;
        // Example: three files with audio merged into two gives " Suara 2/3 — WAV disimpan.", and
        // the WAVs are kept because they are discarded only when every file got its audio.
        _lblStatus.Text = RecordedPaths.Count + " file video tersimpan." + (audioTracks2.Count > 0 ? (audioOk == RecordedPaths.Count ? " Suara tergabung." : " Suara " + audioOk + "/" + RecordedPaths.Count + " — WAV disimpan.") : "");

        // Encode otomatis → H.264 MP4 untuk file WA.
        AntreEncodeH264(RecordedPaths);

        AttachRecordingsToNota();
        var activeRec = _record;
        // Phase names containing PENGERJAAN, SELESAI or GAIL-type outcomes store the existing
        // files as preferred media for a later send instead of opening WhatsApp now.
        if (activeRec != null && IsPengerjaanMediaPhase())
        {
            try { WaMediaSendForm.RememberPreferred(activeRec, _mediaPhase, RecordedPaths.Where(File.Exists).ToList()); }
            catch { }
            _lblStatus.Text = RecordedPaths.Count + " video pengerjaan tersimpan — kirim setelah WA hasil servis.";
        }
        else if (activeRec != null)
        {
            // Setelah rekaman disimpan, langsung buka draft WA konfirmasi biaya
            // & total dengan video terlampir.
            try
            {
                PersistAnalisaToNota(activeRec);
                // A stored record is looked up by cloud document id and by the first non-empty of
                // case number and nota number; the in-memory record is used if none is found.
                var rec = LocalServisDb.FindForCase(activeRec.CloudDocId, FirstNonEmpty(activeRec.NomerKasus, activeRec.NoNota)) ?? activeRec;
                // Waiting-for-confirmation status and the manual send window follow only when the
                // draft actually opened.
                if (ProgramServis.ProgramServisWhatsApp.OpenAnalisaFromRecord(this, rec, ComposeAnalisaText(), TotalBiayaRp(), true))
                {
                    MarkWaitingKonfirmasi(rec);
                    ShowVideoManualSend(rec);
                }
            }
            catch (Exception ex)
            {
                AmsNotify.Show(this, "Gagal membuka draft WA konfirmasi: " + ex.Message, "Konfirmasi Biaya", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        else
        {
            try
            {
                // Without a service record, the files go to a share dialog; any exception from it
                // is ignored.
                using var saveForm = new VideoShareAfterRecordForm(RecordedPaths, _fileNameBase, _defaultWhatsApp);
                FormDepan.ShowDialog(saveForm, this);
            }
            catch { }
        }

        // Form tertanam (bukan top-level): reset ke keadaan awal supaya bisa
        // rekam lagi tanpa tutup-buka jendela.
        if (TopLevel) { DialogResult = DialogResult.OK; Close(); }
        else ResetToInitialState();
    }

    /// <summary>Reset form ke keadaan siap rekam lagi setelah rekaman tersimpan.</summary>
    private void ResetToInitialState()
    {
        // Clearing both path lists keeps the next StopRecord from re-adding files from this take.
        RecordedPaths.Clear();
        Array.Clear(_recordPaths, 0, _recordPaths.Length);
        _quadPath = "";
        _recordSw.Reset();
        _recordPaused = false;
        _btnStart.Enabled = true;
        _btnStop.Enabled = false;
        _btnPause.Enabled = false;
        _btnPause.Text = "PAUSE";
        _lblStatus.ForeColor = Color.DimGray;
        _lblStatus.Text = "Video tersimpan — pilih sumber lalu REKAM untuk mulai lagi.";
    }

    private RecordChoice AskRecordChoice(int fileCount)
    {
        // The result starts as Simpan, so closing the dialog with the title-bar button keeps the
        // files.
        var result = RecordChoice.Simpan;
        using var dlg = new Form
        {
            Text = "Rekaman selesai",
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(390, 104),
            Font = new Font("Segoe UI", 9f),
            TopMost = true
        };
        var lbl = new Label
        {
            Text = fileCount + " file video berhasil direkam.\nSimpan, hapus, atau rekam ulang?",
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleCenter
        };
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12, 6, 12, 6)
        };
        var btnSimpan = new Button
        {
            Text = "SIMPAN",
            Size = new Size(96, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 120, 60),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnSimpan.Click += (_, _) => { result = RecordChoice.Simpan; dlg.Close(); };
        var btnHapus = new Button
        {
            Text = "HAPUS",
            Size = new Size(96, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(180, 40, 40),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(18, 3, 18, 3)
        };
        btnHapus.Click += (_, _) => { result = RecordChoice.Hapus; dlg.Close(); };
        var btnUlangi = new Button
        {
            Text = "ULANGI",
            Size = new Size(110, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 90, 160),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        btnUlangi.Click += (_, _) => { result = RecordChoice.Ulangi; dlg.Close(); };
        panel.Controls.Add(btnSimpan);
        panel.Controls.Add(btnHapus);
        panel.Controls.Add(btnUlangi);
        dlg.Controls.Add(lbl);
        dlg.Controls.Add(panel);
        // The call blocks until a button closes the dialog, and only then is result read.
        FormDepan.ShowDialog(dlg, this);
        return result;
    }

    private void ShowVideoManualSend(LocalServisRecord rec)
    {
        try
        {
            // Only files that still exist are offered, always under the ANALISA phase; the status
            // text is skipped if the form was disposed in the meantime.
            var media = RecordedPaths.Where(File.Exists).ToList();
            WaMediaSendForm.ShowFromRecorder(this, rec, "ANALISA", media);
            if (!IsDisposed) _lblStatus.Text = "Setelah draft WA terbuka: jendela KIRIM FOTO / VIDEO KE WA muncul — pilih file lalu KIRIM KE WA.";
        }
        catch { }
    }

    private bool IsPengerjaanMediaPhase()
    {
        // A null phase counts as empty and gives false; matching is a case-insensitive substring
        // test, so a phase like "SELESAI_SERVIS" also counts.
        var p = (_mediaPhase ?? "").ToUpperInvariant();
        return p.Contains("PENGERJAAN") || p.Contains("SELESAI") || p.Contains("GAGAL");
    }

    public static VideoRekamServisForm OpenStandalone()
    {
        // Any undisposed recorder form is reused and brought forward, including one opened by
        // OpenForNota, so at most one is created here.
        var existing = Application.OpenForms.OfType<VideoRekamServisForm>().FirstOrDefault(f => !f.IsDisposed);
        if (existing != null)
        {
            existing.RestoreVisible();
            return existing;
        }
        var dir = Path.Combine(AppDataPaths.Root, "ZENTATIA", "rekam_pengerjaan");
        var nota = (AmsNota.Current ?? "").Trim();
        VideoRekamServisForm form;
        if (nota.Length > 0)
        {
            var rec = AmsNota.CurrentRecord;
            var dev = AmsNota.EffectiveDevice();
            // The file base name is built from the current nota, owner and effective device; if it
            // comes back blank the nota number is used, and without a nota the base is "rekam".
            var fileBase = ZENTATIA_MANAGEMENT.ProgramServis.ServisDokStore.FileBase(nota, rec?.NamaPemilik, dev.Merk, dev.Type, dev.Kerusakan, "ANALISA");
            if (string.IsNullOrWhiteSpace(fileBase)) fileBase = nota;
            form = new VideoRekamServisForm(dir, fileBase, null, nota, dev.Merk, dev.Type, dev.Kerusakan, "ANALISA");
        }
        else
            form = new VideoRekamServisForm(dir, "rekam", null, null, null, null, null, "ANALISA");
        // Forms opened here are always limited to virtual sources by setting the flag before Show.
        form.GunakanSumberVirtualSaja();
        form.ShowInTaskbar = true;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.Show();
        form.RestoreVisible();
        return form;
    }

    internal void GunakanSumberVirtualSaja() => _tanpaKameraFisik = true;

    /// <summary>
    /// Restores a minimized window, shows a hidden top-level one and tries to activate it;
    /// exceptions from Activate and BringToFront are ignored.
    /// </summary>
    internal void RestoreVisible()
    {
        if (IsDisposed) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (TopLevel && !Visible) Show();
        try { Activate(); } catch { }
        try { BringToFront(); } catch { }
    }

    public static VideoRekamServisForm OpenForNota(string? nota, string merk, string tipe, string kerusakan, string pemilik, string noWa, string phase, string statusTag)
    {
        // Unlike OpenStandalone, this always creates a new form; with a nota, files go to that
        // nota's folder for the given phase, otherwise to the shared rekam_pengerjaan folder.
        var dir = !string.IsNullOrWhiteSpace(nota)
            ? ZENTATIA_MANAGEMENT.ProgramServis.ServisDokStore.PhaseDir(nota, phase)
            : Path.Combine(AppDataPaths.Root, "ZENTATIA", "rekam_pengerjaan");
        // statusTag is used only in building the file base name.
        var fileBase = ComposeFileNameBase(nota, merk, tipe, kerusakan, pemilik, statusTag);
        var form = new VideoRekamServisForm(dir, fileBase, noWa, nota, merk, tipe, kerusakan, phase);
        form.Show();
        return form;
    }
}
