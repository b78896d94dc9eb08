using System.Drawing.Imaging;
using System.Text.Json;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>Identitas sesi HASIL UKUR: device, bagian, mode dan daftar titik ukurnya.</summary>
public sealed class HasilUkurSession
{
	public string Jenis { get; set; } = "";
	public string Merk { get; set; } = "";
	public string Tipe { get; set; } = "";
	public string Bagian { get; set; } = "";
	public string NotaId { get; set; } = "";
	/// <summary>"PASIF" (dioda/ohm) atau "AKTIF" (tegangan/arus) — mengikuti ALAT UKUR.</summary>
	public string Mode { get; set; } = "";
	/// <summary>Syarat kerja (CPU / UFS / eMMC / NAND / KOMPONEN:…); kosong = tanpa syarat.</summary>
	public string Syarat { get; set; } = "";
	public IReadOnlyList<string> Titik { get; set; } = Array.Empty<string>();
	/// <summary>Titik ukur dari tabel pin BITMAP Borneo (jendela TABEL PIN punya kamera sendiri).</summary>
	public bool DariBitmap { get; set; }

	public bool Pasif => string.Equals(Mode.Trim(), SyaratKerjaCatalog.Pasif, StringComparison.OrdinalIgnoreCase);
	public string Judul => $"{Merk} {Tipe}".Trim();
	public string ModeJudul => SyaratKerjaCatalog.Ada(Syarat) ? SyaratKerjaCatalog.Judul(Syarat) : "";
}

/// <summary>Satu hasil ukur tersimpan: nilai meter, foto mikroskop, klip titik.</summary>
public sealed class HasilUkurRecord
{
	/// <summary>Waktu simpan ISO-8601 "o" — kunci rekaman (hapus / ganti nama).</summary>
	public string WaktuIso { get; set; } = "";
	public string SesiJenis { get; set; } = "";
	public string SesiMerk { get; set; } = "";
	public string SesiTipe { get; set; } = "";
	public string SesiBagian { get; set; } = "";
	public string NotaId { get; set; } = "";
	public string NamaTitik { get; set; } = "";
	public string NilaiTeks { get; set; } = "";
	public string Unit { get; set; } = "";
	public string Fungsi { get; set; } = "";
	public double? Nilai { get; set; }
	public double? NilaiMin { get; set; }
	public double? NilaiMax { get; set; }
	public string FotoPath { get; set; } = "";
	public string VideoPath { get; set; } = "";
	/// <summary>Cara ambil: "manual", "pilih-simpan-stabil-3s", "pilih-simpan-range-5s", …</summary>
	public string ModeAmbil { get; set; } = "";
}

/// <summary>Database HASIL UKUR lokal (JSON) beserta foto mikroskopnya.</summary>
public static class HasilUkurDb
{
	private static readonly object Kunci = new();
	private static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	public static string Dir => Path.Combine(AppDataPaths.Root, "hasil_ukur");
	public static string DataPath => Path.Combine(Dir, "hasil_ukur.json");

	public static List<HasilUkurRecord> Load()
	{
		lock (Kunci)
		{
			try
			{
				if (File.Exists(DataPath)) return JsonSerializer.Deserialize<List<HasilUkurRecord>>(File.ReadAllText(DataPath)) ?? [];
			}
			catch { }
			return [];
		}
	}

	private static void Save(List<HasilUkurRecord> list)
	{
		Directory.CreateDirectory(Dir);
		// cadangan dulu – foto & nilai ini bukti laporan ke pelanggan
		if (File.Exists(DataPath))
		{
			try { File.Copy(DataPath, DataPath + ".bak", true); } catch { }
		}
		File.WriteAllText(DataPath, JsonSerializer.Serialize(list, JsonOpt));
	}

	public static void Add(HasilUkurRecord r)
	{
		lock (Kunci)
		{
			var list = File.Exists(DataPath) ? JsonSerializer.Deserialize<List<HasilUkurRecord>>(File.ReadAllText(DataPath)) ?? [] : [];
			// WaktuIso = kunci: dua simpanan dalam satu tick tetap berbeda.
			var waktu = DateTime.Now;
			if (r.WaktuIso.Length == 0 || list.Any(x => x.WaktuIso == r.WaktuIso))
			{
				while (list.Any(x => x.WaktuIso == waktu.ToString("o"))) waktu = waktu.AddTicks(1);
				r.WaktuIso = waktu.ToString("o");
			}
			list.Add(r);
			Save(list);
		}
	}

	public static void Delete(string waktuIso)
	{
		lock (Kunci)
		{
			var list = Load();
			if (list.RemoveAll(x => x.WaktuIso == waktuIso) > 0) Save(list);
		}
	}

	public static void RenameTitik(string waktuIso, string nama)
	{
		lock (Kunci)
		{
			var list = Load();
			var rec = list.FirstOrDefault(x => x.WaktuIso == waktuIso);
			if (rec == null) return;
			rec.NamaTitik = (nama ?? "").Trim();
			Save(list);
		}
	}

	/// <summary>Simpan foto mikroskop (JPEG) ke <c>Dir/foto/&lt;nota&gt;/</c>; kembalikan path lengkapnya.</summary>
	public static string SaveFoto(Bitmap foto, string notaId)
	{
		string nota = string.Concat((notaId ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
		string folder = Path.Combine(Dir, "foto", nota.Length > 0 ? nota : "tanpa_nota");
		Directory.CreateDirectory(folder);
		lock (Kunci)
		{
			string dasar = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
			string path = Path.Combine(folder, dasar + ".jpg");
			for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{dasar}_{i}.jpg");
			foto.Save(path, ImageFormat.Jpeg);
			return path;
		}
	}
}
