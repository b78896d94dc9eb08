using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace IxdaTo.WinForms;

/// <summary>
/// Klip pendek satu titik ukur: gambar kamera mikroskop dari HASIL UKUR yang terbuka plus tulisan titik,
/// nilai dan status, dari awal pengukuran sampai jawaban tawaran simpan. Disimpan di <c>HasilUkurDb.Dir/klip</c>.
/// </summary>
public sealed class ClipTitikRekam
{
	private const double Fps = 8d;
	public static ClipTitikRekam? Aktif { get; private set; }

	private readonly HasilUkurForm _host;
	private readonly string _label;
	private readonly string _sementara;
	private readonly System.Windows.Forms.Timer _tmr = new() { Interval = (int)(1000 / Fps) };
	private VideoWriter? _writer;
	private OpenCvSharp.Size _ukuran;
	private int _jumlahFrame;

	private ClipTitikRekam(HasilUkurForm host, string label)
	{
		_host = host;
		_label = label;
		string folder = Path.Combine(HasilUkurDb.Dir, "klip");
		Directory.CreateDirectory(folder);
		_sementara = Path.Combine(folder, $"_rekam_{DateTime.Now:yyyyMMdd_HHmmss_fff}.avi");
		_tmr.Tick += (_, _) => Rekam(1);
		_tmr.Start();
	}

	/// <summary>Mulai klip baru (klip lama dibatalkan). Tanpa jendela HASIL UKUR terbuka tidak ada klip.</summary>
	public static void Mulai(string label)
	{
		Aktif?.Batal();
		var host = Application.OpenForms.OfType<HasilUkurForm>().FirstOrDefault(f => !f.IsDisposed);
		if (host == null) return;
		try
		{
			Aktif = new ClipTitikRekam(host, label);
		}
		catch
		{
			Aktif = null;
		}
	}

	/// <summary>Tawaran simpan muncul: foto beku ditahan 1 detik di klip, lalu perekaman berhenti.</summary>
	public void TandaiTawaran()
	{
		_tmr.Stop();
		Rekam((int)Fps);
	}

	/// <summary>Akhiri klip. Disimpan → path klip (berkas selesai ditulis saat <paramref name="selesai"/> dipanggil); tidak → "".</summary>
	public string Selesai(bool simpan, string titik, Action<string?> selesai)
	{
		_tmr.Stop();
		_tmr.Dispose();
		if (Aktif == this) Aktif = null;
		var writer = _writer;
		_writer = null;
		if (!simpan || writer == null || _jumlahFrame == 0)
		{
			Tutup(writer, true);
			Task.Run(() => selesai(null));
			return "";
		}
		string nama = string.Concat(titik.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
		string tujuan = Path.Combine(Path.GetDirectoryName(_sementara)!, $"{(nama.Length > 0 ? nama : "titik")}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.avi");
		Task.Run(() =>
		{
			try
			{
				writer.Release();
				writer.Dispose();
				File.Move(_sementara, tujuan);
				selesai(tujuan);
			}
			catch
			{
				selesai(null);
			}
		});
		return tujuan;
	}

	/// <summary>Batalkan klip ini; berkas sementaranya dihapus.</summary>
	public void Batal()
	{
		_tmr.Stop();
		_tmr.Dispose();
		if (Aktif == this) Aktif = null;
		Tutup(_writer, true);
		_writer = null;
	}

	private void Tutup(VideoWriter? writer, bool hapus)
	{
		try
		{
			writer?.Release();
			writer?.Dispose();
		}
		catch
		{
		}
		if (hapus)
		{
			try { File.Delete(_sementara); } catch { }
		}
	}

	private void Rekam(int kali)
	{
		if (_host.IsDisposed) return;
		using var kamera = _host.KlipAmbilKamera();
		if (kamera == null) return;
		try
		{
			using var mat = GambarKlip(kamera);
			if (_writer == null)
			{
				_ukuran = new OpenCvSharp.Size(mat.Width, mat.Height);
				_writer = new VideoWriter(_sementara, FourCC.MJPG, Fps, _ukuran);
				if (!_writer.IsOpened())
				{
					_writer.Dispose();
					_writer = null;
					_tmr.Stop();
					return;
				}
			}
			if (mat.Width != _ukuran.Width || mat.Height != _ukuran.Height)
				Cv2.Resize(mat, mat, _ukuran);
			for (int i = 0; i < kali; i++)
			{
				_writer.Write(mat);
				_jumlahFrame++;
			}
		}
		catch
		{
		}
	}

	/// <summary>Gambar kamera + pita bawah berisi label, titik, nilai dan status → Mat BGR.</summary>
	private Mat GambarKlip(Bitmap kamera)
	{
		var (titik, nilai, status) = _host.KlipTeks();
		using var bmp = new Bitmap(kamera.Width, kamera.Height, PixelFormat.Format24bppRgb);
		using (var g = Graphics.FromImage(bmp))
		{
			g.DrawImage(kamera, 0, 0, kamera.Width, kamera.Height);
			float tinggi = Math.Max(14f, bmp.Height / 22f);
			using var font = new Font("Segoe UI", tinggi, FontStyle.Bold, GraphicsUnit.Pixel);
			using var pita = new SolidBrush(Color.FromArgb(170, 0, 0, 0));
			float pitaTinggi = tinggi * 3.6f;
			g.FillRectangle(pita, 0, bmp.Height - pitaTinggi, bmp.Width, pitaTinggi);
			g.DrawString((titik.Length > 0 ? titik : _label) + "   " + nilai, font, Brushes.LightGreen, 8, bmp.Height - pitaTinggi + 2);
			g.DrawString(status, font, Brushes.White, 8, bmp.Height - pitaTinggi + tinggi * 1.6f);
		}
		var mat = new Mat(bmp.Height, bmp.Width, MatType.CV_8UC3);
		var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
		try
		{
			int rowBytes = bmp.Width * 3;
			var buffer = new byte[rowBytes];
			int step = (int)mat.Step();
			for (int y = 0; y < bmp.Height; y++)
			{
				Marshal.Copy(data.Scan0 + y * data.Stride, buffer, 0, rowBytes);
				Marshal.Copy(buffer, 0, mat.Data + y * step, rowBytes);
			}
		}
		finally
		{
			bmp.UnlockBits(data);
		}
		return mat;
	}
}
