namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Stub terisolasi: konfigurasi modul input servis.
/// </summary>
public sealed class ProgramServisConfig
{
    public string KodeKonter { get; set; } = "";

    /// <summary>
    /// Returns a new default each call, so KodeKonter is always empty.
    /// </summary>
    public static ProgramServisConfig Load() => new();
}
