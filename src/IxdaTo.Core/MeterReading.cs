namespace IxdaTo.Core;

/// <summary>Satu bacaan multimeter hasil decode frame FS9721 (SANWA CD800a).</summary>
public sealed class MeterReading
{
    public string RawHex { get; init; } = "";
    public string DisplayText { get; init; } = "";
    public double? Value { get; init; }
    public string Unit { get; init; } = "";
    public string Function { get; init; } = "";
    public bool Ac { get; init; }
    public bool Dc { get; init; }
    public bool Auto { get; init; }
    public bool Hold { get; init; }
    public bool Rel { get; init; }
    public bool LowBatt { get; init; }
    public bool Overload { get; init; }
    /// <summary>Waktu bacaan diterima (decoder tidak mengisinya).</summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
}
