/*
 * Speaks Indonesian text either through Edge neural voices, fetched as MP3 and played with NAudio,
 * or through the Windows SAPI SpVoice COM object called by late binding. SpeakAsync first tries
 * TtsCache under the current voice key, then Edge synthesis when it is enabled, and falls back to
 * SAPI whenever Edge returns nothing. PrefetchAsync fills the same cache ahead of time. The static
 * state is shared process-wide: one SAPI voice guarded by _sapiLock, one reused WaveOutEvent
 * guarded by _playLock, and a volatile stop flag that Stop sets and the playback loop polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using NAudio.Wave;

namespace IxdaTo.WinForms;

public static class TtsService
{
    public const string MaleVoice = "id-ID-ArdiNeural";
    public const string FemaleVoice = "id-ID-GadisNeural";

    private static readonly string[] IndonesiaVoices =
    {
        MaleVoice, FemaleVoice
    };

    private static string _selectedVoice = MaleVoice;
    private static bool _useEdgeTts = false;

    // Tipe COM SAPI.SpVoice — dipanggil lewat late binding (InvokeMember).
    private static Type? _sapiVoiceType;
    /// <summary>
    /// Stays null when the ProgID is absent or creation fails; every caller checks both this and
    /// _sapiVoiceType before invoking.
    /// </summary>
    private static object? _sapiVoice;

    // Serialisasi pembacaan SpVoice: hanya satu thread yang membaca sekaligus (Stop boleh memotong dari thread lain).
    private static readonly object _sapiLock = new();

    // Serialisasi pemutaran NAudio: hanya satu rekaman jawaban yang didengarkan sekaligus.
    private static readonly object _playLock = new();

    private static WaveOutEvent? _player;
    private static volatile bool _stopRequested;

    static TtsService()
    {
        InitializeSapi();
    }

    private static void InitializeSapi()
    {
        try
        {
            _sapiVoiceType = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (_sapiVoiceType != null)
            {
                _sapiVoice = Activator.CreateInstance(_sapiVoiceType);

                // Pilih voice bahasa Indonesia bila ada. Kalau tidak ada voice ID
                // terinstal, biarkan voice default sistem.
                try
                {
                    var voices = _sapiVoiceType.InvokeMember(
                        "GetVoices",
                        BindingFlags.InvokeMethod,
                        null,
                        _sapiVoice,
                        new object[] { "", "" }) as System.Collections.IEnumerable;
                    if (voices != null)
                    {
                        object? best = null;
                        int bestRank = int.MaxValue;
                        foreach (var v in voices)
                        {
                            string desc = v?.GetType().InvokeMember(
                                "GetDescription",
                                BindingFlags.InvokeMethod,
                                null, v, new object[] { 0 })?.ToString() ?? "";
                            // Descriptions naming Andika or Ardi get rank 0, any other Indonesian
                            // voice gets 1, and the rest stay unranked. Because the comparison is
                            // strict, the first voice of the best rank wins: [Indonesia, Ardi]
                            // picks Ardi, while [Ardi, Andika] keeps Ardi.
                            int rank = desc.Contains("Andika", StringComparison.OrdinalIgnoreCase)
                                    || desc.Contains("Ardi", StringComparison.OrdinalIgnoreCase) ? 0
                                     : desc.Contains("Indonesia", StringComparison.OrdinalIgnoreCase) ? 1
                                     : int.MaxValue;
                            if (rank < bestRank)
                            {
                                bestRank = rank;
                                best = v;
                            }
                        }
                        // Unranked voices are never selected, so the system default stays and
                        // HasIndonesianSapiVoice remains false.
                        if (best != null && bestRank != int.MaxValue)
                        {
                            _sapiVoiceType.InvokeMember(
                                "Voice",
                                BindingFlags.SetProperty,
                                null, _sapiVoice, new object[] { best });
                            HasIndonesianSapiVoice = true;
                        }
                    }
                }
                catch { }

                try
                {
                    // Rate is set in its own try so that a failure here does not discard the voice
                    // choice made above.
                    _sapiVoiceType.InvokeMember("Rate", BindingFlags.SetProperty, null, _sapiVoice, new object[] { 1 });
                }
                catch { }
            }
        }
        catch
        {
            _sapiVoice = null;
        }
    }

    public static void SetUseEdgeTts(bool useEdge)
    {
        _useEdgeTts = useEdge;
    }

    public static bool UsesEdgeTts => _useEdgeTts;

    /// <summary>
    /// True bila mesin SAPI punya voice bahasa Indonesia.
    /// False = angka akan dieja dengan voice default sistem.
    /// </summary>
    public static bool HasIndonesianSapiVoice { get; private set; }

    public static void SetEdgeVoice(string voiceName)
    {
        // A null name falls back to the male voice; other names are not checked against
        // IndonesiaVoices.
        _selectedVoice = voiceName ?? MaleVoice;
    }

    /// <summary>
    /// This string doubles as the cache variant in SpeakAsync, so Edge clips are stored per voice
    /// and SAPI mode looks up under the fixed key "SAPI".
    /// </summary>
    public static string SelectedVoice => _useEdgeTts ? _selectedVoice : "SAPI";

    public static void Stop()
    {
        // Setting the flag first ends the polling loop in PlayAudioAsync even if stopping the
        // player throws.
        _stopRequested = true;
        try
        {
            lock (_playLock) _player?.Stop();
        }
        catch { }
        try
        {
            // Only _playLock is taken here, not _sapiLock, so this call can reach the voice while
            // SpeakSapiAsync holds that lock during its Speak call.
            if (!_useEdgeTts && _sapiVoice != null && _sapiVoiceType != null)
            {
                _sapiVoiceType.InvokeMember(
                    "Speak",
                    BindingFlags.InvokeMethod,
                    null, _sapiVoice, new object[] { "", 3 });
            }
        }
        catch { }
    }

    public static List<string> GetAvailableVoices()
    {
        var all = new List<string>();
        // The two Edge names always come first, so the list is never empty even when SAPI is
        // missing or enumeration throws; installed SAPI voices follow as "SAPI: " plus their
        // description.
        all.AddRange(IndonesiaVoices);

        try
        {
            if (_sapiVoiceType != null && _sapiVoice != null)
            {
                var voices = _sapiVoiceType.InvokeMember(
                    "GetVoices",
                    BindingFlags.InvokeMethod,
                    null,
                    _sapiVoice,
                    new object[] { "", "" }) as System.Collections.IEnumerable;
                if (voices != null)
                {
                    foreach (var v in voices)
                    {
                        string desc = v?.GetType().InvokeMember(
                            "GetDescription",
                            BindingFlags.InvokeMethod,
                            null, v, new object[] { 0 })?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(desc))
                            all.Add("SAPI: " + desc);
                    }
                }
            }
        }
        catch { }

        return all;
    }

    public static async Task SpeakAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var cacheKey = SelectedVoice;

        var cachedAudio = TtsCache.GetFromCache(text, cacheKey);
        if (cachedAudio != null && cachedAudio.Length > 0)
        {
            await PlayAudioAsync(cachedAudio);
            return;
        }

        byte[]? audioData = null;

        if (_useEdgeTts)
        {
            audioData = await GenerateEdgeTtsAsync(text);
        }

        // A null result, from Edge being off or from a failed Edge call, sends the text to SAPI,
        // which speaks directly and stores nothing in the cache.
        if (audioData == null)
        {
            await SpeakSapiAsync(text);
            return;
        }

        // An empty byte array is neither cached nor played.
        if (audioData.Length != 0)
        {
            TtsCache.SaveToCache(text, audioData, cacheKey);
            await PlayAudioAsync(audioData);
        }
    }

    public static async Task PrefetchAsync(IEnumerable<string> texts)
    {
        // Prefetch only runs for Edge voices. It keys by _selectedVoice, which equals
        // SelectedVoice while Edge is on, so SpeakAsync later finds these files.
        if (!_useEdgeTts) return;

        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;

            try
            {
                var cached = TtsCache.GetFromCache(text, _selectedVoice);
                if (cached != null && cached.Length > 0) continue;

                var audioData = await GenerateEdgeTtsAsync(text);
                if (audioData != null && audioData.Length > 0)
                    TtsCache.SaveToCache(text, audioData, _selectedVoice);
            }
            catch { }

            // The 120 ms pause follows each synthesis attempt only; whitespace texts and cache
            // hits continue straight to the next item.
            await Task.Delay(120);
        }
    }

    private static async Task<byte[]?> GenerateEdgeTtsAsync(string text)
    {
        // Generate via paket NuGet EdgeTTS.DotNet langsung di dalam proses.
        try
        {
            var tempFile = Path.Combine(Path.GetTempPath(), $"tts-{Guid.NewGuid()}.mp3");
            // The "+10%" argument raises the speech rate. The MP3 goes through a uniquely named
            // temp file, is read back into memory, and the file is then deleted.
            var comm = new EdgeTTS.DotNet.Communicate(text, _selectedVoice, "+10%");
            await comm.SaveAsync(tempFile);
            if (File.Exists(tempFile))
            {
                var audioData = await File.ReadAllBytesAsync(tempFile);
                File.Delete(tempFile);
                return audioData;
            }
        }
        catch { /* fallback: SAPI */ }

        return null;
    }

    private static async Task PlayAudioAsync(byte[] audioData)
    {
        // Clearing the flag here means only a Stop issued during this clip ends it early.
        _stopRequested = false;
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    using var stream = new MemoryStream(audioData);
                    using var reader = new Mp3FileReader(stream);
                    WaveOutEvent player;
                    lock (_playLock)
                    {
                        // One WaveOutEvent is created lazily and reused. Stopping it before Init
                        // under _playLock makes a new clip cut off the one playing instead of
                        // overlapping it.
                        _player ??= new WaveOutEvent();
                        player = _player;
                        player.Stop();
                        player.Init(reader);
                        player.Play();
                    }
                    // Polling outside the lock lets Stop take _playLock in the meantime; the using
                    // blocks keep the stream and reader alive until this loop ends.
                    while (player.PlaybackState == PlaybackState.Playing && !_stopRequested)
                        System.Threading.Thread.Sleep(25);
                }
                catch { }
            });
        }
        catch { }
    }

    private static async Task SpeakSapiAsync(string text)
    {
        // Pembacaan SAPI di thread pool, diserialisasi lewat _sapiLock;
        // tanpa mesin SAPI cukup bunyi beep.
        await Task.Run(() =>
        {
            try
            {
                lock (_sapiLock)
                {
                    if (_sapiVoice != null && _sapiVoiceType != null)
                    {
                        _sapiVoiceType.InvokeMember(
                            "Speak",
                            BindingFlags.InvokeMethod,
                            null, _sapiVoice, new object[] { text });
                    }
                    else
                    {
                        Beep();
                    }
                }
            }
            catch
            {
                Beep();
            }
        });
    }

    // Di Mono tanpa perangkat suara SystemSounds memutar ulang tanpa henti di thread pool (satu core penuh tiap beep):
    // di luar Windows bunyi lonceng konsol.
    private static void Beep()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Media.SystemSounds.Beep.Play();
        else Console.Beep();
    }

    /// <summary>
    /// Both maintenance calls pass straight to TtsCache, so they cover clips from every voice.
    /// </summary>
    public static void ClearCache()
    {
        TtsCache.ClearCache();
    }

    public static long GetCacheSize()
    {
        return TtsCache.GetCacheSize();
    }
}
