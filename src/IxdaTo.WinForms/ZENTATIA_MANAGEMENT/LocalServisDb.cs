namespace ZENTATIA_MANAGEMENT;

/// <summary>Rekaman servis untuk pratinjau.</summary>
public sealed class LocalServisRecord
{
    /// <summary>
    /// Every field starts as an empty string, never null, unless a caller assigns null.
    /// </summary>
    public string CloudDocId { get; set; } = "";
    public string NomerKasus { get; set; } = "";
    public string NoNota { get; set; } = "";
    public string Jenis { get; set; } = "";
    public string Merk { get; set; } = "";
    public string Type { get; set; } = "";
    public string Kerusakan { get; set; } = "";
    public string Status { get; set; } = "";
    public string NamaPelanggan { get; set; } = "";
    public string NamaPemilik { get; set; } = "";
    public string StoreName { get; set; } = "";
    public string TanggalMasuk { get; set; } = "";
    public string SocType { get; set; } = "";
    public string StorageType { get; set; } = "";
    public string StorageBga { get; set; } = "";
    public string UsbType { get; set; } = "";
    public string DisplayPanel { get; set; } = "";
    public string DisplayShape { get; set; } = "";
    public string RamRom { get; set; } = "";
    public string Ram { get; set; } = "";
    public string Rom { get; set; } = "";
    public string Kelengkapan { get; set; } = "";
    public string Kondisi { get; set; } = "";
    /// <summary>Kondisi fisik unit.</summary>
    public string KondisiDevice { get; set; } = "";
    public string PayloadJson { get; set; } = "";
}

/// <summary>
/// Delegasi ke <see cref="MsServisDb"/> untuk baca/cari record MS-*.
/// </summary>
public static class LocalServisDb
{
    /// <summary>Daftar record ringan dari store MS-* (default 300 entri).</summary>
    public static List<LocalServisRecord> ListRecent(int limit = 300)
        => MsServisDb.ListRecent(limit);

    /// <summary>Cari satu record berdasarkan nomer kasus atau no nota.</summary>
    public static LocalServisRecord? FindForCase(string? caseId, string? nota)
        => MsServisDb.FindForCase(caseId, nota);

    /// <summary>
    /// Selalu mengembalikan true; tidak ada yang ditulis.
    /// </summary>
    public static bool TryMergePayloadFields(string? cloudDocId, string caseId, Dictionary<string, string> fields)
        => true;
}
