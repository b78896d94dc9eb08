/*
 * Stores board measurement records in a JSON file next to the executable, and moves them between
 * devices as JSON or CSV. A record counts as verified only while its signature checks out against
 * the AdminPublicKey constant; any stored status is otherwise reduced to pending or rejected.
 * Technicians add unsigned entries through Add. Merge folds imported lists into a loaded list, and
 * the caller saves the result. An admin device creates a PIN-protected ECDSA key, opens it with
 * OpenAdmin, and signs entries through Approve. FromReading, Fmt and FindForNet turn meter
 * readings into base units, format them, and look entries up by net and model.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxdaTo.WinForms;

public static class BoardNormalDb
{
    public const string Pending = "Belum diverifikasi";
    public const string Verified = "Terverifikasi";
    public const string Rejected = "Ditolak";

    /// <summary>Kunci publik Admin AMS – data lapangan hanya diterima bila ditandatangani kuncinya.</summary>
    public const string AdminPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUrk5rAITuGFCU1RvOpJA3Xg8M0t353SmugV7VdxhFnMg7MCko5Kd14KS6881OnUsP9WV2gNr2REP0A0NCZUt+A==";

    private static string Dir => AppContext.BaseDirectory;
    public static string DataPath => Path.Combine(Dir, "data_ukur_board_normal.json");

    /// <summary>
    /// The signature decides first, so a record stored as Verified without a valid signature is
    /// reported as Pending. Only an explicit Rejected survives without a signature.
    /// </summary>
    public static string StatusOf(BoardNormalRecord r)
        => IsSignatureValid(r) ? Verified : r.Status == Rejected ? Rejected : Pending;

    /// <summary>Validasi asli dari kunci publik ATLAS – sumber data terverifikasi sejati.</summary>
    public static bool IsSignatureValid(BoardNormalRecord r)
        => IxdaTo.Core.BoardNormalCanonical.Verify(AdminPublicKey, r.Canonical(), r.TandaTangan);

    /// <summary>
    /// Tolerant reader for lookups: a missing, unreadable or malformed file yields an empty list.
    /// </summary>
    public static List<BoardNormalRecord> Load()
    {
        try
        {
            if (File.Exists(DataPath)) return JsonSerializer.Deserialize<List<BoardNormalRecord>>(File.ReadAllText(DataPath)) ?? [];
        }
        catch { }
        return [];
    }

    /// <summary>Seperti Load, tetapi berkas yang tak terbaca melempar — jangan ditimpa daftar kosong.</summary>
    public static List<BoardNormalRecord> LoadStrict()
        => File.Exists(DataPath) ? JsonSerializer.Deserialize<List<BoardNormalRecord>>(File.ReadAllText(DataPath)) ?? [] : [];

    /// <summary>
    /// The backup copy is taken before the write, so the previous contents survive a bad write. A
    /// failed backup does not stop the save.
    /// </summary>
    public static void Save(List<BoardNormalRecord> list)
    {
        // selalu ada cadangan – database ini harta laporan
        if (File.Exists(DataPath))
        {
            try { File.Copy(DataPath, DataPath + ".bak", true); } catch { }
        }
        File.WriteAllText(DataPath, JsonSerializer.Serialize(list, JsonOpt));
    }

    /// <summary>
    /// Reads with LoadStrict, so a corrupt file throws here instead of being replaced by a
    /// one-entry list.
    /// </summary>
    public static void Add(BoardNormalRecord r)
    {
        // Keeps the date as round-trip "o" text when the caller filled only Tanggal.
        if (r.TanggalIso.Length == 0) r.TanggalIso = r.Tanggal.ToString("o");
        var list = LoadStrict();
        r.Status = Pending; // teknisi tidak bisa mengaku sudah diverifikasi
        r.TandaTangan = ""; r.DisetujuiOleh = ""; r.DisetujuiPada = "";
        list.Add(r);
        Save(list);
    }

    // ===== gabung / ekspor / impor (antar-teknisi, offline, CSV) =====

    /// <summary>Gabung data ukur dari perangkat lain. Entri yang SUDAH terverifikasi di
    /// sini tidak pernah ditimpa. Mengembalikan (ditambah, diperbarui).</summary>
    public static (int Added, int Updated) Merge(List<BoardNormalRecord> list, IEnumerable<BoardNormalRecord> incoming)
    {
        // Mutates both the incoming records and list in place, and writes nothing to disk. The
        // caller must Save afterwards.
        int added = 0, updated = 0;
        foreach (var inc in incoming)
        {
            if (string.IsNullOrWhiteSpace(inc.Id)) inc.Id = Guid.NewGuid().ToString("N");
            // hanya tanda tangan ASLI yang dipercaya – lencana jujur mustahil dipalsukan lewat berkas
            if (!IsSignatureValid(inc)) { inc.TandaTangan = ""; inc.DisetujuiOleh = ""; inc.DisetujuiPada = ""; inc.Status = Pending; }
            // A duplicate Id later in incoming finds the copy added earlier in this same loop. It
            // replaces that copy only under the signature rule below.
            int idx = list.FindIndex(x => x.Id == inc.Id);
            if (idx < 0)
            {
                list.Add(inc); added++;
            }
            else
            {
                var old = list[idx];
                // Replacement happens only when the incoming record is signed and the local one is
                // not. Two unsigned copies keep the local one, and a signed local entry is never
                // overwritten.
                if (IsSignatureValid(inc) && !IsSignatureValid(old)) { list[idx] = inc; updated++; }
            }
        }
        return (added, updated);
    }

    public static void ExportJson(string path, IEnumerable<BoardNormalRecord> rows)
        => File.WriteAllText(path, JsonSerializer.Serialize(rows.ToList(), JsonOpt));

    public static List<BoardNormalRecord> ImportJson(string path)
        => JsonSerializer.Deserialize<List<BoardNormalRecord>>(File.ReadAllText(path)) ?? [];

    /// <summary>
    /// Header names written by ExportCsv. ImportCsv looks columns up by these names,
    /// case-insensitively, so column order in an imported file does not matter.
    /// </summary>
    private static readonly string[] CsvCols = ["Id", "Model", "BoardRev", "Net", "TitikUkur", "Mode", "NilaiBase",
        "NilaiTampil", "Probe", "Catatan", "Teknisi", "Tanggal", "Status", "DisetujuiOleh", "DisetujuiPada", "TandaTangan"];

    /// <summary>
    /// Quotes every field and doubles embedded quotes, e.g. a"b becomes "a""b". Null becomes an
    /// empty quoted field.
    /// </summary>
    private static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    public static void ExportCsv(string path, IEnumerable<BoardNormalRecord> rows)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", CsvCols));
        foreach (var r in rows)
        {
            // NilaiBase uses the invariant "R" format so it parses back exactly. The Status column
            // carries the computed StatusOf value, not the stored field.
            sb.AppendLine(string.Join(",",
                Q(r.Id), Q(r.Model), Q(r.BoardRev), Q(r.Net), Q(r.TitikUkur), Q(r.Mode),
                Q(r.NilaiBase?.ToString("R", inv)), Q(r.NilaiTampil), Q(r.Probe), Q(r.Catatan),
                Q(r.Teknisi), Q(r.IsoDate()), Q(StatusOf(r)), Q(r.DisetujuiOleh), Q(r.DisetujuiPada), Q(r.TandaTangan)));
        }
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static List<BoardNormalRecord> ImportCsv(string path)
    {
        var inv = CultureInfo.InvariantCulture;
        var rows = ParseCsv(File.ReadAllText(path));
        var list = new List<BoardNormalRecord>();
        if (rows.Count < 2) return list;
        // Maps trimmed header text to its column index. A header that repeats a name makes
        // ToDictionary throw.
        var head = rows[0].Select((n, i) => (n.Trim(), i)).ToDictionary(x => x.Item1, x => x.i, StringComparer.OrdinalIgnoreCase);
        // Yields "" when the header lacks the column or the row is shorter than that index.
        string G(List<string> r, string k) => head.TryGetValue(k, out var i) && i < r.Count ? r[i] : "";
        foreach (var r in rows.Skip(1))
        {
            // Skips blank lines, which ParseCsv returns as a single empty field.
            if (r.Count == 1 && string.IsNullOrWhiteSpace(r[0])) continue;
            var rec = new BoardNormalRecord
            {
                Id = G(r, "Id"), Model = G(r, "Model"), BoardRev = G(r, "BoardRev"), Net = G(r, "Net"),
                TitikUkur = G(r, "TitikUkur"), Mode = G(r, "Mode"), NilaiTampil = G(r, "NilaiTampil"),
                Probe = G(r, "Probe"), Catatan = G(r, "Catatan"), Teknisi = G(r, "Teknisi"),
                Status = G(r, "Status") == Rejected ? Rejected : Pending,
                DisetujuiOleh = G(r, "DisetujuiOleh"), DisetujuiPada = G(r, "DisetujuiPada"), TandaTangan = G(r, "TandaTangan")
            };
            if (double.TryParse(G(r, "NilaiBase"), NumberStyles.Float, inv, out var nb)) rec.NilaiBase = nb;
            rec.TanggalIso = G(r, "Tanggal");
            // TanggalIso keeps the raw text even when parsing fails. Tanggal is set only on
            // success.
            if (DateTime.TryParse(rec.TanggalIso, inv, DateTimeStyles.RoundtripKind, out var dt)) rec.Tanggal = dt;
            list.Add(rec);
        }
        return list;
    }

    /// <summary>
    /// A character-level state machine in which q means inside quotes. Both comma and semicolon
    /// split fields. A doubled quote inside quotes yields one quote, and newlines inside quotes
    /// stay in the field.
    /// </summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>(); var cur = new List<string>(); var sb = new StringBuilder();
        bool q = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (q)
            {
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; } else q = false; }
                else sb.Append(c);
            }
            else
            {
                // Outside quotes, a \r before \n is trimmed from the last field, and a byte-order
                // mark character is dropped.
                if (c == '"') q = true;
                else if (c == ',' || c == ';') { cur.Add(sb.ToString()); sb.Clear(); }
                else if (c == '\n') { cur.Add(sb.ToString().TrimEnd('\r')); sb.Clear(); rows.Add(cur); cur = []; }
                else if (c != '\uFEFF') sb.Append(c);
            }
        }
        // Flushes a final line that has no trailing newline.
        if (sb.Length > 0 || cur.Count > 0) { cur.Add(sb.ToString()); rows.Add(cur); }
        return rows;
    }

    // ===== kunci admin (ECDSA) – tanda tangan perangkat Admin AMS =====

    private sealed class AdminKeyFile
    {
        public string Nama { get; set; } = "";
        public string PublicKey { get; set; } = "";          // base64 SubjectPublicKeyInfo
        public string EncryptedPrivateKey { get; set; } = ""; // base64 PKCS8 terenkripsi-PIN
    }

    /// <summary>
    /// Only the admin device has this file. It holds the key pair created by CreateAdminKey.
    /// </summary>
    public static string AdminKeyPath => Path.Combine(Dir, "ams_admin_key.json");
    public static bool AdminKeyExists => File.Exists(AdminKeyPath);

    /// <summary>Buat pasangan kunci Admin AMS di perangkat ini (dilakukan hanya oleh Admin AMS).
    /// Kunci privat dienkripsi dengan PIN. Mengembalikan kunci publik (base64) untuk diedarkan.</summary>
    public static string CreateAdminKey(string nama, string pin)
    {
        // The key is created on the P-256 curve. The private key is exported as encrypted PKCS#8:
        // AES-256-CBC, with the PIN stretched by SHA-256 over 300000 iterations. Any existing key
        // file is overwritten.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var encPriv = ec.ExportEncryptedPkcs8PrivateKey(pin.AsSpan(),
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 300000));
        var pub = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
        File.WriteAllText(AdminKeyPath, JsonSerializer.Serialize(new AdminKeyFile
        {
            Nama = nama, PublicKey = pub, EncryptedPrivateKey = Convert.ToBase64String(encPriv)
        }, JsonOpt));
        return pub;
    }

    /// <summary>
    /// Returns null when the key file is missing or unreadable.
    /// </summary>
    public static string? AdminPublicKeyLocal()
    {
        try { return JsonSerializer.Deserialize<AdminKeyFile>(File.ReadAllText(AdminKeyPath))?.PublicKey; }
        catch { return null; }
    }

    /// <summary>
    /// Returns null on a missing file, bad JSON or a wrong PIN, because the import throws in each
    /// case. On success the caller owns the returned ECDsa and should dispose it.
    /// </summary>
    public static (ECDsa Key, string Nama)? OpenAdmin(string pin)
    {
        try
        {
            var f = JsonSerializer.Deserialize<AdminKeyFile>(File.ReadAllText(AdminKeyPath))!;
            var ec = ECDsa.Create();
            ec.ImportEncryptedPkcs8PrivateKey(pin.AsSpan(), Convert.FromBase64String(f.EncryptedPrivateKey), out _);
            return (ec, f.Nama);
        }
        catch { return null; }
    }

    /// <summary>Admin AMS menyetujui entri – tanda tangani dengan kunci privat ATLAS.</summary>
    public static void Approve(BoardNormalRecord r, ECDsa key, string adminName)
    {
        // The approval fields and status are assigned before signing, so Canonical() is computed
        // from their final values. The record is only changed in memory; the caller saves it.
        r.DisetujuiOleh = "Admin AMS - " + adminName;
        r.DisetujuiPada = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        r.Status = Verified;
        r.TandaTangan = IxdaTo.Core.BoardNormalCanonical.Sign(key, r.Canonical());
    }

    public static void Reject(BoardNormalRecord r, string adminName)
    {
        // Clearing the signature is what makes StatusOf report Rejected rather than Verified.
        r.Status = Rejected; r.TandaTangan = ""; // data ditolak tidak punya tanda tangan
        r.DisetujuiOleh = "Ditolak oleh Admin AMS - " + adminName; r.DisetujuiPada = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>Konversi bacaan MeterReading → (mode normalisasi, nilai dasar dlm V/Ω, tampilan)).</summary>
    public static (string Mode, double? Base, string Display) FromReading(IxdaTo.Core.MeterReading? r)
    {
        // No reading, an overload or a missing value gives empty mode and null base. The form then
        // switches to manual entry.
        if (r == null || r.Overload || r.Value == null) return ("", null, "");
        double v = r.Value.Value;
        string unit = (r.Unit ?? "").Trim(), fn = (r.Function ?? "").ToUpperInvariant();
        // The prefix check is case-sensitive, so "MΩ" scales by 1e6 and "mV" by 1e-3. For example,
        // 4.7 with "kΩ" gives 4700.
        double scale = unit.StartsWith("M") ? 1e6 : unit.StartsWith("k") ? 1e3 : unit.StartsWith("m") ? 1e-3 : 1d;
        // A diode function wins regardless of unit. Unknown units fall through to the raw function
        // and unit name.
        if (fn.Contains("DIODE")) return ("Dioda", v * scale, "V");   // dioda selalu Volt
        if (fn.Contains("OHM") || unit.EndsWith("O") || unit.EndsWith("Ω")) return ("Ohm", v * scale, "Ω");
        if (unit.EndsWith("V")) return ("Volt", v * scale, "V");
        return (r.Function ?? "", v * scale, unit);
    }

    public static string Fmt(double? v, string mode)
    {
        if (v == null) return "-";
        double x = v.Value;
        // For example, 4700 in Ohm mode gives "4.7 kΩ" and 0.452 in Volt mode gives "452 mV".
        // Formatting follows the current culture.
        if (mode == "Ohm") { return x >= 1e6 ? $"{x / 1e6:0.###} MΩ" : x >= 1e3 ? $"{x / 1e3:0.###} kΩ" : $"{x:0.###} Ω"; }
        if (mode == "Dioda" || mode == "Volt") return Math.Abs(x) < 1 ? $"{x * 1000:0.#} mV" : $"{x:0.###} V";
        return x.ToString("0.###");
    }

    public static List<BoardNormalRecord> FindForNet(string net, string model)
    {
        var q = net.Trim().ToUpperInvariant();
        if (q.Length == 0) return [];
        Regex? rx = null;
        // A query with * or ? becomes an anchored regex, so "PP3V3*" matches "PP3V3_S0". Otherwise
        // the net must match exactly, ignoring case.
        if (q.IndexOfAny(['*', '?']) >= 0)
            rx = new Regex("^" + Regex.Escape(q).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

        var m = (model ?? "").Trim();
        // An empty model matches everything, and otherwise either model may contain the other.
        // Because && binds tighter than ||, the length check stops an empty record model from
        // matching every query. Results list Verified first, then Pending, then Rejected, newest
        // first.
        return Load().Where(r =>
                (rx != null ? rx.IsMatch(r.Net.Trim()) : string.Equals(r.Net.Trim(), q, StringComparison.OrdinalIgnoreCase))
             && (m.Length == 0 || r.Model.Contains(m, StringComparison.OrdinalIgnoreCase) || m.Contains(r.Model.Trim(), StringComparison.OrdinalIgnoreCase) && r.Model.Trim().Length > 0))
          .OrderBy(r => StatusOf(r) == Verified ? 0 : StatusOf(r) == Pending ? 1 : 2)
          .ThenByDescending(r => r.Tanggal)
          .ToList();
    }

    /// <summary>
    /// Relaxed escaping writes Ω and other non-ASCII characters literally in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
