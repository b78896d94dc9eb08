/*
 * Uploads locally kept board-normal reference records to a Firestore collection through its REST
 * API and pulls the verified ones back. Both public methods first get a bearer token through
 * TokenAsync, which needs an AMS login, and they share one static HttpClient. Upload posts each
 * unverified row as a document whose ID is the record ID, with every field written as a Firestore
 * string value via S. Download runs a structured query on the status field, rebuilds the records
 * and keeps only those whose signature check passes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>
/// Sinkronisasi referensi normal board ke hub Firestore<br/>
/// (koleksi <c>ams_board_normal</c>).<br/>
///<br/>
/// - Upload memakai ID catatan sebagai ID dokumen; dokumen yang sudah ada<br/>
///   (HTTP 409) dihitung sebagai "sudah ada", bukan gagal.<br/>
/// - Status baru selalu <c>pending</c>.<br/>
/// - Unduhan hanya mengambil dokumen berstatus <c>verified</c>.
/// </summary>
public static class BoardNormalSync
{
    /// <summary>
    /// One client is reused for every request, and its 30-second timeout applies to each SendAsync
    /// call on its own.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    const string ProjectId = "your-firebase-project-id";
    /// <summary>
    /// This is the documents root of the project's "(default)" database; collection paths and the
    /// ":runQuery" action are appended to it.
    /// </summary>
    static string DocsUrl =>
        $"https://firestore.googleapis.com/v1/projects/{ProjectId}/databases/(default)/documents";

    /// <summary>
    /// Kirim catatan yang belum diverifikasi ke hub sebagai dokumen pending.<br/>
    /// Kegagalan per catatan dihitung, tidak menghentikan proses.
    /// </summary>
    public static async Task<(int sent, int exists, int failed, string error)> UploadPendingAsync(
        IEnumerable<BoardNormalRecord> rows, CancellationToken ct = default)
    {
        // The token is fetched once, before the loop, so a missing login throws before any request
        // is sent or counted.
        var token = await TokenAsync(ct);
        int sent = 0, exists = 0, failed = 0; string lastErr = "";
        foreach (var d in rows)
        {
            // Rows in any other state are skipped silently and appear in none of the returned
            // counts.
            if (BoardNormalDb.StatusOf(d) != "Belum diverifikasi") continue;
            // This writes back to the caller's record, so an empty ISO date is filled in on the
            // object itself, in round-trip "o" format.
            if (d.TanggalIso.Length == 0) d.TanggalIso = d.Tanggal.ToString("o");
            var body = new
            {
                fields = new Dictionary<string, object?>
                {
                    ["id"] = S(d.Id),
                    ["model"] = S(d.Model.Trim()),
                    ["boardRev"] = S(d.BoardRev.Trim()),
                    ["net"] = S(d.Net.Trim().ToUpperInvariant()),
                    ["titikUkur"] = S(d.TitikUkur.Trim()),
                    ["mode"] = S(d.Mode),
                    ["nilaiBase"] = S(BoardNormalCanonical.NumberText(d.NilaiBase)),
                    ["nilaiTampil"] = S(d.NilaiTampil),
                    ["probe"] = S(d.Probe),
                    ["catatan"] = S(d.Catatan),
                    ["teknisi"] = S(d.Teknisi),
                    ["tanggal"] = S(d.TanggalIso),
                    // status baru selalu pending
                    ["status"] = S("pending"),
                    ["canonicalVersion"] = S("BN1"),
                    ["submittedByUid"] = S(AmsAccount.Uid),
                    ["submittedByEmail"] = S(AmsAccount.Email),
                    ["submittedAt"] = S(DateTimeOffset.Now.ToString("o")),
                }
            };
            // Sending documentId makes Firestore create the document under that exact ID instead
            // of generating one, which is what lets a repeat upload surface as 409.
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{DocsUrl}/ams_board_normal?documentId={Uri.EscapeDataString(d.Id)}");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            try
            {
                using var res = await Http.SendAsync(req, ct);
                if (res.IsSuccessStatusCode) { sent++; continue; }
                if (res.StatusCode == HttpStatusCode.Conflict) { exists++; continue; } // dokumen sudah ada
                // Only the last error text is kept: with three failures, failed is 3 and lastErr
                // describes the third.
                failed++; lastErr = $"HTTP {(int)res.StatusCode}";
            }
            catch (Exception ex) { failed++; lastErr = ex.Message; }
        }
        return (sent, exists, failed, lastErr);
    }

    /// <summary>Tarik semua dokumen verified dari hub untuk lookup/banding.</summary>
    public static async Task<(List<BoardNormalRecord> items, int skipped)> FetchVerifiedAsync(
        CancellationToken ct = default)
    {
        var token = await TokenAsync(ct);
        // Filter status == verified
        var q = new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = "ams_board_normal" } },
                where = new
                {
                    // A single EQUAL filter on the status string; documents with any other status
                    // never come back.
                    fieldFilter = new
                    {
                        field = new { fieldPath = "status" },
                        op = "EQUAL",
                        value = new { stringValue = "verified" },
                    },
                },
            }
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, DocsUrl + ":runQuery");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(q), Encoding.UTF8, "application/json");
        // Here a timeout or transport exception is not caught, so it propagates to the caller.
        using var res = await Http.SendAsync(req, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        // The body is read before the status check, but the error message carries only the HTTP
        // code.
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Server menolak permintaan (HTTP {(int)res.StatusCode}). " +
                "Pastikan aturan Firestore ams_board_normal sudah dipasang.");

        var items = new List<BoardNormalRecord>();
        int skipped = 0;
        using var doc = JsonDocument.Parse(body);
        // runQuery returns a JSON array; entries with no "document" or no "fields" are passed over
        // without counting them as skipped.
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (!el.TryGetProperty("document", out var docEl) ||
                !docEl.TryGetProperty("fields", out var f)) continue;
            // A missing field, or one stored as something other than a string, reads as "".
            string S2(string n) => f.TryGetProperty(n, out var v) &&
                                   v.TryGetProperty("stringValue", out var s) ? s.GetString() ?? "" : "";
            var item = new BoardNormalRecord
            {
                Id = S2("id"),
                Model = S2("model"), BoardRev = S2("boardRev"), Net = S2("net"),
                TitikUkur = S2("titikUkur"), Mode = S2("mode"),
                NilaiTampil = S2("nilaiTampil"), Probe = S2("probe"), Catatan = S2("catatan"),
                Teknisi = S2("teknisi"), TanggalIso = S2("tanggal"),
                DisetujuiOleh = S2("approvedBy"), DisetujuiPada = S2("approvedAt"),
                TandaTangan = S2("signature"), Status = "Terverifikasi",
            };
            // Parsed with the invariant culture, so "1.5" is read the same on any machine locale;
            // if parsing fails, NilaiBase keeps the value the new record started with.
            if (double.TryParse(S2("nilaiBase"), NumberStyles.Float, CultureInfo.InvariantCulture, out var nb))
                item.NilaiBase = nb;
            // RoundtripKind keeps the offset information, so a value ending in "Z" comes back with
            // UTC Kind.
            if (DateTime.TryParse(item.TanggalIso, CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out var tg)) item.Tanggal = tg;
            // Records that fail the signature check are counted in skipped so the caller can
            // report them.
            if (BoardNormalDb.IsSignatureValid(item)) items.Add(item);
            else skipped++; // tanda tangan cacat -> jangan dijadikan referensi banding
        }
        return (items, skipped);
    }

    /// <summary>
    /// Throws instead of returning an empty token: first when there is no login, then when the
    /// refresh yields null.
    /// </summary>
    static async Task<string> TokenAsync(CancellationToken ct)
    {
        if (!AmsAccount.LoggedIn)
            throw new InvalidOperationException("Login akun AMS terlebih dahulu.");
        return await AmsAccount.EnsureFreshTokenAsync(ct)
            ?? throw new InvalidOperationException("Sesi login AMS kedaluwarsa. Login ulang.");
    }

    /// <summary>
    /// Wraps a value in Firestore's typed value form; null becomes an empty string.
    /// </summary>
    static object S(string v) => new { stringValue = v ?? "" };
}
