namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Nota yang sedang dipilih beserta konteks perangkat (jenis, merk, type, kerusakan, kondisi).
/// Input manual jadi cadangan bila belum ada record nota terpilih.
/// </summary>
public static class AmsNota
{
    public const string Menyala = "MENYALA";
    public const string MatiTotal = "MATI TOTAL";

    public static string NormalKondisi(string? teks)
    {
        var t = (teks ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0)
        {
            return "";
        }
        if (t.Contains("MATI") || t.Contains("OFF"))
        {
            return MatiTotal;
        }
        if (t.Contains(Menyala) || t.Contains("HIDUP") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\bON\b"))
        {
            return Menyala;
        }
        return "";
    }

    /// <summary>Kondisi efektif: field kondisi di DB, atau dideduksi dari teks kerusakan (mis. PERMASALAHAN).</summary>
    public static string KondisiEfektif(DeviceContext d)
    {
        var n = NormalKondisi(d.Kondisi);
        if (n.Length > 0)
        {
            return n;
        }

        var parts = KerusakanHardcode.SplitKerusakanParts(d.Kerusakan)
            .Select(KerusakanHardcode.NormalizeKerusakanLabel)
            .Where(p => p.Length > 0)
            .ToList();
        if (parts.Count == 0)
        {
            return "";
        }

        if (parts.Any(p => p.Contains(MatiTotal, StringComparison.OrdinalIgnoreCase)))
        {
            return MatiTotal;
        }

        // Kerusakan yang hanya mungkin terjadi saat perangkat menyala dianggap MENYALA.
        var hidupOnlyHints = new[] { Menyala, "HIDUP", "NO CHARGING", "FAKE CHARGING", "FAST CHARGING", "RESTART", "HANG LOGO", "BOOTLOOP" };
        if (parts.Any(p => hidupOnlyHints.Any(h => p.Contains(h, StringComparison.OrdinalIgnoreCase))))
        {
            return Menyala;
        }

        return "";
    }

    public static string Current { get; private set; } = "";

    /// <summary>
    /// Record yang sedang dipilih (kalau ada). Null kalau nota dipilih tanpa record;
    /// saat itu <see cref="EffectiveDevice"/> memakai device manual.
    /// </summary>
    public static LocalServisRecord? CurrentRecord { get; private set; }

    public static DeviceContext EffectiveDevice()
    {
        if (CurrentRecord != null)
        {
            return new DeviceContext
            {
                Jenis = (CurrentRecord.Jenis ?? "").Trim(),
                Merk = (CurrentRecord.Merk ?? "").Trim(),
                Type = (CurrentRecord.Type ?? "").Trim(),
                Kerusakan = (CurrentRecord.Kerusakan ?? "").Trim(),
                // Kondisi bisa ada di KondisiDevice atau Kondisi
                Kondisi = NormalKondisi(FirstNonEmpty(CurrentRecord.KondisiDevice, CurrentRecord.Kondisi)),
            };
        }

        return ManualDevice;
    }

    private static string FirstNonEmpty(params string?[] parts)
    {
        foreach (var p in parts)
        {
            if (!string.IsNullOrWhiteSpace(p))
            {
                return p!;
            }
        }
        return "";
    }

    public static event EventHandler? Changed;

    public static void Select(string nota, LocalServisRecord? rec = null)
    {
        var cleaned = (nota ?? "").Trim();
        if (cleaned == Current && (rec == null || rec == CurrentRecord))
        {
            return;
        }
        Current = cleaned;
        CurrentRecord = rec;
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch
        {
        }
    }

    public static DeviceContext ManualDevice { get; private set; } = new();

    /// <summary>
    /// Device di-set manual. Nilai ini jadi fallback bila belum ada record nota terpilih.
    /// </summary>
    public static void SelectDevice(string? jenis, string? merk, string? type, string? kondisi = null)
    {
        var next = new DeviceContext
        {
            Jenis = (jenis ?? "").Trim(),
            Merk = (merk ?? "").Trim(),
            Type = (type ?? "").Trim(),
            Kondisi = NormalKondisi(kondisi),
        };
        if (next.Jenis == ManualDevice.Jenis
            && next.Merk == ManualDevice.Merk
            && next.Type == ManualDevice.Type
            && next.Kondisi == ManualDevice.Kondisi)
        {
            return;
        }
        ManualDevice = next;
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch
        {
        }
    }

    public sealed class DeviceContext
    {
        public string Jenis { get; init; } = "";
        public string Merk { get; init; } = "";
        public string Type { get; init; } = "";
        public string Kerusakan { get; init; } = "";
        public string Kondisi { get; init; } = "";
        public bool Ada => Jenis.Length > 0 || Merk.Length > 0 || Type.Length > 0;
    }
}
