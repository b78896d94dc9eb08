/*
 * Shows a two-row bar for one shared nota choice. The top row lists open service records from
 * LocalServisDb and sends the chosen one to AmsNota. The lower DEVICE row shows only while AmsNota
 * has no current nota. There the user picks jenis, kondisi, merk and type from
 * LocalMerkTypeCatalog, and the result is sent as the shared manual device. When another instance
 * changes the shared state, AmsNota.Changed is handled on the UI thread through BeginInvoke, and
 * SyncFromShared and SyncDeviceRow copy the state back into the controls. The _sync flag keeps
 * programmatic list and selection changes from being sent on again, and _lastPush lets an instance
 * skip the echo of its own device push.
 */
using System.Windows.Forms;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>
/// Bar "nota aktif" yang IDENTIK di tiap tab AMS. Memilih nota di mana saja → semua tab
/// ikut (satu nota aktif per proses AMS lewat <see cref="AmsNota"/>), termasuk jenis /
/// kondisi / merk / type — picker sama seperti panel nota di PS Servis (katalog Hostinger).
/// Baris kedua (DEVICE) muncul otomatis saat belum ada nota: isi device mandiri untuk SS /
/// perbandingan, tanpa nota dan tanpa kirim WA. Tab yang butuh nota (mis. SS) cukup
/// langgan <see cref="AmsNota.Changed"/>.
/// </summary>
public sealed class AmsNotaBar : Panel
{
    /// <summary>
    /// The bar is RowH tall with the device row hidden and RowH + DevRowH = 60 with it shown (see
    /// UpdateDeviceRow).
    /// </summary>
    private const int RowH = 32;
    private const int DevRowH = 28;

    private readonly ComboBox _cmb = new();
    private readonly Label _lblInfo = new();
    private readonly Label _lblState = new();
    /// <summary>
    /// True while the code itself is changing controls; the nota selection handler and PushDevice
    /// return early while it is set, so rebuilding a list never writes back to AmsNota.
    /// </summary>
    private bool _sync;
    private readonly Button? _btnDetach;
    private const int CmbX = 76;
    private const int CmbW = 560;
    private const int CmbMinW = 200;
    private const int InfoMinW = 90;
    /// <summary>
    /// Starting x of the info label, 76 + 560 + 8 = 644; LayoutBaris1 moves it once the real width
    /// is known.
    /// </summary>
    private const int InfoX = CmbX + CmbW + 8;

    // ── Device row (picker katalog Hostinger) ───────────────────────────
    private readonly Panel _devRow = new();
    private readonly string[]? _jenisOnly;            // null = semua jenis (katalog)
    private ComboBox _cmbJenis = new();
    private ComboBox _cmbKondisi = new();
    private ComboBox _cmbMerk = new();
    private ComboBox _cmbType = new();
    private readonly Label _lblDevHint = new();
    private string _lastPush = "";                     // cegah loop SelectedIndexChanged↔push

    public AmsNotaBar(Action? onDetach = null, string[]? jenisOnly = null)
    {
        // An empty array counts the same as null, so the tab is not filtered by jenis.
        _jenisOnly = jenisOnly is { Length: > 0 } ? jenisOnly : null;
        Height = RowH;
        Dock = DockStyle.Top;
        BackColor = Color.FromArgb(18, 26, 42);

        var lbl = new Label
        {
            Text = "NOTA",
            Left = 10,
            Top = 7,
            Width = 62,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        };

        _cmb.Left = CmbX;
        _cmb.Top = 4;
        _cmb.Width = CmbW;
        _cmb.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _cmb.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmb.BackColor = Color.FromArgb(30, 40, 60);
        _cmb.ForeColor = Color.White;
        _cmb.Font = new Font("Segoe UI", 8.5f);
        _cmb.FlatStyle = FlatStyle.Flat;

        _lblInfo.Left = InfoX;
        _lblInfo.Top = 7;
        _lblInfo.AutoSize = false;
        _lblInfo.Width = 360;
        _lblInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _lblInfo.BackColor = Color.Transparent;
        _lblInfo.AutoEllipsis = true;
        _lblInfo.ForeColor = Color.FromArgb(140, 150, 170);
        _lblInfo.Font = new Font("Segoe UI", 8f);

        _lblState.Dock = DockStyle.Right;
        _lblState.Width = 190;
        _lblState.TextAlign = ContentAlignment.MiddleRight;
        _lblState.BackColor = Color.Transparent;
        _lblState.ForeColor = Color.FromArgb(100, 180, 140);
        _lblState.Font = new Font("Segoe UI", 8f, FontStyle.Italic);
        _lblState.Padding = new Padding(0, 0, 10, 0);

        Controls.Add(lbl);
        Controls.Add(_cmb);
        Controls.Add(_lblInfo);
        Controls.Add(_lblState);
        // The detach button exists only when a callback is given; its width is then reserved on
        // the right in LayoutBaris1.
        if (onDetach is not null)
        {
            _btnDetach = new Button
            {
                Text = "⧉ LEPAS",
                Dock = DockStyle.Right,
                Width = 84,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(120, 200, 255),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            _btnDetach.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 170);
            _btnDetach.Click += (_, _) => onDetach();
            Controls.Add(_btnDetach);
        }
        BuildDeviceRow();
        Controls.Add(_devRow);

        // The list is filled before the selection handler is attached, so the first fill cannot
        // call AmsNota.Select.
        Fill(keepSelection: false);
        // The list is rebuilt each time it opens, keeping the highlighted record if its key is
        // still listed.
        _cmb.DropDown += (_, _) => Fill(keepSelection: true);
        _cmb.SelectedIndexChanged += (_, _) =>
        {
            if (_sync) return;
            var e = _cmb.SelectedItem as NotaEntry;
            // The shared key is NomerKasus, or NoNota when NomerKasus is blank; the "— tanpa nota
            // —" string item is not a NotaEntry, so it sends an empty key with a null record.
            AmsNota.Select(e?.Rec is null ? "" : FirstNonEmpty(e.Rec.NomerKasus, e.Rec.NoNota), e?.Rec);
            UpdateInfo();
        };
        // Unsubscribed in Dispose so the static event does not keep a disposed bar alive.
        AmsNota.Changed += OnAmsNotaChanged;
        UpdateInfo();
    }

    /// <summary>Baris DEVICE manual — hanya tampil saat belum ada nota terpilih.</summary>
    private void BuildDeviceRow()
    {
        _devRow.Dock = DockStyle.Bottom;
        _devRow.Height = DevRowH;
        _devRow.BackColor = Color.FromArgb(13, 20, 34);
        _devRow.Controls.Add(new Label
        {
            Text = "DEVICE", Left = 10, Top = 7, Width = 62,
            ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
        });

        // Jenis and kondisi accept list values only; merk and type use the editable overload so
        // free text is allowed.
        _cmbJenis = MkDeviceCmb(CmbX, 150, editable: false);
        ReloadJenis();
        // A new jenis clears merk and reloads its list for that jenis, which through merk's
        // TextChanged also clears type, then pushes the device once.
        _cmbJenis.SelectedIndexChanged += (_, _) => { ReloadMerk(keepText: false); PushDevice(); };
        _cmbJenis.DropDown += async (_, _) =>
        {
            // The jenis list is rebuilt only when the catalog pull returns true; ReloadJenis keeps
            // the current jenis if it still exists.
            if (await KatalogHostinger.TarikAsync(false, 10))
                ReloadJenis();   // katalog baru → muat ulang pilihan
        };
        _devRow.Controls.Add(_cmbJenis);

        _cmbKondisi = MkDeviceCmb(CmbX + 156, 128, editable: false);
        // Index 0 is a placeholder that KondisiTerpilih reports as "".
        _cmbKondisi.Items.Add("(kondisi device)");
        _cmbKondisi.Items.Add("MENYALA");
        _cmbKondisi.Items.Add("MATI TOTAL");
        _cmbKondisi.SelectedIndex = 0;
        _cmbKondisi.SelectedIndexChanged += (_, _) => PushDevice();
        _devRow.Controls.Add(_cmbKondisi);

        _cmbMerk = MkDeviceCmb(CmbX + 328, 168);
        // Typing a merk reloads the type list for that merk and clears the type text.
        _cmbMerk.TextChanged += (_, _) => { ReloadType(keepText: false); PushDevice(); };
        _cmbMerk.DropDown += (_, _) => ReloadMerk(keepText: true);
        _devRow.Controls.Add(_cmbMerk);

        _cmbType = MkDeviceCmb(CmbX + 542, 200);
        _cmbType.TextChanged += (_, _) => PushDevice();
        _cmbType.DropDown += (_, _) => ReloadType(keepText: true);
        _devRow.Controls.Add(_cmbType);

        _lblDevHint.Left = CmbX + 750;
        _lblDevHint.Top = 7;
        _lblDevHint.AutoSize = false;
        _lblDevHint.Width = 300;
        _lblDevHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lblDevHint.ForeColor = Color.FromArgb(120, 140, 170);
        _lblDevHint.Font = new Font("Segoe UI", 8f);
        _lblDevHint.Text = _jenisOnly is null
            ? "JENIS/MERK/TYPE dari katalog Hostinger — semua tab ikut"
            : "Katalog Hostinger — tab ini hanya " + string.Join(" + ", _jenisOnly);
        _devRow.Controls.Add(_lblDevHint);

        // Each label sits 34 px left of its combo (merk at CmbX + 328, type at CmbX + 542),
        // leaving room for its 32 px width.
        foreach (var (text, left) in new[] { ("MERK", CmbX + 294), ("TYPE", CmbX + 506) })
        {
            _devRow.Controls.Add(new Label
            {
                Text = text, Left = left, Top = 7, Width = 32,
                ForeColor = Color.FromArgb(150, 165, 190),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            });
        }
    }

    /// <summary>
    /// ComboBox keeps its default DropDown style here, so these combos are editable.
    /// </summary>
    private static ComboBox MkDeviceCmb(int left, int width) => new()
    {
        Left = left, Top = 2, Width = width,
        BackColor = Color.FromArgb(30, 40, 60), ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f),
    };

    private static ComboBox MkDeviceCmb(int left, int width, bool editable)
    {
        var cmb = MkDeviceCmb(left, width);
        cmb.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        return cmb;
    }

    /// <summary>Filter jenis sesuai tab (null = semua). Identik picker Pra Servis/Perbaikan.</summary>
    private List<string> DaftarJenis()
    {
        var all = LocalMerkTypeCatalog.DaftarJenis();
        return _jenisOnly is null ? all : all.Where(BolehJenis).ToList();
    }

    /// <summary>
    /// Returns false whenever no filter is set; callers only depend on it when _jenisOnly is not
    /// null.
    /// </summary>
    private bool BolehJenis(string jenis) =>
        _jenisOnly is not null
        && !string.IsNullOrWhiteSpace(jenis)
        && _jenisOnly.Any(k => ZALDELIA.ProgramServis.OwnerDeviceLines.MatchesJenis(k, jenis));

    private void ReloadJenis()
    {
        // The current jenis is read before the list is cleared. IndexOf returns -1 when it is
        // missing and 0 for the placeholder, so both fall back to index 0.
        var sel = JenisTerpilih();
        _sync = true;
        try
        {
            _cmbJenis.Items.Clear();
            _cmbJenis.Items.Add("(jenis device)");
            foreach (var j in DaftarJenis()) _cmbJenis.Items.Add(j);
            var i = _cmbJenis.Items.IndexOf(sel);
            _cmbJenis.SelectedIndex = i > 0 ? i : 0;
        }
        finally { _sync = false; }
    }

    /// <summary>
    /// The placeholder at index 0 and no selection (-1) both give "".
    /// </summary>
    private string JenisTerpilih() => _cmbJenis.SelectedIndex > 0 ? _cmbJenis.SelectedItem?.ToString() ?? "" : "";
    private string KondisiTerpilih() => _cmbKondisi.SelectedIndex > 0 ? _cmbKondisi.SelectedItem?.ToString() ?? "" : "";

    private void ReloadMerk(bool keepText = false)
    {
        var txt = keepText ? _cmbMerk.Text : "";
        var was = _sync; // bisa dipanggil di dalam SyncDeviceRow: jangan lepas _sync-nya
        _sync = true;
        try
        {
            _cmbMerk.Items.Clear();
            foreach (var m in LocalMerkTypeCatalog.ListDistinctMerks(JenisTerpilih()))
                _cmbMerk.Items.Add(m);
            _cmbMerk.Text = txt;
        }
        finally { _sync = was; }
    }

    private void ReloadType(bool keepText = false)
    {
        var txt = keepText ? _cmbType.Text : "";
        var was = _sync; // bisa dipanggil di dalam SyncDeviceRow: jangan lepas _sync-nya
        _sync = true;
        try
        {
            _cmbType.Items.Clear();
            // Types are filtered by the trimmed merk text and the selected jenis together.
            foreach (var t in LocalMerkTypeCatalog.ListTypesForMerk(_cmbMerk.Text.Trim(), JenisTerpilih()))
                _cmbType.Items.Add(t);
            _cmbType.Text = txt;
        }
        finally { _sync = was; }
    }

    /// <summary>
    /// For example, jenis "X", no kondisi, merk "M" and an empty type give "X||M|".
    /// </summary>
    private string DeviceKey(AmsNota.DeviceContext d) => $"{d.Jenis}|{d.Kondisi}|{d.Merk}|{d.Type}";

    /// <summary>Dorong pilihan device ke konteks bersama — semua tab ikut sinkron.</summary>
    private void PushDevice()
    {
        if (_sync) return;
        var d = new AmsNota.DeviceContext
        {
            Jenis = JenisTerpilih(),
            Merk = _cmbMerk.Text.Trim(),
            Type = _cmbType.Text.Trim(),
            Kondisi = KondisiTerpilih(),
        };
        // Stored before the push so that, when the shared change comes back to this bar,
        // SyncDeviceRow finds the same key and leaves the controls the user is editing alone.
        _lastPush = DeviceKey(d);
        AmsNota.SelectDevice(d.Jenis, d.Merk, d.Type, d.Kondisi);
        UpdateInfo();
    }

    /// <summary>Baris device ikut berubah bila konteks device berubah dari luar/tab lain.</summary>
    private void SyncDeviceRow()
    {
        var d = AmsNota.ManualDevice;
        // A matching key means this bar sent the value or already shows it.
        if (DeviceKey(d) == _lastPush) return;
        _sync = true;
        try
        {
            // The order matters: jenis first, then the merk list for that jenis, kondisi, merk
            // text, then the type list for that merk, then type text. Swapping steps would filter
            // the lists by old values.
            var ji = _cmbJenis.Items.IndexOf(d.Jenis);
            _cmbJenis.SelectedIndex = ji > 0 ? ji : 0;
            ReloadMerk(keepText: false);
            var ki = _cmbKondisi.Items.IndexOf(d.Kondisi);
            _cmbKondisi.SelectedIndex = ki > 0 ? ki : 0;
            _cmbMerk.Text = d.Merk;
            ReloadType(keepText: false);
            _cmbType.Text = d.Type;
            _lastPush = DeviceKey(d);
        }
        finally { _sync = false; }
    }

    /// <summary>Baris DEVICE muncul hanya saat tidak ada nota terpilih.</summary>
    private void UpdateDeviceRow()
    {
        var show = AmsNota.Current.Length == 0;
        _devRow.Visible = show;
        var want = RowH + (show ? DevRowH : 0);
        // Height is set only when it differs, so repeated refreshes cause no extra layout passes.
        if (Height != want) Height = want;
    }

    private void OnAmsNotaChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        // BeginInvoke runs the sync on the UI thread after the handler returns. Exceptions, such
        // as a handle that is not created yet or was disposed after the check, are swallowed.
        try { BeginInvoke(SyncFromShared); } catch { }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        LayoutBaris1();
    }

    private void LayoutBaris1()
    {
        // Example with the detach button: 190 + 84 = 274 px reserved. At width 1200, clientW = 926
        // and cmbW = 842, so the combo stays at 560 and the info label gets 274 px starting at
        // 644. At width 500, clientW = 226 and cmbW = 142, so the combo is held at its 200 minimum
        // and the info width −66 clamps to 0.
        int rightW = _lblState.Width + (_btnDetach?.Width ?? 0);
        int clientW = ClientSize.Width - rightW;
        int cmbW = clientW - CmbX - 8;
        if (cmbW < 0) cmbW = 0;
        int newCmbW = Math.Min(CmbW, Math.Max(CmbMinW, cmbW - InfoMinW));
        int newInfoX = CmbX + newCmbW + 8;
        int newInfoW = clientW - 8 - newInfoX;
        if (newInfoW < 0) newInfoW = 0;
        if (_cmb.Width != newCmbW) _cmb.Width = newCmbW;
        if (_lblInfo.Left != newInfoX) _lblInfo.Left = newInfoX;
        if (_lblInfo.Width != newInfoW) _lblInfo.Width = newInfoW;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) AmsNota.Changed -= OnAmsNotaChanged;
        base.Dispose(disposing);
    }

    private void Fill(bool keepSelection)
    {
        var prev = _cmb.SelectedItem as NotaEntry;
        // The connection label is refreshed on every fill from MsServisDb.Available.
        _lblState.Text = MsServisDb.Available ? "terhubung MS" : "MS tidak ditemukan";
        _sync = true;
        try
        {
            _cmb.Items.Clear();
            // Index 0 is a plain string; all readers treat a non-NotaEntry item as "no nota".
            _cmb.Items.Add("— tanpa nota —");
            // Daftar = antrian aktif saja (selesai/diambil sudah tidak relevan untuk pengukuran).
            var aktif = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the 300 records from ListRecent are considered. Status is trimmed and
            // upper-cased, so finished records are skipped whatever their case.
            foreach (var rec in LocalServisDb.ListRecent(300))
            {
                var st = (rec.Status ?? "").Trim().ToUpperInvariant();
                if (st is "BERHASIL" or "GAGAL" or "LUNAS" or "DIAMBIL" or "SELESAI") continue;
                var key = FirstNonEmpty(rec.NomerKasus, rec.NoNota);
                // The first record for each key is kept; records whose key is blank are never
                // deduplicated.
                if (key.Length > 0 && !aktif.Add(key)) continue; // dedupe nomer kasus & nota
                _cmb.Items.Add(new NotaEntry(rec));
            }
        }
        finally { _sync = false; }

        // When the previous record is still listed, it is reselected by key and the method returns
        // without SyncFromShared. Otherwise the combo follows the shared nota. This assignment
        // runs after _sync is cleared, so the selection handler sends that nota to AmsNota again.
        if (keepSelection && prev is not null)
            for (int i = 1; i < _cmb.Items.Count; i++)
            {
                if (_cmb.Items[i] is NotaEntry e
                    && string.Equals(FirstNonEmpty(e.Rec.NomerKasus, e.Rec.NoNota),
                        FirstNonEmpty(prev.Rec.NomerKasus, prev.Rec.NoNota), StringComparison.OrdinalIgnoreCase))
                {
                    _cmb.SelectedIndex = i;
                    UpdateInfo();
                    return;
                }
            }
        SyncFromShared();
    }

    /// <summary>Samakan highlight combo + info dengan nota aktif global.</summary>
    private void SyncFromShared()
    {
        _sync = true;
        try
        {
            var cur = AmsNota.Current;
            // Reset to "— tanpa nota —" first, so a current nota that is not in the list shows as
            // no nota.
            _cmb.SelectedIndex = 0;
            if (cur.Length > 0)
                for (int i = 1; i < _cmb.Items.Count; i++)
                {
                    // Either field can match, because the key sent by the selection handler may be
                    // NomerKasus or NoNota.
                    if (_cmb.Items[i] is NotaEntry e
                        && (string.Equals(e.Rec.NomerKasus, cur, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(e.Rec.NoNota, cur, StringComparison.OrdinalIgnoreCase)))
                    {
                        _cmb.SelectedIndex = i;
                        break;
                    }
                }
        }
        finally { _sync = false; }
        // The device row is synced only when no nota is selected, which is the only time it is
        // visible.
        if (AmsNota.Current.Length == 0) SyncDeviceRow(); // tampil/kosong + sinkron tab lain
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        UpdateDeviceRow();
        // A chosen record supplies the info text; otherwise it comes from AmsNota.EffectiveDevice.
        var rec = (_cmb.SelectedItem as NotaEntry)?.Rec;
        if (rec is not null)
        {
            _lblInfo.ForeColor = Color.FromArgb(80, 255, 140);
            _lblInfo.Text = $"{rec.Jenis} · {rec.Merk} {rec.Type} · {rec.Kerusakan}";
        }
        else
        {
            var e = AmsNota.EffectiveDevice();
            // Shows an amber warning when the shared device's jenis is outside this tab's filter;
            // DiLuarCakupan is true only when _jenisOnly is set, which makes the null-forgiving
            // use below hold.
            if (e.Ada && DiLuarCakupan(e.Jenis))
            {
                _lblInfo.ForeColor = Color.FromArgb(255, 190, 90);
                _lblInfo.Text = $"KONTEKS {e.Jenis} TIDAK DIPAKAI DI TAB INI — pilih {string.Join(" / ", _jenisOnly!)}";
            }
            else if (e.Ada)
            {
                _lblInfo.ForeColor = Color.FromArgb(80, 255, 140);
                _lblInfo.Text = $"DEVICE: {e.Jenis} · {e.Merk} {e.Type}" + (e.Kondisi.Length > 0 ? " · " + e.Kondisi : "");
            }
            else
            {
                _lblInfo.ForeColor = Color.FromArgb(100, 110, 130);
                _lblInfo.Text = "— pilih nota MS, atau isi device di baris DEVICE —";
            }
        }
    }

    private bool DiLuarCakupan(string jenis) =>
        _jenisOnly is not null && !string.IsNullOrWhiteSpace(jenis) && !BolehJenis(jenis);

    /// <summary>
    /// Whitespace-only values are skipped like null; returns "" when every part is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] parts)
    {
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p))
                return p!;
        return "";
    }

    private sealed class NotaEntry
    {
        public readonly LocalServisRecord Rec;
        public NotaEntry(LocalServisRecord r) => Rec = r;
        public override string ToString()
        {
            var key = FirstNonEmpty(Rec.NomerKasus, Rec.NoNota);
            // Trim removes leading and trailing spaces and middle dots, so a blank key or status
            // leaves no dangling " · " at either end.
            return $"{key} · {Rec.NamaPemilik} · {Rec.Jenis} {Rec.Merk} {Rec.Type} · {Rec.Status}".Trim(' ', '·');
        }
    }
}
