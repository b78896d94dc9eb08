/*
 * Moves hardware tab panels out of the main window into their own windows and brings them back.
 * Each window holds a vertical SplitContainer: the moved panel goes into Panel1, and Panel2 stays
 * collapsed behind a "+" button until the picker menu pulls another tab's panel into either side.
 * Three things track where panels are. _floatTabs maps each moved panel to the window that holds
 * it. _floatCtx maps each window to its split and "+" button. A panel named "detached-ph" in the
 * origin TabPage marks a panel that is away, and ReattachHolder removes that marker when the panel
 * returns. The rest of the file applies the hardware gate's lock state to overlays and windows,
 * rebuilds the licence and device status text, pushes the current service code into open forms,
 * and runs the update check that can close the main form.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Drawing;
using System.Net.Http;
using IxdaTo.Core;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZENTATIA_MANAGEMENT.Forms;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace IxdaTo.WinForms;

public partial class MainForm : Form
{
    // Per jendela terpisah: split untuk menggabung layout, dan panel tombol
    // "+ TAB LAIN" yang menempel di kanan (untuk dikembalikan setelah collapse).
    private record FloatCtx
    {
        /// <summary>
        /// Split whose Panel1 and Panel2 hold the moved panels; PullTabIntoSplit finds it through
        /// _floatCtx when a panel is taken from this window by another window's picker.
        /// </summary>
        public SplitContainer Split { get; init; } = null!;
        /// <summary>
        /// A single button instance that is reused, not recreated: it is put back into Panel2, or
        /// into whichever side was emptied, each time that side loses its panel.
        /// </summary>
        public Button BtnPlus { get; init; } = null!;
    }

    /// <summary>Lepaskan tab ke jendela terpisah: buat form baru + SplitContainer
    /// (panel kiri = hasil angkat-ke-jendela; panel kanan tersembunyi untuk
    /// nempel). Dari jendela terpisah bisa: pilih LAYAR 1/2, atau
    /// "+ TAB LAIN" / "SPLIT L/R" untuk menggabung tab lain di sisi kanan.</summary>
    private void DetachTab(string title, TabPage page, Panel holder, bool requireGate = true)
    {
        // Returns silently while the gate exists and is locked; callers pass requireGate false to
        // skip this check.
        if (requireGate && _gate != null && !_gate.IsUnlocked) return;
        // A panel lives in at most one window, so an open window for it is just activated; a
        // disposed entry is stale and is dropped so a new window gets built.
        if (_floatTabs.TryGetValue(holder, out var exist))
        {
            if (!exist.IsDisposed) { exist.Activate(); return; }
            _floatTabs.Remove(holder);
        }
        var floatForm = new Form
        {
            Text = "AMS — " + title,
            StartPosition = FormStartPosition.Manual,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = true,
            MaximizeBox = true,
            ShowInTaskbar = true,
            Width = 1100,
            Height = 720,
            BackColor = Color.FromArgb(10, 14, 24),
            Font = new Font("Segoe UI", 9F),
        };
        // Starts with only Panel1 visible; PullTabIntoSplit expands Panel2 the first time a second
        // panel is placed.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 8,
            BackColor = Color.FromArgb(40, 50, 70),
            Panel2Collapsed = true,
        };
        var btnPlus = new Button
        {
            Text = "＋ TAB LAIN\n(gabung split L/R di jendela ini)",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(120, 200, 255),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnPlus.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 170);
        // The "+" button and the strip's SPLIT button open the same picker; only the anchor
        // differs, so the menu drops below whichever button was clicked.
        btnPlus.Click += (_, _) => ShowFloatTabPicker(floatForm, split, btnPlus, btnPlus);
        split.Panel2.Controls.Add(btnPlus);
        // Keeps the right side at least 60 px wide whenever it is expanded.
        split.Panel2MinSize = 60;
        // Registered before any panel moves, so pickers in other windows can resolve this window's
        // split and "+" button.
        _floatCtx[floatForm] = new FloatCtx { Split = split, BtnPlus = btnPlus };

        // Strip atas (DOCKED TOP) supaya tidak menutupi button panel atas.
        var strip = new Panel
        {
            Dock = DockStyle.Top,
            Height = 34,
            BackColor = Color.FromArgb(16, 24, 40),
        };
        // Every strip button is docked Right; the title label added first with Fill takes the
        // width the buttons leave.
        static Button MkBtn(string text, int width, EventHandler onClick)
        {
            var btn = new Button
            {
                Text = text,
                Dock = DockStyle.Right,
                Width = width,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(120, 200, 255),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Color.FromArgb(70, 120, 170) },
            };
            btn.Click += onClick;
            return btn;
        }
        strip.Controls.Add(new Label { Text = "  " + title, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(180, 200, 230),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
        var b2 = MkBtn("◱ LAYAR 2", 92, (_, _) => MoveToScreen(floatForm, 1));
        // LAYAR 2 is disabled on single-screen systems; MoveToScreen would ignore index 1 there
        // anyway.
        b2.Enabled = Screen.AllScreens.Length > 1;
        strip.Controls.Add(b2);
        strip.Controls.Add(MkBtn("◱ LAYAR 1", 92, (_, _) => MoveToScreen(floatForm, 0)));
        // Declared first so the lambda can capture the variable and pass the SPLIT button itself
        // as the menu anchor; it is assigned before any click can happen.
        Button? btnSplit = null;
        btnSplit = MkBtn("⫶ SPLIT L/R ▾", 118, (_, _) => ShowFloatTabPicker(floatForm, split, btnPlus, btnSplit));
        strip.Controls.Add(btnSplit);
        strip.Controls.Add(MkBtn("◀ KEMBALI", 100, (_, _) => floatForm.Close()));

        // Placeholder di tab asal
        var ph = MakeDetachedPlaceholder(title, () => floatForm.Close());
        // The placeholder's button only closes the window; FormClosing then does the actual return
        // of panels.
        page.Controls.Add(ph);

        // Adding the panel here takes it out of its TabPage, because a WinForms control has only
        // one parent.
        split.Panel1.Controls.Add(holder);
        floatForm.Controls.Add(split);
        // The strip docks to the top and the split fills the rest of the form.
        floatForm.Controls.Add(strip);

        _floatTabs[holder] = floatForm;
        // Sends every panel still in either side back to its tab page. ToList takes a snapshot
        // because ReattachHolder moves panels out of the split during the loop. Errors are
        // swallowed so one failure does not stop the others, and map entries are removed
        // regardless.
        floatForm.FormClosing += (_, _) =>
        {
            foreach (var h in HoldersIn(split).ToList())
            {
                try { ReattachHolder(h); } catch { }
                _floatTabs.Remove(h);
            }
        };
        // Dropping the context after close stops pickers from other windows from resolving this
        // window's split.
        floatForm.FormClosed += (_, _) =>
        {
            _floatCtx.Remove(floatForm);
            try { strip.Dispose(); } catch { }
        };
        floatForm.Show();

        // With two or more screens the window opens maximized on the second screen. Otherwise it
        // is centered on the primary screen and clamped at 0: a 1366×728 work area gives (133, 4),
        // and a work area narrower than 1100 px gives x = 0.
        if (Screen.AllScreens.Length > 1)
        {
            MoveToScreen(floatForm, 1);
        }
        else
        {
            floatForm.Location = new Point(
                Math.Max(0, (Screen.PrimaryScreen!.WorkingArea.Width - floatForm.Width) / 2),
                Math.Max(0, (Screen.PrimaryScreen.WorkingArea.Height - floatForm.Height) / 2));
        }
    }

    /// <summary>
    /// Yields Panel children of the left side, then the right side; the "+" button is not a Panel,
    /// so it is skipped. The result is lazy, so callers that move panels take a snapshot first.
    /// </summary>
    private static IEnumerable<Panel> HoldersIn(SplitContainer split)
    {
        foreach (Control c in split.Panel1.Controls) if (c is Panel p) yield return p;
        foreach (Control c in split.Panel2.Controls) if (c is Panel p) yield return p;
    }

    /// <summary>
    /// Null when the side holds only the "+" button or nothing.
    /// </summary>
    private static Panel? HolderIn(SplitterPanel panel) =>
        panel.Controls.OfType<Panel>().FirstOrDefault();

    /// <summary>Dropdown deteksi tab yang bisa digabung ke sisi kanan,
    /// plus opsi tukar posisi L/R.
    /// anchor = Control yang jadi referensi tampil dropdown (bisa Button
    /// manapun — pakai btnSplit atau btnPlus).</summary>
    private void ShowFloatTabPicker(Form floatForm, SplitContainer split,
        Button btnPlus, Control? anchor = null)
    {
        // The menu is rebuilt on every click from the split's current contents, so its entries
        // always reflect where panels are at that moment.
        var menu = new ContextMenuStrip();
        var rightHolder = HolderIn(split.Panel2);
        var leftHolder = HolderIn(split.Panel1);

        // Swapping is offered only when both sides hold a panel; clearing both sides detaches the
        // panels before they are re-added in reverse.
        if (leftHolder != null && rightHolder != null)
        {
            menu.Items.Add("⇄ TUKAR POSISI L/R", null, (_, _) =>
            {
                split.Panel1.Controls.Clear();
                split.Panel2.Controls.Clear();
                split.Panel1.Controls.Add(rightHolder);
                split.Panel2.Controls.Add(leftHolder);
            });
            menu.Items.Add(new ToolStripSeparator());
        }

        // Offered when the right side is filled: the right panel goes back to its tab, and the
        // side gets "+" again and collapses.
        if (rightHolder != null)
        {
            var rightRef = _hwTabRefs.FirstOrDefault((t) => t.Holder == rightHolder);
            menu.Items.Add("✕ Pisahkan " + rightRef.Title + " (kembali ke tab)", null, (_, _) =>
            {
                split.Panel2.Controls.Remove(rightHolder);
                ReattachHolder(rightHolder);
                _floatTabs.Remove(rightHolder);
                split.Panel2.Controls.Add(btnPlus);
                split.Panel2Collapsed = true;
                RefreshFloatTitle(floatForm, split);
            });
            menu.Items.Add(new ToolStripSeparator());
        }

        // Lists every tab whose panel is not already in this split. While the gate is locked, tabs
        // covered by a lock overlay are left out. Tabs held by another open window get a
        // "(terlepas)" suffix.
        var anyDetached = false;
        foreach (var t in _hwTabRefs)
        {
            if (t.Holder.Parent == split.Panel1 || t.Holder.Parent == split.Panel2) continue;
            if (!_gate.IsUnlocked && _lockOverlays.Any(o => o.Parent == t.Page)) continue;   // tab hardware terkunci tidak bisa ditarik ke split
            anyDetached = true;
            var detached = _floatTabs.TryGetValue(t.Holder, out var ff) && !ff.IsDisposed;
            var item = new ToolStripMenuItem(t.Title + (detached ? "  (terlepas)" : ""));
            // PullTabIntoSplit looks the tab up again by this title when the item is clicked, so
            // it sees the panel's position at that moment.
            var title = t.Title;
            item.DropDownItems.Add("◀ Letakkan di KIRI", null, (_, _) =>
                PullTabIntoSplit(floatForm, split, btnPlus, title, true));
            item.DropDownItems.Add("Letakkan di KANAN ▶", null, (_, _) =>
                PullTabIntoSplit(floatForm, split, btnPlus, title, false));
            menu.Items.Add(item);
        }
        // A disabled hint appears only when nothing can be pulled in and no right panel exists to
        // be split off.
        if (!anyDetached && rightHolder == null)
            menu.Items.Add("(tidak ada tab lain yang bisa digabung)").Enabled = false;
        // Without an explicit anchor, the menu opens just below the "+" button's bottom edge.
        var parent = anchor ?? btnPlus;
        menu.Show(parent, new Point(0, parent.Height));
    }

    /// <summary>Memindah panel tab dari tempat asalnya ke sisi split yang dipilih.
    /// Kalau sisi target sudah terisi, tab lama di sisi tersebut dipindah ke sisi
    /// lain bila kosong, atau dikembalikan ke tabnya.</summary>
    private void PullTabIntoSplit(Form floatForm, SplitContainer split,
        Button btnPlus, string title, bool toLeft)
    {
        // The first tab ref with this title is used. A default entry with a null Holder means no
        // tab matched.
        var src = _hwTabRefs.FirstOrDefault(t => t.Title == title);
        if (src.Holder == null) return;

        // Lepaskan panel dari wadah asal (tab lama / panel1-panel2 jendela / split.Panel1)
        var oldParent = src.Holder.Parent;
        // The old parent may be the origin TabPage or a side of another window's split; the picker
        // never offers panels already in this split.
        oldParent?.Controls.Remove(src.Holder);

        // Kalau panel berasal dari jendela terpisah lain: isi sisi yang ditinggalkan
        // dengan tombol "+", atau tutup jendela itu bila tidak ada tab tersisa.
        if (oldParent is SplitterPanel oldPanel
            && _floatTabs.TryGetValue(src.Holder, out var oldFloat)
            && !oldFloat.IsDisposed
            && _floatCtx.TryGetValue(oldFloat, out var oldCtx))
        {
            // The other window either keeps its remaining panel, with "+" placed in the side just
            // emptied, or is closed when no panel is left.
            if (HoldersIn(oldCtx.Split).Any())
            {
                var vacated = oldPanel == oldCtx.Split.Panel1 ? oldCtx.Split.Panel1 : oldCtx.Split.Panel2;
                if (HolderIn(vacated) == null)
                {
                    vacated.Controls.Clear();
                    vacated.Controls.Add(oldCtx.BtnPlus);
                }
            }
            else
            {
                // Removing the map entry first means the closing window's FormClosing finds no
                // panels left to send back.
                _floatTabs.Remove(src.Holder);
                oldFloat.Close();
            }
        }

        // Jejak tab: kembalikan placeholder ke tab asal
        if (src.Page != null)
        {
            // Any earlier marker is removed and disposed, then a fresh placeholder is added. Its
            // button brings the panel home from wherever the panel sits when the button is
            // clicked.
            var oldPh = src.Page.Controls.OfType<Panel>().FirstOrDefault(c => c.Name == "detached-ph");
            if (oldPh != null) { src.Page.Controls.Remove(oldPh); oldPh.Dispose(); }
            if (!src.Page.Controls.OfType<Panel>().Any(c => c.Name == "detached-ph"))
            {
                // The panel is captured; its parent is read only when the button is clicked.
                var hold = src.Holder;
                src.Page.Controls.Add(MakeDetachedPlaceholder(title, () =>
                {
                    // Lepaskan tab asal dari parent dan bawa pulang ke tabnya.
                    var p = hold.Parent;
                    p?.Controls.Remove(hold);
                    ReattachHolder(hold);
                    _floatTabs.Remove(hold);

                    // Kalau tadi berada di jendela terpisah, kosongkan sisi kanannya
                    // dan kembalikan tombol "+".
                    var sp = p as SplitterPanel;
                    // If the panel sat in a window's split and was on the left, the right panel
                    // shifts to the left. The right side then gets "+" back and collapses.
                    if (sp != null && _floatCtx.Values.Any(c => c.Split.Panel1 == sp || c.Split.Panel2 == sp))
                    {
                        var ctx = _floatCtx.Values.First(c => c.Split.Panel1 == sp || c.Split.Panel2 == sp);
                        var other = sp == ctx.Split.Panel1 ? HolderIn(ctx.Split.Panel2) : null;
                        if (other != null) { ctx.Split.Panel2.Controls.Remove(other); ctx.Split.Panel1.Controls.Add(other); }
                        ctx.Split.Panel2.Controls.Clear();
                        ctx.Split.Panel2.Controls.Add(ctx.BtnPlus);
                        ctx.Split.Panel2Collapsed = true;
                    }
                }));
            }
        }

        // Example: the left side holds A, the right side holds B, and C is pulled to the left. A
        // must leave, and because the right side is occupied A returns to its tab. If the right
        // side held only "+", A would replace it there.
        var toHolder = toLeft ? split.Panel1 : split.Panel2;
        var fromHolder = toLeft ? split.Panel2 : split.Panel1;

        // Pindahkan tab lama yang sedang di sisi target ke sisi lain bila kosong
        var oldHolderOnTarget = HolderIn(toHolder);
        if (oldHolderOnTarget != null)
        {
            toHolder.Controls.Remove(oldHolderOnTarget);
            if (HolderIn(fromHolder) == null)
            {
                fromHolder.Controls.Clear();
                fromHolder.Controls.Add(oldHolderOnTarget);
            }
            else
            {
                // Sisi asal juga sudah terisi; kembalikan tab lama ini ke tab-nya
                ReattachHolder(oldHolderOnTarget);
                _floatTabs.Remove(oldHolderOnTarget);
            }
        }

        // Masukkan panel tab yang baru ke sisi target
        toHolder.Controls.Clear();
        // The Clear above also removes the "+" button when the target is the right side. The panel
        // is then mapped to this window so closing the window returns it.
        toHolder.Controls.Add(src.Holder);
        _floatTabs[src.Holder] = floatForm;

        // Pastikan split terlihat & punya Panel2 visible
        if (split.Panel2Collapsed)
        {
            // The splitter is set to half the width, at least 200 px (1100 → 550). The setter can
            // throw when the value falls outside what the minimum panel sizes allow, for example
            // in a narrow window; the distance then stays unchanged.
            split.Panel2Collapsed = false;
            try { split.SplitterDistance = Math.Max(200, split.Width / 2); } catch { }
        }

        RefreshFloatTitle(floatForm, split);
    }

    /// <summary>Judul jendela terpisah dari nama tab kiri dan kanan.</summary>
    private void RefreshFloatTitle(Form floatForm, SplitContainer split)
    {
        // A side without a panel yields a default entry whose Title is null; the null left title
        // concatenates as empty, and the " + " part is dropped when the right title is missing.
        var left = _hwTabRefs.FirstOrDefault((t) => t.Holder.Parent == split.Panel1).Title;
        var right = _hwTabRefs.FirstOrDefault((t) => t.Holder.Parent == split.Panel2).Title;
        floatForm.Text = "AMS — " + left + (string.IsNullOrEmpty(right) ? "" : "  +  " + right);
    }

    private static Panel MakeDetachedPlaceholder(string title, Action onReattach)
    {
        // This name is the marker that ReattachHolder and PullTabIntoSplit look for when they
        // remove the placeholder.
        var ph = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 16, 28), Name = "detached-ph" };
        ph.Controls.Add(new Label { Text = title + " tampil di jendela terpisah.",
            Dock = DockStyle.Top, Height = 80, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(180,190,210), Font = new Font("Segoe UI",11F) });
        var btn = new Button { Text = "KEMBALIKAN KE TAB", Width = 220, Height = 34,
            FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(120,200,255),
            Font = new Font("Segoe UI",9F,FontStyle.Bold), Cursor = Cursors.Hand,
            Location = new Point(60, 96) };
        btn.FlatAppearance.BorderColor = Color.FromArgb(70,120,170);
        btn.Click += (_, _) => onReattach();
        ph.Controls.Add(btn);
        return ph;
    }

    /// <summary>
    /// Does nothing for a panel without a known tab page. It does not touch _floatTabs, so callers
    /// remove the mapping themselves.
    /// </summary>
    private void ReattachHolder(Panel holder)
    {
        var t = _hwTabRefs.FirstOrDefault((h) => h.Holder == holder);
        if (t.Page == null) return;
        holder.Parent?.Controls.Remove(holder);
        var ph = t.Page.Controls.OfType<Panel>().FirstOrDefault(c => c.Name == "detached-ph");
        if (ph != null) { t.Page.Controls.Remove(ph); ph.Dispose(); }
        t.Page.Controls.Add(holder);
    }

    /// <summary>Keluarin window ke layar tertentu (indeks di Screen.AllScreens:
    /// 0 = Layar 1, 1 = Layar 2). Form harus dari status restore-down —
    /// Form.StartPosition.Manual dengan WindowState.Normal di layar sekunder
    /// kadang di-snap ke primary, jadi pakai pola restore-down + maximize.</summary>
    private static void MoveToScreen(Form f, int screenIndex)
    {
        // Returns without doing anything for disposed forms and for screen indexes past the last
        // connected screen.
        if (f.IsDisposed) return;
        if (screenIndex >= Screen.AllScreens.Length) return;
        var scr = Screen.AllScreens[screenIndex];
        // The window is set to Normal, then placed on the target screen's work area, then
        // maximized there, following the restore-down then maximize pattern the summary describes.
        f.WindowState = FormWindowState.Normal;
        f.StartPosition = FormStartPosition.Manual;
        f.Location = scr.WorkingArea.Location;
        f.Size = scr.WorkingArea.Size;
        f.WindowState = FormWindowState.Maximized;
        f.Activate();
    }

    /// <summary>Dorong kode service INTERNAL aktif ke form yang sedang terbuka
    /// (USB Analyzer + instance VideoRekamServis lain). Form yang belum terbuka
    /// akan menarik nilainya sendiri saat dibuka nanti.</summary>
    private void PushNotaToForms()
    {
        // Each target is wrapped in its own try so one failing form does not stop the rest; the
        // main recording form is skipped in the loop by reference because it was already updated.
        var notaglobal = ZENTATIA_MANAGEMENT.AmsNota.Current;
        var device = ZENTATIA_MANAGEMENT.AmsNota.EffectiveDevice();
        try { _usbForm?.SetCaseContext(notaglobal, device.Merk, device.Type, false, null); } catch { }
        try { _rekamForm.SetNota(notaglobal); } catch { }
        foreach (var f in Application.OpenForms.Cast<Form>())
        {
            if (f is VideoRekamServisForm v && !ReferenceEquals(v, _rekamForm))
            {
                try { v.SetNota(notaglobal); } catch { }
            }
        }
    }

    private void ApplyGate(bool unlocked)
    {
        // Only tabs covered by a lock overlay are affected. Locking closes their windows, whose
        // FormClosing puts the panels back under the overlays.
        foreach (var o in _lockOverlays) o.Visible = !unlocked;
        // Terkunci lagi: jendela terpisah yang memuat tab hardware ditutup, tabnya kembali ke bawah overlay;
        // isinya ikut nonaktif agar keyboard (Tab/Spasi) tidak sampai ke kontrol di bawah overlay.
        foreach (var t in _hwTabRefs.Where(t => _lockOverlays.Any(o => o.Parent == t.Page)))
        {
            if (!unlocked && _floatTabs.TryGetValue(t.Holder, out var ff)) ff.Close();
            t.Holder.Enabled = unlocked;
        }
        _statusLabel.Text = unlocked
            ? "Alat ATLAS terdeteksi — fitur hardware aktif."
            : "Siap. Menunggu alat ukur ATLAS di LAN...";
        RefreshDevicePanel();
    }

    private void RefreshDevicePanel()
    {
        // Returns until both controls exist; the status line shows the install ID in both states.
        if (_txtDevices == null || _gateStatusLabel == null) return;
        _gateStatusLabel.Text = _gate.IsUnlocked
            ? "LISENSI HARDWARE: AKTIF — Install ID " + _gate.InstallId
            : "LISENSI HARDWARE: TERKUNCI — Install ID " + _gate.InstallId + "  ·  colok alat via USB (penyiapan otomatis) atau nyalakan alat di WiFi toko";
        _gateStatusLabel.ForeColor = _gate.IsUnlocked ? Color.DarkGreen : Color.DarkRed;
        if (_ownershipLabel != null)
        {
            // The ownership sentence with device and email is shown only when both stored values
            // are present.
            var ownerId = AmsAccount.StoredDeviceId(_gate.InstallId);
            var ownerEmail = AmsAccount.StoredActivationEmail(_gate.InstallId);
            _ownershipLabel.Text = (ownerId != null && ownerEmail != null)
                ? $"Perangkat {ownerId} tercatat untuk {ownerEmail} — alat ini hanya dapat\n" +
                  "digunakan oleh akun yang terdaftar saat aktivasi AMS ini."
                : "Setelah perangkat disiapkan, alat ini hanya dapat digunakan oleh\nakun ATLAS yang terdaftar saat aktivasi AMS ini.";
        }
        var sb = new System.Text.StringBuilder();
        if (_usbDetectLine != null) sb.AppendLine(_usbDetectLine);
        foreach (var d in _gate.Devices)
        {
            // Checked in this order: invalid signature without USB verification, then not bound,
            // then bound to this install (email verified or pending), and otherwise bound to
            // another PC.
            var state = !d.SigValid && !d.UsbVerified ? "SIG TIDAK VALID"
                : string.IsNullOrEmpty(d.BoundInstall) ? "BELUM TERIKAT"
                : d.BoundInstall == _gate.InstallId
                    ? (_gate.IsEmailVerified(d.DeviceId) ? "TERIKAT + EMAIL TERVERIFIKASI ✓" : "TERIKAT — MENUNGGU VERIFIKASI EMAIL")
                    : "TERIKAT KE PC LAIN";
            sb.AppendLine($"{d.DeviceId}  {d.Ip}:{d.Port}  {state}");
        }
        // The builder is empty only when there is no USB detection line and no device.
        if (sb.Length == 0) sb.AppendLine("(tidak ada perangkat ATLAS terdeteksi)");
        _txtDevices.Text = sb.ToString();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Cek update dan tawarkan ke pengguna; kalau helper mengembalikan
            // false, AMS ditutup.
            var unlocked = await MeasurementUpdateUiHelper.CheckAndPromptAsync(this);
            // A false result from the helper closes the main form unless it is already disposed.
            // Exceptions end up in the status label instead of escaping the async call.
            if (!unlocked && !IsDisposed) Close();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Update check gagal: " + ex.Message;
        }
    }

    private static Control EmbedForm(Form form)
    {
        // Turning off TopLevel lets the form be added as a child control. The minimum size is
        // cleared so docking can shrink it, and the same instance is returned.
        form.TopLevel = false;
        form.FormBorderStyle = FormBorderStyle.None;
        form.MinimumSize = Size.Empty;
        form.Dock = DockStyle.Fill;
        form.Visible = true;
        return form;
    }
}
