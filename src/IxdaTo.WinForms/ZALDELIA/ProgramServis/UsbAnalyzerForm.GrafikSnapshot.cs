/*
 * Draws the live voltage and current graph for the analyzer form and turns the latest readings
 * into a snapshot, which is either handed back by closing the form or written to a shared JSON
 * file. DrawGraph and TryBuildSnapshot both copy the sample histories under _lock and then work
 * only on those copies, so the lock is held just for the copy. AmbilDataKeFormAnalisa calls
 * TryBuildSnapshot, stores the result in CapturedSnapshot, and then takes the standalone or the
 * in-process path. Open either reuses an undisposed UsbAnalyzerForm or creates one, pre-fills the
 * case header and damage item, and appends each step to a log file.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        /// <summary>
        /// Repaints the whole panel on every call. The plot area is inset by fixed margins. Voltage
        /// uses a fixed 0–13 V scale labelled on the left, and current uses an auto-ranged scale
        /// labelled on the right.
        /// </summary>
        private void DrawGraph(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int panelW = _pnlGraph.ClientSize.Width;
            int panelH = _pnlGraph.ClientSize.Height;
            // A panel with no area gets nothing drawn, not even the background.
            if (panelW <= 0 || panelH <= 0) return;

            using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, panelW, panelH),
                Color.FromArgb(12, 16, 22), Color.FromArgb(8, 12, 18), 90f))
                g.FillRectangle(bg, 0, 0, panelW, panelH);

            // The margins leave room for the volt labels on the left, the current labels on the
            // right, the legend above and the time caption below. For example, a 500x300 panel
            // gives a 380x224 plot area.
            int left = 60, right = 60, top = 40, bottom = 36;
            int gw = panelW - left - right;
            int gh = panelH - top - bottom;
            if (gw <= 0 || gh <= 0) return;

            using (var gridPen = new Pen(Color.FromArgb(30, 38, 52), 1))
            using (var axisPen = new Pen(Color.FromArgb(45, 55, 75), 1))
            using (var labelFont = new Font("Segoe UI", 7.5f))
            using (var labelBrush = new SolidBrush(Color.FromArgb(120, 130, 150)))
            using (var titleFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (var voltBrush = new SolidBrush(Color.FromArgb(60, 180, 255)))
            using (var currBrush = new SolidBrush(Color.FromArgb(80, 255, 140)))
            {
                for (int i = 0; i <= 5; i++)
                {
                    // Integer division places the five horizontal bands. For example, gh=224 and
                    // i=1 gives yPos = 40+44 = 84.
                    int yPos = top + (gh * i / 5);
                    g.DrawLine(i == 0 || i == 5 ? axisPen : gridPen, left, yPos, left + gw, yPos);
                }

                for (int i = 0; i <= 10; i++)
                {
                    int xPos = left + (gw * i / 10);
                    g.DrawLine(i == 0 || i == 10 ? axisPen : gridPen, xPos, top, xPos, top + gh);
                }

                // Fourteen voltage steps from 0 to 13 V, with 13 V at the top edge. Labels appear
                // only at 0, 2, 4, 5, 6, 8, 9, 10 and 12 V.
                for (int i = 0; i <= 13; i++)
                {
                    float volt = (float)(top + gh - (gh * i / 13.0));
                    if (i % 1 == 0)
                    {
                        if (i % 2 == 0 || i == 5 || i == 9 || i == 12)
                            g.DrawString($"{i}V", labelFont, labelBrush, 8f, volt - 7);
                    }
                }

                // Copies are taken under _lock so the lists cannot change while they are read
                // below, and the lock is not held during drawing.
                List<double> voltSnap;
                List<double> currSnap;
                lock (_lock)
                {
                    voltSnap = new List<double>(_voltageHistory);
                    currSnap = new List<double>(_currentHistory);
                }

                // The current scale starts at 0.1 A, is raised to the peak of the history, and is
                // then rounded up to the next step on the ladder; above 6.4 A it rounds up to
                // whole amperes. For example, a peak of 0.73 gives 1.0, and a peak of 7.2 gives 8.
                double maxC = 0.1;
                if (currSnap.Count > 0) { double maxData = currSnap.Max(); if (maxData > maxC) maxC = maxData; }
                if (maxC <= 0.1) maxC = 0.1;
                else if (maxC <= 0.2) maxC = 0.2;
                else if (maxC <= 0.5) maxC = 0.5;
                else if (maxC <= 1.0) maxC = 1.0;
                else if (maxC <= 1.5) maxC = 1.5;
                else if (maxC <= 2.0) maxC = 2.0;
                else if (maxC <= 3.0) maxC = 3.0;
                else if (maxC <= 4.0) maxC = 4.0;
                else if (maxC <= 5.0) maxC = 5.0;
                else if (maxC <= 6.4) maxC = 6.4;
                else maxC = Math.Ceiling(maxC);
                if (maxC < 0.001) maxC = 0.001;

                // Below 1 A the labels switch to milliamps. A 0.5 A scale prints 500.0mA down to
                // 0.0mA, while exactly 1.0 stays in A.
                bool isMicroScale = maxC < 1.0;
                string unit = maxC < 1.0 ? "mA" : "A";
                double factor = isMicroScale ? 1000.0 : 1.0;
                double dynMaxC = maxC * factor;

                // Right-hand labels run from the full scale at the top down to zero in five steps,
                // matching the horizontal grid lines.
                for (int i = 0; i <= 5; i++)
                {
                    int yPos = top + (gh * i / 5);
                    double val = dynMaxC * (5 - i) / 5.0;
                    g.DrawString($"{val:F1}{unit}", labelFont, labelBrush, left + gw + 6, yPos - 7);
                }

                g.DrawString("Waktu →", labelFont, labelBrush, left + gw / 2 - 25, top + gh + 10);

                // Legend swatches use the same colours as the voltage and current curves.
                g.FillRectangle(new SolidBrush(Color.FromArgb(60, 180, 255)), left + 8, top - 22, 12, 12);
                g.DrawString("Tegangan (V)", titleFont, voltBrush, left + 24, top - 24);

                g.FillRectangle(new SolidBrush(Color.FromArgb(80, 255, 140)), left + 130, top - 22, 12, 12);
                g.DrawString($"Arus ({unit})", titleFont, currBrush, left + 146, top - 24);

                // A line needs at least two points. Until there are two voltage samples, a centred
                // hint is drawn and all curves are skipped; the hint text depends on whether any
                // current sample exists yet.
                if (voltSnap.Count < 2)
                {
                    using (var hintFont = new Font("Segoe UI", 11f, FontStyle.Italic))
                    using (var hintBrush = new SolidBrush(Color.FromArgb(80, 90, 110)))
                    {
                        string hint = currSnap.Count == 0 ? "Menunggu data..." : "Mengumpulkan data...";
                        SizeF sz = g.MeasureString(hint, hintFont);
                        g.DrawString(hint, hintFont, hintBrush,
                            left + gw / 2 - sz.Width / 2, top + gh / 2 - sz.Height / 2);
                    }
                    return;
                }

                var voltPoints = new List<PointF>();
                for (int i = 0; i < voltSnap.Count; i++)
                {
                    // The x position is computed in integer arithmetic with 299 as the divisor, so
                    // index 299 lands on the right edge. For example, gw=380 and i=150 gives
                    // 57000/299 = 190.
                    float x = left + gw * i / 299;
                    // Voltage is clamped to 0–13 V before mapping. With gh=224, 5 V sits about 86
                    // px above the baseline.
                    float y = (float)(top + gh - (gh * Clamp(voltSnap[i], 0, 13) / 13.0));
                    voltPoints.Add(new PointF(x, y));
                }

                if (voltPoints.Count > 1)
                {
                    // Closing the curve down to the baseline at the last and first x values gives
                    // the shaded area under the line.
                    var fillPoints = new List<PointF>(voltPoints);
                    fillPoints.Add(new PointF(voltPoints[voltPoints.Count - 1].X, top + gh));
                    fillPoints.Add(new PointF(voltPoints[0].X, top + gh));
                    using (var fill = new SolidBrush(Color.FromArgb(30, 60, 180, 255)))
                        g.FillPolygon(fill, fillPoints.ToArray());
                }

                // Each curve is drawn twice: first a wide translucent pen, then a 2 px opaque pen
                // on top of it, which gives a glow effect.
                using (var glowPen = new Pen(Color.FromArgb(60, 60, 180, 255), 5))
                using (var voltPen = new Pen(Color.FromArgb(60, 180, 255), 2))
                {
                    if (voltPoints.Count > 1)
                    {
                        g.DrawLines(glowPen, voltPoints.ToArray());
                        g.DrawLines(voltPen, voltPoints.ToArray());
                    }
                }

                var currPoints = new List<PointF>();
                for (int i = 0; i < currSnap.Count; i++)
                {
                    float x = left + gw * i / 299;
                    // Current is scaled against the rounded maxC, so the peak never exceeds the
                    // top. For example, 0.35 A on a 0.5 scale sits at 70% of the height.
                    float y = (float)(top + gh - (gh * Clamp(currSnap[i], 0, maxC) / maxC));
                    currPoints.Add(new PointF(x, y));
                }

                if (currPoints.Count > 1)
                {
                    var fillPoints = new List<PointF>(currPoints);
                    fillPoints.Add(new PointF(currPoints[currPoints.Count - 1].X, top + gh));
                    fillPoints.Add(new PointF(currPoints[0].X, top + gh));
                    using (var fill = new SolidBrush(Color.FromArgb(30, 80, 255, 140)))
                        g.FillPolygon(fill, fillPoints.ToArray());
                }

                using (var currGlow = new Pen(Color.FromArgb(60, 80, 255, 140), 5))
                using (var currLine = new Pen(Color.FromArgb(80, 255, 140), 2))
                {
                    if (currPoints.Count > 1)
                    {
                        g.DrawLines(currGlow, currPoints.ToArray());
                        g.DrawLines(currLine, currPoints.ToArray());
                    }
                }

                // A dot marks the newest sample of each series.
                if (voltPoints.Count > 0)
                {
                    var latest = voltPoints[voltPoints.Count - 1];
                    using (var dot = new SolidBrush(Color.FromArgb(60, 180, 255)))
                        g.FillEllipse(dot, latest.X - 4, latest.Y - 4, 8, 8);
                }

                if (currPoints.Count > 0)
                {
                    var latest = currPoints[currPoints.Count - 1];
                    using (var dot = new SolidBrush(Color.FromArgb(80, 255, 140)))
                        g.FillEllipse(dot, latest.X - 4, latest.Y - 4, 8, 8);
                }
            }
        }

        /// <summary>
        /// Limits v to the range [min, max]. If min is greater than max, the result is min.
        /// </summary>
        private static double Clamp(double v, double min, double max)
        {
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// With no usable reading, tells the user to start measuring first and changes nothing.
        /// Otherwise it stores CapturedSnapshot. In standalone mode it also writes the shared file
        /// and keeps the form open; in other cases it closes the form with OK.
        /// </summary>
        private void AmbilDataKeFormAnalisa()
        {
            if (!TryBuildSnapshot(out var snap) || snap == null)
            {
                AmsNotify.Show(this,
                    "Belum ada data pengukuran.\nTekan MULAI dulu sampai tegangan/arus terbaca, lalu AMBIL DATA.",
                    "AMBIL DATA USB ANALYZER",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            CapturedSnapshot = snap;

            if (AmsToolContext.IsStandalone)
            {
                // Standalone → kabari MANAJEMEN SERVIS lewat file snapshot.
                try { ShareSnapshotForMs(snap); }
                catch { /* best-effort */ }
                // This message is shown even when the write failed, because that exception is
                // swallowed above.
                AmsNotify.Show(this,
                    "Data pengukuran dikirim ke MANAJEMEN SERVIS.\nPeriksa angka di form analisa, lalu OK untuk simpan.",
                    "AMBIL DATA USB ANALYZER",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // DialogResult is set before Close so the OK result is in place when the form closes.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Standalone: tulis snapshot ke file shared supaya MS bisa baca.
        /// Format JSON simple, mirror UsbAnalyzerSnapshot.
        /// </summary>
        private static void ShareSnapshotForMs(UsbAnalyzerSnapshot s)
        {
            Directory.CreateDirectory(AmsToolContext.SharedDir);
            CultureInfo cl = CultureInfo.InvariantCulture;
            // Numbers are written with the invariant culture so the decimal separator is always
            // '.'. Strings go through JsonSerializer for quoting and escaping, with null written
            // as "". capturedAtUtc is the write time in Unix milliseconds, and RecordingFolder is
            // not written.
            string json = "{"
                + "\"voltageV\":" + s.VoltageV.ToString(cl) + ","
                + "\"currentA\":" + s.CurrentA.ToString(cl) + ","
                + "\"currentMinA\":" + s.CurrentMinA.ToString(cl) + ","
                + "\"currentMaxA\":" + s.CurrentMaxA.ToString(cl) + ","
                + "\"powerW\":" + s.PowerW.ToString(cl) + ","
                + "\"protocol\":" + System.Text.Json.JsonSerializer.Serialize(s.Protocol ?? "") + ","
                + "\"modeHp\":" + System.Text.Json.JsonSerializer.Serialize(s.ModeHp ?? "") + ","
                + "\"diagnosisTitle\":" + System.Text.Json.JsonSerializer.Serialize(s.DiagnosisTitle ?? "") + ","
                + "\"diagnosisCategory\":" + System.Text.Json.JsonSerializer.Serialize(s.DiagnosisCategory ?? "") + ","
                + "\"hasLiveSample\":" + (s.HasLiveSample ? "true" : "false") + ","
                + "\"capturedAtUtc\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                + "}";
            // The file is overwritten, so it only ever holds the latest snapshot.
            File.WriteAllText(AmsToolContext.UsbSnapshotFile, json);
        }

        /// <summary>
        /// Returns false when nothing has been received or a reading is NaN. Otherwise it applies
        /// the calibration offsets, runs the diagnosis for the current phone mode, and fills in the
        /// snapshot.
        /// </summary>
        private bool TryBuildSnapshot(out UsbAnalyzerSnapshot snap)
        {
            snap = null;
            double vv, cc, pp, minC, maxC;
            string proto;
            List<double> currSnap;
            lock (_lock)
            {
                // No timestamp, no packets and an empty history mean nothing was ever measured.
                if (_latestTime == DateTime.MinValue && _packetCount <= 0 && _currentHistory.Count == 0)
                    return false;
                // Offsets are added to the raw values. Power floors the current at 0, and the
                // result is floored at 0 too. For example, 5.1 V and 2.0 A gives 10.2 W, and a
                // negative current gives 0 W.
                vv = _latestVoltage + _voltageOffsetV;
                cc = _latestCurrent + _currentOffsetA;
                pp = Math.Max(0, vv * Math.Max(0, cc));
                minC = _minC + _currentOffsetA;
                maxC = _maxC + _currentOffsetA;
                // Without packets or history, the tracked min and max are not used and both take
                // the current reading.
                if (_packetCount <= 0 && _currentHistory.Count == 0) { minC = cc; maxC = cc; }
                proto = _latestProtocol ?? "";
                currSnap = new List<double>(_currentHistory);
            }

            if (double.IsNaN(vv) || double.IsNaN(cc)) return false;

            double stableSec = CalculateStableSeconds(currSnap, cc);
            UsbCurrentDiagnosis.Result dx;

            // Powered-on mode passes the charging spec only when it reports Found. The other mode
            // passes the copied history and the selected damage detail, falling back to
            // _customKerusakanLabel when nothing is selected.
            if (_hpMenyala)
            {
                ChargingSpec specForDx = _chargingSpec != null && _chargingSpec.Found ? _chargingSpec : null;
                dx = UsbCurrentDiagnosis.AnalyzeHpMenyala(cc, vv, pp, stableSec, specForDx);
            }
            else
            {
                string selectedDetail = _cmbKerusakanHp.SelectedItem?.ToString() ?? _customKerusakanLabel;
                dx = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(
                    cc, vv, pp, currSnap, stableSec, selectedDetail);
            }

            // Min and max are widened to include the current reading, and all three currents are
            // floored at 0; voltage is not clamped. For example, minC 0.4, maxC 1.2 and cc 1.5
            // give 0.4 and 1.5.
            snap = new UsbAnalyzerSnapshot
            {
                VoltageV = vv,
                CurrentA = Math.Max(0, cc),
                CurrentMinA = Math.Max(0, Math.Min(minC, cc)),
                CurrentMaxA = Math.Max(0, Math.Max(maxC, cc)),
                PowerW = pp,
                Protocol = proto,
                ModeHp = _hpMenyala ? "MENYALA" : "MATI TOTAL",
                DiagnosisTitle = dx.Title ?? "",
                DiagnosisCategory = dx.Category ?? "",
                RecordingFolder = _rekamFolder ?? "",
                CapturedAtUtc = DateTime.UtcNow,
                HasLiveSample = true
            };
            return true;
        }

        /// <summary>
        /// Replaces every invalid file-name character and every space with '_'. For example, "A/B
        /// 12" becomes "A_B_12", and empty or whitespace input gives "nota".
        /// </summary>
        private static string SanitizeFileToken(string raw)
        {
            string s = (raw ?? "").Trim();
            foreach (char bad in Path.GetInvalidFileNameChars())
                s = s.Replace(bad, '_');
            s = s.Replace(' ', '_');
            return string.IsNullOrWhiteSpace(s) ? "nota" : s;
        }

        // ── Open static (service layer entrypoint) ───────────────────────────
        // Reuses already-open instance if one exists; otherwise creates a fresh
        // form. Caller provides (optional) nota / merk / tipe / kerusakan so the
        // form pre-fills the case header.
        public static void Open(IWin32Window owner,
                                string nota = null, string merk = null, string tipe = null, string kerusakan = null,
                                UsbAiAnalyzer.DeviceSpecContext deviceSpec = null)
        {
            // The log directory is created before the try block. Every step below appends a line
            // to the log, and any exception is logged with its stack trace and then rethrown.
            string logPath = Path.Combine(AppDataPaths.Root, "MANAJEMEN_SERVIS_usb_analyzer.log");
            Directory.CreateDirectory(AppDataPaths.Root);
            try
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Open(nota={nota}, merk={merk}, tipe={tipe}) called\n");

                UsbAnalyzerForm existing = null;
                // Takes the first open, undisposed instance, so repeated calls bring back the same
                // window.
                foreach (var form in Application.OpenForms)
                {
                    if (form is UsbAnalyzerForm f && !f.IsDisposed) { existing = f; break; }
                }

                bool isNew = existing == null;
                if (isNew)
                {
                    existing = new UsbAnalyzerForm();
                    existing.StartPosition = FormStartPosition.CenterScreen;
                }

                string n = (nota  ?? "").Trim();
                string m = (merk  ?? "").Trim();
                string t = (tipe  ?? "").Trim();
                // The case header changes only when nota, merk or tipe is non-empty or a spec is
                // given. Empty values are passed as null, and the fourth argument is true only
                // when a nota is present, so a call with no arguments leaves a reused form's
                // header as it was.
                if (!string.IsNullOrEmpty(n) || !string.IsNullOrEmpty(m) || !string.IsNullOrEmpty(t) || deviceSpec != null)
                {
                    existing.SetCaseContext(
                        string.IsNullOrEmpty(n) ? null : n,
                        string.IsNullOrEmpty(m) ? null : m,
                        string.IsNullOrEmpty(t) ? null : t,
                        !string.IsNullOrEmpty(n),
                        deviceSpec);
                }

                // Apply kerusakan: prefer USB-Analyzer-related item; otherwise first item.
                string kerusakanStr = (kerusakan ?? "").Trim();
                // Picks the first part that is related to the USB analyzer, otherwise the first
                // non-blank part, otherwise the whole string. If splitting throws, the whole
                // string is used.
                if (!string.IsNullOrEmpty(kerusakanStr))
                {
                    string bestUsb = null;
                    string firstPart = null;
                    try
                    {
                        foreach (string p in KerusakanHardcode.SplitKerusakanParts(kerusakanStr))
                        {
                            if (string.IsNullOrWhiteSpace(p)) continue;
                            if (firstPart == null) firstPart = p;
                            if (KerusakanHardcode.IsUsbAnalyzerRelated(p))
                            {
                                bestUsb = p;
                                break;
                            }
                        }
                    }
                    catch { firstPart = kerusakanStr; }
                    existing.SetKerusakan(bestUsb ?? firstPart ?? kerusakanStr);
                }

                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Form {(isNew ? "created" : "reused")}, Size={existing.Size}, Nota={n}\n");

                // A new form is shown modeless. A reused one is restored if minimized, then
                // brought to the front and activated.
                if (isNew)
                {
                    existing.Show();
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Form.Show() OK\n");
                }
                else
                {
                    if (existing.WindowState == FormWindowState.Minimized)
                        existing.WindowState = FormWindowState.Normal;
                    existing.BringToFront();
                    existing.Activate();
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Form rebound + activated, Nota={n}\n");
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n");
                throw;
            }
        }

        /// <summary>
        /// Fixed label list with six entries.
        /// </summary>
        private static readonly string[] DetailMenyala =
        {
            "NORMAL",
            "HANG LOGO",
            "RESTART",
            "NO CHARGING",
            "FAKE CHARGING",
            "FAST CHARGING TIDAK BERFUNGSI"
        };

        /// <summary>
        /// Fixed label list with two entries.
        /// </summary>
        private static readonly string[] DetailMati =
        {
            "TIDAK SHORT",
            "SHORT SETELAH CHARGER"
        };

        /// <summary>
        /// Returns the trimmed text, or "" when it is blank, starts with "(pilih" (checked before
        /// trimming), or equals "Lainnya" in any case.
        /// </summary>
        private static string SelectionOrEmpty(string? s) => !string.IsNullOrWhiteSpace(s) && !s.StartsWith("(pilih", StringComparison.Ordinal) && !s.Equals("Lainnya", StringComparison.OrdinalIgnoreCase) ? s.Trim() : "";
        /// <summary>
        /// True when the text contains "hostinger" in any case.
        /// </summary>
        private static bool IsProtectedSource(string s) => s != null && s.Contains("hostinger", StringComparison.OrdinalIgnoreCase);
        private static bool IsLockedHostingerValue(string item) => item != null && item.StartsWith("[Hostinger]", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns the trimmed text after the first ']'. If there is no ']' or it is the last
        /// character, the whole trimmed item is returned. For example, "[Hostinger] LCD" gives
        /// "LCD".
        /// </summary>
        private static string StripLainnyaSuffix(string item) { if (string.IsNullOrEmpty(item)) return ""; int i = item.IndexOf(']'); return i < 0 || i + 1 >= item.Length ? item.Trim() : item.Substring(i + 1).Trim(); }
    }
}
