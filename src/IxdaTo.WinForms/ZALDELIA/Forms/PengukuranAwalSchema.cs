/*
 * Converts initial-measurement readings between a flat string map, the editable FieldValues holder
 * and the PATCH body for consumed items. FromMap reads current key names first, then falls back to
 * older combined keys such as chargingCurrentValue, chargingCurrentMin/Max and
 * powerOnCurrentValue, splitting range text like "540–540 mA" into min and max. ToPartialMap
 * writes non-blank fields back as trimmed text without checking them. TryCollectFromFields
 * validates through TryChargingRange and the parse helpers, then writes numbers plus summary keys,
 * with separate rules for laptops and phones. None of the methods writes static state; FieldValues
 * carries the data from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZALDELIA.Forms;

/// <summary>Nilai Pengukuran Awal untuk payload measurement server.</summary>
internal static class PengukuranAwalSchema
{
    /// <summary>
    /// When any standard current is entered, TryCollectFromFields replaces the typed standard
    /// voltage with this value and requires it through TryChargingRange.
    /// </summary>
    public const string StandardVoltageFixed = "5";

    /// <summary>Tegangan charger laptop spek tetap.</summary>
    public const string LaptopVoltageFixed = "19";

    /// <summary>Baca field dari consumedItem (server) atau map lokal.</summary>
    public static FieldValues FromMap(IReadOnlyDictionary<string, string> map)
    {
        var v = new FieldValues();
        // A null map yields a fresh FieldValues with its defaults ("" everywhere, unit "mA")
        // rather than an exception.
        if (map == null)
            return v;

        // Pick tries its keys in order and takes the first non-blank value, trimmed, so the first
        // name wins when both are present; a missing key gives "" rather than null.
        v.StdVoltage = Pick(map, "stdChargingVoltage", "standardChargingVoltage");
        v.StdCurrent = Pick(map, "stdChargingCurrent", "standardChargingCurrent");
        v.StdCurrentMin = Pick(map, "stdChargingCurrentMin");
        v.StdCurrentMax = Pick(map, "stdChargingCurrentMax");
        v.FastVoltage = Pick(map, "fastChargingVoltage");
        v.FastCurrent = Pick(map, "fastChargingCurrent");
        v.FastCurrentMin = Pick(map, "fastChargingCurrentMin");
        v.FastCurrentMax = Pick(map, "fastChargingCurrentMax");
        // Anything other than A, ampere or amper, including a blank value, comes back as "mA".
        v.ChargingCurrentUnit = NormalizeCurrentUnit(Pick(map, "chargingCurrentUnit"));
        v.ChargingNote = Pick(map, "chargingCurrentNote", "chargingNote", "keteranganCharging");
        // The older mode text decides below whether older single or range currents belong to the
        // standard or the fast slot.
        var legacyVm = Pick(map, "chargingVoltageMode", "chargingVoltageValue");
        var legacyC = Pick(map, "chargingCurrentValue");
        // The older single current is used only when neither new current field is set. It goes to
        // fast when the mode text contains "Fast" in any case, so "Standard charging + Fast
        // charging", a label TryCollectFromFields writes, puts it in FastCurrent.
        if (string.IsNullOrWhiteSpace(v.StdCurrent) && string.IsNullOrWhiteSpace(v.FastCurrent)
            && legacyC.Length > 0)
        {
            if (legacyVm.Contains("Fast", StringComparison.OrdinalIgnoreCase))
                v.FastCurrent = legacyC;
            else
                v.StdCurrent = legacyC;
        }

        // Properties cannot be passed by ref, so min and max go through locals. Only blank ends
        // are filled from the combined text: StdCurrent "500–900 mA" with empty min and max gives
        // "500" and "900".
        var sMin = v.StdCurrentMin;
        var sMax = v.StdCurrentMax;
        FillCurrentRange(ref sMin, ref sMax, v.StdCurrent);
        v.StdCurrentMin = sMin;
        v.StdCurrentMax = sMax;

        var fMin = v.FastCurrentMin;
        var fMax = v.FastCurrentMax;
        FillCurrentRange(ref fMin, ref fMax, v.FastCurrent);
        v.FastCurrentMin = fMin;
        v.FastCurrentMax = fMax;
        // Runs only when both minimums are still blank after splitting. The fast branch here also
        // requires the mode text to lack "Standard", so the combined label sends this range to
        // standard, unlike the single current above. A missing end copies the other: min "300"
        // with no max gives 300 and 300.
        if (string.IsNullOrWhiteSpace(v.StdCurrentMin) && string.IsNullOrWhiteSpace(v.FastCurrentMin))
        {
            var legacyMin = Pick(map, "chargingCurrentMin");
            var legacyMax = Pick(map, "chargingCurrentMax");
            if (legacyMin.Length > 0 || legacyMax.Length > 0)
            {
                if (legacyVm.Contains("Fast", StringComparison.OrdinalIgnoreCase)
                    && !legacyVm.Contains("Standard", StringComparison.OrdinalIgnoreCase))
                {
                    v.FastCurrentMin = legacyMin.Length > 0 ? legacyMin : legacyMax;
                    v.FastCurrentMax = legacyMax.Length > 0 ? legacyMax : legacyMin;
                }
                else
                {
                    v.StdCurrentMin = legacyMin.Length > 0 ? legacyMin : legacyMax;
                    v.StdCurrentMax = legacyMax.Length > 0 ? legacyMax : legacyMin;
                }
            }
        }

        // Normalizing on load makes older spellings read back in the form the picker uses, e.g.
        // "QC9008" becomes "QS 9008".
        v.DeteksiPc = NormalizeDeteksiPc(Pick(map, "deteksiPc"));
        v.DeteksiNote = Pick(map, "deteksiPcNote");
        v.OadVbat = Pick(map, "oadVbat");
        v.OadBatId = Pick(map, "oadBatId");
        v.OadBatTemp = Pick(map, "oadBatTemp");
        v.OadGnd = Pick(map, "oadGnd");
        v.PsuVoltage = Pick(map, "psuVoltage");
        v.PsuCurrent = Pick(map, "psuCurrent");
        v.PsuNote = Pick(map, "psuNote");
        v.PowerOn4V = Pick(map, "powerOnCurrent4V");
        v.PowerOn42V = Pick(map, "powerOnCurrent42V");
        v.LaptopPowerOn19V = Pick(map, "laptopPowerOn19V");
        v.LaptopPowerOnExtra = Pick(map, "laptopPowerOnExtra");
        // The older power-on value goes to the 4,2 V slot when powerOnVcell contains "4,2" or
        // "4.2", otherwise to the 4 V slot, and in both cases only when that slot is still empty.
        var legacyVcell = Pick(map, "powerOnVcell");
        var legacyPower = Pick(map, "powerOnCurrentValue");
        if (legacyPower.Length > 0)
        {
            if (legacyVcell.Contains("4,2") || legacyVcell.Contains("4.2"))
            {
                if (v.PowerOn42V.Length == 0)
                    v.PowerOn42V = legacyPower;
            }
            else if (v.PowerOn4V.Length == 0)
            {
                v.PowerOn4V = legacyPower;
            }
        }

        return v;
    }

    /// <summary>Payload parsial PATCH consumed-items (hanya field non-kosong).</summary>
    public static Dictionary<string, object> ToPartialMap(FieldValues v, string videoRestartPath)
    {
        // Keys compare case-insensitively. Values stay trimmed text, not the doubles
        // TryCollectFromFields writes, and nothing here is validated.
        var m = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (v == null)
            return m;

        Put(m, "stdChargingVoltage", v.StdVoltage);
        Put(m, "stdChargingCurrent", v.StdCurrent);
        Put(m, "stdChargingCurrentMin", v.StdCurrentMin);
        Put(m, "stdChargingCurrentMax", v.StdCurrentMax);
        Put(m, "fastChargingVoltage", v.FastVoltage);
        Put(m, "fastChargingCurrent", v.FastCurrent);
        Put(m, "fastChargingCurrentMin", v.FastCurrentMin);
        Put(m, "fastChargingCurrentMax", v.FastCurrentMax);
        Put(m, "chargingCurrentUnit", v.ChargingCurrentUnit);
        Put(m, "chargingCurrentNote", v.ChargingNote);
        Put(m, "deteksiPc", v.DeteksiPc);
        Put(m, "deteksiPcNote", v.DeteksiNote);
        Put(m, "oadVbat", v.OadVbat);
        Put(m, "oadBatId", v.OadBatId);
        Put(m, "oadBatTemp", v.OadBatTemp);
        Put(m, "oadGnd", v.OadGnd);
        Put(m, "psuVoltage", v.PsuVoltage);
        Put(m, "psuCurrent", v.PsuCurrent);
        Put(m, "psuNote", v.PsuNote);
        Put(m, "powerOnCurrent4V", v.PowerOn4V);
        Put(m, "powerOnCurrent42V", v.PowerOn42V);
        Put(m, "laptopPowerOn19V", v.LaptopPowerOn19V);
        Put(m, "laptopPowerOnExtra", v.LaptopPowerOnExtra);
        // The path is stored under videoRestartLocal whenever it is non-blank;
        // TryCollectFromFields uses videoArusRestart and also checks the kerusakan text.
        Put(m, "videoRestartLocal", videoRestartPath);
        // The metadata dictionary itself is placed in the map, not a copy, and only when it holds
        // at least one entry.
        if (v.UsbAnalyzerMeta != null && v.UsbAnalyzerMeta.Count > 0)
            m["usbAnalyzer"] = v.UsbAnalyzerMeta;

        return m;
    }

    public static string NormalizeDeteksiPc(string raw)
    {
        // Null becomes "" and surrounding spaces are removed; text that matches no rule below is
        // returned trimmed as it is.
        var s = (raw ?? "").Trim();
        if (s.Length == 0)
            return s;
        // Exact matches, ignoring case, are mapped to a single label; "QC9008 " still matches
        // because of the trim above.
        if (s.Equals("QC9008", StringComparison.OrdinalIgnoreCase)
            || s.Equals("QC 9008", StringComparison.OrdinalIgnoreCase)
            || s.Equals("QHSUSB_DLOAD", StringComparison.OrdinalIgnoreCase))
            return "QS 9008";
        // "Spreadtrum" is matched anywhere in the text, while SPD and SPD UART must match the
        // whole value.
        if (s.Contains("Spreadtrum", StringComparison.OrdinalIgnoreCase)
            || s.Equals("SPD", StringComparison.OrdinalIgnoreCase)
            || s.Equals("SPD UART", StringComparison.OrdinalIgnoreCase))
            return "SPD PORT";
        if (s.Equals("DFU Mode", StringComparison.OrdinalIgnoreCase))
            return "DFU MODE";
        if (s.Equals("Recovery Mode", StringComparison.OrdinalIgnoreCase))
            return "RECOVERY MODE";
        return s;
    }

    /// <summary>Validasi + bangun body PATCH consumed-items (charging, DETEKSI PC, OAD, PSU, arus power on).</summary>
    public static bool TryCollectFromFields(
        FieldValues v,
        string kerusakan,
        string videoRestartPath,
        out Dictionary<string, object> map,
        out string error,
        bool isLaptop = false)
    {
        // Every failure return below happens before any key is written, so a false result always
        // leaves map empty and error set.
        map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        error = null;

        // In the laptop branch the standard slot means the 19 V charger. DETEKSI PC, OAD and the 4
        // V / 4,2 V power-on fields are neither required nor written.
        if (isLaptop)
        {
            // If any standard current is typed, the voltage is forced to 19. Otherwise the typed
            // StdVoltage is passed on, so a voltage with no currents still fails with the
            // "Lengkapi" error instead of being skipped.
            var laptopVolt = HasAnyCurrent(v.StdCurrentMin, v.StdCurrentMax, v.StdCurrent)
                ? LaptopVoltageFixed
                : (v.StdVoltage ?? "");
            // A false result with a null error means the slot was left fully blank and is skipped;
            // a non-null error stops the method.
            var stdOk = TryChargingRange(
                laptopVolt,
                v.StdCurrentMin,
                v.StdCurrentMax,
                v.StdCurrent,
                "Arus charging (19 V)",
                LaptopVoltageFixed,
                out var stdVolt,
                out var stdMin,
                out var stdMax,
                out error);
            if (error != null)
                return false;

            // The other laptop voltage has no required value, and unlike the phone branch it is
            // not held to 9–15 V.
            var fastOk = TryChargingRange(
                v.FastVoltage,
                v.FastCurrentMin,
                v.FastCurrentMax,
                v.FastCurrent,
                "Arus charging (tegangan lain)",
                null,
                out var fastVolt,
                out var fastMin,
                out var fastMax,
                out error);
            if (error != null)
                return false;

            // At least one slot must be complete; a current of 0 is accepted.
            if (!stdOk && !fastOk)
            {
                error = "Isi arus charging (tegangan 19 V, arus min, dan arus max). Arus boleh 0.";
                return false;
            }

            var unitLap = NormalizeCurrentUnit(v.ChargingCurrentUnit);
            if (stdOk)
            {
                map["stdChargingVoltage"] = stdVolt;
                map["stdChargingCurrentMin"] = stdMin;
                map["stdChargingCurrentMax"] = stdMax;
                // The single-current key receives the range maximum, e.g. min 0.5 and max 1.2 give
                // stdChargingCurrent 1.2.
                map["stdChargingCurrent"] = stdMax;
            }

            if (fastOk)
            {
                map["fastChargingVoltage"] = fastVolt;
                map["fastChargingCurrentMin"] = fastMin;
                map["fastChargingCurrentMax"] = fastMax;
                map["fastChargingCurrent"] = fastMax;
            }

            // The summary keys take the standard slot whenever it is present and the fast slot
            // otherwise. FromMap reads these same keys back as its fallbacks.
            var voltMode = stdOk && fastOk ? "19 V + tegangan lain" : (stdOk ? "19 V" : "Tegangan lain");
            var activeMin = stdOk ? stdMin : fastMin;
            var activeMax = stdOk ? stdMax : fastMax;
            var activeVolt = stdOk ? stdVolt : fastVolt;
            map["chargingVoltageMode"] = voltMode;
            map["chargingVoltageValue"] = activeVolt;
            map["chargingVoltageUnit"] = "V";
            map["chargingCurrentValue"] = activeMax;
            map["chargingCurrentMin"] = activeMin;
            map["chargingCurrentMax"] = activeMax;
            map["chargingCurrentUnit"] = unitLap;
            map["chargingCurrentNote"] = (v.ChargingNote ?? "").Trim();

            // The laptop power-on value is written as trimmed text, without parsing. It is also
            // copied into powerOnCurrentValue, with vcell "19 V" and unit A.
            if (!string.IsNullOrWhiteSpace(v.LaptopPowerOn19V))
            {
                map["laptopPowerOn19V"] = v.LaptopPowerOn19V.Trim();
                map["powerOnCurrentValue"] = v.LaptopPowerOn19V.Trim();
                map["powerOnVcell"] = "19 V";
                map["powerOnCurrentUnit"] = "A";
            }

            if (!string.IsNullOrWhiteSpace(v.LaptopPowerOnExtra))
                map["laptopPowerOnExtra"] = v.LaptopPowerOnExtra.Trim();

            if (!string.IsNullOrWhiteSpace(v.PsuVoltage))
                map["psuVoltage"] = v.PsuVoltage.Trim();
            if (!string.IsNullOrWhiteSpace(v.PsuCurrent))
                map["psuCurrent"] = v.PsuCurrent.Trim();
            if (!string.IsNullOrWhiteSpace(v.PsuNote))
                map["psuNote"] = v.PsuNote.Trim();

            // The restart video path is attached only when KerusakanHardcode.HasRestartText
            // accepts the damage text and the path is not blank.
            if (KerusakanHardcode.HasRestartText(kerusakan)
                && !string.IsNullOrWhiteSpace(videoRestartPath))
                map["videoArusRestart"] = videoRestartPath;

            // "o" on a UTC DateTime gives the ISO 8601 round-trip form ending in Z.
            map["updatedAt"] = DateTime.UtcNow.ToString("o");
            return true;
        }

        // The phone branch follows the same rule with 5 V: entering any standard current forces
        // the voltage to StandardVoltageFixed.
        var stdVoltText = HasAnyCurrent(v.StdCurrentMin, v.StdCurrentMax, v.StdCurrent)
            ? StandardVoltageFixed
            : (v.StdVoltage ?? "");
        var hasStd = TryChargingRange(
            stdVoltText,
            v.StdCurrentMin,
            v.StdCurrentMax,
            v.StdCurrent,
            "Standard charging",
            StandardVoltageFixed,
            out var stdVoltage,
            out var stdMinI,
            out var stdMaxI,
            out error);
        if (error != null)
            return false;

        var hasFast = TryChargingRange(
            v.FastVoltage,
            v.FastCurrentMin,
            v.FastCurrentMax,
            v.FastCurrent,
            "Fast charging",
            null,
            out var fastVoltage,
            out var fastMinI,
            out var fastMaxI,
            out error);
        if (error != null)
            return false;
        // The fast voltage must be a whole number of volts from 9 to 15 within 0.01; 9.005 passes
        // and 12.5 fails.
        if (hasFast && !IsAllowedFastVoltage(fastVoltage))
        {
            error = "Fast charging: pilih tegangan 9 V sampai 15 V.";
            return false;
        }

        if (!hasStd && !hasFast)
        {
            error = "Isi Standard charging atau Fast charging (tegangan V dan arus charging).";
            return false;
        }

        // DETEKSI PC is required for phones and is checked after charging, so charging errors are
        // reported first.
        var deteksiPc = NormalizeDeteksiPc(v.DeteksiPc);
        if (string.IsNullOrWhiteSpace(deteksiPc))
        {
            error = "Pilih hasil DETEKSI PC (mengikuti nota: iPhone / MediaTek / Qualcomm / dst).";
            return false;
        }

        // Power-on currents are optional and blank ones are skipped, but a filled value must parse
        // as strictly positive; 0 fails here, while charging currents accept 0.
        var hasPower4 = TryCurrentOnly(v.PowerOn4V, "4 V", out var i4, out error);
        if (error != null)
            return false;
        var hasPower42 = TryCurrentOnly(v.PowerOn42V, "4,2 V", out var i42, out error);
        if (error != null)
            return false;

        var unit = NormalizeCurrentUnit(v.ChargingCurrentUnit);
        if (hasStd)
        {
            map["stdChargingVoltage"] = stdVoltage;
            map["stdChargingCurrentMin"] = stdMinI;
            map["stdChargingCurrentMax"] = stdMaxI;
            map["stdChargingCurrent"] = stdMaxI;
        }

        if (hasFast)
        {
            map["fastChargingVoltage"] = fastVoltage;
            map["fastChargingCurrentMin"] = fastMinI;
            map["fastChargingCurrentMax"] = fastMaxI;
            map["fastChargingCurrent"] = fastMaxI;
        }

        var chargingModeLabel = hasStd && hasFast
            ? "Standard charging + Fast charging"
            : (hasStd ? "Standard charging" : "Fast charging");
        var displayMin = hasStd ? stdMinI : fastMinI;
        var displayMax = hasStd ? stdMaxI : fastMaxI;
        var displayVoltage = hasStd ? stdVoltage : fastVoltage;
        map["chargingVoltageMode"] = chargingModeLabel;
        map["chargingVoltageValue"] = displayVoltage;
        map["chargingVoltageUnit"] = "V";
        map["chargingCurrentValue"] = displayMax;
        map["chargingCurrentMin"] = displayMin;
        map["chargingCurrentMax"] = displayMax;
        map["chargingCurrentUnit"] = unit;
        map["chargingCurrentNote"] = (v.ChargingNote ?? "").Trim();
        map["deteksiPc"] = deteksiPc;
        map["deteksiPcNote"] = v.DeteksiNote ?? "";

        if (!string.IsNullOrWhiteSpace(v.OadVbat))
            map["oadVbat"] = v.OadVbat.Trim();
        if (!string.IsNullOrWhiteSpace(v.OadBatId))
            map["oadBatId"] = v.OadBatId.Trim();
        if (!string.IsNullOrWhiteSpace(v.OadBatTemp))
            map["oadBatTemp"] = v.OadBatTemp.Trim();
        if (!string.IsNullOrWhiteSpace(v.OadGnd))
            map["oadGnd"] = v.OadGnd.Trim();
        if (!string.IsNullOrWhiteSpace(v.PsuVoltage))
            map["psuVoltage"] = v.PsuVoltage.Trim();
        if (!string.IsNullOrWhiteSpace(v.PsuCurrent))
            map["psuCurrent"] = v.PsuCurrent.Trim();
        if (!string.IsNullOrWhiteSpace(v.PsuNote))
            map["psuNote"] = v.PsuNote.Trim();

        // The BMS note and unit are written only when at least one power-on current was given.
        if (hasPower4 || hasPower42)
        {
            map["powerOnBms"] = "Ada";
            map["powerOnCurrentUnit"] = "A";
            map["powerOnCurrentNote"] =
                "Memakai BMS; meliputi VCELL, BAT ID, BAT TEMP, dan GND.";
            if (hasPower4)
            {
                map["powerOnCurrent4V"] = i4;
                map["powerOnVcell"] = "4 V";
                map["powerOnCurrentValue"] = i4;
            }

            // When both values exist, powerOnVcell and powerOnCurrentValue describe 4 V, and the
            // 4,2 V reading appears only under its own key.
            if (hasPower42)
            {
                map["powerOnCurrent42V"] = i42;
                if (!hasPower4)
                {
                    map["powerOnVcell"] = "4,2 V";
                    map["powerOnCurrentValue"] = i42;
                }
            }

            // powerOnCurrentValue is always present here, because one of the two blocks above set
            // it whenever this branch runs.
            map["activeCurrentValue"] = map["powerOnCurrentValue"];
            map["activeCurrentUnit"] = "A";
            map["activeCurrentNote"] = map["powerOnCurrentNote"];
        }

        KerusakanHardcode.HasNoSinyalText(kerusakan);
        if (KerusakanHardcode.HasRestartText(kerusakan)
            && !string.IsNullOrWhiteSpace(videoRestartPath))
            map["videoArusRestart"] = videoRestartPath;

        map["updatedAt"] = DateTime.UtcNow.ToString("o");
        return true;
    }

    /// <summary>Validasi tegangan + rentang arus (boleh min = max; minimal arus min/max boleh 0).</summary>
    private static bool TryChargingRange(
        string voltText,
        string minText,
        string maxText,
        string legacyCurrent,
        string label,
        string requireVoltage,
        out double volt,
        out double minI,
        out double maxI,
        out string error)
    {
        // All outputs are zeroed first, so callers see 0 for volt, min and max on every false
        // return.
        volt = 0;
        minI = 0;
        maxI = 0;
        error = null;

        var minT = (minText ?? "").Trim();
        var maxT = (maxText ?? "").Trim();
        // Only when neither min nor max was typed is the combined current split, e.g. "540–540 mA"
        // gives "540" and "540".
        if (minT.Length == 0 && maxT.Length == 0)
            SplitCurrentRange(legacyCurrent, out minT, out maxT);

        var voltOk = !string.IsNullOrWhiteSpace(voltText);
        var minOk = minT.Length > 0;
        var maxOk = maxT.Length > 0;
        // A fully blank slot returns false with a null error, and callers use that to tell "not
        // used" apart from "invalid".
        if (!voltOk && !minOk && !maxOk)
            return false;

        // A partly filled slot is an error; all three values are needed.
        if (!voltOk || !minOk || !maxOk)
        {
            error = $"Lengkapi {label}: tegangan charger (V), arus min, dan arus max.";
            return false;
        }

        // The voltage must be strictly positive, and a comma decimal works: "4,5" parses as 4.5.
        if (!ParsePos(voltText, out volt))
        {
            error = $"{label}: tegangan charger harus angka (V).";
            return false;
        }

        // The entered voltage must be within 0.01 of the required value: "5.005" passes for 5 and
        // "5.1" fails.
        if (requireVoltage != null)
        {
            if (!ParsePos(requireVoltage, out var req) || Math.Abs(volt - req) > 0.01)
            {
                error = $"{label}: tegangan harus {requireVoltage} V.";
                return false;
            }
        }

        // Currents may be 0, and min may equal max but not exceed it.
        if (!ParseNonNegative(minT, out minI))
        {
            error = $"{label}: arus min harus angka, boleh 0.";
            return false;
        }

        if (!ParseNonNegative(maxT, out maxI))
        {
            error = $"{label}: arus max harus angka, boleh 0.";
            return false;
        }

        if (minI > maxI)
        {
            error = $"{label}: arus min tidak boleh lebih besar dari arus max.";
            return false;
        }

        return true;
    }

    public static string NormalizeCurrentUnit(string raw)
    {
        // Only three spellings map to "A"; anything else, including null, blank or "amps", becomes
        // "mA".
        var u = (raw ?? "").Trim();
        if (u.Equals("A", StringComparison.OrdinalIgnoreCase)
            || u.Equals("ampere", StringComparison.OrdinalIgnoreCase)
            || u.Equals("amper", StringComparison.OrdinalIgnoreCase))
            return "A";
        return "mA";
    }

    /// <summary>True jika ada minimal satu pasangan (tegangan + arus min/max) Standard atau Fast.</summary>
    public static bool HasChargingCurrent(FieldValues v)
    {
        // Only the presence of text is checked, and nothing is parsed. The raw StdVoltage is used
        // rather than the forced 5 or 19, so currents with a blank voltage count as absent here
        // even though TryCollectFromFields accepts them.
        if (v == null)
            return false;
        return HasCurrentPair(v.StdVoltage, v.StdCurrentMin, v.StdCurrentMax, v.StdCurrent)
               || HasCurrentPair(v.FastVoltage, v.FastCurrentMin, v.FastCurrentMax, v.FastCurrent);
    }

    /// <summary>Siap untuk konfirmasi: arus charging dan DETEKSI PC sudah terisi.</summary>
    public static bool IsReadyForKonfirmasi(FieldValues v)
    {
        if (!HasChargingCurrent(v))
            return false;
        // v cannot be null at this point because HasChargingCurrent returns false for null.
        return !string.IsNullOrWhiteSpace(NormalizeDeteksiPc(v?.DeteksiPc));
    }

    public static bool IsReadyForKonfirmasiLaptop(FieldValues v)
    {
        // Laptops need only a charging current; DETEKSI PC is not checked.
        return HasChargingCurrent(v);
    }

    public static bool HasCurrentPair(string voltage, string min, string max, string legacy)
    {
        // A voltage is required. Then either both min and max must be filled or the combined
        // current must be set; a min on its own does not count.
        if (string.IsNullOrWhiteSpace(voltage))
            return false;
        if (!string.IsNullOrWhiteSpace(min) && !string.IsNullOrWhiteSpace(max))
            return true;
        return !string.IsNullOrWhiteSpace(legacy);
    }

    public static string FormatCurrentRange(string min, string max, string unit)
    {
        var u = NormalizeCurrentUnit(unit);
        var lo = (min ?? "").Trim();
        var hi = (max ?? "").Trim();
        // A missing end copies the other. Ends with equal text collapse, so ("500","500","ma")
        // gives "500 mA" and ("300","900","A") gives "300–900 A". The en dash lets
        // SplitCurrentRange split the result again. Equality is textual, so "0.5" and "0,5" are
        // shown as a range.
        if (lo.Length == 0 && hi.Length == 0)
            return "";
        if (lo.Length == 0)
            lo = hi;
        if (hi.Length == 0)
            hi = lo;
        if (string.Equals(lo, hi, StringComparison.OrdinalIgnoreCase))
            return lo + " " + u;
        return lo + "–" + hi + " " + u;
    }

    public static double ConvertCurrent(double value, string fromUnit, string toUnit)
    {
        // Both units are normalized first, so unknown text counts as mA: 1500 with "mA" to "A"
        // gives 1.5, and 2 with "ampere" to "mA" gives 2000.
        var from = NormalizeCurrentUnit(fromUnit);
        var to = NormalizeCurrentUnit(toUnit);
        if (from == to)
            return value;
        if (from == "mA" && to == "A")
            return value / 1000.0;
        if (from == "A" && to == "mA")
            return value * 1000.0;
        return value;
    }

    public static string FormatCurrentNumber(double value, string unit)
    {
        // Amperes keep up to three decimals with a comma: 1.5 gives "1,5" and 0.12345 gives
        // "0,123".
        if (NormalizeCurrentUnit(unit) == "A")
            return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
        // Milliampere values within 0.0001 of a whole number print as integers, so 500.00005 gives
        // "500", while 500.5 gives "500,5".
        if (Math.Abs(value - Math.Round(value)) < 0.0001)
            return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    private static bool HasAnyCurrent(string min, string max, string legacy)
    {
        // Any single non-blank value counts, and it decides whether TryCollectFromFields forces
        // the slot voltage.
        return !string.IsNullOrWhiteSpace(min)
               || !string.IsNullOrWhiteSpace(max)
               || !string.IsNullOrWhiteSpace(legacy);
    }

    private static void FillCurrentRange(ref string min, ref string max, string legacy)
    {
        // Nothing changes when both ends are set. Otherwise only blank ends are filled from the
        // split, and a blank combined value leaves them "".
        if (!string.IsNullOrWhiteSpace(min) && !string.IsNullOrWhiteSpace(max))
            return;
        SplitCurrentRange(legacy, out var l, out var h);
        if (string.IsNullOrWhiteSpace(min))
            min = l;
        if (string.IsNullOrWhiteSpace(max))
            max = h;
    }

    /// <summary>Legacy "540–540 mA" → min/max.</summary>
    private static void SplitCurrentRange(string raw, out string min, out string max)
    {
        min = "";
        max = "";
        var s = (raw ?? "").Trim();
        if (s.Length == 0)
            return;
        // The text is split on hyphen, en dash or em dash with empty pieces dropped, and only the
        // first two pieces are used: "1-2-3" gives "1" and "2".
        var dash = s.Split(new[]
        {
            '-',
            '–',
            '—'
        }, StringSplitOptions.RemoveEmptyEntries);
        if (dash.Length >= 2)
        {
            min = StripCurrentUnit(dash[0]);
            max = StripCurrentUnit(dash[1]);
        }
        else
        {
            // A single value without a dash becomes both min and max: "750 mA" gives "750" and
            // "750".
            min = StripCurrentUnit(s);
            max = min;
        }
    }

    private static string StripCurrentUnit(string raw)
    {
        var t = (raw ?? "").Trim();
        // "mA" is checked before "A" because "mA" also ends in "A".
        var num = t.EndsWith("mA", StringComparison.OrdinalIgnoreCase) ? t.Substring(0, t.Length - 2).Trim()
            : t.EndsWith("A", StringComparison.OrdinalIgnoreCase) ? t.Substring(0, t.Length - 1).Trim()
            : t;
        // The suffix is removed only if what remains parses as a non-negative number; otherwise
        // the trimmed input comes back, so "540 mA" gives "540" while "abc A" stays "abc A".
        return ParseNonNegative(num, out _) ? num : t;
    }

    /// <summary>
    /// Lists whole volts 9 through 15, the same range IsAllowedFastVoltage accepts.
    /// </summary>
    public static readonly string[] FastVoltageOptions =
    {
        "9", "10", "11", "12", "13", "14", "15"
    };

    public static bool IsAllowedFastVoltage(double volt)
    {
        var rounded = Math.Round(volt);
        if (Math.Abs(volt - rounded) > 0.01)
            return false;
        var iv = (int)rounded;
        return iv >= 9 && iv <= 15;
    }

    private static bool TryCurrentOnly(string arusText, string label, out double arus, out string error)
    {
        arus = 0;
        error = null;
        // A blank value means "not given" and yields false with a null error. Unparsable or
        // non-positive text yields false with an error message.
        if (string.IsNullOrWhiteSpace(arusText))
            return false;
        if (ParsePos(arusText, out arus))
            return true;
        error = $"Arus {label} harus angka (Ampere).";
        return false;
    }

    private static bool ParsePos(string raw, out double value)
    {
        value = 0;
        // Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5" both give
        // 1.5. The value must be strictly greater than 0.
        var t = (raw ?? "").Trim().Replace(',', '.');
        if (t.Length == 0)
            return false;
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    private static bool ParseNonNegative(string raw, out double value)
    {
        value = 0;
        // The same parsing as ParsePos, but 0 is accepted.
        var t = (raw ?? "").Trim().Replace(',', '.');
        if (t.Length == 0)
            return false;
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    private static string Pick(IReadOnlyDictionary<string, string> map, params string[] keys)
    {
        foreach (var k in keys)
        {
            // Lookup uses the comparer of the dictionary passed in, so case sensitivity depends on
            // the caller. A blank value is skipped, letting a later key supply the field.
            if (map.TryGetValue(k, out var s) && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }

        return "";
    }

    private static void Put(Dictionary<string, object> m, string key, string val)
    {
        // Blank values are left out, so existing server values are not overwritten by empties;
        // other values are stored trimmed.
        if (!string.IsNullOrWhiteSpace(val))
            m[key] = val.Trim();
    }

    /// <summary>
    /// Holds the raw form text for every measurement field. Each string defaults to "", except
    /// ChargingCurrentUnit, which defaults to "mA", and UsbAnalyzerMeta, which is null until set.
    /// </summary>
    public sealed class FieldValues
    {
        public string StdVoltage { get; set; } = "";
        public string StdCurrent { get; set; } = "";
        public string StdCurrentMin { get; set; } = "";
        public string StdCurrentMax { get; set; } = "";
        public string FastVoltage { get; set; } = "";
        public string FastCurrent { get; set; } = "";
        public string FastCurrentMin { get; set; } = "";
        public string FastCurrentMax { get; set; } = "";
        public string ChargingCurrentUnit { get; set; } = "mA";
        public string ChargingNote { get; set; } = "";
        public string DeteksiPc { get; set; } = "";
        public string DeteksiNote { get; set; } = "";
        public string OadVbat { get; set; } = "";
        public string OadBatId { get; set; } = "";
        public string OadBatTemp { get; set; } = "";
        public string OadGnd { get; set; } = "";
        public string PsuVoltage { get; set; } = "";
        public string PsuCurrent { get; set; } = "";
        public string PsuNote { get; set; } = "";
        public string PowerOn4V { get; set; } = "";
        public string PowerOn42V { get; set; } = "";
        public string LaptopPowerOn19V { get; set; } = "";
        public string LaptopPowerOnExtra { get; set; } = "";

        /// <summary>Metadata dari USB Analyzer.</summary>
        public Dictionary<string, object> UsbAnalyzerMeta { get; set; }

        public void CopyFrom(FieldValues other)
        {
            // A null source leaves the current values unchanged.
            if (other == null)
                return;
            StdVoltage = other.StdVoltage;
            StdCurrent = other.StdCurrent;
            StdCurrentMin = other.StdCurrentMin;
            StdCurrentMax = other.StdCurrentMax;
            FastVoltage = other.FastVoltage;
            FastCurrent = other.FastCurrent;
            FastCurrentMin = other.FastCurrentMin;
            FastCurrentMax = other.FastCurrentMax;
            ChargingCurrentUnit = other.ChargingCurrentUnit;
            ChargingNote = other.ChargingNote;
            DeteksiPc = other.DeteksiPc;
            DeteksiNote = other.DeteksiNote;
            OadVbat = other.OadVbat;
            OadBatId = other.OadBatId;
            OadBatTemp = other.OadBatTemp;
            OadGnd = other.OadGnd;
            PsuVoltage = other.PsuVoltage;
            PsuCurrent = other.PsuCurrent;
            PsuNote = other.PsuNote;
            PowerOn4V = other.PowerOn4V;
            PowerOn42V = other.PowerOn42V;
            LaptopPowerOn19V = other.LaptopPowerOn19V;
            LaptopPowerOnExtra = other.LaptopPowerOnExtra;
            // The metadata gets a new case-insensitive dictionary, so adding or removing keys on
            // one copy does not affect the other, though the value objects inside are shared.
            UsbAnalyzerMeta = other.UsbAnalyzerMeta == null
                ? null
                : new Dictionary<string, object>(other.UsbAnalyzerMeta, StringComparer.OrdinalIgnoreCase);
        }
    }
}
