/*
 * Keeps synthesized speech as MP3 files in a per-user folder under local application data, one
 * file per spoken text and voice variant, named from a truncated SHA-256 of both. Reads always go
 * to the file on disk. The concurrent dictionary only remembers hash-to-path pairs already seen,
 * and HasCache is the one reader that consults it before checking the file still exists. Every
 * member swallows IO errors, so a missing or unwritable folder shows up only as misses, null
 * results or a size of 0.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NAudio.Wave;

namespace IxdaTo.WinForms;

public static class TtsCache
{
    private static readonly string _cacheDir;
    private static readonly ConcurrentDictionary<string, string> _memoryCache;
    private static readonly object _lockObj = new();

    static TtsCache()
    {
        _cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ATLAS",
            "MeasurementSystem",
            "TtsCache");
        _memoryCache = new ConcurrentDictionary<string, string>();

        // A failure to create the folder is ignored here; later writes then fail silently inside
        // SaveToCache's catch.
        try
        {
            Directory.CreateDirectory(_cacheDir);
        }
        catch { }
    }

    private static string GetHash(string text, string variant)
    {
        using var sha256 = SHA256.Create();
        // Text is lowercased and trimmed before hashing, so " Halo" and "halo" share one file,
        // while the variant keeps voices apart; a null variant interpolates as nothing and hashes
        // the same as an empty one.
        var input = $"{variant}|{text.ToLowerInvariant().Trim()}";
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha256.ComputeHash(bytes);
        // Only the first 16 hex characters, that is 8 of the 32 hash bytes, name the file.
        return Convert.ToHexString(hash)[..16];
    }

    public static bool HasCache(string text, string? variant = null)
    {
        var hash = GetHash(text, variant);
        var filePath = Path.Combine(_cacheDir, $"{hash}.mp3");

        // A remembered path still has to exist on disk, so files removed outside ClearCache read
        // as misses.
        if (_memoryCache.TryGetValue(hash, out var cachedPath))
            return File.Exists(cachedPath);

        if (File.Exists(filePath))
        {
            _memoryCache[hash] = filePath;
            return true;
        }

        return false;
    }

    public static void SaveToCache(string text, byte[] audioData, string? variant = null)
    {
        try
        {
            var hash = GetHash(text, variant);
            var filePath = Path.Combine(_cacheDir, $"{hash}.mp3");
            File.WriteAllBytes(filePath, audioData);
            _memoryCache[hash] = filePath;
        }
        catch { }
    }

    public static byte[]? GetFromCache(string text, string? variant = null)
    {
        try
        {
            var hash = GetHash(text, variant);
            var filePath = Path.Combine(_cacheDir, $"{hash}.mp3");

            if (File.Exists(filePath))
            {
                _memoryCache[hash] = filePath;
                return File.ReadAllBytes(filePath);
            }
        }
        catch { }

        return null;
    }

    public static string? GetPathFromCache(string text, string? variant = null)
    {
        try
        {
            var hash = GetHash(text, variant);
            var filePath = Path.Combine(_cacheDir, $"{hash}.mp3");

            if (File.Exists(filePath))
            {
                _memoryCache[hash] = filePath;
                return filePath;
            }
        }
        catch { }

        return null;
    }

    public static async Task PlayFromCacheAsync(string text, string? variant = null)
    {
        var path = GetPathFromCache(text, variant);
        if (path == null || !File.Exists(path))
            return;

        try
        {
            // Playback runs on a thread-pool thread that polls every 100 ms and returns only once
            // WaveOut leaves the Playing state, so the awaited task lasts as long as the clip.
            await Task.Run(() =>
            {
                using var reader = new AudioFileReader(path);
                using var player = new WaveOut();
                player.Init(reader);
                player.Play();
                while (player.PlaybackState == PlaybackState.Playing)
                    System.Threading.Thread.Sleep(100);
            });
        }
        catch { }
    }

    public static void ClearCache()
    {
        try
        {
            if (Directory.Exists(_cacheDir))
            {
                // Only *.mp3 files are deleted; if one delete throws, the remaining files and the
                // memory map are left as they are.
                foreach (var file in Directory.GetFiles(_cacheDir, "*.mp3"))
                    File.Delete(file);
            }
            _memoryCache.Clear();
        }
        catch { }
    }

    public static long GetCacheSize()
    {
        try
        {
            // Both a missing folder and any IO error report 0 bytes.
            if (!Directory.Exists(_cacheDir))
                return 0;

            long totalSize = 0;
            foreach (var file in Directory.GetFiles(_cacheDir, "*.mp3"))
                totalSize += new FileInfo(file).Length;
            return totalSize;
        }
        catch
        {
            return 0;
        }
    }
}
