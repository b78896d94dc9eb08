namespace IxdaTo.WinForms;

/// <summary>Jendela kemajuan penyiapan alat (unduh, flash, identitas) — modeless.</summary>
public sealed class FlashProgressForm : Form
{
    private readonly Label _lbl = new() { Left = 14, Top = 14, Width = 372, Height = 40, Text = "Menyiapkan…" };
    private readonly ProgressBar _bar = new() { Left = 14, Top = 60, Width = 372, Height = 20, Style = ProgressBarStyle.Marquee };

    public FlashProgressForm()
    {
        Text = "Penyiapan Perangkat ATLAS";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(400, 96);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ControlBox = false;
        Font = new Font("Segoe UI", 9.5f);
        Controls.Add(_lbl);
        Controls.Add(_bar);
    }

    /// <summary>Tahap sekarang; <paramref name="percent"/> null = berjalan tanpa angka.</summary>
    public void SetStage(string text, int? percent = null)
    {
        if (IsDisposed) return;
        _lbl.Text = text;
        _bar.Style = percent == null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (percent != null) _bar.Value = Math.Max(0, Math.Min(100, percent.Value));
    }
}
