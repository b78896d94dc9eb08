using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;
using IxdaTo.WinForms;

namespace IxdaTo.WinForms;

/// <summary>
/// Jendela anak ketiga alat ukur (alat-ukur / power-supply / usb-analyzer), masing-masing
/// dengan bar nota CASE (<see cref="AmsNotaBar"/>) yang mengikuti <see cref="AmsNota"/>.
/// </summary>
public sealed class ToolHostForm : Form
{
    /// <summary>Pasokan konteks CASE ke program lewat <see cref="AmsNota.Current"/>.</summary>
    private readonly List<Action> _pushNota = new();

    private ToolHostForm(Control tool, string title, int desiredWidth = 1180, int desiredHeight = 800)
    {
        Text = title;
        FitToWorkingArea(desiredWidth, desiredHeight);

        var nota = new AmsNotaBar();
        tool.Dock = DockStyle.Fill;
        Controls.Add(tool);
        Controls.Add(nota);

        AmsNota.Changed += (_, _) => PushNota();
        PushNota();
    }

    private void PushNota()
    {
        foreach (var action in _pushNota)
        {
            try { action(); } catch { /* konteks usang jangan menjatuhkan jendela */ }
        }
    }

    private void FitToWorkingArea(int desiredWidth, int desiredHeight)
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        int width = Math.Min(desiredWidth, area.Width - 16);
        int height = Math.Min(desiredHeight, area.Height - 16);

        StartPosition = FormStartPosition.Manual;
        Size = new Size(width, height);
        Location = new Point(area.Left + (area.Width - width) / 2,
                             Math.Max(area.Top, area.Top + (area.Height - height) / 2));
    }

    /// <summary>
    /// Formulir anak (PSU M3005D, USB Analyzer) dijadikan panel tanpa bingkai
    /// di dalam bingkai utama.
    /// </summary>
    private static Control EmbedForm(Form form)
    {
        form.TopLevel = false;
        form.FormBorderStyle = FormBorderStyle.None;
        form.MinimumSize = Size.Empty;
        form.Dock = DockStyle.Fill;
        form.Visible = true;
        return form;
    }

    public static ToolHostForm AlatUkur()
    {
        AmsToolContext.ToolName = "alat-ukur";
        var tab = new AlatUkurTab(new IxdaTo.Core.DeviceManager());
        var host = new ToolHostForm(tab, "ALAT UKUR — SANWA CD800a · IXDATO SYSTEM", 1180, 800);

        // Mode Syarat Kerja: judul & workflow menyebut syarat yang dipilih teknisi, bukan
        // "ALAT UKUR" generik.
        if (AmsToolContext.AdaSyaratKerja)
        {
            string syarat = AmsToolContext.SyaratKerja;
            string peran = SyaratKerjaCatalog.KomponenDari(syarat) == null
                ? ""
                : AmsToolContext.SyaratPasif ? " (PASIF)" : " (AKTIF)";
            host.Text = $"ALAT UKUR — {SyaratKerjaCatalog.Judul(syarat)}{peran} · IXDATO SYSTEM";
            tab.SiapkanSyaratKerja(syarat);
        }

        return host;
    }

    public static ToolHostForm PowerSupply()
    {
        AmsToolContext.ToolName = "power-supply";
        return new ToolHostForm(EmbedForm(new PsuM3005DForm()), "POWER SUPPLY — M3005D · IXDATO SYSTEM", 1180, 800);
    }

    /// <summary>
    /// USB Analyzer: konteks CASE dari nota diteruskan ke formulir setiap kali nota berubah.
    /// </summary>
    public static ToolHostForm UsbAnalyzer()
    {
        AmsToolContext.ToolName = "usb-analyzer";
        var form = new ZALDELIA.ProgramServis.UsbAnalyzerForm();
        var host = new ToolHostForm(EmbedForm(form), "USB ANALYZER · IXDATO SYSTEM", 1180, 800);
        host._pushNota.Add(() =>
        {
            try
            {
                var noCase = AmsNota.Current;
                var dev = AmsNota.EffectiveDevice();
                string merk = AmsToolContext.ArgMerk ?? dev.Merk ?? "";
                string tipe = AmsToolContext.ArgType ?? dev.Type ?? "";
                form.SetCaseContext(noCase, merk, tipe);
                var kerusakan = AmsToolContext.ArgKerusakan;
                if (!string.IsNullOrWhiteSpace(kerusakan)) form.SetKerusakan(kerusakan);
            }
            catch { /* konteks usang jangan menjatuhkan jendela ini */ }
        });
        host.PushNota();
        return host;
    }
}
