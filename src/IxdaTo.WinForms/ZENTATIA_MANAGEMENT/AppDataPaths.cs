namespace ZENTATIA_MANAGEMENT;

/// <summary>/data di samping EXE; lokasi lama di AppData.</summary>
public static class AppDataPaths
{
    /// <summary>
    /// Built from the EXE folder, so data moves with the install.
    /// </summary>
    public static string Root => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

    public static string LegacyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZentaTia", "Measurement");
}
