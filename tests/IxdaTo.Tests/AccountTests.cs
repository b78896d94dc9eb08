using System.Text.Json;
using System.Windows.Forms;
using IxdaTo.WinForms;

namespace IxdaTo.Tests;

[Collection("Awan")]
public class AccountTests
{
    readonly CloudStub _cloud;
    public AccountTests(CloudStub cloud) => _cloud = cloud;

    static string NewEmail() => "teknisi" + Guid.NewGuid().ToString("N")[..8] + "@toko.id";

    async Task<string> OtpFor(string email)
    {
        using var doc = JsonDocument.Parse(await _cloud.GetAsync("/stub/outbox?email=" + email));
        return doc.RootElement.GetProperty("code").GetString()!;
    }

    [Fact]
    public async Task LoginDialog_SignUpVerifyActivateOtp_ThenLicenceIsRefused()
    {
        var installId = Guid.NewGuid().ToString();
        var email = NewEmail();
        var form = Ui.Show(() => new AmsLoginForm("", installId));
        var status = (Label)Ui.Field(form, "_lblStatus")!;
        var txtEmail = (TextBox)Ui.Field(form, "_txtEmail")!;
        var txtPass = (TextBox)Ui.Field(form, "_txtPass")!;

        Ui.Click(form, "LOGIN");
        Ui.WaitFor(() => status.Text == "Email dan password wajib diisi.", "tolak kosong");

        Ui.Run(() => { txtEmail.Text = email; txtPass.Text = "rahasia1"; return 0; });
        Ui.Click(form, "DAFTAR");
        Ui.WaitFor(() => status.Text.StartsWith("Akun dibuat. Link verifikasi dikirim ke " + email), "daftar");
        Ui.Click(form, "SUDAH VERIFIKASI");
        Ui.WaitFor(() => status.Text.StartsWith("Email belum terverifikasi"), "belum verifikasi");

        await _cloud.GetAsync("/stub/verify?email=" + email);   // teknisi membuka link di email
        Ui.Click(form, "SUDAH VERIFIKASI");
        Ui.WaitFor(() => status.Text.Contains("belum diaktifkan untuk AMS"), "akun AMS belum ada");
        Ui.Click(form, "AKTIFKAN AKUN AMS");
        Ui.WaitFor(() => Ui.Run(() => ((TextBox)Ui.Field(form, "_txtOtp")!).Visible) && status.Text.Contains("dikirim ke"), "tahap OTP");

        var txtOtp = (TextBox)Ui.Field(form, "_txtOtp")!;
        Ui.Run(() => { txtOtp.Text = "000000"; return 0; });
        Ui.Click(form, "VERIFIKASI");
        Ui.WaitFor(() => status.Text == "Kode OTP salah atau kedaluwarsa.", "OTP salah");
        var code = await OtpFor(email);
        Ui.Run(() => { txtOtp.Text = code; return 0; });
        Ui.Click(form, "VERIFIKASI");
        Ui.WaitFor(() => form.IsDisposed || !form.Visible, "dialog selesai");
        Assert.Equal(DialogResult.OK, Ui.Run(() => form.DialogResult));

        Assert.True(AmsAccount.LoggedIn && AmsAccount.EmailVerified);
        Assert.Equal(email, AmsAccount.StoredActivationEmail(installId));
        Assert.True(AmsAccount.IsActivated(installId));
        // Server lisensi pengganti selalu menolak; tanpa token sah tidak ada lisensi.
        Assert.Null(await AmsAccount.RefreshLicenseAsync(installId));
        Assert.Null(AmsAccount.LoadLicense(installId, email));

        // Sesi tersimpan dipulihkan (token diperbarui ke server).
        Assert.True(await AmsAccount.TryRestoreAsync());
        Assert.Equal(email, AmsAccount.Email);
        AmsAccount.Logout();
        Assert.False(await AmsAccount.TryRestoreAsync());
    }

    [Fact]
    public async Task LoginDialog_WrongPasswordRefused_BukaTerbatasAtOtpStepKeepsNoSession()
    {
        var email = NewEmail();
        await AmsAccount.SignUpAsync(email, "benar123");
        await _cloud.GetAsync("/stub/verify?email=" + email);
        await AmsAccount.ActivateAmsAccountAsync();
        AmsAccount.Logout();
        var form = Ui.Show(() => new AmsLoginForm(email, Guid.NewGuid().ToString()));
        var status = (Label)Ui.Field(form, "_lblStatus")!;
        var pass = (TextBox)Ui.Field(form, "_txtPass")!;
        Ui.Run(() => { pass.Text = "salah999"; return 0; });
        Ui.Click(form, "LOGIN");
        Ui.WaitFor(() => status.Text == "Email atau password salah.", "password salah");
        Ui.Run(() => { pass.Text = "benar123"; return 0; });
        Ui.Click(form, "LOGIN");
        Ui.WaitFor(() => ((TextBox)Ui.Field(form, "_txtOtp")!).Visible, "tahap OTP");
        Ui.Click(form, "Buka Terbatas");
        Ui.WaitFor(() => form.IsDisposed || !form.Visible, "dialog ditutup");
        Assert.Equal(DialogResult.Ignore, Ui.Run(() => form.DialogResult));
        // Login yang dibatalkan (di tahap OTP) tidak meninggalkan sesi tersimpan.
        Assert.False(AmsAccount.LoggedIn);
        Assert.False(await AmsAccount.TryRestoreAsync());
    }

    [Fact]
    public async Task Mulai_SesiTersimpanDenganSandi_SalahSekaliTetapTerbuka_CekUlangMenyebutPenolakanServer_TanpaServerTetapLogin_TokenDitolakMintaLogin()
    {
        // Login + OTP untuk Install ID PC ini, lalu sandi pemilik; berkas install dikembalikan sesudahnya.
        var install = IxdaTo.Core.InstallIdentity.InstallId;
        var berkas = Path.Combine(ZENTATIA_MANAGEMENT.AppDataPaths.Root, "ams_install.json");
        var isiLama = File.Exists(berkas) ? File.ReadAllText(berkas) : null;
        var email = NewEmail();
        await AmsAccount.SignUpAsync(email, "benar123");
        await _cloud.GetAsync("/stub/verify?email=" + email);
        await AmsAccount.ActivateAmsAccountAsync();
        await AmsAccount.RequestOtpAsync(email, install);
        await AmsAccount.VerifyOtpAsync(email, install, await OtpFor(email));
        AmsAccount.SaveSandi(install, "4321");
        var f = (MainForm)Ui.Run(() => Program.BukaJendela(Array.Empty<string>())!);
        try
        {
            var teks = new List<string>();
            Ui.Run(() => { var l = (Label)Ui.Field(f, "_statusLabel")!; l.TextChanged += (_, _) => teks.Add(l.Text); return 0; });
            Ui.Post(() => f.Show());
            // Sesi tersimpan pun meminta sandi; satu sandi salah tidak menutup AMS.
            var sandi = (Form)null!;
            Ui.WaitFor(() => (sandi = Application.OpenForms.OfType<SandiForm>().FirstOrDefault(x => x.Visible)!) != null, "sandi diminta");
            var pass = (TextBox)Ui.Field(sandi, "_pass")!;
            Ui.Run(() => pass.Text = "1111");
            Ui.Click(sandi, "BUKA");
            Assert.Contains("Sisa percobaan: 2×", Ui.AnswerNotify());
            Assert.True(Ui.Run(() => sandi.Visible));
            Ui.Run(() => pass.Text = "4321");
            Ui.Click(sandi, "BUKA");
            Ui.WaitFor(() => teks.Contains($"Login sebagai {email}."), "sesi tersimpan dipakai");

            // CEK ULANG sesudah login + OTP menyebut alasan penolakan server lisensi.
            var overlay = (List<Panel>)Ui.Field(f, "_lockOverlays")!;
            Ui.Run(() => MainFormTests.Tabs(f).SelectedIndex = 4);
            Ui.Click(overlay[4], "CEK ULANG");
            Ui.WaitFor(() => teks.Contains("Masih terkunci: Lisensi ditolak: server lisensi pengganti tidak menerbitkan token."), "alasan server");
            MainFormTests.Tutup(f);

            // Mulai lagi saat internet toko putus: sesi tersimpan yang masih berlaku tetap dipakai (tombol LOGOUT).
            _cloud.Putus(() =>
            {
                f = (MainForm)Ui.Run(() => Program.BukaJendela(Array.Empty<string>())!);
                teks.Clear();
                Ui.Run(() => { var l = (Label)Ui.Field(f, "_statusLabel")!; l.TextChanged += (_, _) => teks.Add(l.Text); return 0; });
                Ui.Post(() => f.Show());
                Ui.WaitFor(() => (sandi = Application.OpenForms.OfType<SandiForm>().FirstOrDefault(x => x.Visible)!) != null, "sandi diminta lagi");
                Ui.Run(() => ((TextBox)Ui.Field(sandi, "_pass")!).Text = "4321");
                Ui.Click(sandi, "BUKA");
                Ui.WaitFor(() => teks.Contains($"Login sebagai {email}."), "sesi tersimpan dipakai tanpa server");
                Assert.Equal("LOGOUT", Ui.Run(() => ((Button)Ui.Field(f, "_btnLogin")!).Text));
                Assert.True(AmsAccount.LoggedIn);
            });

            // Server yang kembali tidak mengenal token lagi (401 "login ulang"): sesi tersimpan dibuang, dialog login muncul.
            MainFormTests.Tutup(f);
            f = (MainForm)Ui.Run(() => Program.BukaJendela(Array.Empty<string>())!);
            Ui.Post(() => f.Show());
            Ui.WaitFor(() => (sandi = Application.OpenForms.OfType<SandiForm>().FirstOrDefault(x => x.Visible)!) != null, "sandi diminta sekali lagi");
            Ui.Run(() => ((TextBox)Ui.Field(sandi, "_pass")!).Text = "4321");
            Ui.Click(sandi, "BUKA");
            var login = (Form)null!;
            Ui.WaitFor(() => (login = Application.OpenForms.OfType<AmsLoginForm>().FirstOrDefault(x => x.Visible)!) != null, "dialog login");
            Assert.False(AmsAccount.LoggedIn);
            Ui.Click(login, "Buka Terbatas");
            Ui.WaitFor(() => MainFormTests.Status(f).StartsWith("Mode terbatas"), "modus terbatas");
        }
        finally
        {
            if (!f.IsDisposed) MainFormTests.Tutup(f);
            AmsAccount.Logout();
            if (isiLama == null) File.Delete(berkas); else File.WriteAllText(berkas, isiLama);
        }
    }

    [Fact]
    public async Task Provisioning_NeedsOtpActivation_ThenDeviceKeysAndRegistryBelongToAccount()
    {
        var email = NewEmail();
        var installId = Guid.NewGuid().ToString();
        await AmsAccount.SignUpAsync(email, "benar123");
        await _cloud.GetAsync("/stub/verify?email=" + email);
        await AmsAccount.ActivateAmsAccountAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AmsAccount.RequestProvisionAsync(email, installId));
        Assert.Contains("aktivasi", ex.Message);   // MainForm memicu OTP ulang dari kata ini

        Assert.StartsWith("Kode 6 angka dikirim ke", await AmsAccount.RequestOtpAsync(email, installId));
        await AmsAccount.VerifyOtpAsync(email, installId, await OtpFor(email));
        var prov = await AmsAccount.RequestProvisionAsync(email, installId);
        AmsAccount.SaveProvisionedDevice(installId, prov.DeviceId);
        Assert.Equal(prov.DeviceId, AmsAccount.StoredDeviceId(installId));

        await AmsAccount.FetchDeviceKeyAsync(prov.DeviceId, installId);
        Assert.Equal(prov.SigSecret, DeviceKeyStore.SigSecret(prov.DeviceId));
        Assert.Equal(prov.DeviceSecret, DeviceKeyStore.DeviceSecret(prov.DeviceId));
        var reg = await AmsAccount.FetchDeviceRegistryAsync(prov.DeviceId);
        Assert.Equal((email, "active"), (reg!.Email, reg.Status));
        Assert.Null(await AmsAccount.FetchDeviceRegistryAsync("ATL-TIDAKADA"));

        Assert.Null(await AmsAccount.FetchBindingAsync(installId));
        await _cloud.PostAsync("/stub/binding", $"{{\"installId\":\"{installId}\",\"kodeKonter\":\"KTR-7\",\"status\":\"active\"}}");
        var b = await AmsAccount.FetchBindingAsync(installId);
        Assert.Equal(("KTR-7", true, "AKTIF"), (b!.KodeKonter, b.IsActive, b.StatusText));
    }

    [Fact]
    public void SandiForm_SetTwiceMin4_VerifyThreeTriesThenAbort()
    {
        var installId = Guid.NewGuid().ToString();
        var set = Ui.Run(() => new SandiForm(SandiForm.Mode.Set, installId));
        Ui.Post(() => set.ShowDialog());   // modal seperti tombol SANDI
        Ui.WaitFor(() => set.Visible, "dialog sandi");
        var pass = (TextBox)Ui.Field(set, "_pass")!;
        var pass2 = (TextBox)Ui.Field(set, "_pass2")!;
        Ui.Run(() => { pass.Text = "abc"; pass2.Text = "abc"; return 0; });
        Ui.Click(set, "SIMPAN");
        Assert.Contains("Sandi minimal 4 karakter.", Ui.AnswerNotify());
        Assert.True(Ui.Run(() => set.Visible));   // ditolak → dialog tetap terbuka
        Ui.Run(() => { pass.Text = "kunci99"; pass2.Text = "kunci98"; return 0; });
        Ui.Click(set, "SIMPAN");
        Assert.Contains("Konfirmasi sandi tidak sama.", Ui.AnswerNotify());
        Assert.False(AmsAccount.HasSandi(installId));
        Ui.Run(() => { pass.Text = "kunci99"; pass2.Text = "kunci99"; return 0; });
        Ui.Click(set, "SIMPAN");
        Ui.WaitFor(() => !set.Visible, "sandi tersimpan");
        Assert.Equal(DialogResult.OK, Ui.Run(() => set.DialogResult));
        Assert.True(AmsAccount.VerifySandi(installId, "kunci99"));

        var verify = Ui.Show(() => new SandiForm(SandiForm.Mode.Verify, installId));
        var vpass = (TextBox)Ui.Field(verify, "_pass")!;
        for (int i = 2; i >= 0; i--)
        {
            Ui.Run(() => { vpass.Text = "salah"; return 0; });
            Ui.Click(verify, "BUKA");
            Assert.Contains(i > 0 ? $"Sisa percobaan: {i}×" : "Sandi salah 3× — AMS ditutup.", Ui.AnswerNotify());
        }
        Ui.WaitFor(() => verify.DialogResult == DialogResult.Abort, "Abort");
        Ui.Run(() => { verify.Close(); return 0; });   // tampil tanpa modal: tidak tertutup sendiri (test sandi lain mencari dialog yang tampil)
        AmsAccount.ClearSandi(installId);
        Assert.False(AmsAccount.HasSandi(installId));
    }
}
