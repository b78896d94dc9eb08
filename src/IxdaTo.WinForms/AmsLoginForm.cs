/*
 * Runs the account activation dialog as a small state machine. The stages are login or sign-up,
 * then email verification, then an optional AMS account activation, then OTP entry. Each stage
 * method shows and hides controls in one shared layout and moves AcceptButton so Enter always
 * triggers the current step. Async click handlers call the static AmsAccount API, disable their
 * button while awaiting, and put exceptions into the status label instead of letting them escape.
 * The caller reads DialogResult: OK after a verified code, Ignore for limited mode, Abort to exit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Two-stage ATLAS account activation: (1) email + password login; (2) once logged in,
/// a 6-digit OTP is e-mailed and activation completes only after the code verifies.
/// </summary>
public sealed class AmsLoginForm : Form
{
    /// <summary>
    /// Install identifier sent with both the OTP request and the OTP check, so a code is requested
    /// and verified for the same installation.
    /// </summary>
    private readonly string _installId;
    private bool _otpSent;
    /// <summary>
    /// Created lazily the first time the activation stage is shown, then reused on later visits.
    /// </summary>
    private Button? _btnActivateAms;

    private readonly TextBox _txtEmail = new();
    private readonly TextBox _txtPass = new();
    private readonly TextBox _txtOtp = new();
    private readonly Label _lblTitle = new();
    private readonly Label _lblStatus = new();
    private readonly Button _btnLogin = new();
    private readonly Button _btnVerify = new();
    private readonly Button _btnResend = new();
    private readonly Button _btnOffline = new();
    private readonly Button _btnExit = new();
    private readonly Button _btnSignUp = new();
    private readonly Button _btnResendVerify = new();
    private readonly Button _btnCheckVerified = new();

    public AmsLoginForm(string presetEmail, string installId)
    {
        _installId = installId;
        Text = "IXDATO SYSTEM — Aktivasi";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(600, 290);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);

        // Six rows: five fixed-height rows for title, email, password, OTP and buttons, and a
        // final 100% row that gives the status label all remaining height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 12, 18, 10) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // title
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // email
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // password
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // otp
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));   // buttons
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // status

        _lblTitle.Text = "Langkah 1 — Login akun ATLAS (email + password):";
        _lblTitle.Dock = DockStyle.Fill;
        _lblTitle.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(_lblTitle, 0, 0);

        _txtEmail.Dock = DockStyle.Fill;
        _txtEmail.PlaceholderText = "email";
        // A null preset becomes an empty box, so later reads of _txtEmail.Text never see null.
        _txtEmail.Text = presetEmail ?? "";
        root.Controls.Add(_txtEmail, 0, 1);

        _txtPass.Dock = DockStyle.Fill;
        _txtPass.PlaceholderText = "password";
        _txtPass.UseSystemPasswordChar = true;
        root.Controls.Add(_txtPass, 0, 2);

        _txtOtp.Dock = DockStyle.Fill;
        _txtOtp.PlaceholderText = "kode 6 angka dari email";
        // Typing is capped at six characters; DoVerifyAsync also trims the text before sending it.
        _txtOtp.MaxLength = 6;
        _txtOtp.Visible = false;
        root.Controls.Add(_txtOtp, 0, 3);

        var btns = new FlowLayoutPanel { Dock = DockStyle.Fill };
        _btnLogin.Text = "LOGIN";
        _btnLogin.Width = 90; _btnLogin.Height = 30;
        _btnLogin.BackColor = Color.DarkCyan; _btnLogin.ForeColor = Color.White;
        _btnLogin.FlatStyle = FlatStyle.Flat;
        _btnLogin.Click += async (_, _) => await DoLoginAsync();

        _btnVerify.Text = "VERIFIKASI";
        _btnVerify.Width = 110; _btnVerify.Height = 30;
        _btnVerify.BackColor = Color.DarkGreen; _btnVerify.ForeColor = Color.White;
        _btnVerify.FlatStyle = FlatStyle.Flat;
        _btnVerify.Visible = false;
        _btnVerify.Click += async (_, _) => await DoVerifyAsync();

        _btnResend.Text = "Kirim ulang";
        _btnResend.Width = 90; _btnResend.Height = 30;
        _btnResend.Visible = false;
        _btnResend.Click += async (_, _) => await SendOtpAsync();

        _btnOffline.Text = "Buka Terbatas";
        _btnOffline.Width = 110; _btnOffline.Height = 30;
        // Ignore tells the caller to continue in limited mode, and Abort tells it to quit; neither
        // contacts the server.
        _btnOffline.Click += (_, _) => { DialogResult = DialogResult.Ignore; Close(); };

        _btnExit.Text = "Keluar";
        _btnExit.Width = 70; _btnExit.Height = 30;
        _btnExit.Click += (_, _) => { DialogResult = DialogResult.Abort; Close(); };

        _btnSignUp.Text = "DAFTAR";
        _btnSignUp.Width = 80; _btnSignUp.Height = 30;
        _btnSignUp.Click += async (_, _) => await DoSignUpAsync();

        _btnResendVerify.Text = "Kirim ulang email verifikasi";
        _btnResendVerify.Width = 180; _btnResendVerify.Height = 30;
        _btnResendVerify.Visible = false;
        _btnResendVerify.Click += async (_, _) => await ResendVerifyAsync();

        _btnCheckVerified.Text = "SUDAH VERIFIKASI";
        _btnCheckVerified.Width = 130; _btnCheckVerified.Height = 30;
        _btnCheckVerified.Visible = false;
        _btnCheckVerified.Click += async (_, _) => await CheckVerifiedAsync();

        btns.Controls.Add(_btnLogin);
        btns.Controls.Add(_btnSignUp);
        btns.Controls.Add(_btnCheckVerified);
        btns.Controls.Add(_btnResendVerify);
        btns.Controls.Add(_btnVerify);
        btns.Controls.Add(_btnResend);
        btns.Controls.Add(_btnOffline);
        btns.Controls.Add(_btnExit);
        root.Controls.Add(btns, 0, 4);

        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.ForeColor = Color.DarkRed;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(_lblStatus, 0, 5);

        Controls.Add(root);
        AcceptButton = _btnLogin;
        // Every close except a successful OTP verification logs out, including Ignore, Abort and
        // the window's close box. A session from a half-finished login is therefore not kept.
        FormClosed += (_, _) => { if (DialogResult != DialogResult.OK) AmsAccount.Logout(); };   // login yang dibatalkan tidak menyimpan sesi
    }

    /// <summary>
    /// The email box stays visible because its text is reused by SendOtpAsync and DoVerifyAsync;
    /// the password box is hidden because it is no longer needed.
    /// </summary>
    private void ShowOtpStage()
    {
        _lblTitle.Text = "Langkah 2 — Masukkan kode 6 angka yang dikirim ke email:";
        _txtPass.Visible = false;
        _txtOtp.Visible = true;
        _btnLogin.Visible = false;
        _btnSignUp.Visible = false;
        _btnVerify.Visible = true;
        _btnResend.Visible = true;
        _txtOtp.Focus();
        AcceptButton = _btnVerify;
    }

    /// <summary>
    /// Login leads to one of two stages. An unverified email goes to the verify-email stage, and a
    /// verified email goes to ProceedAfterVerifiedAsync. The login button is re-enabled only on
    /// failure, since both success paths hide it.
    /// </summary>
    private async System.Threading.Tasks.Task DoLoginAsync()
    {
        _btnLogin.Enabled = false;
        _lblStatus.ForeColor = Color.DarkRed;
        _lblStatus.Text = "Masuk…";
        try
        {
            await AmsAccount.LoginAsync(_txtEmail.Text, _txtPass.Text);
            // Email must be verified (the account owner proven) before OTP stage.
            if (!AmsAccount.EmailVerified)
            {
                ShowVerifyEmailStage("Email belum diverifikasi. Buka link verifikasi di inbox/spam, lalu klik SUDAH VERIFIKASI.");
                return;
            }
            _lblStatus.Text = "Login OK — mengirim kode ke email…";
            await ProceedAfterVerifiedAsync();
        }
        catch (Exception ex)
        {
            _lblStatus.Text = ex.Message;
            _btnLogin.Enabled = true;
        }
    }

    private async System.Threading.Tasks.Task DoSignUpAsync()
    {
        // Both buttons are disabled together so a login cannot start while a sign-up is in flight,
        // and both come back only on failure.
        _btnSignUp.Enabled = _btnLogin.Enabled = false;
        _lblStatus.ForeColor = Color.DarkRed;
        _lblStatus.Text = "Mendaftar…";
        try
        {
            await AmsAccount.SignUpAsync(_txtEmail.Text, _txtPass.Text);
            ShowVerifyEmailStage(
                $"Akun dibuat. Link verifikasi dikirim ke {AmsAccount.Email} — buka link itu, lalu klik SUDAH VERIFIKASI.");
        }
        catch (Exception ex)
        {
            _lblStatus.Text = ex.Message;
            _btnSignUp.Enabled = _btnLogin.Enabled = true;
        }
    }

    /// <summary>
    /// Shared by login and sign-up. The password box and both buttons are hidden, and the check and
    /// resend buttons are shown and re-enabled in case an earlier click left them disabled.
    /// </summary>
    private void ShowVerifyEmailStage(string message)
    {
        _lblTitle.Text = "Verifikasi email akun dulu:";
        _txtPass.Visible = false;
        _btnLogin.Visible = false;
        _btnSignUp.Visible = false;
        _btnCheckVerified.Visible = true;
        _btnResendVerify.Visible = true;
        _btnCheckVerified.Enabled = _btnResendVerify.Enabled = true;
        AcceptButton = _btnCheckVerified;
        _lblStatus.ForeColor = Color.DarkOrange;
        _lblStatus.Text = message;
    }

    private async System.Threading.Tasks.Task ResendVerifyAsync()
    {
        // Disabled only during the request; the finally block re-enables it whether sending
        // succeeded or failed.
        _btnResendVerify.Enabled = false;
        try
        {
            await AmsAccount.SendVerificationEmailAsync();
            _lblStatus.ForeColor = Color.DarkGreen;
            _lblStatus.Text = "Email verifikasi dikirim ulang (cek inbox/spam).";
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = Color.DarkRed;
            _lblStatus.Text = "Kirim ulang gagal: " + ex.Message;
        }
        finally
        {
            _btnResendVerify.Enabled = true;
        }
    }

    private async System.Threading.Tasks.Task CheckVerifiedAsync()
    {
        _btnCheckVerified.Enabled = false;
        try
        {
            // Asks the server again rather than trusting the state saved at login, because the
            // user verifies by clicking a link outside this app.
            bool ok = await AmsAccount.RefreshEmailVerifiedAsync();
            if (!ok)
            {
                _lblStatus.ForeColor = Color.DarkRed;
                _lblStatus.Text = "Email belum terverifikasi — buka link di email dulu.";
                return;
            }
            // Hidden before moving on so these buttons cannot be clicked while the account status
            // and OTP request are in progress.
            _btnCheckVerified.Visible = _btnResendVerify.Visible = false;
            _lblStatus.ForeColor = Color.DarkGreen;
            _lblStatus.Text = "Email terverifikasi — mengirim kode OTP…";
            await ProceedAfterVerifiedAsync();
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = Color.DarkRed;
            _lblStatus.Text = ex.Message;
        }
        finally
        {
            _btnCheckVerified.Enabled = true;
        }
    }

    /// <summary>
    /// Chooses the next stage from the account status. Exists false opens the activation stage. A
    /// non-null Status other than "active" (for example "disabled") stops with a message. Anything
    /// else, including a null result or a null Status, goes on to send the OTP. Exceptions from the
    /// status call propagate to the caller's catch.
    /// </summary>
    private async System.Threading.Tasks.Task ProceedAfterVerifiedAsync()
    {
        var st = await AmsAccount.GetAccountStatusAsync();
        if (st is { Exists: false })
        {
            ShowActivateAmsStage();
            return;
        }
        if (st is { Status: not null } && st.Status != "active")
        {
            _lblStatus.ForeColor = Color.DarkRed;
            _lblStatus.Text = "Akun AMS dinonaktifkan. Hubungi admin ATLAS.";
            return;
        }
        // SendOtpAsync catches its own errors, so the OTP stage is shown even if sending failed;
        // the resend button is then visible for another try.
        await SendOtpAsync();
        ShowOtpStage();
    }

    private void ShowActivateAmsStage()
    {
        _lblTitle.Text = "Akun ini belum punya akun AMS:";
        _txtPass.Visible = false;
        _btnLogin.Visible = false;
        _btnSignUp.Visible = false;
        _btnCheckVerified.Visible = false;
        _btnResendVerify.Visible = false;
        // The button is added directly to the form rather than the flow panel, so BringToFront is
        // needed to draw it above the layout table.
        if (_btnActivateAms is null)
        {
            _btnActivateAms = new Button
            {
                Text = "AKTIFKAN AKUN AMS",
                Location = _btnLogin.Location,
                Size = new Size(Math.Max(_btnLogin.Width, 200), _btnLogin.Height),
            };
            _btnActivateAms.Click += async (_, _) => await DoActivateAmsAsync();
            Controls.Add(_btnActivateAms);
        }
        _btnActivateAms.Visible = _btnActivateAms.Enabled = true;
        _btnActivateAms.BringToFront();
        AcceptButton = _btnActivateAms;
        _lblStatus.ForeColor = Color.DarkOrange;
        _lblStatus.Text =
            $"Akun ATLAS ({AmsAccount.Email}) belum diaktifkan untuk AMS. Klik AKTIFKAN AKUN AMS untuk membuat akun AMS (terpisah dari MANAJEMEN SERVIS).";
    }

    private async System.Threading.Tasks.Task DoActivateAmsAsync()
    {
        // Guards the lazily created button, which only exists once ShowActivateAmsStage has run.
        if (_btnActivateAms is null) return;
        _btnActivateAms.Enabled = false;
        try
        {
            // After activation the flow skips the status check and goes straight to sending the
            // OTP.
            await AmsAccount.ActivateAmsAccountAsync();
            _btnActivateAms.Visible = false;
            _lblStatus.ForeColor = Color.DarkGreen;
            _lblStatus.Text = "Akun AMS aktif. Mengirim kode OTP...";
            await SendOtpAsync();
            ShowOtpStage();
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = Color.DarkRed;
            _lblStatus.Text = ex.Message;
            _btnActivateAms.Enabled = true;
        }
    }

    private async System.Threading.Tasks.Task SendOtpAsync()
    {
        _btnResend.Enabled = false;
        try
        {
            // The status label shows the returned text as-is, with a hint appended, e.g.
            // "<returned text> (cek inbox/spam)".
            string masked = await AmsAccount.RequestOtpAsync(_txtEmail.Text, _installId);
            _otpSent = true;
            _lblStatus.ForeColor = Color.DarkGreen;
            _lblStatus.Text = $"{masked} (cek inbox/spam)";
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = Color.DarkRed;
            _lblStatus.Text = "Kirim kode gagal: " + ex.Message;
        }
        finally
        {
            // Re-enabled in finally so the user can retry after either outcome.
            _btnResend.Enabled = true;
        }
    }

    private async System.Threading.Tasks.Task DoVerifyAsync()
    {
        _btnVerify.Enabled = false;
        _lblStatus.ForeColor = Color.DarkRed;
        _lblStatus.Text = "Memverifikasi…";
        try
        {
            // The code is trimmed so pasted spaces or line breaks do not cause a failed check.
            await AmsAccount.VerifyOtpAsync(_txtEmail.Text, _installId, _txtOtp.Text.Trim());
            // OK is the only result that skips the logout in the FormClosed handler, so the
            // session is kept only from this point.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _lblStatus.Text = ex.Message;
            // A wrong or expired code leaves the form open with the button re-enabled, so another
            // code can be entered or a new one requested.
            _btnVerify.Enabled = true;
        }
    }
}
