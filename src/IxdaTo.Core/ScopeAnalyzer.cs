using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdaTo.Core;

/// <summary>A captured waveform: raw ADC samples plus sample rate and scaling parameters.</summary>
public sealed class ScopeFrame
{
    public ushort[] Samples { get; init; } = Array.Empty<ushort>();
    public double SampleRateHz { get; init; }
    /// <summary>ADC resolution in bits.</summary>
    public int Bits { get; init; } = 12;
    /// <summary>ADC reference voltage in volts.</summary>
    public double VrefV { get; init; } = 3.3;
    /// <summary>Signal probe/attenuation factor applied (1.0 = direct measurement).</summary>
    public double Attenuation { get; init; } = 1.0;
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Convert raw ADC value to volts at the probe input.</summary>
    public double SampleToVolts(ushort raw) => raw * (VrefV / ((1 << Bits) - 1)) * Attenuation;
}

/// <summary>Measurement results from scope waveform analysis.</summary>
public sealed class ScopeMeasurements
{
    public double VMin { get; init; }
    public double VMax { get; init; }
    public double Vpp { get; init; }
    public double VAvg { get; init; }
    public double FrequencyHz { get; init; }
    public double DutyPercent { get; init; }
    public double RiseTimeS { get; init; }
    public bool HasValidFreq { get; init; }
}

/// <summary>Frequency/amplitude/duty/rise-time analysis of an ADC waveform.</summary>
public static class ScopeAnalyzer
{
    /// <param name="startIndex">First sample index of the measured window; 0 = whole frame.</param>
    /// <param name="count">Window length in samples; negative = to end of frame.</param>
    public static ScopeMeasurements Measure(ScopeFrame frame, int startIndex = 0, int count = -1)
    {
        var s = frame.Samples;
        // Fewer than 4 samples or a non-positive rate yields all-zero results with HasValidFreq
        // false.
        if (s.Length < 4 || frame.SampleRateHz <= 0) return new ScopeMeasurements();
        if (count < 0 || startIndex + count > s.Length) count = s.Length - startIndex;

        double min = double.MaxValue, max = double.MinValue;
        double sum = 0;
        for (int i = startIndex; i < startIndex + count; i++)
        {
            double v = frame.SampleToVolts(s[i]);
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
        }
        double avg = sum / count;
        double vpp = max - min;
        double mid = (min + max) / 2;

        // Hysteresis is 5% of Vpp, with a floor of 5% of the 2-count voltage so a nearly flat
        // trace still needs a margin to register an edge. For example, 1 V peak-to-peak gives 0.05
        // V each side of mid.
        double hyst = Math.Max(vpp * 0.05, frame.SampleToVolts(2) * 0.05);
        var rising = new List<int>();
        bool above = s[startIndex] > mid;
        int highCount = 0;
        for (int i = startIndex; i < startIndex + count; i++)
        {
            double v = frame.SampleToVolts(s[i]);
            if (v > mid) highCount++;
            if (!above && v > mid + hyst) { rising.Add(i); above = true; }
            else if (above && v < mid - hyst) above = false;
        }

        double freq = 0;
        // Frequency counts whole periods between the first and last rising edge. For example, 5
        // edges spanning 4000 samples at 1 MHz give 4 / 0.004 s = 1000 Hz.
        if (rising.Count >= 2)
        {
            int first = rising[0], last = rising[^1];
            int periods = rising.Count - 1;
            double spanS = (last - first) / frame.SampleRateHz;
            if (spanS > 0) freq = periods / spanS;
        }

        // Duty counts samples strictly above mid, without hysteresis, over the whole window,
        // partial periods included.
        double duty = 100.0 * highCount / count;

        double rise = 0;
        if (rising.Count > 0 && vpp > 0)
        {
            double lo = min + 0.1 * vpp, hi = min + 0.9 * vpp;
            int rs = rising[0];
            // Rise time is searched only within 8 samples either side of the first rising edge,
            // clamped to the window. Slower edges find no 10%/90% pair and report 0.
            int a = Math.Max(rs - 8, startIndex), b = Math.Min(rs + 8, startIndex + count - 1);
            int? tLo = FindCrossing(s, frame, a, b, lo, rising: true);
            int? tHi = FindCrossing(s, frame, a, b, hi, rising: true);
            if (tLo != null && tHi != null && tHi > tLo) rise = (tHi.Value - tLo.Value) / frame.SampleRateHz;
        }

        return new ScopeMeasurements
        {
            VMin = min, VMax = max, Vpp = vpp, VAvg = avg,
            FrequencyHz = freq, DutyPercent = duty, RiseTimeS = rise,
            HasValidFreq = rising.Count >= 2,
        };
    }

    /// <summary>First sample index (&gt; from) where the signal crosses <paramref name="level"/> in the given direction (nearest sample). Returns null if no crossing in [from, to].</summary>
    static int? FindCrossing(ushort[] s, ScopeFrame f, int from, int to, double level, bool rising)
    {
        double prev = f.SampleToVolts(s[from]);
        for (int i = from + 1; i <= to; i++)
        {
            double v = f.SampleToVolts(s[i]);
            // Returns the first sample at or past the level, so timing resolution is one sample
            // period.
            if (rising ? (prev < level && v >= level) : (prev > level && v <= level)) return i;
            prev = v;
        }
        return null;
    }

    /// <summary>For oscilloscope trigger: find first crossing of trigger level (rising/falling).</summary>
    public static int FindTriggerIndex(ScopeFrame frame, double triggerVolts, bool rising, int searchFrom = 0)
    {
        var s = frame.Samples;
        if (s.Length < 2) return -1;
        // The result is the sample after the crossing, or -1 when no crossing is found.
        double prev = frame.SampleToVolts(s[searchFrom]);
        for (int i = searchFrom + 1; i < s.Length; i++)
        {
            double cur = frame.SampleToVolts(s[i]);
            if (rising && prev < triggerVolts && cur >= triggerVolts) return i;
            if (!rising && prev > triggerVolts && cur <= triggerVolts) return i;
            prev = cur;
        }
        return -1;
    }
}
