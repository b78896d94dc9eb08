/*
 * Shows board measurement records loaded from BoardNormalDb in a filterable list, and lets a
 * technician export, import, delete, send pending records to the admin, or fetch verified ones.
 * Import, fetch, delete and approve all follow the same pattern: they change _data, save it with
 * BoardNormalDb.Save, then call Fill to rebuild the view. Admin mode exists only while _adminKey
 * is set. AdminMenu sets or clears it after a PIN check, UpdateAdminUi shows the state, and
 * Approve and deleting verified records both need it. The status strings from
 * BoardNormalDb.StatusOf drive the filter, the row colour and which records can be sent.
 */
using System.Security.Cryptography;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

public sealed class DataBoardNormalForm : Form
{
    /// <summary>
    /// Each list item's Tag holds one of these same record objects, so Selected hands back the
    /// entries that Delete removes and Approve changes. The field is not readonly because fetch and
    /// import can replace it with LoadStrict.
    /// </summary>
    private List<BoardNormalRecord> _data;
    private readonly ListView _list;
    private readonly TextBox _cari;
    private readonly ComboBox _status;
    private readonly Label _lblAdmin;
    private readonly Button _btnApprove, _btnReject, _btnDelete;
    /// <summary>
    /// Set only while admin mode is open. The form owns it and disposes it when the admin logs out
    /// in AdminMenu or when the form closes.
    /// </summary>
    private ECDsa? _adminKey;
    private string _adminName = "";

    public DataBoardNormalForm()
    {
        _data = BoardNormalDb.Load();
        Text = "Data Ukur Board Normal";
        Width = 1200;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        _list = new ListView();
        _cari = new TextBox();
        _status = new ComboBox();
        _lblAdmin = new Label();
        _btnApprove = new Button();
        _btnReject = new Button();
        _btnDelete = new Button();

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), BackColor = BackColor };
        top.Controls.Add(new Label { Text = "Cari:", AutoSize = true, Margin = new Padding(3, 7, 3, 0) });
        _cari.Width = 180;
        _cari.PlaceholderText = "model / net / teknisi";
        // Any change to the search text or the status filter rebuilds the whole list.
        _cari.TextChanged += (_, _) => Fill();
        top.Controls.Add(_cari);
        _status.DropDownStyle = ComboBoxStyle.DropDownList;
        _status.Width = 140;
        _status.Items.AddRange(["Semua status", "Terverifikasi", "Belum diverifikasi", "Ditolak"]);
        _status.SelectedIndex = 0;
        _status.SelectedIndexChanged += (_, _) => Fill();
        top.Controls.Add(_status);
        Btn("Ekspor JSON", () => Export(false));
        Btn("Ekspor CSV", () => Export(true));
        Btn("Impor JSON/CSV", Import, 120);
        _btnDelete.Text = "Hapus";
        _btnDelete.Width = 70;
        _btnDelete.Height = 26;
        _btnDelete.ForeColor = Color.Black;
        _btnDelete.BackColor = Color.FromArgb(230, 230, 235);
        _btnDelete.Click += (_, _) => Delete();
        top.Controls.Add(_btnDelete);
        Btn("Kirim ke Admin", async () => await KirimAsync());
        Btn("Ambil data terverifikasi", async () => await AmbilAsync(), 160);
        Btn("Admin AMS", AdminMenu, 90);
        _btnApprove.Text = "Setujui (Terverifikasi)";
        _btnApprove.Width = 150;
        _btnApprove.Height = 26;
        _btnApprove.ForeColor = Color.Black;
        _btnApprove.BackColor = Color.FromArgb(230, 230, 235);
        _btnApprove.Click += (_, _) => Approve(true);
        top.Controls.Add(_btnApprove);
        _btnReject.Text = "Tolak";
        _btnReject.Width = 70;
        _btnReject.Height = 26;
        _btnReject.ForeColor = Color.Black;
        _btnReject.BackColor = Color.FromArgb(230, 230, 235);
        _btnReject.Click += (_, _) => Approve(false);
        top.Controls.Add(_btnReject);
        _lblAdmin.AutoSize = true;
        _lblAdmin.Margin = new Padding(8, 7, 0, 0);
        top.Controls.Add(_lblAdmin);

        // When no admin public key is built into the program, the notice adds a warning that
        // verification is not active.
        var bar = new Label { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 4, 8, 4), BackColor = Color.FromArgb(30, 38, 58), ForeColor = Color.FromArgb(255, 210, 120), Text = "Hanya Admin AMS yang dapat memverifikasi. Data impor tanpa tanda tangan Admin AMS yang sah otomatis berstatus 'Belum diverifikasi'." + (BoardNormalDb.AdminPublicKey.Length > 0 ? "" : "  [Kunci Admin AMS resmi belum dipasang di program – verifikasi belum aktif]") };

        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.Dock = DockStyle.Fill;
        _list.HideSelection = false;
        _list.BackColor = Color.FromArgb(24, 32, 50);
        _list.ForeColor = Color.FromArgb(200, 215, 240);
        foreach (var (h, w) in new[] { ("Status", 120), ("Model", 120), ("Board/Rev", 80), ("Net", 140), ("Titik", 60), ("Mode", 55), ("Nilai", 90), ("Probe", 170), ("Teknisi", 120), ("Tanggal", 115), ("Disetujui", 170), ("Catatan", 200) })
        {
            _list.Columns.Add(h, w);
        }

        // The Fill-docked list is added first and the toolbar last. This lets the toolbar and the
        // notice bar take the top edge, toolbar uppermost, before the list fills the space that is
        // left.
        Controls.Add(_list);
        Controls.Add(bar);
        Controls.Add(top);
        UpdateAdminUi();
        Fill();
        // A failed self-test only shows a warning; the form still opens and works.
        if (!BoardNormalCanonical.SelfTest(out var err))
         {
             AmsNotify.Show(this, $"Uji format tanda tangan GAGAL: {err}\nVerifikasi data dinonaktifkan sampai program diperbaiki.", "Board Normal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }
         // Releases the admin key if the window is closed while admin mode is still open.
         FormClosed += (_, _) => _adminKey?.Dispose();

        // Helper for buttons whose reference is not kept. It gives them the shared styling and
        // adds them to the toolbar captured from the constructor.
        Button Btn(string t, Action a, int w = 110)
        {
            var b = new Button { Text = t, Width = w, Height = 26, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
            b.Click += (_, _) => a();
            top.Controls.Add(b);
            return b;
        }
    }

    /// <summary>
    /// Casts each selected item's Tag back to its record, which depends on Fill setting Tag on
    /// every item.
    /// </summary>
    private IEnumerable<BoardNormalRecord> Selected() => _list.SelectedItems.Cast<ListViewItem>().Select(i => (BoardNormalRecord)i.Tag!);

    private void Fill()
    {
        var cari = _cari.Text.Trim();
        // Index 0 ("Semua status") means no filter. Any other choice is compared as text with
        // StatusOf, so the combo items must match those status strings exactly.
        var stFilter = _status.SelectedIndex <= 0 ? "" : (string)_status.SelectedItem!;
        _list.BeginUpdate();
        _list.Items.Clear();
        // Newest measurements come first.
        foreach (var r in _data.OrderByDescending(x => x.Tanggal))
        {
            var st = BoardNormalDb.StatusOf(r);
            if (stFilter.Length > 0 && st != stFilter)
            {
                continue;
            }

            // The search is a case-insensitive substring match over the fields joined with spaces.
            // For example, "a12 vcc" matches a record with model A12 and net VCC_MAIN, because the
            // joined text starts "A12 VCC_MAIN".
            if (cari.Length > 0 && !(r.Model + " " + r.Net + " " + r.Teknisi + " " + r.BoardRev + " " + r.TitikUkur).Contains(cari, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The value column uses the stored display text if there is one, and otherwise formats
            // the base value for its mode. The approval column stays blank for unverified records.
            var item = new ListViewItem([st, r.Model, r.BoardRev, r.Net, r.TitikUkur, r.Mode, r.NilaiTampil.Length > 0 ? r.NilaiTampil : BoardNormalDb.Fmt(r.NilaiBase, r.Mode), r.Probe, r.Teknisi, r.Tanggal.ToString("yyyy-MM-dd HH:mm"), st == "Belum diverifikasi" ? "" : r.DisetujuiOleh + " " + r.DisetujuiPada, r.Catatan])
             {
                 Tag = r,
                 ForeColor = st == "Terverifikasi" ? Color.FromArgb(120, 255, 160) : st == "Ditolak" ? Color.FromArgb(255, 120, 120) : Color.FromArgb(255, 210, 120)
             };
            _list.Items.Add(item);
        }

        _list.EndUpdate();
        // The title shows rows shown against the total, for example "3 dari 10" when the filter
        // hides seven.
        Text = $"Data Ukur Board Normal – {_list.Items.Count} dari {_data.Count} data";
    }
    private void Export(bool csv)
    {
        // Exports the selected rows or, when nothing is selected, every row currently shown. Rows
        // hidden by the filter are not exported.
        var sel = _list.SelectedItems.Count > 0 ? Selected().ToList() : _list.Items.Cast<ListViewItem>().Select(i => (BoardNormalRecord)i.Tag!).ToList();
        // The suggested file name carries the current date and time down to the minute.
        using var dlg = new SaveFileDialog { Filter = csv ? "CSV (*.csv)|*.csv" : "JSON (*.json)|*.json", FileName = $"data_ukur_board_normal_{DateTime.Now:yyyyMMdd_HHmm}" + (csv ? ".csv" : ".json") };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            if (csv)
            {
                BoardNormalDb.ExportCsv(dlg.FileName, sel);
            }
            else
            {
                BoardNormalDb.ExportJson(dlg.FileName, sel);
            }

            AmsNotify.Show(this, $"{sel.Count} data diekspor.", "Ekspor");
        }
        catch (Exception ex)
        {
            AmsNotify.Show(this, ex.Message, "Ekspor gagal");
        }
    }

    private async Task KirimAsync()
    {
        // Without a selection this takes all of _data, not just the filtered rows. Only records
        // whose status is unverified are ever sent.
        var list = (_list.SelectedItems.Count > 0 ? Selected() : _data).Where(r => BoardNormalDb.StatusOf(r) == "Belum diverifikasi").ToList();
        if (list.Count == 0)
        {
            AmsNotify.Show(this, "Tidak ada data 'Belum diverifikasi' untuk dikirim.", "Kirim ke Admin");
            return;
        }

        if (AmsNotify.Show(this, $"Kirim {list.Count} data ke Admin AMS untuk diverifikasi?", "Kirim ke Admin", MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            UseWaitCursor = true;
            // The upload reports sent, already sent before, and failed counts. The failure detail
            // is added to the message only when the failed count is above zero.
            var (up, dup, fail, ferr) = await BoardNormalSync.UploadPendingAsync(list);
            BoardNormalDb.Save(_data);
            AmsNotify.Show(this, $"Terkirim: {up}\nSudah pernah dikirim: {dup}\nGagal: {fail}" + (fail > 0 ? "\n" + ferr : ""), "Kirim ke Admin");
        }
        catch (Exception ex)
        {
            AmsNotify.Show(this, ex.Message, "Kirim ke Admin gagal");
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private async Task AmbilAsync()
    {
        // Fetching is refused when no admin public key is built in, which matches the notice bar.
        if (BoardNormalDb.AdminPublicKey.Length == 0)
         {
             AmsNotify.Show(this, "Kunci publik Admin AMS belum dipasang di program ini, jadi data terverifikasi belum bisa diterima.", "Ambil data");
             return;
         }

        try
        {
            UseWaitCursor = true;
            var (gotList, invalid) = await BoardNormalSync.FetchVerifiedAsync();
            // If reloading throws, the catch shows the error and Save is never reached.
            if (_data.Count == 0) _data = BoardNormalDb.LoadStrict();   // berkas tak terbaca: jangan ditimpa daftar kosong
            // The counts of new and updated records go into the message, and the number of records
            // rejected for bad signatures is added when it is above zero.
            var (add, upd) = BoardNormalDb.Merge(_data, gotList);
            BoardNormalDb.Save(_data);
            Fill();
            AmsNotify.Show(this, $"Data terverifikasi diterima: {gotList.Count} (baru {add}, diperbarui {upd})." + (invalid > 0 ? $"\n{invalid} data ditolak karena tanda tangan tidak sah." : ""), "Ambil data");
        }
        catch (Exception ex)
        {
            AmsNotify.Show(this, ex.Message, "Ambil data gagal");
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void Import()
    {
        using var dlg = new OpenFileDialog { Filter = "Data board normal (*.json;*.csv)|*.json;*.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Files ending in .csv, in any letter case, use the CSV reader; every other file goes
            // to the JSON reader.
            var list = dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? BoardNormalDb.ImportCsv(dlg.FileName) : BoardNormalDb.ImportJson(dlg.FileName);
            if (_data.Count == 0) _data = BoardNormalDb.LoadStrict();   // berkas tak terbaca: jangan ditimpa daftar kosong
            var (add, upd) = BoardNormalDb.Merge(_data, list);
            BoardNormalDb.Save(_data);
            Fill();
            AmsNotify.Show(this, $"Impor selesai: {add} data baru, {upd} diperbarui.\nData tanpa tanda tangan Admin AMS yang sah masuk sebagai 'Belum diverifikasi'.", "Impor");
        }
        catch (Exception ex)
        {
            AmsNotify.Show(this, ex.Message, "Impor gagal");
        }
    }

    private void Delete()
    {
        var sel = Selected().ToList();
        if (sel.Count == 0)
        {
            return;
        }

        // Technicians may delete unverified or rejected records. If the selection holds even one
        // verified record, admin mode is needed.
        if (sel.Any(r => BoardNormalDb.StatusOf(r) == "Terverifikasi") && _adminKey is null)
        {
            AmsNotify.Show(this, "Data terverifikasi hanya bisa dihapus oleh Admin AMS.", "Hapus");
            return;
        }

        if (AmsNotify.Show(this, $"Hapus {sel.Count} data dari komputer ini?", "Hapus", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        foreach (var r in sel)
        {
            // Removal affects only the local store that Save writes next.
            _data.Remove(r);
        }

        BoardNormalDb.Save(_data);
        Fill();
    }

    private void UpdateAdminUi()
    {
        // Approve and reject are enabled only while an admin key is open.
        _btnApprove.Enabled = _btnReject.Enabled = _adminKey is not null;
        _lblAdmin.Text = _adminKey is not null ? "Mode Admin AMS: " + _adminName : "Mode teknisi";
        _lblAdmin.ForeColor = _adminKey is not null ? Color.FromArgb(120, 255, 160) : Color.Gray;
    }
    /// <summary>
    /// Works as a toggle. In admin mode it logs out. With no admin key on this computer it runs key
    /// creation. Otherwise it asks for the PIN and opens admin mode.
    /// </summary>
    private void AdminMenu()
    {
        if (_adminKey is not null)
        {
            _adminKey.Dispose();
            _adminKey = null;
            UpdateAdminUi();
            return;
        }

        if (!BoardNormalDb.AdminKeyExists)
        {
            if (AmsNotify.Show(this, "Belum ada kunci Admin AMS di komputer ini.\nBuat kunci admin baru? (Hanya untuk komputer Admin AMS resmi.)", "Admin AMS", MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            var nama = Prompt("Nama Admin AMS:", false);
            if (string.IsNullOrWhiteSpace(nama))
            {
                return;
            }

            // Prompt returns null on cancel, which is rejected here just like a PIN shorter than
            // six characters.
            var pin = Prompt("Buat PIN/sandi admin (min. 6 karakter):", true);
            if (pin is null || pin.Length < 6)
            {
                AmsNotify.Show(this, "PIN minimal 6 karakter.");
                return;
            }

            if (Prompt("Ulangi PIN:", true) != pin)
            {
                AmsNotify.Show(this, "PIN tidak sama.");
                return;
            }

            // Creating the key does not enter admin mode. The admin must open the menu again and
            // log in with the PIN.
            var pub = BoardNormalDb.CreateAdminKey(nama.Trim(), pin);
            ShowPublicKey(pub);
            return;
        }

        var p = Prompt("PIN Admin AMS:", true);
        if (p is null)
        {
            return;
        }

        // A null result is treated as a wrong PIN.
        var open = BoardNormalDb.OpenAdmin(p);
        if (open is null)
        {
            AmsNotify.Show(this, "PIN salah.", "Admin AMS");
            return;
        }

        var savedPub = BoardNormalDb.AdminPublicKeyLocal();
        // The local key is accepted only if its public key equals the one built into the program.
        // On a mismatch the opened key is disposed and admin mode stays closed. The saved public
        // key may be null, so an empty string is shown in that case.
        if (savedPub != BoardNormalDb.AdminPublicKey)
        {
            if (AmsNotify.Show(this, "Kunci admin di komputer ini BUKAN kunci Admin AMS resmi yang tertanam di program.\nPersetujuan Anda tidak akan dianggap Terverifikasi.\n\nTampilkan public key untuk dipasang developer?", "Admin AMS", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                ShowPublicKey(savedPub ?? "");
            }

            open.Value.Key.Dispose();
            return;
        }

        // From here on the form owns the key and disposes it later.
        _adminKey = open.Value.Key;
        _adminName = open.Value.Nama;
        UpdateAdminUi();
    }

    private void ShowPublicKey(string pub)
    {
        // A modal read-only window whose text box lets the admin copy the public key.
        using var f = new Form { Text = "Public key Admin AMS", Width = 640, Height = 260, StartPosition = FormStartPosition.CenterParent };
        var t = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = pub, Font = new Font("Consolas", 9f) };
        f.Controls.Add(t);
        f.Controls.Add(new Label { Dock = DockStyle.Top, Height = 50, Text = "Salin public key ini ke konstanta BoardNormalDb.AdminPublicKey lalu build ulang program. Setelah itu persetujuan dari komputer ini sah di semua komputer teknisi." });
        f.ShowDialog(this);
    }

    /// <summary>
    /// With true, each selected record is approved using the admin key and name. With false, it is
    /// rejected using only the admin name. Without admin mode or a selection, nothing happens.
    /// </summary>
    private void Approve(bool ok)
    {
        if (_adminKey is null)
        {
            return;
        }

        var sel = Selected().ToList();
        if (sel.Count == 0)
        {
            return;
        }

        foreach (var r in sel)
        {
            if (ok)
            {
                BoardNormalDb.Approve(r, _adminKey, _adminName);
            }
            else
            {
                BoardNormalDb.Reject(r, _adminName);
            }
        }

        BoardNormalDb.Save(_data);
        Fill();
    }
    /// <summary>
    /// A small modal input box in which Enter means OK and Escape means cancel. It returns the
    /// typed text on OK and null otherwise, and masks the input when secret is true.
    /// </summary>
    private string? Prompt(string label, bool secret)
    {
        using var f = new Form { Text = "Admin AMS", Width = 380, Height = 150, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var l = new Label { Text = label, Left = 10, Top = 10, Width = 340 };
        var t = new TextBox { Left = 10, Top = 34, Width = 340, UseSystemPasswordChar = secret };
        var ok = new Button { Text = "OK", Left = 190, Top = 70, Width = 75, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Batal", Left = 275, Top = 70, Width = 75, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([l, t, ok, cancel]);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // The text is read before the using declaration disposes the dialog at the end of the
        // method.
        return f.ShowDialog(this) == DialogResult.OK ? t.Text : null;
    }
}
