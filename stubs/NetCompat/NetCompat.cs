// PLATFORM-REPLACEMENT (stub): members of newer .NET that net48 lacks, used by the program's files:
// TextBox.PlaceholderText, Environment.TickCount64, Task.IsCompletedSuccessfully, StringSplitOptions.TrimEntries
// (with a Split that Mono accepts), string.Replace(a, b, StringComparison), TcpListener.AcceptTcpClientAsync(ct).
// Global namespace, so it is found before Polyfill's members. Same visible behaviour as on .NET.
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

internal static class NetCompat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Teks petunjuk (Mono tidak menggambar cue banner; disimpan sebagai metadata).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var t) ? t : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value ?? ""); }
        }
    }

    extension(Environment)
    {
        /// <summary>Milidetik monoton sejak start sistem, tanpa wrap 24,8 hari.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    /// <summary>Split dengan TrimEntries yang dikerjakan sendiri (Mono menolak flag 2).</summary>
    public static string[] Split(this string s, char separator, StringSplitOptions options)
    {
        var parts = s.Split(new[] { separator });
        if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim()).ToArray();
        if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0).ToArray();
        return parts;
    }

    public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison) =>
        comparison is StringComparison.Ordinal or StringComparison.InvariantCulture or StringComparison.CurrentCulture
            ? s.Replace(oldValue, newValue)
            : Regex.Replace(s, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);

    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
    {
        using (ct.Register(listener.Stop))
            return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
    }
}
