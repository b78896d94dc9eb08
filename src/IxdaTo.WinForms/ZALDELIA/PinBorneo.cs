namespace ZALDELIA;

/// <summary>Satu pin dengan net, footprint dan nilai ukurnya.</summary>
internal sealed class PinBorneo
{
    public string Pin { get; init; } = "";
    public string Net { get; init; } = "";
    /// <summary>
    /// Unlike Pin and Net, Footprint and Nilai stay writable so they can be filled in later.
    /// </summary>
    public string Footprint { get; set; } = "";
    public string Nilai { get; set; } = "";
}
