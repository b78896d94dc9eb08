namespace IxdaTo.Core;

/// <summary>Potret nilai ukur satu perangkat pada satu waktu (dikirim ke Hub sebagai JSON).</summary>
public sealed class MeasurementSnapshot
{
    public string DeviceId { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public Dictionary<string, double> Values { get; set; } = new();
    public string Note { get; set; } = "";
    /// <summary>Nota servis tempat pengukuran ini dilakukan (filter <c>notaId</c> di Hub).</summary>
    public string NotaId { get; set; } = "";

    public double? GetValue(string key) => Values.TryGetValue(key, out var v) ? v : null;
}
