namespace IxdaTo.WinForms;

/// <summary>Bingkai oranye di atas label titik yang ditemukan di Borneo — selalu di depan, tembus klik.</summary>
public sealed class BorneoSorotOverlay : Form
{
	private const int Tebal = 4;
	private static readonly List<BorneoSorotOverlay> Semua = [];

	public BorneoSorotOverlay(Rectangle layar)
	{
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		BackColor = Color.Magenta;
		TransparencyKey = Color.Magenta;
		Bounds = Rectangle.Inflate(layar, Tebal + 2, Tebal + 2);
		Paint += (_, e) =>
		{
			using var pena = new Pen(Color.FromArgb(255, 140, 0), Tebal);
			e.Graphics.DrawRectangle(pena, Tebal / 2, Tebal / 2, Width - Tebal, Height - Tebal);
		};
		Semua.Add(this);
		FormClosed += (_, _) => Semua.Remove(this);
	}

	protected override bool ShowWithoutActivation => true;

	protected override CreateParams CreateParams
	{
		get
		{
			var cp = base.CreateParams;
			// WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: klik tembus ke Borneo.
			cp.ExStyle |= 0x80000 | 0x20 | 0x80 | 0x8000000;
			return cp;
		}
	}

	/// <summary>Tutup semua bingkai yang masih tampil.</summary>
	public static void TutupSemua()
	{
		foreach (var f in Semua.ToArray())
		{
			if (!f.IsDisposed) f.Close();
		}
		Semua.Clear();
	}
}
