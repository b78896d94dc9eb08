namespace IxdaTo.WinForms;

/// <summary>
/// Tab SBR: buka SCHEMATIC BOARDVIEW READER (companion app, lewat <see cref="SbrLauncher"/>) dengan konteks
/// nota aktif, plus katalog DATASHEET dan SCHEMATIC di dalam AMS.
/// </summary>
public sealed class SbrTab : UserControl
{
    public SbrTab()
    {
        Dock = DockStyle.Fill;
        var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
        var btnBuka = new Button { Text = "BUKA SBR", Width = 150, Height = 28 };
        btnBuka.Click += (_, _) => SbrLauncher.OpenNota(FindForm(), KonteksNota());
        var btnFile = new Button { Text = "BUKA FILE BOARD…", Width = 170, Height = 28 };
        btnFile.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "File board / schematic untuk SBR", Multiselect = true };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                SbrLauncher.OpenNota(FindForm(), KonteksNota(), dlg.FileNames);
        };
        strip.Controls.AddRange(new Control[] { btnBuka, btnFile });

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("DATASHEET") { Controls = { new DatasheetSchematicTab("datasheet") } });
        tabs.TabPages.Add(new TabPage("SCHEMATIC") { Controls = { new DatasheetSchematicTab("schematic") } });
        Controls.Add(tabs);
        Controls.Add(strip);
    }

    private static SbrLauncher.NotaKonteks? KonteksNota()
    {
        var d = AmsNota.EffectiveDevice();
        return AmsNota.Current.Length == 0 && !d.Ada ? null : new SbrLauncher.NotaKonteks(AmsNota.Current, d.Merk, d.Type, d.Jenis);
    }
}
