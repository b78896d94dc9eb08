/*
 * Shows a searchable reference library of net entries, read from a JSON file beside the executable
 * and merged with built-in defaults. The constructor loads the entries once, builds a search box,
 * a category dropdown, a list and a read-only rich-text detail pane, and then calls Filter. Each
 * change to the search text or the category reruns Filter, which rebuilds the list and selects its
 * first row. That selection triggers ShowDetail, which renders the chosen entry in five headed
 * sections. ShowLibrary opens the form modally and can pre-fill the search.
 */
using System.Diagnostics;
using System.Text.Json;

namespace IxdaTo.WinForms;

/// <summary>
/// One library record. Each property starts as an empty string, so entries whose JSON omits a field
/// still concatenate and display without null checks.
/// </summary>
public sealed class JalurEntry
{
    public string Kategori { get; set; } = "";
    public string Jenis { get; set; } = "";
    public string Contoh { get; set; } = "";
    public string NilaiDiode { get; set; } = "";
    public string NilaiOhm { get; set; } = "";
    public string RendahNormal { get; set; } = "";
    public string TandaShort { get; set; } = "";
    public string Verifikasi { get; set; } = "";
}

public sealed class PustakaJalurForm : Form
{
    public const string FileName = "pustaka_jalur.json";

    /// <summary>
    /// Filled once in the constructor and never reloaded; Filter only selects from it, so edits to
    /// the data file appear the next time the form is opened.
    /// </summary>
    private readonly List<JalurEntry> _all;
    private readonly TextBox _txtCari = new();
    private readonly ComboBox _cmbKat = new();
    private readonly ListView _list = new();
    private readonly RichTextBox _detail = new();
    private readonly Label _lblCount = new();

    public PustakaJalurForm()
    {
        Text = "PUSTAKA JALUR SCHEMATIC - Referensi Pengukuran";
        Width = 1150;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        // Must run before the category dropdown is filled below, because its items come from these
        // entries.
        _all = LoadEntries();

        // ---------------- top bar : search + kategori + open file
        var top = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = BackColor };
        var lb = new Label { Text = "Cari jalur:", AutoSize = true, Left = 8, Top = 12 };
        _txtCari.SetBounds(80, 8, 260, 24);
        _txtCari.PlaceholderText = "mis. CSI0_RDP, VA12_PMU, PPBUS, SIM";
        _txtCari.TextChanged += (_, _) => Filter();
        var lbK = new Label { Text = "Kategori:", AutoSize = true, Left = 352, Top = 12 };
        _cmbKat.SetBounds(415, 8, 130, 24);
        _cmbKat.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbKat.Items.Add("Semua");
        foreach (var k in _all.Select(e => e.Kategori).Distinct())
            _cmbKat.Items.Add(k);
        // The index is set before SelectedIndexChanged is subscribed, so this does not trigger a
        // Filter call while the form is still being assembled.
        _cmbKat.SelectedIndex = 0;
        _cmbKat.SelectedIndexChanged += (_, _) => Filter();
        var bOpen = new Button { Text = "Buka file data", Left = 556, Top = 8, Width = 110, Height = 24,
                                 ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        bOpen.Click += (_, _) =>
        {
            try
            {
                // Opens the data file with the shell's associated program. A missing file or a
                // missing association throws, and the message is shown to the user.
                Process.Start(new ProcessStartInfo(DataPath()) { UseShellExecute = true });
            }
            catch (Exception ex) { AmsNotify.Show(this, ex.Message, "Pustaka"); }
        };
        _lblCount.SetBounds(680, 12, 300, 20);
        top.Controls.AddRange(new Control[] { lb, _txtCari, lbK, _cmbKat, bOpen, _lblCount });

        // ---------------- pemberitahuan pentingnya verifikasi
        var warn = new Label
        {
            Dock = DockStyle.Top, Height = 40,
            Padding = new Padding(8, 4, 8, 4),
            ForeColor = Color.FromArgb(255, 210, 120),
            BackColor = Color.FromArgb(30, 38, 58),
            Text = "PENTING: nilai di bawah adalah perkiraan umum (diode mode: probe MERAH ke GND, "
                 + "HITAM ke jalur; board tanpa baterai). Selalu bandingkan dengan board normal yang "
                 + "sama tipe. Nilai rendah belum tentu short!"
        };

        // ---------------- split : list kiri, detail kanan
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.HideSelection = false;
        _list.Dock = DockStyle.Left;
        _list.Width = 560;
        _list.BackColor = Color.FromArgb(24, 32, 50);
        _list.ForeColor = Color.FromArgb(200, 215, 240);
        _list.Columns.Add("Kategori", 85);
        _list.Columns.Add("Jenis Jalur", 210);
        _list.Columns.Add("Contoh Nama Net", 250);
        _list.SelectedIndexChanged += (_, _) => ShowDetail();

        _detail.Dock = DockStyle.Fill;
        _detail.ReadOnly = true;
        _detail.BackColor = Color.FromArgb(12, 18, 30);
        _detail.ForeColor = Color.White;
        _detail.Font = new Font("Segoe UI", 10F);
        _detail.BorderStyle = BorderStyle.None;

        // Docked controls are laid out in reverse order of addition: top is placed first, then the
        // warning, then the list on the left, then the splitter, and the detail pane fills what
        // remains.
        Controls.Add(_detail);
        Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 4 });
        Controls.Add(_list);
        Controls.Add(warn);
        Controls.Add(top);

        Filter();
    }

    public static void ShowLibrary(IWin32Window owner, string? query = null)
    {
        using var f = new PustakaJalurForm();
        // Setting Text raises TextChanged, so the list is refiltered before the dialog appears.
        if (!string.IsNullOrWhiteSpace(query)) f._txtCari.Text = query;  // pre-fill search dari net terpilih
        f.ShowDialog(owner);
    }

    // ------------------------------------------------------------------ data
    private static string DataPath() => Path.Combine(AppContext.BaseDirectory, FileName);

    internal static List<JalurEntry> LoadEntries()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<List<JalurEntry>>(File.ReadAllText(path));
                // A null or empty list from the file falls through to rewriting the file with the
                // defaults.
                if (loaded != null && loaded.Count > 0)
                {
                    // Gabungkan: entri dari file, ditambah entri bawaan yang jenisnya belum ada
                    // (jadi file lama otomatis dapat jalur baru seperti STULCH/RDP/TAS3001DAIP).
                    var have = new HashSet<string>(loaded.Select(e => e.Jenis), StringComparer.OrdinalIgnoreCase);
                    loaded.AddRange(PustakaJalurData.Default().Where(d => !have.Contains(d.Jenis)));
                    return loaded;
                }
            }
            var list = PustakaJalurData.Default();
            File.WriteAllText(path, JsonSerializer.Serialize(list, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            return list;
        }
        catch { return PustakaJalurData.Default(); }
    }

    // ------------------------------------------------------------------ filter
    private void Filter()
    {
        var q = _txtCari.Text.Trim();
        var kat = _cmbKat.SelectedItem as string ?? "Semua";
        // Splitting on space, underscore and hyphen lets a query such as "csi0 rdp" match
        // CSI0_RDP. An entry passes if the whole query appears in its text, or if each token does;
        // here CSI0 and RDP are both found.
        var tokens = q.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in _all)
        {
            if (kat != "Semua" && e.Kategori != kat) continue;
            var hay = (e.Jenis + " " + e.Contoh + " " + e.RendahNormal + " " + e.TandaShort).ToUpperInvariant();
            if (q.Length > 0 && !hay.Contains(q.ToUpperInvariant())
                             && !tokens.All(t => hay.Contains(t.ToUpperInvariant()))) continue;

            var it = new ListViewItem(new[] { e.Kategori, e.Jenis, e.Contoh }) { Tag = e };
            _list.Items.Add(it);
        }
        _list.EndUpdate();
        _lblCount.Text = $"{_list.Items.Count} dari {_all.Count} entri";
        // Selecting a row raises SelectedIndexChanged, which renders the detail. When there are no
        // rows, the previous detail is cleared instead.
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        else _detail.Clear();
    }

    private void ShowDetail()
    {
        // Nothing happens when no row is selected, so the previous text stays until Filter clears
        // it or a row is chosen.
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not JalurEntry e) return;
        _detail.Clear();

        // H writes a bold heading line and B writes a body paragraph followed by a blank line.
        // Each sets the selection font and color first so that the appended text takes that style.
        void H(string t, Color c)
        {
            _detail.SelectionFont = new Font("Segoe UI", 11F, FontStyle.Bold);
            _detail.SelectionColor = c;
            _detail.AppendText(t + "\n");
        }
        void B(string t)
        {
            _detail.SelectionFont = new Font("Segoe UI", 10F);
            _detail.SelectionColor = Color.FromArgb(215, 225, 240);
            _detail.AppendText(t + "\n\n");
        }

        _detail.SelectionFont = new Font("Segoe UI", 14F, FontStyle.Bold);
        _detail.SelectionColor = Color.FromArgb(120, 255, 160);
        _detail.AppendText(e.Jenis + "  [" + e.Kategori + "]\n\n");

        // Token utama yang mau dicari di kamus kepanjangan/fungsi.
        var tok = (e.Contoh.Split(new[] { ',', ';', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? e.Jenis).Trim();

        // 1) KEPANJANGAN & FUNGSI
        H("1. Kepanjangan & fungsi (contoh: " + tok + ")", Color.FromArgb(140, 190, 255));
        // The first token of the sample nets, or Jenis when there is none, is looked up for its
        // explanation. For example, sample "CSI0_RDP, CSI1_RDP" gives CSI0_RDP.
        B(JalurTokenDict.ExplainText(tok).TrimEnd());

        // 2) Terhubung ke apa / perilaku normal
        H("2. Terhubung ke / perilaku normal", Color.FromArgb(120, 255, 160));
        B("Contoh net: " + e.Contoh + "\n" + e.RendahNormal);

        // 3) Panduan ukur
        H("3. Panduan ukur (rentang umum, bukan vonis)", Color.FromArgb(140, 190, 255));
        B("Mode dioda: " + e.NilaiDiode + "\nOhm: " + e.NilaiOhm);

        // 4) Tanda short
        H("4. Tanda yang perlu dicek lebih lanjut", Color.FromArgb(255, 160, 120));
        B(e.TandaShort);

        // 5) Verifikasi
        H("5. Cara verifikasi", Color.FromArgb(255, 210, 120));
        B(e.Verifikasi);

        // Moves the caret back to the start so the pane shows the title instead of the end of the
        // appended text.
        _detail.SelectionStart = 0;
        _detail.ScrollToCaret();
    }
}
