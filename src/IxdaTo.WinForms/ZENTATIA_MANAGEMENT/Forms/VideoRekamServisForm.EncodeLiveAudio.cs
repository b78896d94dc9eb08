/*
 * Records PC and mic audio to WAV files during a recording, muxes them into the video with ffmpeg,
 * re-encodes finished videos to H.264 in the background, and starts and stops the live broadcast.
 * After a recording, StopAudioCapture or HentikanAudioAsync hands back the WAV paths, and
 * RemuxVideo copies the video stream while adding the mixed audio. AntreEncodeH264 queues each
 * file into EncodeH264InPlace, which probes the file through ProbeVideo and burns in a caption
 * built by SiapkanCaptionWa and BungkusCaption. The queue shares the _encodeAntre counter, the
 * _encodeGate semaphore and the _encodeCts token with OnCloseWhileEncoding, and the static
 * _infoVideoCache keeps probe results keyed by file path.
 */
using OpenCvSharp;
using QRCoder;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZENTATIA_MANAGEMENT.Modular;

namespace ZENTATIA_MANAGEMENT.Forms;

public sealed partial class VideoRekamServisForm : Form
{
    /// <summary>
    /// Setelah REKAM stop, encode H.264 jalan di latar belakang (UI tidak perlu menunggu).
    /// `_encodeAntre` memantau berapa encode sedang berjalan (untuk peringatan saat form ditutup). File
    /// H.264 ditulis dulu ke ".h264-tmp.mp4" lalu di-rename sehabis encode bersih — tidak pernah muncul
    /// file setengah jadi di folder.
    /// `_encodeGate` membatasi satu encode sekaligus agar PC tdk kepanasan/hang bila rekaman banyak.
    /// </summary>
    private void AntreEncodeH264(IReadOnlyList<string> paths)
    {
        // Iterates over a copy of the list. Once cancellation is requested, the remaining paths
        // are not queued at all.
        foreach (var path in paths.ToList())
        {
            if (_encodeCts.IsCancellationRequested) return;
            // The counter rises on the calling thread before the task exists, so
            // OnCloseWhileEncoding also counts files that are still waiting for the gate, not only
            // those being encoded.
            Interlocked.Increment(ref _encodeAntre);
            _ = Task.Run(async () =>
            {
                var ok = false;
                try
                {
                    // If this wait is cancelled, it throws before the inner try is entered, so
                    // Release is skipped. This is correct because no slot was taken.
                    await _encodeGate.WaitAsync(_encodeCts.Token);
                    try
                    {
                        // ok stays false on cancellation or any exception, so the status reports a
                        // failure for this file.
                        ok = EncodeH264InPlace(path, _encodeCts.Token);
                    }
                    finally { _encodeGate.Release(); }
                }
                catch (OperationCanceledException) { return; }
                catch { /* fail-closed */ }
                finally
                {
                    // The finally also runs after the cancellation return, so every queued file
                    // lowers the counter exactly once. For example, with three files queued, the
                    // first to finish sees sisa = 2.
                    var sisa = Interlocked.Decrement(ref _encodeAntre);
                    TampilkanStatusEncode(path, ok, sisa);
                }
            });
        }
    }

    /// <summary>
    /// Runs on a pool thread, so the label update is posted to the UI thread with BeginInvoke.
    /// </summary>
    private void TampilkanStatusEncode(string path, bool ok, int sisa)
    {
        // A form disposed between this check and the call makes BeginInvoke throw, and the empty
        // catch absorbs that.
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // While other files remain, only the remaining count is shown. Only the file that
                // brings the count to zero reports success or failure.
                if (sisa > 0)
                {
                    _lblStatus.Text = $"⏳ Encode H.264 latar belakang: {sisa} file masih jalan…";
                    _lblStatus.ForeColor = Color.DarkOrange;
                    return;
                }
                _lblStatus.Text = ok
                    ? "H.264 selesai — semua file siap dikirim ke WhatsApp."
                    : $"Encode H.264 gagal untuk {Path.GetFileName(path)} — file MPEG-4 tetap tersimpan dan bisa dipakai.";
                _lblStatus.ForeColor = ok ? Color.ForestGreen : Color.DarkOrange;
            }));
        }
        catch { }
    }

    private void OnCloseWhileEncoding(object? sender, FormClosingEventArgs e)
    {
        // Volatile.Read gives a current value of a counter that pool threads change through
        // Interlocked.
        var masih = Volatile.Read(ref _encodeAntre);
        // Asks only when encodes are pending and the user closed the form. Other close reasons
        // skip the question and cancel directly. Short-circuiting means the MessageBox appears
        // only when both earlier conditions hold.
        if (masih > 0
            && e.CloseReason == CloseReason.UserClosing
            && MessageBox.Show(this,
                $"Encode H.264 masih berjalan untuk {masih} file.\n\n"
              + "YA = tutup sekarang (video tetap tersimpan, tapi belum H.264 ramah WhatsApp).\n"
              + "TIDAK = tunggu sampai encode selesai.",
                "Encode belum selesai",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
        {
            // Choosing No keeps the form open and the encodes running. The next close attempt runs
            // this check again.
            e.Cancel = true;
            return;
        }
        // Cancelling kills any running ffmpeg through the token registration in EncodeH264InPlace,
        // which deletes its temp file and leaves the original video in place.
        _encodeCts.Cancel();
        Cleanup();
    }



    /// <summary>
    /// Screen sources count whenever their slot is enabled. Camera slots count only when their
    /// capture exists and is open.
    /// </summary>
    private int CountActiveSources()
    {
        var aktif = 0;
        // Scans a fixed four slots, so _camEnabled, _screenIdx and _caps must each hold at least
        // four entries.
        for (int i = 0; i < 4; i++)
        {
            if (!_camEnabled[i]) continue;
            if (IsScreenSource(_screenIdx[i]))
                aktif++;
            else if (_caps[i] != null && _caps[i]!.IsOpened())
                aktif++;
        }
        return aktif;
    }

    /// <summary>
    /// Derives the composite frame size from the number of active sources. For example, with CamW
    /// 640 and CamH 480, three sources give 1920x480 in a row, and four give a 1280x960 grid of
    /// 2x2.
    /// </summary>
    private void PrepareLiveLayout()
    {
        var aktif = CountActiveSources();
        // Zero sources also fall back to the single-cell layout.
        if (aktif <= 1)
        {
            _quadCols = 1;
            _quadCellW = CamW;
            _quadCellH = CamH;
            _quadW = CamW;
            _quadH = CamH;
        }
        else if (aktif == 2)
        {
            _quadCols = 2;
            _quadCellW = CamW;
            _quadCellH = CamH;
            _quadW = CamW * 2;
            _quadH = CamH;
        }
        else if (aktif == 3)
        {
            _quadCols = 3;
            _quadCellW = CamW;
            _quadCellH = CamH;
            _quadW = CamW * 3;
            _quadH = CamH;
        }
        else
        {
            // CountActiveSources returns at most 4, so this branch is the four-source 2x2 grid.
            _quadCols = 2;
            _quadCellW = CamW;
            _quadCellH = CamH;
            _quadW = CamW * 2;
            _quadH = CamH * 2;
        }
        // Both stop paths clear this flag, so the layout is computed again for the next live
        // session.
        _liveLayoutReady = true;
    }

    private void EditLiveSettings()
    {
        // Settings are replaced only when the dialog closes with OK. Cancelling keeps the current
        // ones.
        using var dlg = new VideoLiveRtmpSetupForm(_liveSettings);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _liveSettings = dlg.Result;
    }

    private async void ToggleLive()
    {
        // Either a chat live session or an active RTMP stream counts as live, and the one button
        // stops both.
        if (_atlasLiveActive || _live.IsActive)
        {
            await StopAtlasAndRtmpLiveAsync(postChatEnded: true).ConfigureAwait(true);
            _lblStatus.ForeColor = Color.DimGray;
            _lblStatus.Text = _recording ? "MEREKAM (live off)" : "Live berhenti — status dikirim ke chat.";
            return;
        }

        VideoLiveTargetKind? pick;
        using (var dlg = new VideoLiveTargetPickerForm())
        {
            // Cancelling the picker or choosing nothing leaves every state untouched.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected == null) return;
            pick = dlg.Selected;
        }

        switch (pick.Value)
        {
            case VideoLiveTargetKind.StreamingVideoServiceDatabaseChat:
                await StartAtlasLiveAsync(useMeetRoom: false).ConfigureAwait(true);
                break;

            case VideoLiveTargetKind.LiveSosialMediaLain:
                await StartRtmpLiveOnlyAsync().ConfigureAwait(true);
                break;

            // The live session starts first so the shared link is already valid. A failure to open
            // WhatsApp is swallowed and the stream keeps running.
            case VideoLiveTargetKind.BagikanLiveKeGrupWa:
                await StartAtlasLiveAsync(useMeetRoom: false).ConfigureAwait(true);
                try
                {
                    var opened = await VideoAtlasLiveHelper.OpenWhatsAppGroupShareAsync(this, _nota, _merk, _tipe, _kerusakan).ConfigureAwait(true);
                    _lblStatus.Text = opened
                        ? "LIVE aktif — pilih grup di WhatsApp untuk bagikan link."
                        : "LIVE aktif — WhatsApp tidak terbuka, share manual via BAGIKAN WA.";
                }
                catch { /* live tetap jalan */ }
                break;
        }
    }

    private async Task StartAtlasLiveAsync(bool useMeetRoom)
    {
        // The flag and button change before any await, so the UI shows the live state at once and
        // a second click goes to the stop branch.
        _atlasLiveActive = true;
        _btnLive.Text = "STOP LIVE";
        _btnLive.ForeColor = Color.DarkRed;
        _lblStatus.ForeColor = Color.DarkBlue;
        _lblStatus.Text = useMeetRoom
            ? "LIVE — SIARKAN JITSI + SERVICE DATABASE CHAT..."
            : "LIVE — VIDEO STREAMING SERVICE DATABASE CHAT...";

        var watchUrl = ModularComposition.Live.BuildWatchUrl(_nota);
        string? meetUrl;

        if (useMeetRoom)
        {
            meetUrl = await VideoAtlasLiveHelper.MintStaffMeetUrlAsync(_nota).ConfigureAwait(true);
            VideoAtlasLiveHelper.OpenSiarkanInServiceDatabaseChat(
                this, _nota, _merk, _tipe, _kerusakan, _defaultWhatsApp, meetUrl);
        }
        else
        {
            // Adds share=1 only to a non-blank /meet link that lacks it. For example,
            // ".../meet/abc" becomes ".../meet/abc?share=1", and ".../meet?r=x" becomes
            // ".../meet?r=x&share=1". A blank result is passed on unchanged.
            var otomatisJitsi = await VideoAtlasLiveHelper.MintStaffMeetUrlAsync(_nota).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(otomatisJitsi)
                && otomatisJitsi.Contains("/meet", StringComparison.OrdinalIgnoreCase)
                && !otomatisJitsi.Contains("share=", StringComparison.OrdinalIgnoreCase))
            {
                otomatisJitsi += otomatisJitsi.Contains('?') ? "&share=1" : "?share=1";
            }
            VideoAtlasLiveHelper.OpenSiarkanInServiceDatabaseChat(
                this, _nota, _merk, _tipe, _kerusakan, _defaultWhatsApp, otomatisJitsi);
        }

        // A failed chat notification does not stop the live session. Both a false result and an
        // exception end up in chatErr.
        string? chatErr = null;
        try
        {
            var (notifOk, msg) = await VideoAtlasLiveHelper.NotifyChatAsync(true, _nota, _merk, _tipe, _kerusakan).ConfigureAwait(true);
            if (!notifOk) chatErr = msg;
        }
        catch (Exception ex)
        {
            chatErr = ex.Message;
        }

        var sumber = useMeetRoom ? "SIARKAN JITSI" : "VIDEO STREAMING";
        if (chatErr == null)
        {
            _lblStatus.Text = $"LIVE {sumber} — chat OK · tonton: {watchUrl}";
        }
        else
        {
            // The label gets the error cut by TruncErr, while the dialog shows the full message
            // together with the manual links.
            _lblStatus.ForeColor = Color.DarkOrange;
            _lblStatus.Text = $"LIVE {sumber} dibuka; chat gagal: {TruncErr(chatErr)}";
            try
            {
                AmsNotify.Show(this,
                    "Jendela SERVICE DATABASE CHAT sudah dibuka (sesi login WebView2 yang sama),\n"
                    + "tetapi gagal mengirim status LIVE ON ke chat API.\n\n"
                    + $"{chatErr}\n\n"
                    + "Pastikan sudah login. Buka manual:\n"
                    + $"{ZENTATIA_MANAGEMENT.ProgramServis.WaForumCollections.GroupChatUrl}\n"
                    + $"{watchUrl}",
                    "LIVE ATLAS",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch { }
        }
    }

    private async Task StopAtlasAndRtmpLiveAsync(bool postChatEnded)
    {
        // The flag is read before it is cleared, so the end-of-live chat message is sent only when
        // a chat live session was actually running.
        var wasAtlas = _atlasLiveActive;
        _atlasLiveActive = false;
        // A throwing Stop is ignored so the button and timer reset still happen.
        try { _live.Stop(); } catch { }
        _liveLayoutReady = false;

        // While not recording, the timer returns to 66 ms, about 15 ticks per second. During a
        // recording, the interval is left as it is.
        if (!_recording)
            _timer.Interval = 66;

        // Guards against resetting the button while the form or button is being disposed.
        if (!IsDisposed && _btnLive != null && !_btnLive.IsDisposed)
        {
            _btnLive.Text = "LIVE";
            _btnLive.ForeColor = Color.DarkBlue;
        }

        // With postChatEnded false, the stop is silent toward the chat.
        if (postChatEnded && wasAtlas)
        {
            try { await VideoAtlasLiveHelper.NotifyChatAsync(false, _nota, _merk, _tipe, _kerusakan).ConfigureAwait(true); }
            catch { }
        }
    }

    /// <summary>
    /// Synchronous twin of StopAtlasAndRtmpLiveAsync. The ended notification is fired without
    /// waiting, and its exceptions are not observed here.
    /// </summary>
    private void StopLiveInternal()
    {
        var wasAtlas = _atlasLiveActive;
        _atlasLiveActive = false;
        try { _live.Stop(); } catch { }
        _liveLayoutReady = false;

        if (!_recording)
            _timer.Interval = 66;

        if (!IsDisposed && _btnLive != null && !_btnLive.IsDisposed)
        {
            _btnLive.Text = "LIVE";
            _btnLive.ForeColor = Color.DarkBlue;
        }

        if (wasAtlas)
            _ = VideoAtlasLiveHelper.NotifyChatAsync(false, _nota, _merk, _tipe, _kerusakan);
    }

    private static string TruncErr(string s)
    {
        // Null becomes empty and line breaks become spaces. A 200-character message becomes its
        // first 117 characters plus "…", so the result is at most 120 characters.
        var t = (s ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
        return t.Length <= 120 ? t : t[..117] + "…";
    }

    // ====================== SATU FUNGSI UTAMA AUDIO ======================

    /// <summary>
    /// AUDIO: dimulai di awal rekam — suara PC dan/atau mic (sesuai pengaturan mic) direkam ke WAV.
    /// Dihentikan di akhir rekam lewat StopAudioCapture / HentikanAudioAsync.
    /// </summary>
    private void StartAudioCapture(string stamp)
    {
        // Stops any earlier capture first so only one runs. Its WAV paths are discarded and the
        // list is cleared without deleting files.
        StopAudioCapture();
        _audioWavs.Clear();
        // With audio unchecked, _audioCapture stays null, so both stop methods return an empty
        // list.
        if (!_chkAudio.Checked) return;
        try
        {
            var cap = new RecordingAudioCapture
            {
                MicDeviceId = _micSettings.DeviceId,
                MonitorMic = _chkMonitor.Checked,
                CaptureSystem = _micSettings.AmbilSystem,
                CaptureMic = _micSettings.AmbilMic,
            };
            // Start can partly succeed. LastError is then set, but the capture is kept and
            // whatever did start is recorded.
            cap.Start(_saveDir, _fileNameBase, stamp);
            _audioCapture = cap;
            _micPuncakTahan = -120f;      // reset diagnostik puncak mic untuk sesi rekaman ini
            _micSenyapDilaporkan = false;
            if (!string.IsNullOrWhiteSpace(cap.LastError))
                _lblStatus.Text = "Rekam suara sebagian: " + cap.LastError;
        }
        catch (Exception ex)
        {
            // A failed start leaves recording without sound. The video is not affected.
            _audioCapture = null;
            _lblStatus.Text = "Rekam suara gagal: " + ex.Message;
        }
    }

    private List<string> StopAudioCapture()
    {
        // The field is taken and cleared first, so a second stop call returns an empty list.
        var cap = _audioCapture;
        _audioCapture = null;
        var hasil = new List<string>();
        if (cap == null) return hasil;
        try
        {
            // Blocks the calling thread while the capture finalises its files.
            cap.Stop(8000);
            // Order is system audio, then mic. Blank paths mean that source produced no file.
            if (!string.IsNullOrWhiteSpace(cap.SystemWavPath)) hasil.Add(cap.SystemWavPath);
            if (!string.IsNullOrWhiteSpace(cap.MicWavPath)) hasil.Add(cap.MicWavPath);
            // The error is shown only when neither source produced a WAV.
            if (hasil.Count == 0 && !string.IsNullOrWhiteSpace(cap.LastError))
                _lblStatus.Text = "Suara tidak terekam: " + cap.LastError;
        }
        catch { /* suara gagal tidak memblokir video */ }
        finally { try { cap.Dispose(); } catch { } }
        return hasil;
    }

    /// <summary>
    /// Versi non-blocking untuk dipakai dari UI thread (klik STOP). Menghentikan rekam suara
    /// dan menunggu finalisasi WAV di background, lalu menghasilkan path WAV setelah selesai.
    /// </summary>
    private async Task<(List<string> paths, string? error)> HentikanAudioAsync()
    {
        // The field is cleared on the calling thread before switching threads, so a new
        // StartAudioCapture does not see the old capture.
        var cap = _audioCapture;
        _audioCapture = null;
        if (cap == null) return (new List<string>(), null);

        // The stop runs on a pool thread, and the error is returned instead of written to the
        // label because that thread cannot touch UI controls.
        return await Task.Run(() =>
        {
            var hasil = new List<string>();
            string? err = null;
            try
            {
                cap.Stop(8000);
                if (!string.IsNullOrWhiteSpace(cap.SystemWavPath)) hasil.Add(cap.SystemWavPath);
                if (!string.IsNullOrWhiteSpace(cap.MicWavPath)) hasil.Add(cap.MicWavPath);
                if (hasil.Count == 0) err = cap.LastError;
            }
            catch { /* suara gagal tidak memblokir video */ }
            finally { try { cap.Dispose(); } catch { } }
            return (hasil, err);
        });
    }

    private void DiscardAudioWavs()
    {
        // Delete failures are ignored. The list is cleared in every case.
        foreach (var w in _audioWavs)
        {
            try { if (File.Exists(w)) File.Delete(w); } catch { }
        }
        _audioWavs.Clear();
    }

    /// <summary>
    /// Remux tanpa audio (stream copy, +faststart) lewat RemuxVideo; mengembalikan path hasil.
    /// Gagal/tanpa ffmpeg → path asli.
    /// </summary>
    internal static string RemuxForWhatsAppIfPossible(string inputPath)
        => RemuxVideo(inputPath, null).path;

    /// <summary>Sekali ffmpeg -i per file → "Video: h264" dan ukuran (untuk lewati re-encode dan ukuran caption).</summary>
    private sealed class InfoVideo { public bool H264; public int W, H; }
    /// <summary>
    /// The cache is checked first. A failed probe is cached too, with H264 false and size 0, so it
    /// is not repeated for that path until the entry is replaced or removed.
    /// </summary>
    private static InfoVideo ProbeVideo(string ffmpeg, string path)
    {
        lock (_infoVideoCache) { if (_infoVideoCache.TryGetValue(path, out var hit)) return hit; }
        var r = new InfoVideo();
        try
        {
            // With only an input and no output, ffmpeg prints the stream details to stderr and
            // exits.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = $"-hide_banner -nostdin -i \"{path}\"",
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = false,
            });
            if (p != null)
            {
                // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a
                // full pipe.
                var log = p.StandardError.ReadToEnd(); // ffmpeg -i tanpa output → info di stderr
                p.WaitForExit(5000);
                r.H264 = log.Contains("Video: h264", StringComparison.OrdinalIgnoreCase)
                    || log.Contains("Video: (h264", StringComparison.OrdinalIgnoreCase);
                // "1280x720" / "(1920x1080 avc1" — ambil pasangan ukuran pertama
                var m = System.Text.RegularExpressions.Regex.Match(log, @"(\d{3,5})x(\d{3,5})");
                // Takes the first pair of 3 to 5 digits joined by x. For example, "1280x720" gives
                // W = 1280 and H = 720. Five digits cannot overflow int.Parse.
                if (m.Success) { r.W = int.Parse(m.Groups[1].Value); r.H = int.Parse(m.Groups[2].Value); }
            }
        }
        catch { }
        lock (_infoVideoCache) _infoVideoCache[path] = r;
        return r;
    }

    private static string? SiapkanCaptionWa(int w, int h)
    {
        try
        {
            // Frames smaller than 160x120 get no caption.
            if (w < 160 || h < 120) return null;
            // The PNG is cached in the temp folder per frame size, so later videos of the same
            // size reuse it without redrawing.
            var pngCache = Path.Combine(Path.GetTempPath(), $"atlas_wa_caption_v3_{w}x{h}.png");
            if (File.Exists(pngCache)) return pngCache;

            // For 1280x720: barH = max(44, round(158.4)) = 158, maxTextW = 1152, and the starting
            // font is max(8, 42.66) = 42.66 px.
            var barH = Math.Max(44, (int)Math.Round(h * 0.22));
            var maxTextW = w * 0.9f;
            var kata = TeksCaptionWa.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var lines = new List<string>();
            float font = Math.Max(8f, barH * 0.27f);
            bool muat = false;
            // Shrinks the font in 0.5 px steps until the text fits the width in at most 4 lines
            // and within 68% of barH, stopping below 7 px.
            while (!muat && font >= 7f)
            {
                lines = BungkusCaption(kata, maxTextW, font, out muat);
                // With barH 158, the limit is 107.44 px. At font 42.66 (line height 52.9), only 2
                // lines fit, and 3 lines need a font of 28.88 or less.
                if (muat && lines.Count * font * 1.24f > barH * 0.68f) muat = false; // tinggi teks maksimal 68% tinggi banner
                if (!muat) font -= 0.5f;
            }
            if (!muat || lines.Count == 0) return null; // terlalu sempit walau 7pt → tanpa caption

            var lineH = font * 1.24f;
            var textBlockH = lines.Count * lineH;
            // The banner is the smaller of barH and the text height plus 1.1 font of padding, at
            // least 44. For example, 2 lines at 42.66 give 105.8 + 46.9 = 152.7, so 153.
            var bannerH = Math.Max(44, (int)Math.Round(Math.Min(barH, textBlockH + font * 1.1f)));

            using var bmp = new Bitmap(w, bannerH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gx = Graphics.FromImage(bmp))
            {
                gx.SmoothingMode = SmoothingMode.AntiAlias;
                gx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using var panel = new SolidBrush(Color.FromArgb(195, 8, 12, 20)); // panel gelap
                gx.FillRectangle(panel, 0, 0, w, bannerH);
                using var garis = new SolidBrush(Color.FromArgb(255, 235, 170, 40));
                // The gold strip is 1/40 of the banner height, at least 2 px. A 153 px banner
                // gives 3 px.
                gx.FillRectangle(garis, 0, 0, w, Math.Max(2, bannerH / 40)); // aksen tipis keemasan
                // Pixel units and bold Segoe UI match the font BungkusCaption measured with, so
                // the wrapped lines fit as computed.
                using var font2 = new Font("Segoe UI", font, FontStyle.Bold, GraphicsUnit.Pixel);
                var tinggiTeks = lineH * lines.Count;
                // TENGAH VERTIKAL
                var mulaiY = (bannerH - tinggiTeks) / 2f;
                using var putih = new SolidBrush(Color.White);
                using var bayang = new SolidBrush(Color.FromArgb(210, 0, 0, 0));
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // Each line is drawn twice: first the dark shadow, shifted down by max(1, 5% of
                // the font size), then the white text at the exact Y. StringFormat centres both
                // horizontally.
                foreach (var baris in lines)
                {
                    var kotak = new RectangleF(0, mulaiY + Math.Max(1f, font * 0.05f), w, lineH);
                    gx.DrawString(baris, font2, bayang, kotak, format);
                    kotak.Y = mulaiY;
                    gx.DrawString(baris, font2, putih, kotak, format);
                    mulaiY += lineH;
                }
            }
            bmp.Save(pngCache, System.Drawing.Imaging.ImageFormat.Png);
            return pngCache;
        }
        catch { return null; }
    }

    /// <summary>Bungkus kata per kata agar tiap baris muat lebar; muat = false bila satu kata sendiri terlalu lebar atau lebih dari 4 baris.</summary>
    private static List<string> BungkusCaption(string[] kata, float maxW, float ukuran, out bool muat)
    {
        // Same font settings as the drawing step, so measured widths match the drawn ones.
        using var font = new Font("Segoe UI", ukuran, FontStyle.Bold, GraphicsUnit.Pixel);
        // A 1x1 bitmap exists only to obtain a Graphics object for MeasureString.
        using var bmp = new Bitmap(1, 1);
        using var ukur = Graphics.FromImage(bmp);
        var hasil = new List<string>();
        var buat = new System.Text.StringBuilder();
        muat = true;
        foreach (var k in kata)
        {
            // Greedy wrap: keeps adding words to the current line while the line still fits maxW.
            var kandidat = buat.Length == 0 ? k : buat + " " + k;
            if (ukur.MeasureString(kandidat, font).Width <= maxW)
            {
                buat.Clear().Append(kandidat);
                continue;
            }
            // The full line is flushed, and the word that did not fit starts the next one.
            if (buat.Length > 0) hasil.Add(buat.ToString());
            buat.Clear().Append(k);
            // A single word wider than maxW returns the lines gathered so far with muat false.
            if (ukur.MeasureString(k, font).Width > maxW) // satu kata > lebar: muat = false
            { muat = false; return hasil; }
        }
        if (buat.Length > 0) hasil.Add(buat.ToString());
        if (hasil.Count > 4) muat = false; // lebih dari 4 baris: tidak muat
        return hasil;
    }

    /// <summary>
    /// Returns the input path on every failure. adaSuara is true only when at least one WAV was
    /// muxed and the result replaced the input.
    /// </summary>
    internal static (string path, bool adaSuara) RemuxVideo(string inputPath, IReadOnlyList<string>? audioPaths)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
                return (inputPath, false);

            var ffmpeg = FindFfmpeg();
            if (ffmpeg == null) return (inputPath, false);

            // Audio: system(PC) + mic, hanya yg nyata terekam (size > 1000). Tanpa itu → remux tanpa audio.
            var wavs = new List<string>();
            // WAVs of 1000 bytes or less are treated as empty and skipped.
            if (audioPaths != null)
                foreach (var w in audioPaths)
                    if (!string.IsNullOrWhiteSpace(w) && File.Exists(w) && new FileInfo(w).Length > 1000)
                        wavs.Add(w);

            var dir = Path.GetDirectoryName(inputPath) ?? ".";
            var basePath = Path.GetFileNameWithoutExtension(inputPath);
            // The temp file sits in the same folder, so the final File.Move stays on the same
            // volume.
            var tmp = Path.Combine(dir, basePath + ".wa-tmp.mp4");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

            // -nostdin: ffmpeg tidak membaca stdin
            var args = $"-nostdin -hide_banner -loglevel error -y -i \"{inputPath}\" ";
            foreach (var w in wavs) args += $"-i \"{w}\" ";

            // Input 0 is the video, so the WAVs are inputs 1 and up. apad extends the audio with
            // silence, and -shortest then trims the output to the video length.
            if (wavs.Count == 1)
            {
                args += "-filter_complex \"[1:a]apad[aout]\" -map 0:v -map \"[aout]\" ";
            }
            else if (wavs.Count > 1)
            {
                // Two WAVs give "[1:a][2:a]amix=inputs=2:duration=longest…". The mix lasts as long
                // as the longer track before padding.
                var ins = "";
                for (int i = 0; i < wavs.Count; i++) ins += $"[{i + 1}:a]";
                args += $"-filter_complex \"{ins}amix=inputs={wavs.Count}:duration=longest:dropout_transition=0,apad[aout]\" -map 0:v -map \"[aout]\" ";
            }
            // Video stream-copy selalu (tanpa encode ulang).
            args += "-c:v copy "
                 // Audio: AAC 44.1kHz stereo 128k.
                 + (wavs.Count > 0 ? "-c:a aac -b:a 128k -ar 44100 -ac 2 -shortest " : "-an ")
                 // faststart: moov di awal = bisa diputar sebelum unduhan selesai.
                 + $"-movflags +faststart \"{tmp}\"";

            // Output is not redirected, so no unread pipe can stall ffmpeg.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = ffmpeg, Arguments = args, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = false, RedirectStandardOutput = false, RedirectStandardInput = false
            });
            if (p == null) return (inputPath, false);

            double inMb = 0;
            // Bytes divided by 1,048,576 gives MiB. If the size cannot be read, the value stays 0
            // and the minimum timeout applies.
            try { inMb = new FileInfo(inputPath).Length / 1.048576e6; } catch { }
            // Batas waktu dinamis menurut ukuran file: 120 dtk + 3 dtk per MB, maksimal 900 dtk.
            int timeoutDetik = (int)Math.Clamp(120000 + inMb * 3000, 120000, 900000);
            // 100 MiB gives 120000 + 300000 = 420000 ms. From 260 MiB up, the 900000 ms cap
            // applies.
            if (!p.WaitForExit(timeoutDetik))
            {
                // Kills the whole process tree and removes the partial output, keeping the input
                // untouched.
                try { p.Kill(true); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return (inputPath, false);
            }
            // A non-zero exit, a missing output or one under 1000 bytes counts as failure.
            if (p.ExitCode != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 1000)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return (inputPath, false);
            }
            try
            {
                File.Move(tmp, inputPath, true); // timpa masukan jadi hasilnya (prinsip: 1 file saja dikirim)
                lock (_infoVideoCache) { _infoVideoCache.Remove(inputPath); } // ukuran/codec berubah di path ini
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return (inputPath, false);
            }
            // The path is unchanged because the result was moved over the input.
            return (inputPath, wavs.Count > 0);
        }
        catch { return (inputPath, false); }
    }

    /// <summary>
    /// Encode ulang ke H.264 (libx264 baseline 3.1, CRF 23, yuv420p, +faststart) dengan caption WA
    /// di bagian bawah video; hasil menimpa file masukan. Sudah H.264 → dilewati.
    /// Gagal/dibatalkan → false, file asli tetap.
    /// </summary>
    internal static bool EncodeH264InPlace(string inputPath, CancellationToken token = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath)) return false;
            var ffmpeg = FindFfmpeg();
            if (ffmpeg == null) return false;

            // Sekali probe: sudah H.264 → selesai.
            var info = ProbeVideo(ffmpeg, inputPath);
            // A video that is already H.264 counts as success and is not touched. A failed probe
            // gives size 0, so SiapkanCaptionWa returns null and no caption is added.
            if (info.H264) return true;

            var dir = Path.GetDirectoryName(inputPath) ?? ".";
            var basePath = Path.GetFileNameWithoutExtension(inputPath);
            // The suffix differs from RemuxVideo's ".wa-tmp.mp4", so the two temp files never
            // collide.
            var tmp = Path.Combine(dir, basePath + ".h264-tmp.mp4");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

            // A null overlay means a plain re-encode with ffmpeg's default stream selection.
            var overlay = SiapkanCaptionWa(info.W, info.H);
            var args = $"-nostdin -hide_banner -loglevel error -y -i \"{inputPath}\" ";
            // -loop 1 repeats the still image indefinitely, and shortest=1 with -shortest ends
            // output with the video. y=main_h-overlay_h pins the banner to the bottom, and "0:a?"
            // keeps audio only if the input has it.
            if (overlay != null)
                args += $"-loop 1 -i \"{overlay}\" -filter_complex \"[0:v][1:v]overlay=x=0:y=main_h-overlay_h:format=auto:shortest=1[v]\" -map \"[v]\" -map 0:a? ";

            // Only the video is re-encoded. Audio is copied as it is.
            args += "-c:v libx264 -preset veryfast -crf 23 -profile:v baseline -level 3.1 -pix_fmt yuv420p "
                  + "-c:a copy -movflags +faststart " + (overlay != null ? "-shortest " : "")
                  + $"\"{tmp}\"";

            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg, Arguments = args, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = false, RedirectStandardOutput = false, RedirectStandardInput = false
            };
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Cancelling kills ffmpeg, which makes WaitForExit return early. The registration is
            // disposed when the method returns.
            using var cancelReg = token.Register(() => { try { p.Kill(true); } catch { } });
            // 180 s plus 20 s per MiB, capped at 1800 s. For example, 50 MiB gives 180000 +
            // 1000000 = 1180000 ms. The cap is reached at 81 MiB.
            var timeoutMs = (int)Math.Clamp(180000 + new FileInfo(inputPath).Length / 1.048576e6 * 20000, 180000, 1800000);
            // The token is checked after the wait because a process killed on cancellation also
            // counts as exited.
            if (!p.WaitForExit(timeoutMs) || token.IsCancellationRequested)
            {
                try { p.Kill(true); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            if (p.ExitCode != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length < 1000)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            try
            {
                File.Move(tmp, inputPath, true);
                // The cache is updated to H.264 with the probed size, so a later call for this
                // path returns true at once.
                lock (_infoVideoCache) _infoVideoCache[inputPath] = new InfoVideo { H264 = true, W = info.W, H = info.H };
                return true;
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }
        catch { return false; } // fail-closed: tetap file MP4 asli
    }

    /// <summary>
    /// A null result makes RemuxVideo return the original path and EncodeH264InPlace return false.
    /// </summary>
    private static string? FindFfmpeg() => ModularComposition.VideoLiveRtmpFe.FindFfmpegPath();

}
