/*
 * Fixed list of six device kinds in dropdown order, plus helpers built on it. The helpers filter
 * the kinds to those OwnerDeviceLines reports active and fill WinForms combo boxes. They also map
 * a kind to a nota code, a case-number prefix and a type-suggest hint. Item order sets combo
 * order. Every active list falls back to SMARTPHONE when nothing is active, so it is never empty.
 * The mapping helpers test equality or substrings in a fixed order, so the first matching branch
 * decides text that contains several kinds.
 */
using System.Linq;
using ZALDELIA.ProgramServis;

namespace ZALDELIA;

/// <summary>
/// HARD CODE: hanya item berikut untuk kolom / combo JENIS PERANGKAT.
/// Jangan tambah entry apa pun tanpa instruksi owner.
///
/// Urutan pilihan (dropdown FILL MANUAL PROFIT):
///   1. PRINTER
///   2. TV/MONITOR LCD
///   3. PC
///   4. AIO
///   5. LAPTOP
///   6. SMARTPHONE
/// </summary>
internal static class JenisPerangkatHardcode
{
    public const string Printer = "PRINTER";
    public const string TvMonitor = "TV/MONITOR LCD";
    public const string Pc = "PC";
    public const string Aio = "AIO";
    public const string Laptop = "LAPTOP";
    public const string Smartphone = "SMARTPHONE";

    /// <summary>
    /// The order here is the display order, not alphabetical.
    /// </summary>
    public static readonly IReadOnlyList<string> Items = new[]
    {
        Printer,
        TvMonitor,
        Pc,
        Aio,
        Laptop,
        Smartphone
    };

    /// <summary>Salinan objek[] untuk data source.</summary>
    public static object[] AsObjectArray() => Items.Cast<object>().ToArray();

    /// <summary>
    /// Jenis yang aktif menurut <see cref="OwnerDeviceLines"/>; bila tidak ada, hanya Smartphone.
    /// </summary>
    public static IReadOnlyList<string> ActiveItems()
    {
        // Each check runs in its own try, so a kind whose check throws is simply left out. The
        // remaining kinds are still evaluated.
        var list = new List<string>();
        foreach (var j in Items)
        {
            try
            {
                if (OwnerDeviceLines.IsActiveJenis(j))
                    list.Add(j);
            }
            catch { }
        }
        if (list.Count == 0)
            list.Add(Smartphone);
        return list;
    }

    /// <summary>Array untuk Inputku / layar pelanggan — hanya yang aktif.</summary>
    public static object[] ActiveAsObjectArray()
        => ActiveItems().Cast<object>().ToArray();

    /// <summary>Isi combo (berurutan, tidak alfabetis). Tidak clear jika clear=false.</summary>
    public static void FillComboBox(System.Windows.Forms.ComboBox? comboBox, bool clear = true)
    {
        // Adds every item, active or not.
        if (comboBox == null) return;
        if (clear) comboBox.Items.Clear();
        foreach (var jenis in Items)
        {
            if (string.IsNullOrWhiteSpace(jenis)) continue;
            comboBox.Items.Add(jenis);
        }
    }

    /// <summary>
    /// Combo JENIS RENAME / PROFIT: hanya jenis aktif.
    /// Jika device lines developer terbuka, jenis yang dipertahankan ikut ditambahkan.
    /// </summary>
    public static void FillActiveComboBox(
        System.Windows.Forms.ComboBox? comboBox,
        string? preserveJenis = null)
    {
        if (comboBox == null) return;

        // Unlike ActiveItems, exceptions from IsActiveJenis are not caught here.
        var active = new List<string>();
        foreach (var j in Items)
        {
            if (OwnerDeviceLines.IsActiveJenis(j))
                active.Add(j);
        }

        if (active.Count == 0)
            active.Add(Smartphone);

        var extra = (preserveJenis ?? string.Empty).Trim();
        // The preserved kind is added only when developer device lines are unlocked and it is not
        // already listed. A known kind is added in its canonical spelling. Text that
        // OwnerDeviceLines.MatchesJenis accepts against "PC/AIO" adds both PC and AIO. Anything
        // else is added in its normalised form.
        if (OwnerDeviceLines.IsDeveloperDeviceLinesUnlocked() &&
            extra.Length > 0 &&
            !active.Any(j => EqualsJenis(j, extra)))
        {
            var canonical = Items.FirstOrDefault(j => EqualsJenis(j, extra));
            if (!string.IsNullOrWhiteSpace(canonical))
            {
                active.Add(canonical);
            }
            else if (OwnerDeviceLines.MatchesJenis("PC/AIO", extra))
            {
                if (!active.Any(j => EqualsJenis(j, Pc))) active.Add(Pc);
                if (!active.Any(j => EqualsJenis(j, Aio))) active.Add(Aio);
            }
            else
            {
                var norm = OwnerDeviceLines.NormalizeJenis(extra);
                if (!active.Any(j => EqualsJenis(j, norm)))
                    active.Add(norm);
            }
        }

        // The previous choice is read before Items.Clear, which would lose the selection.
        // preserveJenis, when given, wins over the current selection or text.
        var previous = extra.Length > 0
            ? extra
            : (comboBox.SelectedItem?.ToString() ?? comboBox.Text ?? string.Empty).Trim();

        comboBox.BeginUpdate();
        try
        {
            // DropDownList stops free typing, so the selection must be one of the listed items.
            comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBox.Items.Clear();
            foreach (var j in active)
                comboBox.Items.Add(j);

            string? selected = null;
            if (previous.Length > 0)
                selected = active.FirstOrDefault(j => EqualsJenis(j, previous));
            // Falls back to SMARTPHONE if it is listed, otherwise to the first item. active[0]
            // exists because the list was padded above.
            selected ??= active.FirstOrDefault(j => EqualsJenis(j, Smartphone)) ?? active[0];
            comboBox.SelectedItem = selected;
            // A single choice leaves the combo disabled.
            comboBox.Enabled = active.Count > 1;
        }
        finally
        {
            comboBox.EndUpdate();
        }
    }

    /// <summary>
    /// Only value is trimmed; jenis is expected to be a canonical constant.
    /// </summary>
    public static bool EqualsJenis(string? value, string jenis)
        => string.Equals((value ?? string.Empty).Trim(), jenis, StringComparison.OrdinalIgnoreCase);

    public static bool IsKnown(string? value)
        => Items.Any(j => EqualsJenis(value, j));

    /// <summary>Jenis yang pakai kolom RAM/ROM (model + spesifikasi).</summary>
    public static bool UsesRamRom(string? jenis)
    {
        // True for every listed kind except PRINTER and TV/MONITOR LCD.
        var u = (jenis ?? string.Empty).Trim().ToUpperInvariant();
        return EqualsJenis(u, Pc) || EqualsJenis(u, Aio) || EqualsJenis(u, Laptop) || EqualsJenis(u, Smartphone);
    }

    /// <summary>Kode nota per jenis.</summary>
    public static string GetNotaCode(string? jenis)
    {
        if (string.IsNullOrWhiteSpace(jenis)) return "GEN";
        var u = jenis.Trim().ToUpperInvariant();
        // Substring checks let decorated text map too, e.g. "SMARTPHONE 5G" gives "SP". PC and AIO
        // match only exactly.
        if (EqualsJenis(u, Smartphone) || u.Contains(Smartphone)) return "SP";
        if (EqualsJenis(u, Laptop) || u.Contains(Laptop)) return "LP";
        if (EqualsJenis(u, Printer) || u.Contains(Printer)) return "PR";
        if (EqualsJenis(u, Pc)) return "PC";
        if (EqualsJenis(u, Aio)) return "AO";
        if (EqualsJenis(u, TvMonitor) || u.Contains("TV") || u.Contains("MONITOR")) return "TV";
        // Unknown kinds use their first three letters, e.g. "TABLET" gives "TAB". Shorter text
        // stays whole ("HP"), and text without letters gives an empty code.
        var clean = new string(u.Where(char.IsLetter).ToArray());
        return clean.Length > 3 ? clean[..3] : clean;
    }

    /// <summary>Prefix Kasus Unit per jenis.</summary>
    public static string GetKasusPrefix(string? jenis)
    {
        // Empty or unrecognised kinds default to the smartphone prefix "S".
        if (string.IsNullOrWhiteSpace(jenis)) return "S";
        var u = jenis.Trim().ToUpperInvariant();
        if (EqualsJenis(u, Smartphone) || u.Contains(Smartphone)) return "S";
        if (EqualsJenis(u, Laptop) || u.Contains(Laptop)) return "L";
        if (EqualsJenis(u, Pc)) return "C";
        if (EqualsJenis(u, Aio)) return "A";
        if (EqualsJenis(u, TvMonitor) || u.Contains("TV") || u.Contains("MONITOR")) return "T";
        if (EqualsJenis(u, Printer) || u.Contains(Printer)) return "P";
        return "S";
    }

    /// <summary>Hint keyboard suggest TYPE per jenis.</summary>
    public static string GetTypeSuggestHint(string? jenis)
    {
        if (string.IsNullOrWhiteSpace(jenis)) return "smartphone";
        var u = jenis.Trim().ToUpperInvariant();
        if (EqualsJenis(u, Smartphone) || u.Contains(Smartphone)) return "smartphone";
        if (EqualsJenis(u, Laptop) || u.Contains(Laptop)) return "laptop";
        if (EqualsJenis(u, Pc)) return "pc";
        if (EqualsJenis(u, Aio)) return "aio";
        if (EqualsJenis(u, TvMonitor) || u.Contains("TV") || u.Contains("MONITOR")) return "tv monitor";
        if (EqualsJenis(u, Printer) || u.Contains(Printer)) return "printer";
        // Unknown kinds pass through as lowercase text.
        return u.ToLowerInvariant();
    }
}
