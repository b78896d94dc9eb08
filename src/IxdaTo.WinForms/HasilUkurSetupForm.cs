/*
 * Shows a modal dialog that collects the identity of the device (jenis, merk, tipe) and a syarat
 * kerja before a measurement session starts. On a valid confirm it builds a HasilUkurSession in
 * Session and closes with DialogResult.OK. The constructor builds the layout, picks the default
 * syarat and prefills the device fields. The catalog loads asynchronously once the form is shown.
 * From then on, editing jenis rebuilds the merk list and editing merk rebuilds the tipe list. The
 * PASIF/AKTIF mode is never chosen by the user; it is derived from AlatUkurTab.LastFunc and
 * LastUnit, both for the label and again at confirm.
 */
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

/// <summary>Identitas device &amp; mode ukur untuk Registry Measurement Data — di-prompt sebelum @fitur aktif-ukur.</summary>
public sealed class HasilUkurSetupForm : Form
{
    /// <summary>
    /// Stays null unless MULAI PENGUKURAN passes validation, so callers should read it only after a
    /// DialogResult of OK.
    /// </summary>
    public HasilUkurSession? Session { get; private set; }

    /// <summary>
    /// DropDown style lets the user type values that are not in the catalog; the text, not the
    /// selected item, is what gets saved.
    /// </summary>
    private readonly ComboBox _cmbJenis = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
    private readonly ComboBox _cmbMerk = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
    private readonly ComboBox _cmbTipe = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
    /// <summary>
    /// DropDownList restricts input to the listed options: four fixed codes followed by the
    /// component labels.
    /// </summary>
    private readonly ComboBox _cmbSyarat = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Label _lblMode = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(120, 255, 160), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
    /// <summary>
    /// Empty until LoadKatalogAsync succeeds; while it is empty, merk and tipe get no suggestions
    /// and jenis uses its fallback list.
    /// </summary>
    private List<MerkTypeItem> _katalog = new();

    public HasilUkurSetupForm()
    {
        Text = "SESI PENGUKURAN — identitas device & mode ukur";
        Width = 520; Height = 400; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Color.FromArgb(18, 24, 38); ForeColor = Color.White;

        var lay = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1 };
        // Each call adds two rows, an auto-sized caption and a 32px control, placed at
        // RowStyles.Count - 1; for example, the first call fills rows 0 and 1. Calls must
        // therefore run in display order.
        void row(string label, Control c)
        {
            lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lay.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.Silver }, 0, lay.RowStyles.Count - 1);
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            lay.Controls.Add(c, 0, lay.RowStyles.Count - 1);
        }

        // Mode ukur — OTOMATIS dari alat ukur (sesi Alat Ukur), bukan pilihan manual.
        row("MODE PENGUKURAN (mengikuti ALAT UKUR):", _lblMode);

        row("JENIS DEVICE:", _cmbJenis);
        row("MERK (katalog Hostinger):", _cmbMerk);
        row("TIPE (katalog Hostinger):", _cmbTipe);
        row("SYARAT KERJA (CPU / storage / komponen):", _cmbSyarat);

        // Syarat kerja — default CPU (katalog lengkap di dropdown), kecuali konteks alat
        // atau storage nota sudah menentukan syarat kerja tertentu.
        var opsi = new List<object> { "CPU", "UFS", "eMMC", "NAND" };
        foreach (var kc in SyaratKerjaCatalog.KomponenSemua)
        {
            opsi.Add(kc.Label);
        }
        _cmbSyarat.Items.AddRange(opsi.ToArray());
        // Default priority is the tool context first, then the storage type of the current nota
        // record, then CPU.
        string sc = SyaratKerjaCatalog.Normalize(AmsToolContext.SyaratKerja);
        if (sc.Length == 0)
        {
            sc = SyaratKerjaCatalog.DariStorage(AmsNota.CurrentRecord?.StorageType);
        }
        if (sc.Length == 0)
        {
            sc = "CPU";
        }
        var kComp = SyaratKerjaCatalog.KomponenDari(sc);
        // Maps the normalized code back to its display spelling, for example "EMMC" becomes
        // "eMMC"; a component match uses its label, and any other code falls to "CPU".
        _cmbSyarat.SelectedItem = kComp != null ? kComp.Label : sc == "EMMC" ? "eMMC" : sc == "UFS" ? "UFS" : sc == "NAND" ? "NAND" : "CPU";
        _cmbSyarat.SelectedIndexChanged += (_, _) => RefreshModeHint();
        RefreshModeHint();

        // ISI OTOMATIS (read-only, murni dari backend): device yang DIPILIH di katalog.
        var dev = AmsNota.EffectiveDevice();
        // Without a chosen device the three boxes stay empty and the auto-fill button is disabled.
        if (dev.Ada)
        {
            // No cascade fires here because the TextChanged handlers are attached later in the
            // constructor.
            _cmbJenis.Text = dev.Jenis;       // program: isi otomatis dari pilihan device
            _cmbMerk.Text = dev.Merk;
            _cmbTipe.Text = dev.Type;
        }
        string note = dev.Ada
            ? $"ISI DARI PILIHAN: {dev.Jenis} {dev.Merk} {dev.Type}" +
              (dev.Kondisi.Length > 0 ? " · " + dev.Kondisi : "") +
              (string.IsNullOrEmpty(AmsNota.Current) ? " (tanpa nota)" : "")
            : "ISI DARI PILIHAN (belum ada nota / device dipilih)";
        var btnAutoFill = new Button
        {
            Text = note,
            Dock = DockStyle.Top, Height = 34, ForeColor = Color.Black,
            BackColor = Color.FromArgb(140, 220, 255), Enabled = dev.Ada
        };
        // Reapplies the device captured at construction, overwriting any manual edits.
        btnAutoFill.Click += (_, _) =>
        {
            // Isi identitas sesi dari device pilihan.
            _cmbJenis.Text = dev.Jenis;
            _cmbMerk.Text = dev.Merk;
            _cmbTipe.Text = dev.Type;
        };
        lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        lay.Controls.Add(btnAutoFill, 0, lay.RowStyles.Count - 1);

        var btnOk = new Button
        {
            Text = "MULAI PENGUKURAN",
            Dock = DockStyle.Top, Height = 40, ForeColor = Color.Black, BackColor = Color.FromArgb(120, 220, 140),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        btnOk.Click += (_, _) =>
        {
            // Merk is the only required field; a blank jenis or tipe is accepted.
            if (string.IsNullOrWhiteSpace(_cmbMerk.Text))
            {
                AmsNotify.Show(this, "MERK wajib diisi.", "SESI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Mode OTOMATIS dari alat ukur — tidak dipilih manual walau user mau.
            bool pasif = SyaratKerjaCatalog.ModeDariFungsi(AlatUkurTab.LastFunc, AlatUkurTab.LastUnit) == "PASIF";
            string sy = SyaratKerjaCatalog.Normalize(_cmbSyarat.Text); // label bebas diterima
            string mode = pasif ? "PASIF" : "AKTIF";
            // A syarat that normalizes to "PASIF" is saved as empty, while Bagian and Titik still
            // receive the normalized value.
            string syarat = sy == "PASIF" ? "" : sy;
            Session = new HasilUkurSession
            {
                Jenis = _cmbJenis.Text.Trim(),
                Merk = _cmbMerk.Text.Trim(),
                Tipe = _cmbTipe.Text.Trim(),
                Bagian = SyaratKerjaCatalog.Bagian(sy),
                NotaId = AmsNota.Current ?? "",
                Mode = mode,
                Syarat = syarat,
                // Catat pin ARGUMEN terbaca saat diagnosa.
                Titik = SyaratKerjaCatalog.TitikSyarat(sy, pasif, AmsToolContext.ArgSoc)
            };
            DialogResult = DialogResult.OK;
            Close();
        };
        lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        lay.Controls.Add(btnOk, 0, lay.RowStyles.Count - 1);

        Controls.Add(lay);

        // Attached after the prefill so the constructor's Text assignments don't rebuild lists
        // before the catalog exists.
        _cmbJenis.TextChanged += (_, _) => FillMerk();
        _cmbMerk.TextChanged += (_, _) => FillTipe();
        // Loading after Shown lets the dialog appear at once; the hint is refreshed in case the
        // reading changed since construction.
        Shown += async (_, _) => { RefreshModeHint(); await LoadKatalogAsync(); };
    }

    private void RefreshModeHint()
    {
        // Mode OTOMATIS dari fungsi alat ukur: PASIF atau AKTIF.
        bool pasif = SyaratKerjaCatalog.ModeDariFungsi(AlatUkurTab.LastFunc, AlatUkurTab.LastUnit) == "PASIF";
        // For example, func "DC" and unit "V" give "DC V"; if both are empty, the placeholder text
        // is used.
        string f = (AlatUkurTab.LastFunc + " " + AlatUkurTab.LastUnit).Trim();
        if (f.Length == 0)
        {
            f = "belum terbaca";
        }
        _lblMode.Text = pasif ? $"PENGUKURAN PASIF — {f} (DIODA/OHM)" : $"PENGUKURAN AKTIF — {f} (TEGANGAN/ARUS)";
        _lblMode.ForeColor = pasif ? Color.FromArgb(255, 210, 120) : Color.FromArgb(120, 255, 160);
        // Syarat kerja bebas dipilih; hanya label untuk pembanding.
        _cmbSyarat.Enabled = true;
    }

    private async Task LoadKatalogAsync()
    {
        try
        {
            // Muat katalog: pilihan JENIS→MERK→TIPE ikut katalog Hostinger (master_merk_type).
            var r = await AtlasManagementApiClient.ListMasterMerkTypeAsync(null, null, 5000);
            // A failed or empty response keeps the previous catalog.
            if (r.Ok && r.Items.Count > 0)
            {
                _katalog = r.Items;
            }
        }
        catch { }
        FillJenis();
        FillMerk();
    }

    private void FillJenis()
    {
        // Saved and restored around the item rebuild so the typed or prefilled value survives.
        string cur = _cmbJenis.Text;
        List<string> src = _katalog
            .Select(k => k.Jenis)
            .Where(j => j != "")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(j => j)
            .ToList();
        if (src.Count == 0)
        {
            src = new List<string> { "HP", "Tablet", "Laptop", "Jam", "Modem", "Lainnya" };
        }
        // Satu-satunya opsi non-katalog yang SAH: "Lainnya" (untuk barang yang belum masuk katalog).
        if (!src.Contains("Lainnya", StringComparer.OrdinalIgnoreCase))
        {
            src.Add("Lainnya");
        }
        _cmbJenis.Items.Clear();
        _cmbJenis.Items.AddRange(src.Cast<object>().ToArray());
        _cmbJenis.Text = cur;
    }

    private void FillMerk()
    {
        string jenis = _cmbJenis.Text.Trim();
        List<string> src = _katalog
            .Where(k => jenis == "" || k.Jenis.Equals(jenis, StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Merk)
            .Where(m => m != "")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m)
            .ToList();
        string cur = _cmbMerk.Text;
        _cmbMerk.Items.Clear();
        _cmbMerk.Items.AddRange(src.Cast<object>().ToArray());
        _cmbMerk.Text = cur;
    }

    private void FillTipe()
    {
        string jenis = _cmbJenis.Text.Trim();
        string merk = _cmbMerk.Text.Trim();
        List<string> src = _katalog
            .Where(k => (jenis == "" || k.Jenis.Equals(jenis, StringComparison.OrdinalIgnoreCase))
                        && k.Merk.Equals(merk, StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Type)
            .Where(t => t != "")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t)
            .ToList();
        // Restores the current text after the rebuild, as in FillJenis.
        string cur = _cmbTipe.Text;
        _cmbTipe.Items.Clear();
        _cmbTipe.Items.AddRange(src.Cast<object>().ToArray());
        _cmbTipe.Text = cur;
    }
}
