namespace IxdaTo.Broker;

/// <summary>
/// Dokumentasi stage HP.
/// </summary>
public sealed class MeasurementDoc
{
    public string Id { get; set; } = "";
    public string InstallId { get; set; } = "";
    public string NotaId { get; set; } = "";
    public string Stage { get; set; } = "PRA_SERVIS";
    public string Caption { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string PhotoBase64 { get; set; } = "";
    public string SnapshotJson { get; set; } = "";

    public static readonly string[] Stages = ["PRA_SERVIS", "ANALISA", "PENGERJAAN", "HASIL"];
}
