/*
 * Builds a modal password dialog with three modes: Verify checks the entered password against the
 * one stored for an install id, while Set and Recover ask for it twice and save it. The layout is
 * built in code, with a shorter window and no confirmation box in Verify mode. All decisions
 * happen in OnOk. It sets DialogResult to None to keep the dialog open on bad input, to OK on
 * success, and to Abort after too many wrong passwords.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

/// <summary>Dialog sandi keamanan: set (2×) / verify (masuk) / recover (setelah OTP).</summary>
public sealed class SandiForm : Form
{
    public enum Mode { Set, Verify, Recover }
    /// <summary>
    /// Decremented by each wrong Verify attempt; callers can read it after the dialog closes.
    /// </summary>
    public int AttemptsLeft { get; private set; } = 3;

    private readonly TextBox _pass = new(), _pass2 = new();
    private readonly Mode _mode; private readonly string _installId;
    public SandiForm(Mode mode, string installId)
    {
        _mode = mode; _installId = installId;
        Text = mode == Mode.Set ? "Atur Sandi Keamanan" : mode == Mode.Recover ? "Ganti Sandi Keamanan (OTP terverifikasi)" : "Sandi Keamanan AMS";
        StartPosition = FormStartPosition.CenterParent;
        // Verify mode has one text box, so it gets a shorter window; the buttons are placed
        // relative to this height.
        ClientSize = new Size(360, mode == Mode.Verify ? 160 : 200);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        var lbl = new Label { Text = mode == Mode.Verify ? "Masukkan sandi keamanan pemilik untuk membuka AMS."
            : "Buat sandi khusus pemilik (min. 4 karakter).\nSandi ini diminta setiap AMS dibuka — cadangan keamanan\nselain akun email ATLAS.",
            Left = 14, Top = 10, Width = 332, Height = mode == Mode.Verify ? 22 : 52, ForeColor = Color.DarkSlateGray };
        var lblP = new Label { Text = "Sandi:", Left = 14, Top = lbl.Bottom + 8, Width = 90 };
        _pass.SetBounds(106, lblP.Top - 2, 238, 26);
        _pass.UseSystemPasswordChar = true;
        int y = lblP.Bottom + 36;
        // _pass2 is created in every mode but added to the form only outside Verify, and the
        // Verify path never reads it.
        if (_mode != Mode.Verify)
        {
            var lblP2 = new Label { Text = "Ulangi:", Left = 14, Top = y, Width = 90 };
            _pass2.SetBounds(106, y - 2, 238, 26);
            _pass2.UseSystemPasswordChar = true;
            Controls.Add(lblP2); Controls.Add(_pass2);
        }
        var ok = new Button { Text = _mode == Mode.Verify ? "BUKA" : "SIMPAN", Left = 150, Top = ClientSize.Height - 42, Width = 90 };
        ok.Click += OnOk;
        // Only Cancel carries a fixed DialogResult; OK has none, so the result comes from OnOk
        // alone.
        var cancel = new Button { Text = _mode == Mode.Verify ? "Keluar" : "Batal", DialogResult = DialogResult.Cancel, Left = 250, Top = ClientSize.Height - 42, Width = 90 };
        Controls.Add(lbl); Controls.Add(lblP); Controls.Add(_pass); Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;
    }

    void OnOk(object? s, EventArgs e)
    {
        if (_mode == Mode.Verify)
        {
            if (!AmsAccount.VerifySandi(_installId, _pass.Text))
            {
                AttemptsLeft--;
                // None keeps the modal dialog open so the user can retry.
                DialogResult = DialogResult.None;
                // Example: starting at 3, the first two wrong entries leave 2 and then 1 with a
                // warning; the third leaves 0 and the dialog ends with Abort.
                if (AttemptsLeft <= 0)
                {
                    AmsNotify.Show(this, "Sandi salah 3× — AMS ditutup.", "Dibekukan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DialogResult = DialogResult.Abort;
                }
                else
                {
                    _pass.Clear();
                    _pass.Focus();
                    AmsNotify.Show(this, $"Sandi salah. Sisa percobaan: {AttemptsLeft}×", "Sandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else DialogResult = DialogResult.OK;   // OK hanya bila benar: Mono menutup dialog modal begitu DialogResult diisi
            return;
        }
        // Set / Recover: validasi lalu simpan.
        if (_pass.Text.Length < 4)
        {
            // Length counts characters, so a password of exactly 4 characters passes.
            DialogResult = DialogResult.None;
            AmsNotify.Show(this, "Sandi minimal 4 karakter.", "Sandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_pass.Text != _pass2.Text)
        {
            DialogResult = DialogResult.None;
            // Only the confirmation box is cleared, keeping the first entry for another try.
            _pass2.Clear();
            AmsNotify.Show(this, "Konfirmasi sandi tidak sama.", "Sandi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The password is saved before OK is set, so the dialog closes only after SaveSandi has
        // returned.
        AmsAccount.SaveSandi(_installId, _pass.Text);
        DialogResult = DialogResult.OK;
    }
}
