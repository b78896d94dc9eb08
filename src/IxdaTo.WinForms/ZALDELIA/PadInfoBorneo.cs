namespace ZALDELIA;

/// <summary>Keterangan satu pad: footprint, pin, net, IC dan dioda.</summary>
internal sealed class PadInfoBorneo
{
    /// <summary>
    /// Every field defaults to an empty string when not initialised.
    /// </summary>
    public string Footprint { get; init; } = "";
    public string Pin { get; init; } = "";
    public string NetId { get; init; } = "";
    public string Net { get; init; } = "";
    public string Ic { get; init; } = "";
    public string Dioda { get; init; } = "";
}
