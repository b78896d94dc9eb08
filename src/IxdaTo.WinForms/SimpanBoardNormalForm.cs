/*
 * Dialog in which a technician records one measurement, prefilled from a meter reading through
 * BoardNormalDb.FromReading. When no usable value is available, the value box becomes editable and
 * is parsed by ParseManual. Simpan checks the required fields and hands the record to
 * BoardNormalDb.Add, which forces pending status. Model, revision and technician name are
 * remembered in static fields, so every later dialog in the same process starts with them.
 */
using System.Globalization;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

/// <summary>Input entri ukur board normal: target = HP/laptop + jalur, sumber = bacaan multimeter.</summary>
public sealed class SimpanBoardNormalForm : Form
{
    private readonly TextBox _model = new(), _rev = new(), _net = new(), _tp = new(), _nilai = new(), _catatan = new(), _tek = new();
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _probe = new();
    /// <summary>
    /// Base value in V or Ω from the reading. It is used as is unless the value box is editable.
    /// </summary>
    private double? _base;

    /// <summary>
    /// Shared across all instances and filled only after a successful save.
    /// </summary>
    private static string _lastModel = "", _lastRev = "", _lastTek = "";

    public SimpanBoardNormalForm(MeterReading? r, string? net = null)
    {
        Text = "Simpan sebagai nilai board normal";
        Width = 520; Height = 470;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; MinimizeBox = false;
        BackColor = Color.FromArgb(18, 24, 38); ForeColor = Color.White;

        var (mode, nb, disp) = BoardNormalDb.FromReading(r);
        _base = nb;
        _mode.Items.AddRange(["Ohm", "Dioda", "Volt"]);
        // Falls back to Dioda when the reading maps to none of the three listed modes.
        _mode.SelectedItem = mode is "Ohm" or "Dioda" or "Volt" ? mode : "Dioda";
        _probe.Items.AddRange(["Merah ke GND, Hitam ke jalur", "Hitam ke GND, Merah ke jalur"]); _probe.SelectedIndex = 0;
        _nilai.Text = r == null ? "" : (r.Overload ? "O.L" : (r.DisplayText + " " + r.Unit).Trim());
        _nilai.ReadOnly = true;
        _model.Text = _lastModel; _rev.Text = _lastRev; _net.Text = net ?? "";
        // A remembered name wins; otherwise the account email, then the OS user name.
        _tek.Text = _lastTek.Length > 0 ? _lastTek : (AmsAccount.Email ?? Environment.UserName);

        int y = 12;
        // Each call places a label and its control on one row and moves y down 32 pixels, so call
        // order sets the visual order.
        void row(string label, Control c)
        {
            Controls.Add(new Label { Text = label, Left = 12, Top = y + 3, Width = 150 });
            c.SetBounds(165, y, 320, 24);
            Controls.Add(c);
            y += 32;
        }
        row("Model HP/Laptop *", _model);
        row("Board / revisi", _rev);
        row("Nama net / jalur *", _net);
        row("Titik ukur / ball (mis. AL1)", _tp);
        row("Mode", _mode);
        row("Nilai terbaca", _nilai);
        row("Orientasi probe", _probe);
        row("Catatan", _catatan);
        row("Nama teknisi *", _tek);

        Controls.Add(new Label { Text = "Status awal: Belum diverifikasi (menunggu persetujuan Admin AMS).", Left = 12, Top = y + 4, Width = 480, ForeColor = Color.FromArgb(255, 210, 120) });
        y += 30;

        var ok = new Button { Text = "Simpan", Left = 300, Top = y, Width = 90, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        var cancel = new Button { Text = "Batal", Left = 395, Top = y, Width = 90, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235), DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Simpan();
        Controls.AddRange([ok, cancel]);
        CancelButton = cancel;
        // An overload also lands here, since FromReading returns a null base for it. This makes
        // the prefilled "O.L" text editable.
        if (r == null || _base == null) { _nilai.ReadOnly = false; _nilai.PlaceholderText = "Tidak ada bacaan valid – isi manual, mis. 0.452 V"; }
    }

    private void Simpan()
    {
        if (_model.Text.Trim().Length == 0 || _net.Text.Trim().Length == 0 || _tek.Text.Trim().Length == 0)
        { AmsNotify.Show(this, "Model, nama net dan nama teknisi wajib diisi.", "Simpan"); return; }
        string mode = _mode.SelectedItem as string ?? "";
        double? nb = _base;
        // Only text typed in manual mode is parsed. A read-only box keeps the value derived from
        // the reading.
        if (!_nilai.ReadOnly) nb = ParseManual(_nilai.Text, mode);
        // A null value is accepted only when the text contains O.L, so an open-line reading can be
        // stored without a number.
        if (nb == null && !_nilai.Text.Contains("O.L", StringComparison.OrdinalIgnoreCase)) { AmsNotify.Show(this, "Nilai tidak valid.", "Simpan"); return; }

        BoardNormalDb.Add(new BoardNormalRecord
        {
            Model = _model.Text.Trim(), BoardRev = _rev.Text.Trim(), Net = _net.Text.Trim().ToUpperInvariant(),
            TitikUkur = _tp.Text.Trim(), Mode = mode, NilaiBase = nb, NilaiTampil = _nilai.Text.Trim(),
            Probe = _probe.Text, Catatan = _catatan.Text.Trim(), Teknisi = _tek.Text.Trim(), Tanggal = DateTime.Now
        });
        _lastModel = _model.Text.Trim(); _lastRev = _rev.Text.Trim(); _lastTek = _tek.Text.Trim();
        AmsNotify.Show(this, "Tersimpan sebagai 'Belum diverifikasi'.\nKirim/ekspor ke Admin AMS untuk diverifikasi.", "Simpan");
        // Setting DialogResult closes the modal dialog with OK.
        DialogResult = DialogResult.OK;
    }

    internal static double? ParseManual(string s, string mode)
    {
        // Commas become dots, then a leading number and an optional case-sensitive m, k or M
        // prefix are read, and trailing text is ignored. For example, "0,452 V" gives 0.452 and
        // "4.7k" gives 4700, while "O.L" does not match and gives null.
        var m = System.Text.RegularExpressions.Regex.Match(s.Trim().Replace(",", "."), @"^([-+]?\d*\.?\d+)\s*([mkM]?)");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return null;
        return m.Groups[2].Value switch { "m" => v / 1000d, "k" => v * 1000d, "M" => v * 1e6, _ => v };
    }
}
