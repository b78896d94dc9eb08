using System.Diagnostics;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>
/// Pemantau UI beku: bagian kode di thread UI ditandai Masuk/Keluar; thread latar mencatat ke
/// <c>beku_pantau.log</c> bagian yang berjalan lebih dari <see cref="BatasMs"/> (juga saat masih macet).
/// </summary>
public static class BekuPantau
{
	private const long BatasMs = 1500;
	private static readonly object Kunci = new();
	private static readonly Stack<(string Tempat, long Mulai)> Jalan = new();
	private static long _sudahDicatat = -1;
	private static Thread? _pemantau;

	public static void Masuk(string tempat)
	{
		lock (Kunci)
		{
			Jalan.Push((tempat, Stopwatch.GetTimestamp()));
			_pemantau ??= MulaiPemantau();
		}
	}

	public static void Keluar()
	{
		(string Tempat, long Mulai) bagian;
		lock (Kunci)
		{
			if (Jalan.Count == 0) return;
			bagian = Jalan.Pop();
		}
		long ms = Lewat(bagian.Mulai);
		if (ms > BatasMs)
			Catat($"{bagian.Tempat} selesai setelah {ms} ms");
	}

	private static long Lewat(long mulai) => (Stopwatch.GetTimestamp() - mulai) * 1000 / Stopwatch.Frequency;

	private static Thread MulaiPemantau()
	{
		var t = new Thread(() =>
		{
			for (; ; )
			{
				Thread.Sleep(500);
				(string Tempat, long Mulai)? tertua = null;
				lock (Kunci)
				{
					if (Jalan.Count > 0) tertua = Jalan.Last();
				}
				// Satu catatan per bagian yang macet, walau belum pernah Keluar.
				if (tertua is { } b && b.Mulai != _sudahDicatat && Lewat(b.Mulai) > BatasMs)
				{
					_sudahDicatat = b.Mulai;
					Catat($"UI BEKU di {b.Tempat} — sudah {Lewat(b.Mulai)} ms");
				}
			}
		}) { IsBackground = true, Name = "BekuPantau" };
		t.Start();
		return t;
	}

	private static void Catat(string teks)
	{
		try
		{
			Directory.CreateDirectory(AppDataPaths.Root);
			File.AppendAllText(Path.Combine(AppDataPaths.Root, "beku_pantau.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {teks}\n");
		}
		catch
		{
		}
	}
}
