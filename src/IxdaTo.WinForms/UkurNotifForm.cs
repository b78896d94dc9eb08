namespace IxdaTo.WinForms;

/// <summary>Pemberitahuan singkat di bawah jendela HASIL UKUR — satu jendela dipakai ulang, tidak mengambil fokus.</summary>
public sealed class UkurNotifForm : Form
{
	private readonly Label _lbl = new()
	{
		Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
		Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Padding(12, 6, 12, 6)
	};
	private readonly System.Windows.Forms.Timer _tmrTutup = new() { Interval = 4000 };

	public UkurNotifForm()
	{
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		Controls.Add(_lbl);
		_lbl.Click += (_, _) => Hide();
		_tmrTutup.Tick += (_, _) =>
		{
			_tmrTutup.Stop();
			Hide();
		};
	}

	protected override bool ShowWithoutActivation => true;

	/// <summary>Tampilkan <paramref name="text"/> di tepi bawah <paramref name="owner"/>; hilang sendiri setelah 4 detik.</summary>
	public void ShowFor(Form owner, string text, Color bg)
	{
		if (IsDisposed || owner.IsDisposed) return;
		_lbl.Text = text;
		BackColor = bg;
		int lebar = Math.Max(320, Math.Min(owner.Width - 40, 760));
		Size = new Size(lebar, 56);
		Location = new Point(owner.Left + (owner.Width - lebar) / 2, owner.Bottom - Height - 24);
		if (!Visible)
		{
			if (Owner != owner) Owner = owner;
			Show();
		}
		_tmrTutup.Stop();
		_tmrTutup.Start();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _tmrTutup.Dispose();
		base.Dispose(disposing);
	}
}
