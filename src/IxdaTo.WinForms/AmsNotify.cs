/// <summary>
/// Kotak pesan AMS: pengganti MessageBox dengan tombol berbahasa Indonesia.
/// Dipanggil dari semua tab (Show dengan/tanpa owner, Warn untuk peringatan singkat).
/// </summary>
public sealed class AmsNotify : Form
{
    private AmsNotify(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Text = string.IsNullOrWhiteSpace(caption) ? "AMS" : caption;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 9.5f);
        var warna = icon switch
        {
            MessageBoxIcon.Error => Color.Firebrick,
            MessageBoxIcon.Warning => Color.DarkOrange,
            MessageBoxIcon.Question => Color.SteelBlue,
            _ => Color.DarkSlateGray,
        };
        var lbl = new Label { Text = text ?? "", Left = 14, Top = 14, MaximumSize = new Size(460, 0), AutoSize = true, ForeColor = warna };
        Controls.Add(lbl);
        var pilihan = buttons switch
        {
            MessageBoxButtons.OKCancel => new[] { ("OK", DialogResult.OK), ("Batal", DialogResult.Cancel) },
            MessageBoxButtons.YesNo => new[] { ("Ya", DialogResult.Yes), ("Tidak", DialogResult.No) },
            MessageBoxButtons.YesNoCancel => new[] { ("Ya", DialogResult.Yes), ("Tidak", DialogResult.No), ("Batal", DialogResult.Cancel) },
            MessageBoxButtons.RetryCancel => new[] { ("Ulangi", DialogResult.Retry), ("Batal", DialogResult.Cancel) },
            MessageBoxButtons.AbortRetryIgnore => new[] { ("Hentikan", DialogResult.Abort), ("Ulangi", DialogResult.Retry), ("Abaikan", DialogResult.Ignore) },
            _ => new[] { ("OK", DialogResult.OK) },
        };
        int lebar = Math.Max(lbl.PreferredWidth + 28, pilihan.Length * 96 + 20);
        ClientSize = new Size(Math.Min(lebar, 490), lbl.PreferredHeight + 76);
        int x = ClientSize.Width - pilihan.Length * 96 - 4;
        foreach (var (teks, hasil) in pilihan)
        {
            var btn = new Button { Text = teks, DialogResult = hasil, Left = x, Top = ClientSize.Height - 42, Width = 88 };
            Controls.Add(btn);
            x += 96;
            if (AcceptButton == null) AcceptButton = btn;
            if (hasil is DialogResult.Cancel or DialogResult.No || pilihan.Length == 1) CancelButton = btn;
        }
    }

    public static DialogResult Show(IWin32Window? owner, string text, string caption = "AMS",
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        using var dlg = new AmsNotify(text, caption, buttons, icon);
        if (owner == null) dlg.StartPosition = FormStartPosition.CenterScreen;
        return dlg.ShowDialog(owner);
    }

    public static DialogResult Show(string text, string caption = "AMS",
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        Show(null, text, caption, buttons, icon);

    public static void Warn(string text) => Show(text, "Peringatan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
