/*
 * Reads one string property from a record's JSON payload, returning "" when the payload is blank,
 * fails to parse, lacks the key or holds a non-string value.
 */
using System.Text.Json;

namespace ZENTATIA_MANAGEMENT.ProgramServis;

public static class LocalServisWorkflow
{
    public const string KonfirmasiPending = "PENDING";

    public static string ReadPayloadString(LocalServisRecord rec, string key)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(rec.PayloadJson)) return "";
            using var doc = JsonDocument.Parse(rec.PayloadJson);
            if (!doc.RootElement.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.String)
                return "";
            return el.GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
