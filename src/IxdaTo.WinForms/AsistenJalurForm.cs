/*
 * A dialog that takes a typed net name and writes a colour-coded report about it into a read-only
 * rich text box. The meter reading passed in is split by BoardNormalDb.FromReading into a mode and
 * an optional numeric value. Jawab drives each run: it clears the output, explains the name's
 * tokens, matches the name against the library entries loaded at construction, and prints either
 * the best entry's guidance or generic advice. It then calls TampilkanDataBoardNormal, which lists
 * stored healthy-board measurements for the net and compares them with the current value when the
 * modes agree. The model filter text is kept in a static field, so later instances of the form
 * start with it filled in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxdaTo.Core;

namespace IxdaTo.WinForms;

public sealed class AsistenJalurForm : Form
{
    // ─── INISIALISASI & UI ────────────────────────────────
    
    private readonly string _bacaan;
    /// <summary>
    /// First item of the tuple from BoardNormalDb.FromReading. Matched case-insensitively against
    /// each stored row's mode before any comparison is made.
    /// </summary>
    private readonly string _modeNow;
    /// <summary>
    /// Second item of the same tuple. When it has no value, no comparison lines are printed for any
    /// stored row.
    /// </summary>
    private readonly double? _nilaiNow;
    /// <summary>
    /// Loaded once per form instance, in the field initializer, so it is ready before the
    /// constructor body runs. Every Jawab call reuses this list.
    /// </summary>
    private readonly List<JalurEntry> _all = PustakaJalurForm.LoadEntries();

    private readonly TextBox _txtNet = new TextBox();
    /// <summary>
    /// The only target of W. Every section of the report is appended here in the order the calls
    /// are made.
    /// </summary>
    private readonly RichTextBox _out = new RichTextBox();
    private readonly TextBox _txtModel = new TextBox();

    public AsistenJalurForm(string bacaan, MeterReading reading = null)
    {
        _bacaan = bacaan;
        
        var bacaanNow = BoardNormalDb.FromReading(reading);
        _modeNow = bacaanNow.Item1;
        _nilaiNow = bacaanNow.Item2;

        // Konfigurasi Window
        Text = "Asisten Jalur - Bantu memahami hasil ukur";
        Width = 820;
        Height = 600;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        var top = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = BackColor };
        
        top.Controls.Add(new Label
        {
            Text = "Hasil ukur: " + bacaan,
            Left = 8,
            Top = 6,
            AutoSize = true,
            ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        });
        
        top.Controls.Add(new Label { Text = "Nama jalur/net yang diukur:", Left = 8, Top = 40, AutoSize = true });
        _txtNet.SetBounds(180, 36, 300, 24);
        _txtNet.PlaceholderText = "mis. VDD_CPU, CSI0_RDP, PPBUS_G3H, CSI*_RD*";
        
        var btnRun = new Button { Text = "Analisa", Left = 490, Top = 35, Width = 90, Height = 26, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        var btnLib = new Button { Text = "Buka Pustaka", Left = 588, Top = 35, Width = 110, Height = 26, ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235) };
        // The button and the Enter key in the net box both run the same analysis.
        btnRun.Click += (_, _) => Jawab();
        btnLib.Click += (_, _) => PustakaJalurForm.ShowLibrary(this, _txtNet.Text);
        // SuppressKeyPress stops the Enter key from also being handled by the text box after Jawab
        // has run.
        _txtNet.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Jawab(); } };
        
        top.Controls.Add(new Label { Text = "Model (opsional):", Left = 590, Top = 8, AutoSize = true });
        _txtModel.SetBounds(700, 4, 95, 24);
        // Pre-fills the box with the model saved by the last TampilkanDataBoardNormal call in any
        // instance.
        _txtModel.Text = _lastModel;
        _txtModel.PlaceholderText = "mis. SM-A075F";
        
        btnLib.Left = 588;
        btnLib.Top = 35;
        top.Controls.AddRange(new Control[] { _txtNet, btnRun, btnLib, _txtModel });

        _out.Dock = DockStyle.Fill;
        _out.ReadOnly = true;
        _out.BorderStyle = BorderStyle.None;
        _out.BackColor = Color.FromArgb(12, 18, 30);
        _out.ForeColor = Color.White;
        _out.Font = new Font("Segoe UI", 10F);
        
        // The fill control is added before the top panel so that docking gives the panel its
        // 70-pixel strip first, and the text box fills only what remains below it.
        Controls.Add(_out);
        Controls.Add(top);
        
        // Focus is set once the form is shown, so the user can type a net name straight away.
        Shown += (_, _) => _txtNet.Focus();
    }

    /// <summary>
    /// Setting the selection font and colour just before AppendText makes the appended run take
    /// that style. Each call builds a new Font object.
    /// </summary>
    private void W(string t, Color c, bool bold = false, float size = 10F)
    {
        _out.SelectionFont = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        _out.SelectionColor = c;
        _out.AppendText(t);
    }

    private void TampilkanDataBoardNormal(string net)
    {
        // Saving the trimmed model here is what carries the filter over to the next form opened.
        _lastModel = _txtModel.Text.Trim();
        var rows = BoardNormalDb.FindForNet(net, _lastModel);
        W("\n━━━━ DATA UKUR BOARD NORMAL (tersimpan) ━━━━\n", Color.FromArgb(140, 190, 255), true, 11F);
        
        if (rows.Count == 0)
        {
            W(_lastModel.Length > 0
                 ? $"Belum ada data untuk net {net.ToUpperInvariant()} model '{_lastModel}'.\n"
                 : "Belum ada data untuk net " + net.ToUpperInvariant() + ". Isi model untuk menyaring.\n",
              Color.Gray, false, 10F);
            W("Gunakan tombol 'Simpan sebagai nilai board normal' di ALAT UKUR saat mengukur board yang sehat.\n", Color.Gray, false, 10F);
            return;
        }
        
        // At most twelve rows are printed, whatever FindForNet returns.
        foreach (var r in rows.Take(12))
        {
            var status = BoardNormalDb.StatusOf(r);
            var color = status == "Terverifikasi" ? Color.FromArgb(120, 255, 160)
                        : status == "Ditolak" ? Color.FromArgb(255, 120, 120)
                        : Color.FromArgb(255, 210, 120);
            var tag = status == "Terverifikasi" ? "[TERVERIFIKASI ADMIN AMS]"
                      : status == "Ditolak" ? "[DITOLAK ADMIN – jangan dipakai]"
                      : "[BELUM DIVERIFIKASI – gunakan dengan hati-hati]";
            W(tag + " ", color, true, 10F);
            // Stored display text is used when present. Otherwise the base value is formatted
            // according to the row's mode.
            var disp = r.NilaiTampil.Length > 0 ? r.NilaiTampil : BoardNormalDb.Fmt(r.NilaiBase, r.Mode);
            W($"{r.Model} {r.BoardRev} | {r.Net} @ {(r.TitikUkur.Length > 0 ? r.TitikUkur : "-")} | {r.Mode}: {disp} | probe: {r.Probe}\n",
              Color.White, false, 10F);
            W($"    oleh {r.Teknisi}, {r.Tanggal:yyyy-MM-dd}" + (r.Catatan.Length > 0 ? " – " + r.Catatan : "") + "\n", Color.Gray, false, 10F);
            // A comparison is made only when both values exist, the modes match ignoring case, and
            // the row is not rejected.
            if (_nilaiNow.HasValue && r.NilaiBase.HasValue && string.Equals(r.Mode, _modeNow, StringComparison.OrdinalIgnoreCase)
                && status != "Ditolak")
            {
                var diff = _nilaiNow.Value - r.NilaiBase.Value;
                // Percent is relative to the stored normal value. For example, a current 0.45
                // against a normal 0.50 gives diff -0.05 and pct -10.0. A normal within 1e-12 of
                // zero gives NaN instead of a division.
                var pct = Math.Abs(r.NilaiBase.Value) > 1e-12 ? diff / r.NilaiBase.Value * 100.0 : double.NaN;
                // The format gives positive numbers a plus sign and negative numbers a minus sign,
                // and shows exact zero as "0". So -10.0 prints as "-10.0%", and NaN prints as
                // "n/a".
                var sign = double.IsNaN(pct) ? "n/a" : $"{pct:+0.0;-0.0;0}%";
                // The thresholds are ±30%. With a NaN percent and a nonzero diff, the user is told
                // to compare the values directly. Otherwise -10% falls through to the "close to
                // normal" note.
                var note = double.IsNaN(pct) && Math.Abs(diff) > 1e-12 ? "  -> nilai normal mendekati nol, persentase tidak bisa dihitung; bandingkan nilainya langsung"
                           : !double.IsNaN(pct) && pct < -30 ? "  -> jauh lebih rendah dari board normal, perlu dicek lebih lanjut (kemungkinan bocor/short)"
                           : !double.IsNaN(pct) && pct > 30 ? "  -> jauh lebih tinggi dari board normal, perlu dicek (kemungkinan jalur putus/komponen hilang)"
                           : "  → mendekati board normal";
                // The line turns orange under the same conditions that trigger a warning note:
                // beyond 30%, or a zero normal with a nonzero difference.
                W($"    Bandingkan: sekarang {BoardNormalDb.Fmt(_nilaiNow, _modeNow)} vs normal {BoardNormalDb.Fmt(r.NilaiBase, r.Mode)} = selisih {BoardNormalDb.Fmt(diff, r.Mode)} ({sign}){note}\n",
                  (double.IsNaN(pct) ? Math.Abs(diff) > 1e-12 : Math.Abs(pct) > 30) ? Color.FromArgb(255, 160, 120) : Color.FromArgb(160, 230, 180), false, 10F);
            }
            else if (_nilaiNow.HasValue && !string.Equals(r.Mode, _modeNow, StringComparison.OrdinalIgnoreCase))
            {
                // Only mode mismatches get this note. Rejected rows with a matching mode get no
                // comparison line at all.
                W("    (mode berbeda dengan bacaan sekarang [" + _modeNow + "], tidak dibandingkan)\n", Color.Gray, false, 10F);
            }
        }
        W("Catatan: data Terverifikasi = sudah disetujui Admin AMS; Belum diverifikasi = kiriman teknisi, belum dicek.\n", Color.Gray, false, 10F);
    }

    // ─── LOGIKA ANALISIS ──────────────────────────────────

    private void Jawab()
    {
        _out.Clear();
        var q = _txtNet.Text.Trim();
        if (q.Length == 0)
        {
            W("Ketik nama jalur/net terlebih dahulu.", Color.Orange, false, 10F);
            return;
        }

        // Up to eight candidates are requested, but only those scoring 50 or more count as real
        // matches. The first one kept is treated as the best.
        var matches = JalurMatcher.Find(_all, q, 8);
        var matchList = matches.Where(h => h.Score >= 50).ToList();
        
        W(q.ToUpperInvariant() + "\n\n", Color.FromArgb(120, 255, 160), true, 13F);
        
        W("1. Kepanjangan & fungsi\n", Color.FromArgb(140, 190, 255), true, 11F);
        // Each returned line carries a token, its text and a known flag. Unknown tokens are
        // printed in gray.
        var (lines, note) = JalurTokenDict.Explain(q);
        
        foreach (var ln in lines)
        {
            W("  " + ln.Token + " = ", ln.Dikenal ? Color.FromArgb(255, 210, 120) : Color.Gray, true, 10F);
            W(ln.Teks + "\n", ln.Dikenal ? Color.White : Color.Gray, false, 10F);
        }
        
        if (note.Length > 0) W(note + "\n", Color.FromArgb(180, 220, 255), false, 10F);
        W("\n", Color.White, false, 10F);
        
        // This branch runs when no candidate reaches 50. Weaker candidates, all below the
        // threshold here, are still listed as similar entries.
        if (matchList.Count == 0)
        {
            W("2. Terhubung ke / perilaku normal\n", Color.FromArgb(140, 190, 255), true, 11F);
            W("Belum ada entri pustaka khusus untuk nama ini. Gunakan arti token di atas untuk menebak blok yang terhubung, lalu cek schematic.\n",
              Color.White, false, 10F);
            if (matches.Count > 0)
            {
                W("Entri pustaka yang mirip:\n", Color.FromArgb(215, 225, 240), true, 10F);
                foreach (var m in matches.Take(5))
                    W($"  - {m.Token} : {m.Entry.Jenis} [{m.Entry.Kategori}]\n", Color.FromArgb(215, 225, 240), false, 10F);
            }
            
            W("\n3. Panduan ukur (umum)\n", Color.FromArgb(140, 190, 255), true, 11F);
            W("Hasil ukur Anda: " + _bacaan + "\n", Color.FromArgb(255, 210, 120), true, 10F);
            W("Rail daya besar (core/CPU/GPU/sistem) wajar terbaca rendah karena banyak kapasitor dan beban. " +
              "Jalur sinyal (data/clock/I2C/interrupt) umumnya terbaca lebih tinggi di mode dioda. " +
              "Tafsirkan hanya dengan pembanding board normal.\n\n", Color.White, false, 10F);
            W("Tips: gunakan wildcard, mis. VDD_* atau CSI*_RD*.\n", Color.Gray, false, 10F);
            TampilkanDataBoardNormal(q);
            // After all the appends the caret is at the end, so it is moved to the start to show
            // the report from the top.
            _out.SelectionStart = 0;
            _out.ScrollToCaret();
            return;
        }

        var best = matchList[0].Entry;
        W("2. Terhubung ke / perilaku normal\n", Color.FromArgb(140, 190, 255), true, 11F);
        W($"Entri pustaka: {best.Jenis} [{best.Kategori}] (cocok dengan \"{matchList[0].Token}\")\n",
          Color.FromArgb(120, 255, 160), true, 10F);
        W("Contoh net sejenis: " + best.Contoh + "\n", Color.White, false, 10F);
        W(best.RendahNormal + "\n\n", Color.White, false, 10F);
        W("3. Panduan ukur (rentang umum, bukan vonis)\n", Color.FromArgb(140, 190, 255), true, 11F);
        W("Hasil ukur Anda: " + _bacaan + "\n", Color.FromArgb(255, 210, 120), true, 10F);
        W("Mode dioda: ", Color.FromArgb(140, 190, 255), true, 10F);
        W(best.NilaiDiode + "\n", Color.White, false, 10F);
        W("Ohm: ", Color.FromArgb(140, 190, 255), true, 10F);
        W(best.NilaiOhm + "\n\n", Color.White, false, 10F);
        W("4. Tanda yang perlu dicek lebih lanjut\n", Color.FromArgb(255, 160, 120), true, 11F);
        W(best.TandaShort + "\n\n", Color.White, false, 10F);
        W("5. Cara verifikasi\n", Color.FromArgb(255, 210, 120), true, 11F);
        W(best.Verifikasi + "\n\n", Color.White, false, 10F);
        
        // Up to four runners-up are listed, skipping the entry already shown as best.
        if (matchList.Count > 1)
        {
            W("Kemungkinan entri lain:\n", Color.FromArgb(140, 190, 255), true, 10F);
            foreach (var m in matchList.Skip(1).Take(4))
                W($"  - {m.Entry.Jenis} [{m.Entry.Kategori}] (via {m.Token})\n", Color.FromArgb(215, 225, 240), false, 10F);
        }
        
        W("\nCatatan: semua di atas adalah panduan umum, bukan kesimpulan. Bandingkan dengan board normal sebelum memutuskan.\n", Color.Gray, false, 10F);
        TampilkanDataBoardNormal(q);
        _out.SelectionStart = 0;
        _out.ScrollToCaret();
    }

    /// <summary>
    /// Static, so the value is shared by every instance for the life of the process. It starts
    /// empty.
    /// </summary>
    private static string _lastModel = "";
}
