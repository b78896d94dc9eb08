/*
 * Turns 14-byte FS9721_LP3 frames into MeterReading values and converts between bytes and hex
 * text. TryDecode checks each byte's position nibble and rebuilds up to four display characters
 * from nibble pairs through the segment table, handling the sign and decimal-point bits. It then
 * parses the number and passes the flag nibbles through Flags, DecodeUnit and DecodeFunction to
 * get the prefix, unit, function name and status bits. ToHex fills RawHex, and FromHex turns hex
 * text lines back into bytes before they are fed to the decoder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxdaTo.Core;

/// <summary>
/// Decoder for the FS9721_LP3 3-1/2 digit meter protocol (e.g. SANWA CD800a).
///
/// Frame format (14 bytes):
///   the high nibble of each byte holds its 1-based position, the low nibble carries data.
///   bytes 1..8   4 digits as nibble pairs; bit 3 of the first nibble is the sign (digit 0) or a decimal point
///   bytes 0, 9..13  mode, prefix and unit flags
/// </summary>
public static class Fs9721Decoder
{
    static readonly Dictionary<byte, char> SegToChar = new()
    {
        [0b0111111] = '0', [0b0000110] = '1', [0b1011011] = '2', [0b1001111] = '3',
        [0b1100110] = '4', [0b1101101] = '5', [0b1111101] = '6', [0b0000111] = '7',
        [0b1111111] = '8', [0b1101111] = '9', [0b0000000] = ' ', [0b1000000] = '-',
        [0b1110111] = 'A', [0b1111100] = 'b', [0b0111001] = 'C', [0b1011110] = 'd',
        [0b1111001] = 'E', [0b1110001] = 'F', [0b1010111] = 'H', [0b0111000] = 'L',
        [0b0110111] = 'P', [0b0101000] = 'r', [0b0111011] = 'o',
    };

    // FS9721_LP3 segment codes: ((first nibble & 7) << 4) | second nibble
    static readonly Dictionary<byte, char> Fs9721Seg = new()
    {
        [0x7D] = '0', [0x05] = '1', [0x5B] = '2', [0x1F] = '3', [0x27] = '4',
        [0x3E] = '5', [0x7E] = '6', [0x15] = '7', [0x7F] = '8', [0x3F] = '9',
        [0x00] = ' ', [0x68] = 'L', [0x02] = '-',
    };

    // DMM frame layout
    public static int[] DigitBytePairs = new[] { 1, 3, 5, 7 };
    public static int FlagByteSign = 0;
    public static int FlagByteUnits1 = 9;
    public static int FlagByteUnits2 = 10;
    public static int FlagByteUnits3 = 11;
    public static int FlagByteMisc = 12;
    public static int FlagByteMisc2 = 13;

    /// <summary>
    /// Decode a 14-byte FS9721_LP3 frame to a MeterReading. Returns false when malformed.
    /// </summary>
    public static bool TryDecode(byte[] frame, out MeterReading reading)
    {
        // reading is assigned first with only RawHex set, so every false return still hands back
        // the raw bytes.
        reading = new MeterReading { RawHex = ToHex(frame) };
        // Shorter frames are rejected; longer ones are accepted, but only their first 14 bytes are
        // checked and decoded.
        if (frame.Length < 14) return false;
        // Each byte's high nibble must equal its 1-based position, so byte 0 must be 0x1_ and byte
        // 13 must be 0xE_. A single mismatch rejects the whole frame.
        for (int i = 0; i < 14; i++) if (((frame[i] >> 4) & 0x0F) != i + 1) return false;

        // Digits and DP
        var sb = new StringBuilder();
        bool neg = false;
        for (int d = 0; d < 4; d++)
        {
            // Digit d reads bytes 1+2d and 2+2d, so the four digits span bytes 1..8, and only the
            // low nibbles carry data.
            int lo = frame[1 + 2 * d] & 0x0F;
            int hi = frame[2 + 2 * d] & 0x0F;
            // On digit 0 this bit is the sign; on later digits it puts a decimal point before that
            // digit. For example, the bit set on digit 2 gives "12.34".
            if ((lo & 0x08) != 0)
            {
                if (d == 0) neg = true;
                else sb.Append('.');
            }
            // The low 3 bits of the first nibble and the whole second nibble form the table key.
            // For example, lo = 0xA and hi = 0x3 give (2 << 4) | 3 = 0x23. Keys not in the table
            // become '?', which makes the later parse fail and leaves Value null.
            byte code = (byte)(((lo & 0x07) << 4) | hi);
            sb.Append(Fs9721Seg.TryGetValue(code, out var c) ? c : '?');
        }
        // Trim drops blank digits at both ends. The next loop strips leading zeros only while a
        // digit follows, so "00.5" becomes "0.5" and stops there.
        string txt = sb.ToString().Trim();
        while (txt.Length > 1 && txt[0] == '0' && char.IsDigit(txt[1])) txt = txt.Substring(1);

        var flags = Flags(frame);
        var unit = DecodeUnit(flags);
        var fn = DecodeFunction(flags);

        double? dval = null;
        // Inner blanks are removed only for parsing; DisplayText keeps them.
        var ds = txt.Replace(" ", "");
        // Any 'L' is treated as overload: nothing is parsed and Overload is set. The invariant
        // culture keeps '.' as the decimal separator on every locale.
        if (!ds.Contains('L') && double.TryParse(ds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            dval = v;
        // The sign is applied separately to the value and to the text, so the text gets '-' even
        // when Value stays null.
        if (neg && dval != null) dval = -dval;
        if (neg) txt = "-" + txt;

        // Unit joins the prefix and the base unit, for example "k" + "Ω" gives "kΩ".
        reading = new MeterReading
        {
            RawHex = ToHex(frame), DisplayText = txt, Value = dval, Unit = flags.Prefix + unit,
            Function = fn, Ac = flags.Ac, Dc = flags.Dc, Auto = flags.Auto, Hold = flags.Hold,
            Rel = flags.Rel, LowBatt = flags.LowBatt, Overload = ds.Contains('L'),
        };
        return true;
    }

    readonly record struct FlagBits(bool Ac, bool Dc, bool Auto, bool Hold, bool Rel,
        bool LowBatt, bool Volts, bool Amps, bool Ohm, bool Hz, bool Pct, bool Farads, bool Celsius, bool Diode, string Prefix);

    static FlagBits Flags(byte[] f)
    {
        // Only the low nibble of each flag byte is used; the digit bytes 1..8 are not read here.
        int f0 = f[0] & 0x0F;
        int f9 = f[9] & 0x0F;
        int f10 = f[10] & 0x0F;
        int f11 = f[11] & 0x0F;
        int f12 = f[12] & 0x0F;
        int f13 = f[13] & 0x0F;

        // The first set bit wins in the order u, n, k, m, M, so a frame with both the u and k bits
        // set reports "u". With none set the prefix is empty.
        string pref = (f9 & 8) != 0 ? "u" : (f9 & 4) != 0 ? "n" : (f9 & 2) != 0 ? "k" : (f10 & 8) != 0 ? "m" : (f10 & 2) != 0 ? "M" : "";

        return new FlagBits(
            Ac: (f0 & 8) != 0,        // bit3 AC
            Dc: (f0 & 4) != 0,        // bit2 DC
            Auto: (f0 & 2) != 0,      // bit1 Auto-range
            Hold: (f11 & 1) != 0,
            Rel: (f11 & 2) != 0,
            LowBatt: (f12 & 1) != 0,
            Volts: (f12 & 4) != 0,
            Amps: (f12 & 8) != 0,
            Ohm: (f11 & 4) != 0,
            Hz: (f12 & 2) != 0,
            Pct: (f10 & 4) != 0,
            Farads: (f11 & 8) != 0,
            Celsius: (f13 & 2) != 0,
            Diode: (f9 & 1) != 0,
            Prefix: pref
        );
    }

    /// <summary>
    /// The first set flag in this order picks the unit; with none set the unit is empty.
    /// </summary>
    static string DecodeUnit(FlagBits g) =>
        g.Volts ? "V" : g.Amps ? "A" : g.Ohm ? "Ω" : g.Hz ? "Hz" : g.Pct ? "%" : g.Farads ? "F" : g.Celsius ? "°C" : "";

    static string DecodeFunction(FlagBits g)
    {
        // Diode is checked first, so it wins even when Volts is set. AC versus DC depends only on
        // Ac, so a frame with neither bit set reports VDC or ADC.
        if (g.Diode) return "DIODE";
        if (g.Volts) return g.Ac ? "VAC" : "VDC";
        if (g.Amps) return g.Ac ? "AAC" : "ADC";
        if (g.Ohm) return "OHM";
        if (g.Hz) return "FREQ";
        if (g.Pct) return "DUTY";
        if (g.Farads) return "CAP";
        if (g.Celsius) return "TEMP";
        return "";
    }

    public static string ToHex(byte[] data)
    {
        // Two uppercase hex digits per byte, for example {0x1A, 0x2B} gives "1A2B".
        var sb = new StringBuilder(data.Length * 2);
        foreach (var b in data) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    public static byte[]? FromHex(string hex)
    {
        hex = hex.Trim();
        // Odd-length input returns null, while an empty string yields an empty array.
        if (hex.Length % 2 != 0) return null;
        var bytes = new byte[hex.Length / 2];
        // Any pair that fails to parse returns null for the whole string, with no partial result.
        for (int i = 0; i < bytes.Length; i++)
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out bytes[i])) return null;
        return bytes;
    }
}
