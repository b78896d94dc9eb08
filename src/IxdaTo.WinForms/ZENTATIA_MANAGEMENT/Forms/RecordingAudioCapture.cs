/*
 * Records PC output through WASAPI loopback and a microphone into separate WAV files. Incoming
 * buffers are written under a shared lock, while a 50 ms timer pads each file with zero bytes so
 * its length follows the active recording time. Start opens the captures and writers, MulaiJam
 * starts the clock and timer, and Stop flushes one last padding tick, stops the captures, waits
 * for their RecordingStopped events, closes the writers and deletes any file that got no real
 * audio. Failures are collected in LastError instead of being thrown. A separate settings class
 * saves the monitor flag, device id and audio source as JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace ZENTATIA_MANAGEMENT.Forms
{
    internal sealed class RecordingAudioCapture : IDisposable
    {
        private NAudio.Wave.WasapiLoopbackCapture? _system;
        private NAudio.Wave.WaveFileWriter? _systemWriter;
        /// <summary>
        /// Set only after StartRecording returns, so Stop only stops and waits on a capture that
        /// actually ran.
        /// </summary>
        private bool _systemStarted;

        private NAudio.Wave.IWaveIn? _mic;
        private NAudio.Wave.WaveFileWriter? _micWriter;
        private bool _micStarted;

        // Monitor: data mikrofon tetap dikirim ke buffer ini juga saat jeda;
        // diputar ke speaker hanya kalau MonitorMic aktif.
        private NAudio.Wave.BufferedWaveProvider? _monitor;
        private NAudio.Wave.WasapiOut? _monitorOut;

        private readonly object _sync = new();
        /// <summary>
        /// Set by each capture's RecordingStopped handler; Stop waits on these, bounded by waitMs,
        /// before closing the writers.
        /// </summary>
        private readonly ManualResetEventSlim _systemStopped = new(false);
        private readonly ManualResetEventSlim _micStopped = new(false);
        private bool _disposed;

        // Pad hening: tiap 50 ms kita hitung jumlah byte yang seharusnya sudah terekam
        // berdasarkan jam sejak MulaiJam (Stopwatch) lalu tulis hening untuk yang kurang.
        // Kalau aliran suara berhenti sesaat, bagian yang hilang diisi pada tick berikutnya.
        private Timer? _timerPadat;
        private readonly Stopwatch _jam = new();
        /// <summary>
        /// Clock time in ms when the current pause began, or -1 when not paused; _jedaTotalMs adds
        /// up the pauses that have ended.
        /// </summary>
        private long _jedaMulaiMs = -1;
        private long _jedaTotalMs;
        /// <summary>
        /// _sysBytes/_micBytes count every byte written, padding included, and IsiHening compares
        /// against them; the *Nyata counters add only real capture bytes.
        /// </summary>
        private long _sysBytes;
        private long _micBytes;
        private long _sysNyata;
        private long _micNyata;
        /// <summary>
        /// Copied from the capture format in Start/OpenMic; IsiHening uses them to turn elapsed ms
        /// into a byte target.
        /// </summary>
        private int _sysBytesPerSec;
        private int _sysBlockAlign;
        private int _micBytesPerSec;
        private int _micBlockAlign;

        public bool CaptureSystem { get; set; } = true;
        public bool CaptureMic { get; set; } = true;
        public string? SystemWavPath { get; private set; }
        public string? MicWavPath { get; private set; }
        public bool HasSystemData { get; private set; }
        public bool HasMicData { get; private set; }
        public bool Paused { get; set; }        // saat jeda data tidak ditulis ke file
        public float MicPeakDb { get; private set; } = -120f;   // level puncak mikrofon terakhir (dB)
        public string? LastError { get; private set; }

        // null/kosong = perangkat default
        public string? MicDeviceId { get; set; }

        // dengarkan mic sendiri (monitor) lewat speaker
        public bool MonitorMic { get; set; }

        /// <summary>
        /// Resets the clock and counters, then opens each enabled source on its own, so a failure
        /// in one is recorded and its partial file removed while the other still starts. A blank
        /// fileBase becomes "video". The padding timer does not start here; call MulaiJam for that.
        /// </summary>
        public void Start(string dir, string fileBase, string stamp)
        {
            Directory.CreateDirectory(dir);
            string safe = string.IsNullOrWhiteSpace(fileBase) ? "video" : fileBase;

            _jam.Reset();
            _sysBytes = _micBytes = _sysNyata = _micNyata = 0;
            _jedaTotalMs = 0; _jedaMulaiMs = -1;

            if (CaptureSystem)
            {
                try
                {
                    var loopback = new NAudio.Wave.WasapiLoopbackCapture();
                    SystemWavPath = Path.Combine(dir, safe + "_suara-pc_" + stamp + ".wav");
                    _systemWriter = new NAudio.Wave.WaveFileWriter(SystemWavPath, loopback.WaveFormat);
                    _sysBytesPerSec = loopback.WaveFormat.AverageBytesPerSecond;
                    _sysBlockAlign = loopback.WaveFormat.BlockAlign;
                    loopback.DataAvailable += OnSystemData;
                    // Signals the stopped event even when the capture ended with an error, so Stop
                    // does not sit out the full timeout.
                    loopback.RecordingStopped += (_, e) => { if (e.Exception != null) AddError("Suara PC: " + e.Exception.Message); TrySet(_systemStopped); };
                    _system = loopback;
                    loopback.StartRecording();
                    _systemStarted = true;
                }
                catch (Exception ex)
                {
                    AddError("Suara PC: " + ex.Message);
                    // Disposes the capture and writer and deletes the half-created file.
                    DropSystem();
                }
            }

            if (CaptureMic)
            {
                try { StartMic(dir, safe, stamp); }
                catch (Exception ex)
                {
                    AddError("Mikrofon: " + ex.Message);
                    DropMic();
                }
            }
        }

        // Perangkat dipilih dari MicDeviceId (atau endpoint default) lewat WasapiCapture;
        // WaveInEvent hanya cadangan kalau endpoint WASAPI tidak bisa dibuka.
        private void StartMic(string dir, string safe, string stamp)
        {
            string path = Path.Combine(dir, safe + "_mic_" + stamp + ".wav");

            // Lookup order: the device with MicDeviceId, then the default Multimedia capture
            // endpoint, then the default Communications one. Any enumerator exception leaves dev
            // null and leads to the WaveInEvent fallback.
            NAudio.CoreAudioApi.MMDevice? dev = null;
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                string? id = MicDeviceId;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    try { dev = enumerator.GetDevice(id); }
                    catch { dev = null; }
                }
                if (dev == null)
                {
                    if (enumerator.HasDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Multimedia))
                        dev = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Multimedia);
                    else if (enumerator.HasDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications))
                        dev = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
                }
            }
            catch { dev = null; }

            if (dev != null)
            {
                try
                {
                    // If OpenMic throws, AbortMic clears the mic fields and deletes the WAV file
                    // already created at path before falling back.
                    OpenMic(path, new NAudio.CoreAudioApi.WasapiCapture(dev));
                    return;
                }
                catch { AbortMic(path); }   // gagal dibuka → pakai WaveInEvent
            }

            // Fallback capture: device 0, 44.1 kHz, 16-bit mono, with 100 ms buffers.
            var wav = new NAudio.Wave.WaveInEvent
            {
                DeviceNumber = 0,
                WaveFormat = new NAudio.Wave.WaveFormat(44100, 16, 1),
                BufferMilliseconds = 100
            };
            OpenMic(path, wav);
        }

        // Gagal di tengah buka → tutup file lama & capture-nya agar tidak ada file terkunci kosong
        private void OpenMic(string path, NAudio.Wave.IWaveIn cap)
        {
            try
            {
                MicWavPath = path;
                _micWriter = new NAudio.Wave.WaveFileWriter(path, cap.WaveFormat);
                _micBytesPerSec = cap.WaveFormat.AverageBytesPerSecond;
                _micBlockAlign = cap.WaveFormat.BlockAlign;
                cap.DataAvailable += OnMicData;
                cap.RecordingStopped += (_, e) => { if (e.Exception != null) AddError("Mikrofon: " + e.Exception.Message); TrySet(_micStopped); };
                _mic = cap;
                cap.StartRecording();
                _micStarted = true;
                // The monitor starts only here, so MonitorMic must already be set when Start runs.
                if (MonitorMic) StartMonitor(cap.WaveFormat);
            }
            catch
            {
                // Undoes the partial open, then rethrows so StartMic can fall back or Start can
                // record the error.
                try { cap.Dispose(); } catch { }
                try { _micWriter?.Dispose(); } catch { }
                _micWriter = null; MicWavPath = null; _micStarted = false;
                throw;
            }
        }

        private void AbortMic(string path)
        {
            try { _mic?.Dispose(); } catch { }
            _mic = null;
            _micStarted = false;
            try { _micWriter?.Dispose(); } catch { }
            _micWriter = null;
            MicWavPath = null;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void OnSystemData(object? sender, NAudio.Wave.WaveInEventArgs e)
        {
            // While paused, system audio is thrown away, not buffered.
            if (_disposed || Paused) return;
            if (e.BytesRecorded <= 0) return;   // none padding here — _timerPadat yang bikin sunyi
            try
            {
                // Shares the lock with Padatkan, so padding and real data are never written into
                // the file at the same time and the byte counter stays in step with the file.
                lock (_sync) { _systemWriter?.Write(e.Buffer, 0, e.BytesRecorded); _sysBytes += e.BytesRecorded; _sysNyata += e.BytesRecorded; }
                HasSystemData = true;
            }
            catch (Exception ex) { AddError("Suara PC: " + ex.Message); }
        }

        private void OnMicData(object? sender, NAudio.Wave.WaveInEventArgs e)
        {
            if (_disposed) return;
            if (e.BytesRecorded <= 0) return;
            // The level meter keeps updating during a pause.
            UpdateMicLevel(e.Buffer, e.BytesRecorded);
            // data selalu dikirim ke monitor, juga saat jeda; hanya penulisan ke file yang berhenti.
            try { _monitor?.AddSamples(e.Buffer, 0, e.BytesRecorded); } catch { }
            if (Paused) return;
            try
            {
                lock (_sync) { _micWriter?.Write(e.Buffer, 0, e.BytesRecorded); _micBytes += e.BytesRecorded; _micNyata += e.BytesRecorded; }
                HasMicData = true;
            }
            catch (Exception ex) { AddError("Mikrofon: " + ex.Message); }
        }

        /// <summary>
        /// Only the first call starts the clock and the 50 ms timer. Later calls, and calls after
        /// Dispose, do nothing.
        /// </summary>
        public void MulaiJam()
        {
            lock (_sync)
            {
                if (_timerPadat != null || _disposed) return;
                _jam.Restart();
                _timerPadat = new Timer(Padatkan, null, 50, 50);
            }
        }

        /// <summary>
        /// Runs on a timer thread. Turns the clock into active recording time and pads both files
        /// up to it.
        /// </summary>
        private void Padatkan(object? _)
        {
            lock (_sync)
            {
                if (_disposed || !_jam.IsRunning) return;
                long ms = _jam.ElapsedMilliseconds;
                // kelola jeda: waktu jeda dikurangi dari jam berjalan,
                // sehingga selama jeda tidak ada hening yang ditulis.
                if (Paused)
                {
                    if (_jedaMulaiMs < 0) _jedaMulaiMs = ms;
                }
                else if (_jedaMulaiMs >= 0)
                {
                    _jedaTotalMs += ms - _jedaMulaiMs;
                    _jedaMulaiMs = -1;
                }
                // Example: clock 10000 ms, earlier pauses 2000 ms, current pause began at 9000
                // gives offset = 10000 − 2000 − 1000 = 7000. While the pause lasts, offset stays
                // frozen, so no padding is added.
                long offset = ms - _jedaTotalMs - (_jedaMulaiMs >= 0 ? ms - _jedaMulaiMs : 0);
                IsiHening(_systemWriter, ref _sysBytes, _sysBytesPerSec, _sysBlockAlign, offset);
                IsiHening(_micWriter, ref _micBytes, _micBytesPerSec, _micBlockAlign, offset);
            }
        }

        /// <summary>
        /// Example with 48 kHz stereo float (384000 bytes/s, blockAlign 8) and ms 7000: target
        /// 2688000, already a multiple of 8. With bytes at 2600000, 88000 zero bytes are written in
        /// chunks of at most 64 KiB. When real data is ahead of the target, nothing is written and
        /// nothing is trimmed.
        /// </summary>
        private static void IsiHening(NAudio.Wave.WaveFileWriter? w, ref long bytes, int bytesPerSec, int blockAlign, long ms)
        {
            if (w == null || bytesPerSec <= 0 || blockAlign <= 0 || ms <= 0) return;
            long targetByte = ms * bytesPerSec / 1000;
            // Rounding the target down to blockAlign keeps the padding target on whole sample
            // frames.
            long kurang = targetByte - (targetByte % blockAlign) - bytes;
            if (kurang <= 0) return;
            try
            {
                var buf = new byte[Math.Min(kurang, 64 * 1024)];
                while (kurang > 0)
                {
                    int baca = (int)Math.Min(kurang, buf.Length);
                    w.Write(buf, 0, baca);
                    kurang -= baca;
                    bytes += baca;
                }
            }
            catch { }
        }

        /// <summary>
        /// Scans every interleaved sample for the largest magnitude. 32-bit float and 16-bit
        /// formats are read; any other format leaves MicPeakDb unchanged.
        /// </summary>
        private void UpdateMicLevel(byte[] buf, int len)
        {
            var f = _mic?.WaveFormat;
            if (f == null) return;
            float peak = 0;
            if (f.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat)
            {
                for (int i = 0; i + 3 < len; i += 4)
                {
                    float v = Math.Abs(BitConverter.ToSingle(buf, i));
                    if (v > peak) peak = v;
                }
            }
            else if (f.BitsPerSample == 16)
            {
                for (int i = 0; i + 1 < len; i += 2)
                {
                    float v = Math.Abs(BitConverter.ToInt16(buf, i)) / 32768f;
                    if (v > peak) peak = v;
                }
            }
            else return;
            // Example: peak 0.5 gives 20·log10(0.5) ≈ −6.02 dB. Float peaks above 1 are clamped to
            // 0 dB, and near-zero peaks report −120 dB.
            MicPeakDb = peak > 0.000001f ? (float)(20 * Math.Log10(Math.Min(peak, 1f))) : -120f;
        }

        /// <summary>
        /// Plays the mic through the default render endpoint in shared mode with 100 ms latency.
        /// Overflowing samples are discarded, so the buffer does not grow when playback falls
        /// behind. If this fails, the error is recorded and recording goes on without a monitor.
        /// </summary>
        private void StartMonitor(NAudio.Wave.WaveFormat micFormat)
        {
            try
            {
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var speaker = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                _monitor = new NAudio.Wave.BufferedWaveProvider(micFormat) { DiscardOnBufferOverflow = true };
                _monitorOut = new NAudio.Wave.WasapiOut(speaker, NAudio.CoreAudioApi.AudioClientShareMode.Shared, false, 100);
                _monitorOut.Init(_monitor);
                _monitorOut.Play();
            }
            catch (Exception ex)
            {
                AddError("Monitor mic: " + ex.Message);
                StopMonitor();
            }
        }

        private void StopMonitor()
        {
            // Clearing _monitor makes OnMicData's AddSamples a no-op from then on.
            try { _monitorOut?.Stop(); } catch { }
            try { _monitorOut?.Dispose(); } catch { }
            _monitorOut = null;
            _monitor = null;
        }

        /// <summary>
        /// Order matters: stop the timer under the lock, then run one synchronous padding pass,
        /// stop the monitor, ask both captures to stop, wait for them, and only then close the
        /// writers.
        /// </summary>
        public void Stop(int waitMs = 8000)
        {
            lock (_sync)
            {
                _timerPadat?.Dispose();
                _timerPadat = null;
            }
            // If the instance is already disposed, this call returns without padding.
            Padatkan(null);   // flush 1 tick terakhir sinkron sebelum file ditutup

            StopMonitor();

            if (_systemStarted) try { _system?.StopRecording(); } catch { }
            if (_micStarted) try { _mic?.StopRecording(); } catch { }
            // The waits run one after the other, so Stop can block for up to twice waitMs.
            if (_systemStarted) _systemStopped.Wait(waitMs);
            if (_micStarted) _micStopped.Wait(waitMs);
            _systemStarted = false;
            _micStarted = false;

            // Writers are closed under the lock, so a late callback either finishes its write
            // first or finds a null writer.
            lock (_sync)
            {
                try { _systemWriter?.Dispose(); } catch { }
                _systemWriter = null;
                try { _micWriter?.Dispose(); } catch { }
                _micWriter = null;
            }

            // HasSystemData/HasMicData are set only by real capture data, so a file holding only
            // padding is deleted.
            if (!HasSystemData) { DeleteFile(SystemWavPath); SystemWavPath = null; }
            if (!HasMicData) { DeleteFile(MicWavPath); MicWavPath = null; }
        }

        private static void DeleteFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void DropSystem()
        {
            try { _system?.Dispose(); } catch { }
            _system = null;
            _systemStarted = false;
            try { _systemWriter?.Dispose(); } catch { }
            _systemWriter = null;
            string? p = SystemWavPath; SystemWavPath = null;
            DeleteFile(p);
        }

        private void DropMic()
        {
            try { _mic?.Dispose(); } catch { }
            _mic = null;
            _micStarted = false;
            try { _micWriter?.Dispose(); } catch { }
            _micWriter = null;
            string? p = MicWavPath; MicWavPath = null;
            DeleteFile(p);
        }

        /// <summary>
        /// Joins errors with " | " so every failure since the last reset is kept.
        /// </summary>
        private void AddError(string message) => LastError = string.IsNullOrEmpty(LastError) ? message : LastError + " | " + message;
        /// <summary>
        /// Exceptions from Set are swallowed, so a RecordingStopped callback cannot throw from
        /// here.
        /// </summary>
        private static void TrySet(ManualResetEventSlim evt) { try { evt.Set(); } catch { } }

        /// <summary>
        /// _disposed is set first, so the data callbacks and the padding tick return early. Stop
        /// then gets a shorter 3 s wait per capture.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Stop(3000); } catch { }
            try { _system?.Dispose(); } catch { }
            _system = null;
            try { _mic?.Dispose(); } catch { }
            _mic = null;
        }
    }

    /// <summary>
    /// Persisted recording audio options. AudioSource "PC" means system audio only, "MIK" means mic
    /// only, and any other value enables both.
    /// </summary>
    internal sealed class RecordingMicSettings
    {
        public bool Monitor { get; set; }

        public bool AmbilSystem => AudioSource != "MIK";
        public bool AmbilMic => AudioSource != "PC";

        private static string SettingsPath => Path.Combine(AppDataPaths.Root, "ZENTATIA", "video_mic.json");

        /// <summary>
        /// A missing file, an unreadable file, invalid JSON or a null result all give default
        /// settings.
        /// </summary>
        public static RecordingMicSettings Load()
        {
            try
            {
                string path = SettingsPath;
                if (!File.Exists(path)) return new();
                return JsonSerializer.Deserialize<RecordingMicSettings>(File.ReadAllText(path)) ?? new();
            }
            catch
            {
                return new();
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes indented JSON of the public properties,
        /// including the computed AmbilSystem/AmbilMic, which Load cannot set back. Errors are
        /// ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                string path = SettingsPath;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Empty by default; the recorder treats a blank MicDeviceId as "use the default endpoint".
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string AudioSource { get; set; } = "PC";
    }
}
