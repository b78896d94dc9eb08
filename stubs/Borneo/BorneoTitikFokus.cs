// STAND-IN: otomasi jendela Borneo Schematics (program Windows pihak ketiga, tidak dibangun ulang).
// Terbuka() memakai pencarian jendela milik program (BorneoAlat, user32; di luar Windows → false);
// pencarian label titik tidak bisa dilakukan tanpa otomasi UI Borneo: Sorot selalu melapor "tidak ditemukan".

namespace IxdaTo.WinForms;

/// <summary>Cari label titik ukur di jendela Borneo Schematics dan kembalikan kotak layarnya.</summary>
public static class BorneoTitikFokus
{
	/// <summary>Apakah jendela Borneo Schematics sedang terbuka.</summary>
	public static bool Terbuka()
	{
		return ZALDELIA.BorneoAlat.Terbuka();
	}

	/// <summary>
	/// Mulai pencarian <paramref name="nama"/> di Borneo; <paramref name="selesai"/> dipanggil dari thread latar
	/// dengan (ketemu, kotak layar). False bila nama tidak bisa dicari.
	/// </summary>
	public static bool Sorot(string nama, Action<bool, IReadOnlyList<Rectangle>> selesai)
	{
		if (string.IsNullOrWhiteSpace(nama) || !Terbuka()) return false;
		Task.Run(() => selesai(false, Array.Empty<Rectangle>()));
		return true;
	}

	/// <summary>Kembalikan zoom Borneo seperti sebelum Sorot — stand-in tidak pernah mengubahnya.</summary>
	public static void KembalikanZoom()
	{
	}
}
