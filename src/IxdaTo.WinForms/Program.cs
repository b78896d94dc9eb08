namespace IxdaTo.WinForms;

/// <summary>
/// Awal program. Tanpa argumen: jendela utama. <c>rekam-thermal</c>: jendela utama langsung di REKAM VIDEO
/// (thermal + injeksi 2-view). Modus standalone dari launcher AMS (lihat <see cref="AmsToolContext"/>):
/// <c>alat-ukur|power-supply|usb-analyzer [nota=..] [merk=..] [type=..] [kerusakan=..] [soc=..] [syarat=..] [pasif] [syarat-rel=..] [hws=..]</c>.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = BukaJendela(args);
        if (form != null) Application.Run(form);
    }

    internal static Form? BukaJendela(string[] args)
    {
        if (args.Length == 0) return new MainForm();
        var alat = args[0].ToLowerInvariant();
        if (alat == "rekam-thermal") return new MainForm(bukaRekamThermal: true);
        if (alat is not ("alat-ukur" or "power-supply" or "usb-analyzer"))
        {
            AmsNotify.Warn("Perintah tidak dikenal: " + args[0] + "\nPakai: alat-ukur | power-supply | usb-analyzer | rekam-thermal");
            return null;
        }
        BacaArgumen(args.Skip(1));
        // Alat hardware standalone tetap di balik lisensi: token AMS yang sah untuk Install ID + email aktivasi ini.
        var installId = IxdaTo.Core.InstallIdentity.InstallId;
        var email = AmsAccount.StoredActivationEmail(installId);
        if (email == null || AmsAccount.LoadLicense(installId, email) == null)
        {
            AmsNotify.Show("Lisensi hardware belum aktif di PC ini.\nBuka IXDATO SYSTEM, login + aktivasi OTP, lalu jalankan alat lagi.",
                "IXDATO SYSTEM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return BukaAlat(alat);
    }

    /// <summary>Jendela alat (di balik lisensi). Nota launcher dipilih bersama record DB servis-nya, seperti dari bar nota.</summary>
    internal static Form BukaAlat(string alat)
    {
        var nota = AmsToolContext.ArgNota;
        if (!string.IsNullOrWhiteSpace(nota)) AmsNota.Select(nota, LocalServisDb.FindForCase(null, nota));
        return alat switch
        {
            "alat-ukur" => ToolHostForm.AlatUkur(),
            "power-supply" => ToolHostForm.PowerSupply(),
            _ => ToolHostForm.UsbAnalyzer(),
        };
    }

    /// <summary>Argumen <c>kunci=nilai</c> launcher → <see cref="AmsToolContext"/>; yang tidak dikirim tetap seperti adanya.</summary>
    internal static void BacaArgumen(IEnumerable<string> args)
    {
        foreach (var a in args)
        {
            int eq = a.IndexOf('=');
            var kunci = (eq < 0 ? a : a.Substring(0, eq)).TrimStart('-').ToLowerInvariant();
            var nilai = eq < 0 ? "" : a.Substring(eq + 1).Trim();
            switch (kunci)
            {
                case "nota": AmsToolContext.ArgNota = nilai; break;
                case "merk": AmsToolContext.ArgMerk = nilai; break;
                case "type": AmsToolContext.ArgType = nilai; break;
                case "kerusakan": AmsToolContext.ArgKerusakan = nilai; break;
                case "soc": AmsToolContext.ArgSoc = nilai; break;
                case "syarat": AmsToolContext.SyaratKerja = nilai; break;
                case "pasif": AmsToolContext.SyaratPasif = true; break;
                case "syarat-rel": AmsToolContext.ArgSyaratRelFile = nilai; break;
                case "hws": AmsToolContext.ArgHwsDokumen = nilai; break;
            }
        }
    }
}
