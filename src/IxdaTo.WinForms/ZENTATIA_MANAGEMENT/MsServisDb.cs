/*
 * Finds the local servis SQLite database and reads records from it. FindDbPath gathers candidate
 * paths from a config file, matching folders on fixed drives and the two app-data folders, keeps
 * the existing file written most recently, and caches that choice for 10 seconds. ListRecent and
 * FindForCase each resolve the path, open a fresh read-only, unpooled connection inside the shared
 * Gate lock, and map each row through ReadRow. Errors are swallowed, so callers get an empty list
 * or null instead of an exception.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Read-only SQLite access untuk DB servis lokal (program-servis-local.db).
///
/// Diakses read-only dengan connection pooling DIMATIKAN supaya file DB tidak tertahan
/// oleh koneksi yang masih terbuka.
/// </summary>
internal static class MsServisDb
{
    /// <summary>
    /// Shared lock so that only one query at a time holds a connection to the database file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Cache path supaya tidak scan drive tiap kali.</summary>
    private static string? _dbPath;
    private static DateTime _dbChecked = DateTime.MinValue;

    public static string? DatabasePath => FindDbPath();

    public static bool Available => FindDbPath() != null;

    /// <summary>
    /// Kumpulkan kandidat path DB:
    ///   1. File config override (config/ms_servis_db.txt di AppDataPaths.Root)
    ///   2. Folder yang namanya memuat "MANAJEMEN SERVIS" di root tiap drive fixed yang ready
    ///   3. %LOCALAPPDATA% dan %APPDATA%
    /// Dipilih dengan LastWriteUtc terbesar kalau ada lebih dari satu kandidat valid.
    ///
    /// Hasil dicache 10 detik.
    /// </summary>
    private static string? FindDbPath()
    {
        // The cached path is reused only if one was found, the last scan began under 10 seconds
        // ago and the file still exists. A null result is never reused, so while no database
        // exists every call scans again.
        if (_dbPath != null
            && (DateTime.Now - _dbChecked).TotalSeconds < 10
            && File.Exists(_dbPath))
        {
            return _dbPath;
        }
        // Stamped before scanning, so the 10-second window counts from the start of this scan.
        _dbChecked = DateTime.Now;

        // The same relative tail is placed under each drive folder and each app-data root.
        var relative = Path.Combine("ZentaTia", "MANAJEMEN SERVIS", "program-servis-local.db");
        var candidates = new List<string>();

        // 1. Config override via AppDataPaths.
        try
        {
            var cfg = System.IO.Path.Combine(AppDataPaths.Root, "config", "ms_servis_db.txt");
            if (File.Exists(cfg))
            {
                // The config file holds one full path; its whitespace is trimmed and an empty file
                // adds nothing. Existence is checked later with the other candidates.
                var p = File.ReadAllText(cfg).Trim();
                if (p.Length > 0)
                {
                    candidates.Add(p);
                }
            }
        }
        catch
        {
        }

        // 2. Semua drive fixed (bukan removable/network) — cocokkan folder "MANAJEMEN SERVIS".
        foreach (var drv in DriveInfo.GetDrives())
        {
            // Each drive has its own try, so an error on one drive still lets the remaining drives
            // be scanned.
            try
            {
                if (!drv.IsReady || drv.DriveType != DriveType.Fixed)
                {
                    continue;
                }
                var root = drv.RootDirectory.FullName;
                // Only folders directly in the drive root whose names contain the text are
                // matched. Each one yields two candidates: one with a Data subfolder and one
                // without.
                foreach (var atlasDir in Directory.GetDirectories(root, "*MANAJEMEN SERVIS*"))
                {
                    candidates.Add(Path.Combine(atlasDir, "Data", relative));
                    candidates.Add(Path.Combine(atlasDir, relative));
                }
            }
            catch
            {
            }
        }

        // 3. LocalAppData / ApplicationData standar.
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            candidates.Add(Path.Combine(local, relative));
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            candidates.Add(Path.Combine(roaming, relative));
        }
        catch
        {
        }

        // Among the candidates that exist, the file with the latest write time wins, so a config
        // path does not beat an app-data copy written after it. OrderByDescending is stable, so on
        // equal times the earlier candidate, config first, is kept.
        _dbPath = candidates
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

        return _dbPath;
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. Open throws if the file can't
    /// be opened, and both callers catch that.
    /// </summary>
    private static SqliteConnection OpenDb(string path)
    {
        // open read-only + pooling dimatikan supaya file DB tidak tertahan koneksi pool.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Returns "" for a NULL value and also for any exception, such as a column the table lacks, so
    /// every mapped field is a non-null string.
    /// </summary>
    private static string S(SqliteDataReader r, string col)
    {
        try
        {
            var idx = r.GetOrdinal(col);
            return r.IsDBNull(idx) ? "" : r.GetString(idx);
        }
        catch
        {
            return "";
        }
    }

    private static LocalServisRecord ReadRow(SqliteDataReader r)
    {
        // NamaPelanggan and NamaPemilik are both filled from the nama_pemilik column.
        return new LocalServisRecord
        {
            CloudDocId = S(r, "cloud_doc_id"),
            NomerKasus = S(r, "nomer_kasus"),
            NoNota = S(r, "no_nota"),
            Jenis = S(r, "jenis"),
            Merk = S(r, "merk"),
            Type = S(r, "type"),
            Kerusakan = S(r, "kerusakan"),
            Status = S(r, "status"),
            NamaPelanggan = S(r, "nama_pemilik"),
            NamaPemilik = S(r, "nama_pemilik"),
            StoreName = S(r, "store_name"),
            TanggalMasuk = S(r, "tanggal_masuk"),
            SocType = S(r, "soc_type"),
            StorageType = S(r, "storage_type"),
            StorageBga = S(r, "storage_bga"),
            UsbType = S(r, "usb_type"),
            DisplayPanel = S(r, "display_panel"),
            DisplayShape = S(r, "display_shape"),
            RamRom = S(r, "ramrom"),
            Ram = S(r, "ram"),
            Rom = S(r, "rom"),
            Kelengkapan = S(r, "kelengkapan"),
            Kondisi = S(r, "kondisi"),
            KondisiDevice = S(r, "kondisi_device"),
            PayloadJson = S(r, "payload_json"),
        };
    }

    /// <summary>Record paling baru (sebanyak <paramref name="limit"/>) sesuai urutan id DESC.</summary>
    public static List<LocalServisRecord> ListRecent(int limit)
    {
        var path = FindDbPath();
        if (path == null)
        {
            return new List<LocalServisRecord>();
        }

        var result = new List<LocalServisRecord>();
        // The list is declared outside the try, so if reading fails midway the rows already read
        // are still returned.
        try
        {
            lock (Gate)
            {
                using (var conn = OpenDb(path))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT * FROM servis_lokal ORDER BY id DESC LIMIT $n;";
                    // The limit is bound as a parameter. In SQLite a negative LIMIT means no upper
                    // bound.
                    cmd.Parameters.AddWithValue("$n", limit);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            result.Add(ReadRow(r));
                        }
                    }
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Cari record spesifik (cloudDocId, atau nomer_kasus / no_nota).
    /// Returned <c>null</c> kalau DB tidak punya record yang cocok.
    /// </summary>
    public static LocalServisRecord? FindForCase(string? cloudDocId, string? notaOrKasus)
    {
        var path = FindDbPath();
        if (path == null)
        {
            return null;
        }
        var trimmedDoc = (cloudDocId ?? "").Trim();
        var trimmedKasus = (notaOrKasus ?? "").Trim();
        // With both keys blank there is nothing to match, so no connection is opened.
        if (trimmedDoc.Length == 0 && trimmedKasus.Length == 0)
        {
            return null;
        }

        try
        {
            lock (Gate)
            {
                using (var conn = OpenDb(path))
                using (var cmd = conn.CreateCommand())
                {
                    // An empty parameter turns off its own WHERE branch through the <> '' test.
                    // The ORDER BY puts exact matches before partial no_nota matches, then sorts
                    // by newer id. Example: for "123", a row with no_nota "123" and id 5 beats a
                    // row with "A-1234" and id 9.
                    cmd.CommandText = """
                        SELECT * FROM servis_lokal
                        WHERE ($c <> '' AND cloud_doc_id = $c)
                           OR ($n <> '' AND (nomer_kasus = $n OR no_nota = $n OR no_nota LIKE '%' || $n || '%'))
                        ORDER BY CASE WHEN ($c <> '' AND cloud_doc_id = $c) OR ($n <> '' AND (nomer_kasus = $n OR no_nota = $n)) THEN 0 ELSE 1 END, id DESC LIMIT 1;
                        """;
                    cmd.Parameters.AddWithValue("$c", trimmedDoc);
                    cmd.Parameters.AddWithValue("$n", trimmedKasus);
                    using (var r = cmd.ExecuteReader())
                    {
                        return r.Read() ? ReadRow(r) : null;
                    }
                }
            }
        }
        catch
        {
            // Any failure returns null, so the caller sees the same result as when no record
            // matches.
            return null;
        }
    }
}
