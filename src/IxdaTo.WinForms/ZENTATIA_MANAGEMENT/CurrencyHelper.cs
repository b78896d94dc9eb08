/*
 * Formats and parses rupiah amounts and keeps a WinForms TextBox reformatted as the user types.
 * FormatRupiah and the live handler format with the id-ID culture, whose thousands separator is a
 * dot. EnableRealtimeRupiah rewrites the box's text on each change. ParseRupiahToDouble turns such
 * text back into a number by keeping only its digits.
 */
using System.Globalization;
using System.Windows.Forms;

namespace ZENTATIA_MANAGEMENT;

public static class CurrencyHelper
{
    public static string FormatRupiah(double value)
    {
        try
        {
            var culture = new System.Globalization.CultureInfo("id-ID");
            return value.ToString("C0", culture);
        }
        catch
        {
            // If the id-ID culture cannot be created, the invariant format is used with commas
            // swapped for dots, so 1234567 still shows as "Rp 1.234.567".
            return "Rp " + value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", ".");
        }
    }

    public static void EnableRealtimeRupiah(TextBox tb, bool showPrefix = true)
    {
        if (tb == null) return;
        // The Tag marker stops a second handler from being attached to the same box. It also
        // replaces any Tag value the box already had.
        if (Equals(tb.Tag, "rupiah-live")) return;
        tb.Tag = "rupiah-live";

        EventHandler? handler = null;
        handler = (s, e) =>
        {
            try
            {
                // The handler detaches itself while it sets Text, so its own assignment does not
                // fire it again. The finally block reattaches it even on an early return or an
                // exception.
                if (handler != null) tb.TextChanged -= handler;
                var original = tb.Text ?? string.Empty;
                var digits = new string(original.Where(char.IsDigit).ToArray());
                if (string.IsNullOrEmpty(digits))
                {
                    tb.Text = string.Empty;
                    tb.SelectionStart = 0;
                    return;
                }

                // More digits than a long can hold fail to parse, and the box then shows zero.
                if (!long.TryParse(digits, out var num)) num = 0;
                var formatted = num.ToString("N0", new System.Globalization.CultureInfo("id-ID"));
                var newText = showPrefix ? ("Rp " + formatted) : formatted;

                // The caret moves by the change in length. For example, with "Rp 999" plus a typed
                // 9, the caret is at 7. The result "Rp 9.999" is one character longer, so the
                // caret goes to 8, still after the last digit.
                var oldLen = original.Length;
                var newLen = newText.Length;
                var selStart = tb.SelectionStart;
                var delta = newLen - oldLen;
                var intentedPos = Math.Max(0, selStart + delta);

                tb.Text = newText;
                tb.SelectionStart = Math.Min(intentedPos, tb.Text.Length);
            }
            catch
            {
            }
            finally
            {
                if (handler != null) tb.TextChanged += handler;
            }
        };

        tb.TextChanged += handler;
        // This first call formats whatever text the box already holds.
        handler(tb, EventArgs.Empty);
    }

    public static double ParseRupiahToDouble(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        try
        {
            // Commas and dots are dropped along with every other non-digit, so "Rp 1.234.567"
            // gives 1234567 and only whole amounts survive a round trip.
            string digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits)) return 0;
            if (double.TryParse(digits, out var v)) return v;
        }
        catch { }
        return 0;
    }
}
