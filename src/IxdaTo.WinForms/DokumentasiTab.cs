/*
 * Runs a WinForms tab for recording repair-job documentation against a job number ("nota"):
 * customer and device details, plus one photo or video with a caption for each stage. The
 * customer/device record is saved as JSON under the servis folder and reloaded whenever the nota
 * text changes; the _loading flag stops those reloads from writing a half-filled record back.
 * SaveAsync copies the picked media into a per-nota, per-stage folder, appends an entry to a
 * shared JSON index, and posts the entry to the local hub when it is running. RefreshTables
 * rebuilds the three tables from that index, and the brand/type catalog fills the combo boxes,
 * from the remote client if it answers and from the local catalog otherwise.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IxdaTo.Broker;
using ZENTATIA_MANAGEMENT;

namespace IxdaTo.WinForms;

public sealed class DokumentasiTab : UserControl
{
    /// <summary>
    /// Supplies IsRunning, ActualPort and the store token used when SaveAsync posts a document to
    /// the hub's HTTP endpoint.
    /// </summary>
    private readonly MeasurementHub _hub;
    /// <summary>
    /// Full path of the media picked for the next save, or null when none is picked; SaveAsync
    /// copies from it and then resets it.
    /// </summary>
    private string? _photoPath;
    /// <summary>
    /// Set together with _photoPath from the file extension; it decides the file-name fallback
    /// extension, whether Base64 is embedded and the "[VIDEO]" caption prefix.
    /// </summary>
    private bool _isVideo;
    /// <summary>
    /// The root for everything this tab writes: "photos", "servis/&lt;nota&gt;/..." and the shared
    /// index file.
    /// </summary>
    private readonly string _docDir;
    private readonly string _photoDir;
    private readonly string _indexPath;

    private readonly TextBox _txtNota = new();
    private readonly TextBox _txtNama = new();
    private readonly TextBox _txtAlamat = new();
    private readonly TextBox _txtWa = new();
    private readonly ComboBox _cmbJenis = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _cmbMerk = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _cmbTipe = new() { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Replaced as a whole by LoadKatalogAsync; FillJenis, FillMerk and FillTipe only read it, so
    /// it is empty until the catalog load finishes.
    /// </summary>
    private List<MerkTypeItem> _katalog = new();
    private readonly TextBox _txtKerusakan = new();
    private readonly ComboBox _cmbStage = new();
    private readonly TextBox _txtCaption = new();
    private readonly Button _btnPick = new();
    private readonly Button _btnSave = new();
    private readonly Label _lblPhoto = new();
    private readonly ListView _lvAnalisa = new();
    private readonly ListView _lvKerja = new();
    private readonly ListView _lvHasil = new();
    private readonly Label _lblStatus = new();
    /// <summary>
    /// Checked by SaveServisRecord, so setting several fields in a row cannot save a record that
    /// mixes old and new values.
    /// </summary>
    private bool _loading; // LoadServisRecord sedang mengisi field: jangan simpan setengah jadi



    public DokumentasiTab(MeasurementHub hub)
    {
        _hub = hub;
        _docDir = Path.Combine(AppDataPaths.Root, "dokumentasi");
        _photoDir = Path.Combine(_docDir, "photos");
        _indexPath = Path.Combine(_docDir, "docs-index.json");
        // Creating "photos" also creates the dokumentasi root, so later writes to the index and
        // the servis folder have a parent folder.
        Directory.CreateDirectory(_photoDir);
        // Runs before the UI is built, so the first nota load already finds records in the
        // per-nota layout.
        TidyLegacyIdentity();

        BuildUi();
        RefreshTables();
        // Started without awaiting so the constructor is not blocked; the combo boxes are filled
        // once the remote call returns or fails.
        _ = LoadKatalogAsync();

        // A typed device kind narrows the brand and type lists. If no nota exists yet, one is
        // generated so the record has a key to be saved under.
        _cmbJenis.TextChanged += (_, _) =>
        {
            FillMerk(); FillTipe();
            if (_txtNota.Text.Trim().Length == 0) _txtNota.Text = NewNota();
            SaveServisRecord();
        };
        _cmbMerk.TextChanged += (_, _) => { FillTipe(); SaveServisRecord(); };
        _cmbTipe.TextChanged += (_, _) => SaveServisRecord();
        _txtNama.Leave += (_, _) => SaveServisRecord();
        _txtAlamat.Leave += (_, _) => SaveServisRecord();
        _txtWa.Leave += (_, _) => SaveServisRecord();
        _txtKerusakan.Leave += (_, _) => SaveServisRecord();

        // Typing or setting a nota that already has a saved record fills the customer and device
        // fields from it; an unknown nota leaves the fields as they are.
        _txtNota.TextChanged += (_, _) =>
        {
            var n = _txtNota.Text.Trim();
            if (n.Length > 0) LoadServisRecord(n);
        };

        // The shared nota can change from outside the UI thread, so the update is marshalled with
        // BeginInvoke. Errors are ignored, for example when the control has no window handle yet
        // or is already disposed.
        AmsNota.Changed += (_, _) =>
        {
            try { BeginInvoke(new Action(SyncNotaFromShared)); } catch { }
        };
        SyncNotaFromShared();
    }

    /// <summary>
    /// An empty shared nota is ignored so the tab's own nota is kept; a non-empty one goes through
    /// _txtNota.TextChanged and loads its record.
    /// </summary>
    private void SyncNotaFromShared()
    {
        var s = AmsNota.Current;
        if (s.Length > 0) _txtNota.Text = s;
    }

    private static readonly Color BgDark = Color.FromArgb(18, 24, 38);
    private static readonly Color BgPanel = Color.FromArgb(24, 32, 50);
    private static readonly Color BgInput = Color.FromArgb(30, 40, 60);
    private static readonly Color FgText = Color.FromArgb(235, 240, 250);
    private static readonly Color FgDim = Color.FromArgb(140, 150, 170);
    private static readonly Color Acc = Color.FromArgb(140, 220, 255);
    private static readonly Color BtnBg = Color.FromArgb(230, 230, 235);

    /// <summary>
    /// Walks the control tree recursively. The save button is skipped so it keeps its accent
    /// colour, and bold labels get the accent colour while other labels get the normal text colour.
    /// </summary>
    private void ApplyTheme(Control root)
    {
        foreach (Control c in root.Controls)
        {
            switch (c)
            {
                case TextBox tb: tb.BackColor = BgInput; tb.ForeColor = FgText; tb.BorderStyle = BorderStyle.FixedSingle; break;
                case ComboBox cb: cb.BackColor = BgInput; cb.ForeColor = FgText; cb.FlatStyle = FlatStyle.Flat; break;
                case ListView lv: lv.BackColor = BgPanel; lv.ForeColor = FgText; break;
                case Label lb: lb.ForeColor = lb.Font.Bold ? Acc : FgText; break;
                case Button btn when btn != _btnSave:
                    btn.BackColor = BtnBg; btn.ForeColor = Color.Black; btn.FlatStyle = FlatStyle.Flat; break;
                case PictureBox pb: pb.BackColor = BgDark; break;
            }

            // Any control still on a default light background, such as layout panels, is switched
            // to the dark background.
            if (c.BackColor == Color.White || c.BackColor == Color.WhiteSmoke || c.BackColor == SystemColors.Control)
                c.BackColor = BgDark;

            if (c.HasChildren) ApplyTheme(c);
        }
    }



    private void BuildUi()
    {
        Dock = DockStyle.Fill;
        BackColor = BgDark;
        ForeColor = FgText;

        var title = new Label { Text = "DOKUMENTASI SERVIS — nota ringan + foto/video per tahap", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Acc, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };

        var form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 205, ColumnCount = 1, Padding = new Padding(12, 4, 12, 0) };
        var g1 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6 };
        // A width of 0 marks a percent column: labels get fixed widths of 60, 70 and 60 px, and
        // the three inputs share the remaining width at 33.3% each.
        foreach (var w in new[] { 60, 0, 70, 0, 60, 0 }) g1.ColumnStyles.Add(new ColumnStyle(w == 0 ? SizeType.Percent : SizeType.Absolute, w == 0 ? 33.3f : w));
        g1.Controls.Add(LblSm("Jenis"), 0, 0); _cmbJenis.Dock = DockStyle.Fill;
        g1.Controls.Add(_cmbJenis, 1, 0);
        g1.Controls.Add(LblSm("Merk"), 2, 0); _cmbMerk.Dock = DockStyle.Fill;
        g1.Controls.Add(_cmbMerk, 3, 0);
        g1.Controls.Add(LblSm("Tipe"), 4, 0); _cmbTipe.Dock = DockStyle.Fill;
        g1.Controls.Add(_cmbTipe, 5, 0);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); form.Controls.Add(g1, 0, 0);

        var g2 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6 };
        foreach (var w in new[] { 60, 0, 70, 0, 60, 0 }) g2.ColumnStyles.Add(new ColumnStyle(w == 0 ? SizeType.Percent : SizeType.Absolute, w == 0 ? 33.3f : w));
        g2.Controls.Add(LblSm("Nama"), 0, 0); _txtNama.Dock = DockStyle.Fill;
        g2.Controls.Add(_txtNama, 1, 0);
        g2.Controls.Add(LblSm("Alamat"), 2, 0); _txtAlamat.Dock = DockStyle.Fill;
        g2.Controls.Add(_txtAlamat, 3, 0);
        g2.Controls.Add(LblSm("No WA"), 4, 0); _txtWa.Dock = DockStyle.Fill;
        g2.Controls.Add(_txtWa, 5, 0);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); form.Controls.Add(g2, 0, 1);

        var gNota = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5 };
        gNota.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        gNota.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        gNota.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75));
        gNota.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
        gNota.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
        gNota.Controls.Add(LblSm("Nota"), 0, 0); _txtNota.Dock = DockStyle.Fill;
        gNota.Controls.Add(_txtNota, 1, 0);
        var btnNew = new Button { Text = "BARU", Dock = DockStyle.Fill, Height = 26 };
        // Fields are cleared under _loading so each clear does not save a partly emptied record
        // under the old nota. The new nota then loads nothing, because no record exists for it,
        // and SaveServisRecord writes an empty record for it.
        btnNew.Click += (_, _) =>
        {
            var baru = NewNota();
            _loading = true;
            try
            {
                _txtNama.Clear(); _txtAlamat.Clear(); _txtWa.Clear();
                _cmbJenis.Text = ""; _cmbMerk.Text = ""; _cmbTipe.Text = "";
                _txtKerusakan.Clear();
            }
            finally { _loading = false; }
            _txtNota.Text = baru; SaveServisRecord(); _txtNama.Focus();
        };
        gNota.Controls.Add(btnNew, 2, 0);
        gNota.Controls.Add(LblSm("Kerusakan"), 3, 0); _txtKerusakan.Dock = DockStyle.Fill;
        gNota.Controls.Add(_txtKerusakan, 4, 0);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); form.Controls.Add(gNota, 0, 2);

        var g3 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5 };
        g3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); g3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28)); g3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75)); g3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95)); g3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
        g3.Controls.Add(LblSm("Tahap"), 0, 0);
        _cmbStage.DropDownStyle = ComboBoxStyle.DropDownList;
        // The stage index changes nothing else in this file: SaveAsync reads the selected text and
        // turns spaces into underscores ("PRA SERVIS" becomes "PRA_SERVIS").
        _cmbStage.Items.AddRange(new object[] { "PRA SERVIS", "KERUSAKAN", "ANALISA", "KONFIRMASI", "PENGERJAAN", "BERHASIL", "GAGAL" });
        _cmbStage.SelectedIndex = 0; _cmbStage.Dock = DockStyle.Fill;
        g3.Controls.Add(_cmbStage, 1, 0);
        g3.Controls.Add(new Panel { BackColor = BgDark }, 2, 0);
        g3.Controls.Add(LblSm("Caption"), 3, 0); _txtCaption.Dock = DockStyle.Fill;
        g3.Controls.Add(_txtCaption, 4, 0);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); form.Controls.Add(g3, 0, 3);

        var g4 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6 };
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        g4.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
        g4.Controls.Add(new Label { Text = "FOTO PRA SERVIS", Dock = DockStyle.Fill, ForeColor = Acc, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var btnPhone = new Button { Text = "Dari HP (QR)", Dock = DockStyle.Fill, Height = 30 };
        btnPhone.Click += (_, _) => PickFromPhone();
        g4.Controls.Add(btnPhone, 1, 0);
        _btnPick.Text = "Dari PC…"; _btnPick.Dock = DockStyle.Fill; _btnPick.Height = 30; _btnPick.Click += (_, _) => PickMedia(); g4.Controls.Add(_btnPick, 2, 0);
        _lblPhoto.Text = "(belum ada foto/video)"; _lblPhoto.Dock = DockStyle.Fill; _lblPhoto.TextAlign = ContentAlignment.MiddleLeft; _lblPhoto.ForeColor = FgDim; g4.Controls.Add(_lblPhoto, 3, 0);
        _btnSave.Text = "SIMPAN"; _btnSave.Dock = DockStyle.Fill; _btnSave.Height = 30; _btnSave.BackColor = Acc; _btnSave.ForeColor = Color.Black; _btnSave.FlatStyle = FlatStyle.Flat; _btnSave.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        _btnSave.Click += async (_, _) => await SaveAsync();
        g4.Controls.Add(_btnSave, 4, 0);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); form.Controls.Add(g4, 0, 4);

        var tables = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        var a = MkTable(_lvAnalisa); var k = MkTable(_lvKerja); var h = MkTable(_lvHasil);
        AddTable(tables, 0, "ANALISA & KONFIRMASI", a);
        AddTable(tables, 1, "PENGERJAAN SERVIS", k);
        AddTable(tables, 2, "SERVIS BERHASIL / GAGAL", h);

        _lblStatus.Dock = DockStyle.Bottom; _lblStatus.Height = 26; _lblStatus.ForeColor = FgDim; _lblStatus.TextAlign = ContentAlignment.MiddleLeft; _lblStatus.Padding = new Padding(12, 0, 0, 0);
        // Docking is laid out starting from the last control added: the status label takes the
        // bottom, then the title and the form stack at the top, and the tables fill what is left.
        Controls.Add(tables); Controls.Add(form); Controls.Add(title); Controls.Add(_lblStatus);

        ApplyTheme(this);
        // Added after ApplyTheme, so the theme does not recolour the shared nota bar.
        Controls.Add(new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar());
    }

    private static Label LblSm(string t) => new() { Text = t, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(190, 205, 230), Font = new Font("Segoe UI", 9f) };

    /// <summary>
    /// The prefix comes from the device kind: "hp…" or "smartphone…" gives "S", "Laptop" gives "L",
    /// and an empty kind gives "X". The result is then e.g. "L-yyyyMMdd-HHmmss". Two calls within
    /// the same second with the same kind return the same nota.
    /// </summary>
    private string NewNota()
    {
        var k = _cmbJenis.Text.Trim().ToLowerInvariant();
        var pfx = k.StartsWith("hp") || k.StartsWith("smartphone") ? "S" : (k.Length > 0 ? char.ToUpperInvariant(k[0]).ToString() : "X");
        return pfx + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
    }

    private ListView MkTable(ListView lv)
    {
        lv.Dock = DockStyle.Fill; lv.View = View.Details; lv.FullRowSelect = true;
        lv.Columns.Add("Waktu", 120); lv.Columns.Add("Nota", 150); lv.Columns.Add("Pemilik / Device", 200); lv.Columns.Add("Tahap", 100); lv.Columns.Add("Caption", 300); lv.Columns.Add("Media", 55);
        // Double-clicking a row opens its media through the entry stored in the item's Tag.
        lv.DoubleClick += (_, _) => OpenSelected(lv);
        return lv;
    }

    private void AddTable(TableLayoutPanel host, int row, string title, ListView lv)
    {
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
        p.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        p.Controls.Add(new Label { Text = title, UseMnemonic = false, Dock = DockStyle.Fill, ForeColor = Acc, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) }, 0, 0);
        p.Controls.Add(lv, 0, 1);
        host.Controls.Add(p, 0, row);
    }

    private void PickMedia()
    {
        // Only remembers the chosen path; nothing is copied until SaveAsync runs.
        using var d = new OpenFileDialog { Filter = "Foto/Video|*.jpg;*.jpeg;*.png;*.bmp;*.mp4;*.mov;*.avi;*.mkv;*.webm|Foto|*.jpg;*.jpeg;*.png;*.bmp|Video|*.mp4;*.mov;*.avi;*.mkv;*.webm", Title = "Pilih foto/video dokumentasi" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _photoPath = d.FileName;
        var ext = Path.GetExtension(_photoPath).ToLowerInvariant();
        // Anything that is not one of these video extensions counts as a photo.
        _isVideo = ext is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm";
        _lblPhoto.Text = (_isVideo ? "[VIDEO] " : "") + Path.GetFileName(_photoPath);
    }

    private void PickFromPhone()
    {
        // The receiver gets a tag built from the nota, or from the current time when there is no
        // nota yet, and writes the file into the photos folder.
        var stage = "pra-" + (string.IsNullOrWhiteSpace(_txtNota.Text) ? DateTime.Now.ToString("HHmmss") : _txtNota.Text.Trim());
        var path = DevicePhotoReceiver.ReceiveMediaAny(this, _photoDir, stage);
        if (path is null) return;
        _photoPath = path;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Unlike PickMedia, this also counts ".3gp" as video. Phone photos are marked "[HP]" in
        // the label.
        _isVideo = ext is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" or ".3gp";
        _lblPhoto.Text = (_isVideo ? "[VIDEO] " : "[HP] ") + Path.GetFileName(path);
    }

    private void OpenSelected(ListView lv)
    {
        if (lv.SelectedItems.Count == 0) return;
        // Rows without a stored entry, and entries without media, are ignored.
        if (lv.SelectedItems[0].Tag is not LocalDoc doc || doc.PhotoFile.Length == 0) return;
        // Index paths are relative to the servis folder. If no file is there, the same relative
        // name is tried under the photos folder. Errors when launching the file are ignored.
        var full = Path.Combine(ServisDir(), doc.PhotoFile);
        if (!File.Exists(full)) full = Path.Combine(_photoDir, doc.PhotoFile);
        if (File.Exists(full)) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = full, UseShellExecute = true }); } catch { } }
    }

    /// <summary>
    /// Re-reads the whole index and each entry's nota record on every call, listing the newest
    /// first.
    /// </summary>
    private void RefreshTables()
    {
        _lvAnalisa.Items.Clear(); _lvKerja.Items.Clear(); _lvHasil.Items.Clear();
        foreach (var d in ReadIndex().OrderByDescending(x => x.Timestamp))
        {
            var rec = ReadServisRecord(d.NotaId);
            // The trimmed separators hide missing parts. Merk "Acme" and Tipe "A1" with no name
            // give " / Acme A1", which becomes "Acme A1". A missing record leaves an empty string,
            // which is shown as "-".
            var dev = (rec?.Nama + " / " + rec?.Merk + " " + rec?.Tipe).Trim(' ', '/');
            var it = new ListViewItem(new[] { d.Timestamp.ToLocalTime().ToString("dd/MM HH:mm"), d.NotaId, dev != "" ? dev : "-", d.Stage, d.Caption, string.IsNullOrEmpty(d.PhotoFile) ? "-" : d.Kind ?? "foto" }) { Tag = d };
            // Stages are matched in their underscored form. BERHASIL, GAGAL and any unrecognised
            // stage go to the result table.
            if (d.Stage is "KERUSAKAN" or "PRA_SERVIS" or "ANALISA" or "KONFIRMASI") _lvAnalisa.Items.Add(it);
            else if (d.Stage == "PENGERJAAN") _lvKerja.Items.Add(it);
            else _lvHasil.Items.Add(it);
        }
    }

    private string ServisDir() => Path.Combine(_docDir, "servis");
    private static string SafeNota(string n) => ZENTATIA_MANAGEMENT.ProgramServis.ServisDokStore.SafeNotaName(n);
    private static string StageFolder(string stage)
        => ZENTATIA_MANAGEMENT.ProgramServis.ServisDokStore.PhaseFromStage(stage);

    /// <summary>
    /// Creates the folder on demand, so SaveAsync can copy into it straight away.
    /// </summary>
    private string NotaMediaDir(string nota, string stage)
    {
        var d = Path.Combine(ServisDir(), SafeNota(nota), StageFolder(stage));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Letters and digits are kept and everything else becomes "_". Runs of underscores are
    /// collapsed and the edges trimmed: "Layar retak!!" becomes "Layar_retak", and null becomes "".
    /// After cutting to max, trailing underscores are dropped, so the result can be shorter than
    /// max.
    /// </summary>
    private static string SafeFilePart(string s, int max = 48)
    {
        var x = string.Concat((s ?? "").Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_')).Trim('_');
        while (x.Contains("__")) x = x.Replace("__", "_");
        return x.Length <= max ? x : x[..max].TrimEnd('_');
    }

    private string NotaRecordPath(string nota)
        => Path.Combine(ServisDir(), SafeNota(nota), "nota.json");

    /// <summary>
    /// Copies each flat "servis/&lt;nota&gt;.json" to "servis/&lt;nota&gt;/nota.json" when the
    /// latter is missing, keeping the source file. Any error ends the whole pass silently.
    /// </summary>
    private void TidyLegacyIdentity()
    {
        try
        {
            if (!Directory.Exists(ServisDir())) return;
            foreach (var f in Directory.GetFiles(ServisDir(), "*.json"))
            {
                var nota = Path.GetFileNameWithoutExtension(f);
                if (string.IsNullOrWhiteSpace(nota)) continue;
                var dst = NotaRecordPath(nota);
                if (!File.Exists(dst))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(f, dst);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Prefers the per-nota record and falls back to the flat file. A missing or unreadable file
    /// gives null.
    /// </summary>
    private ServisRec? ReadServisRecord(string nota)
    {
        try
        {
            var p = NotaRecordPath(nota);
            if (!File.Exists(p)) p = Path.Combine(ServisDir(), SafeNota(nota) + ".json");
            if (File.Exists(p))
                return JsonSerializer.Deserialize<ServisRec>(File.ReadAllText(p));
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Leaves the nota and stage fields as they are. Only the customer and device fields are
    /// overwritten, under _loading so their change handlers do not save midway.
    /// </summary>
    private void LoadServisRecord(string nota)
    {
        var r = ReadServisRecord(nota);
        if (r == null) return;
        _loading = true;
        try
        {
        _txtNama.Text = r.Nama; _txtAlamat.Text = r.Alamat; _txtWa.Text = r.Wa;
        _cmbJenis.Text = r.Jenis; _cmbMerk.Text = r.Merk; _cmbTipe.Text = r.Tipe;
        _txtKerusakan.Text = r.Kerusakan;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Rewrites the entire record from the current fields. It does nothing when the nota is empty
    /// or a load is in progress, and write errors are ignored.
    /// </summary>
    private void SaveServisRecord()
    {
        var nota = _txtNota.Text.Trim();
        if (nota.Length == 0 || _loading) return;
        try
        {
            var p = NotaRecordPath(nota);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var r = new ServisRec(nota, _txtNama.Text.Trim(), _txtAlamat.Text.Trim(), _txtWa.Text.Trim(),
                _cmbJenis.Text.Trim(), _cmbMerk.Text.Trim(), _cmbTipe.Text.Trim(), _txtKerusakan.Text.Trim());
            File.WriteAllText(p, JsonSerializer.Serialize(r));
        }
        catch { }
    }

    private async Task LoadKatalogAsync()
    {
        var okRemote = false;
        try
        {
            // Asks for up to 5000 entries. The remote list is used only if the call reports
            // success and returns at least one item, and it is then also imported into the local
            // catalog.
            var res = await AtlasManagementApiClient.ListMasterMerkTypeAsync(null, null, 5000);
            if (res.Ok && res.Items.Count > 0)
            {
                _katalog = res.Items;
                LocalMerkTypeCatalog.ImportFromRemote(res.Items, "hostinger");
                okRemote = true;
            }
        }
        catch { }

        if (!okRemote)
        {
            // Fallback: the local catalog entries are mapped to the same item shape, so the fill
            // methods work the same with either source.
            _katalog = LocalMerkTypeCatalog.LoadAllWithSource()
                .Select(e => new MerkTypeItem
                {
                    Jenis = e.Jenis,
                    Merk = e.Merk,
                    Type = e.Type,
                    Ram = e.Ram,
                    Rom = e.Rom,
                    Source = e.Source
                })
                .ToList();
        }

        // The order matters: the brand list depends on the kind, and the type list on both kind
        // and brand.
        FillJenis();
        FillMerk();
        FillTipe();
    }

    private void FillJenis()
    {
        var prev = _cmbJenis.Text;
        // Blank kinds are dropped and duplicates that differ only in letter case are merged. A
        // fixed list is used when the catalog has no kinds, and "Lainnya" is always offered.
        var daftarJenis = _katalog.Select(k => k.Jenis).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList<string>();
        if (daftarJenis.Count == 0) daftarJenis = new List<string> { "HP", "Tablet", "Laptop", "Jam", "Modem", "Lainnya" };
        if (!daftarJenis.Contains("Lainnya", StringComparer.OrdinalIgnoreCase)) daftarJenis.Add("Lainnya");

        _cmbJenis.Items.Clear();
        _cmbJenis.Items.AddRange(daftarJenis.Cast<object>().ToArray());
        // Replacing the items must not lose what the user typed, so the previous text is written
        // back.
        _cmbJenis.Text = prev;
    }

    private void FillMerk()
    {
        var jenis = _cmbJenis.Text.Trim();
        // An empty kind lists the brands of every kind.
        var daftarMerk = _katalog.Where(k => jenis == "" || k.Jenis.Equals(jenis, StringComparison.OrdinalIgnoreCase)).Select(k => k.Merk).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList<string>();
        var prev = _cmbMerk.Text;
        _cmbMerk.Items.Clear();
        _cmbMerk.Items.AddRange(daftarMerk.Cast<object>().ToArray());
        _cmbMerk.Text = prev;
    }

    private void FillTipe()
    {
        var jenis = _cmbJenis.Text.Trim();
        var merk = _cmbMerk.Text.Trim();
        // The brand must match exactly, ignoring case. With no brand typed, only types of entries
        // with a blank brand qualify.
        var daftarTipe = _katalog
            .Where(k => (jenis == "" || k.Jenis.Equals(jenis, StringComparison.OrdinalIgnoreCase))
                     && k.Merk.Equals(merk, StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Type).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)
            .ToList<string>();
        var prev = _cmbTipe.Text;
        _cmbTipe.Items.Clear();
        _cmbTipe.Items.AddRange(daftarTipe.Cast<object>().ToArray());
        _cmbTipe.Text = prev;
    }

    private async Task SaveAsync()
    {
        var nota = _txtNota.Text.Trim();
        // Setting the text fires the nota handler, which finds no record for the fresh nota and
        // leaves the fields alone.
        if (nota.Length == 0) { _txtNota.Text = NewNota(); nota = _txtNota.Text; _lblStatus.Text = "Nota baru dibuat: " + nota; }

        var doc = new MeasurementDoc
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            InstallId = IxdaTo.Core.InstallIdentity.InstallId,
            NotaId = nota,
            Stage = _cmbStage.SelectedItem?.ToString()?.Replace(" ", "_") ?? "ANALISA",
            Caption = _txtCaption.Text.Trim(),
            Timestamp = DateTime.UtcNow
        };

        try
        {
            string photoFile = "";

            if (_photoPath is not null)
            {
                var dir = NotaMediaDir(nota, doc.Stage);
                var ext = Path.GetExtension(_photoPath).ToLowerInvariant();
                // A file without an extension gets ".mp4" or ".jpg" according to _isVideo.
                if (ext.Length == 0) ext = _isVideo ? ".mp4" : ".jpg";

                var cap = SafeFilePart(doc.Caption, 48);
                // For example "yyyyMMdd-HHmmss_ANALISA_Layar_retak_3f9a1c.jpg". The caption part
                // is left out when it cleans to empty.
                var fileName = $"{DateTime.Now:yyyyMMdd-HHmmss}_{doc.Stage}"
                             + (cap.Length > 0 ? "_" + cap : "")
                             + "_" + doc.Id[..6] + ext;
                var dest = Path.Combine(dir, fileName);

                // The copy is skipped when the picked file already sits at the destination, since
                // a file cannot be copied onto itself.
                if (!string.Equals(Path.GetFullPath(_photoPath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    File.Copy(_photoPath, dest, true);

                // Stored relative to the servis folder, which is the base OpenSelected tries
                // first.
                photoFile = Path.Combine(SafeNota(nota), StageFolder(doc.Stage), fileName);

                if (!_isVideo)
                    doc.PhotoBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(_photoPath));

                // The prefix is added only once, even if the caption already carries it.
                if (_isVideo && !doc.Caption.StartsWith("[VIDEO]")) doc.Caption = "[VIDEO] " + doc.Caption;
            }

            // Read-modify-write of the whole index. An unreadable index here throws into the catch
            // below, so nothing is appended and the error is shown in the status label.
            var idx = File.Exists(_indexPath)
                ? JsonSerializer.Deserialize<List<LocalDoc>>(File.ReadAllText(_indexPath)) ?? new()
                : new List<LocalDoc>();
            idx.Add(new LocalDoc(doc.Id, doc.NotaId, doc.Stage, doc.Caption, doc.Timestamp, photoFile, _isVideo ? "video" : "foto"));
            File.WriteAllText(_indexPath, JsonSerializer.Serialize(idx));
            // Also persists the customer and device fields under the nota used for this entry.
            SaveServisRecord();

            bool hubOk = false;
            // The hub post is optional: the local save is already done, and any failure only
            // changes the status text.
            if (_hub.IsRunning)
            {
                try
                {
                    using var http = new HttpClient { };
                    if (!string.IsNullOrWhiteSpace(_hub.Options.StoreToken))
                        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Atlas-Store-Token", _hub.Options.StoreToken);
                    // The document goes to the hub on the loopback address at the port it actually
                    // bound.
                    var resp = await http.PostAsJsonAsync($"http://127.0.0.1:{_hub.ActualPort}/api/docs", doc);
                    hubOk = resp.IsSuccessStatusCode;
                }
                catch { }
            }

            RefreshTables();
            _lblStatus.Text = hubOk
                ? $"Dokumentasi {doc.Stage} untuk nota {nota} tersimpan + terkirim ke Hub."
                : $"Dokumentasi {doc.Stage} untuk nota {nota} tersimpan lokal.";
            // The picked media and caption are reset only after a successful save, so after an
            // error the user can retry with the same selection.
            _txtCaption.Clear(); _lblPhoto.Text = "(belum ada foto/video)"; _photoPath = null; _isVideo = false;
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Gagal simpan: " + ex.Message;
        }
    }

    /// <summary>
    /// Any missing, empty or unreadable index gives an empty list, so the tables show nothing
    /// instead of failing.
    /// </summary>
    private List<LocalDoc> ReadIndex()
    {
        try
        {
            if (File.Exists(_indexPath))
                return JsonSerializer.Deserialize<List<LocalDoc>>(File.ReadAllText(_indexPath)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// One index entry per saved stage document. PhotoFile is empty when no media was attached, and
    /// Kind is "video" or "foto".
    /// </summary>
    private sealed record LocalDoc(string Id, string NotaId, string Stage, string Caption, DateTime Timestamp, string PhotoFile, string Kind);
    /// <summary>
    /// The JSON shape of each nota.json. Property names are the JSON keys, so renaming one stops
    /// existing records from filling that field.
    /// </summary>
    private sealed record ServisRec(string Nota,
        string Nama, string Alamat, string Wa, string Jenis, string Merk, string Tipe, string Kerusakan);
}
