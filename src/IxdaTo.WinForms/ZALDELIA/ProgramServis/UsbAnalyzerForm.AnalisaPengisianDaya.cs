/*
 * Builds the charging-analysis views of the USB analyzer form, from a one-off spec lookup, through
 * per-tick readings, to an AI request. UjiSpekChargingAi fetches the charging spec for the chosen
 * brand and type, stores it in _chargingSpec and merges the SoC into _deviceSpec.
 * AnalisaPengisianDaya reads the latest voltage and current under _lock, adds the manual offsets,
 * and hands them to AnalisaPengisianDayaRealtime. That method fills _gridUji when _hpMenyala is
 * set, or passes to AnalisaPengisianDayaMati otherwise. The realtime grid shows only a prompt
 * until a lookup has stored a spec whose Found is true. AnalisaAiAsync takes the same lock-guarded
 * snapshot and offsets, adds a trimmed current history, and sends them with the resolved device
 * spec to UsbAiAnalyzer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        // ════════════════ UJI SPEK CHARGING AI ════════════════
        // ─────────────────────────────────────────────────────
        // Tekan → cari spek HP (SoC, baterai, charging rate)
        // → tampilkan di grid spesifikasi
        private async Task UjiSpekChargingAi()
        {
            // A missing selection becomes an empty string, so the single guard below rejects no
            // selection, the placeholder items and "Lainnya" alike.
            string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
            string type = _cmbTypeHp.SelectedItem?.ToString() ?? "";

            if (merk == "(pilih merk...)" || merk == "Lainnya" || string.IsNullOrEmpty(merk) ||
                type == "(pilih type...)" || type == "Lainnya" || string.IsNullOrEmpty(type))
            {
                // Warns and returns before any UI state changes, so the button never needs
                // restoring on this path.
                AmsNotify.Show(
                    this,
                    "Isi Merk dan Type HP dulu.",
                    "Uji Spek AI",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The button stays disabled for the whole await, which stops a second click from
            // starting an overlapping fetch; the finally block restores it whatever happens.
            _btnUjiSpekAi.Enabled = false;
            _btnUjiSpekAi.Text = "MENCARI...";

            // A single placeholder row is shown and the host panel is resized at once, so the user
            // sees progress while the fetch runs.
            _gridSpek.Rows.Clear();
            _gridSpek.Rows.Add("Status", $"Mencari {merk} {type}...");
            _gridSpek.Refresh();
            FitDiagGridSection(_gridSpek, _pnlSpekHost);

            try
            {
                // Any exception from the fetch skips everything below and lands in the catch,
                // which shows it as a single red Error row.
                var spec = await ChargingSpecFetcher.FetchAsync(merk, type);
                // The result is stored even when Found is false; AnalisaPengisianDayaRealtime
                // checks Found and keeps showing its prompt row in that case.
                _chargingSpec = spec;
                if (!string.IsNullOrWhiteSpace(spec.ChargingTech))
                    _deviceSpec.ChargingTech = spec.ChargingTech.Trim();

                // ── Isi grid spesifikasi MCP ──
                _gridSpek.Rows.Clear();

                // Found selects between the green spec listing and the orange not-found listing;
                // every row is recoloured after it is added, so the whole grid takes one colour.
                if (spec.Found)
                {
                    _gridSpek.Rows.Add("HP", merk + " " + type);
                    // The displayed SoC prefers the fetched value and falls back to the one
                    // already held in _deviceSpec, so an empty lookup result does not blank a
                    // known SoC.
                    string socSpek = !string.IsNullOrWhiteSpace(spec.SocType)
                        ? spec.SocType.Trim()
                        : (_deviceSpec.SocType ?? "").Trim();
                    // Merge rule: an empty _deviceSpec.SocType takes the fetched value. If both
                    // are set and neither contains the other (case-insensitive), the fetched value
                    // goes into ChipsetDetail, but only when ChipsetDetail is still empty. When
                    // one contains the other, nothing changes.
                    if (!string.IsNullOrWhiteSpace(spec.SocType))
                    {
                        if (string.IsNullOrWhiteSpace(_deviceSpec.SocType))
                            _deviceSpec.SocType = spec.SocType.Trim();
                        else if (!_deviceSpec.SocType.Contains(spec.SocType, StringComparison.OrdinalIgnoreCase)
                              && !spec.SocType.Contains(_deviceSpec.SocType, StringComparison.OrdinalIgnoreCase))
                            _deviceSpec.ChipsetDetail = string.IsNullOrWhiteSpace(_deviceSpec.ChipsetDetail)
                                ? spec.SocType.Trim()
                                : _deviceSpec.ChipsetDetail;
                    }
                    if (!string.IsNullOrWhiteSpace(socSpek))
                        _gridSpek.Rows.Add("SoC", socSpek);
                    // Zero or negative values mean the field is not known, so each numeric row is
                    // simply left out.
                    if (spec.BatteryCapacityMah > 0)
                        _gridSpek.Rows.Add("Baterai", $"{spec.BatteryCapacityMah:F0} mAh");
                    if (spec.StandardWatt > 0)
                        _gridSpek.Rows.Add("Standar (spek HP)", $"{spec.StandardWatt:F0}W @ {spec.StandardVoltage:F0}V = {spec.StandardCurrentA:F2}A");
                    // The fast-charge row is skipped when its wattage equals the standard one,
                    // which avoids showing the same rating twice.
                    if (spec.FastChargeWatt > 0 && spec.FastChargeWatt != spec.StandardWatt)
                        _gridSpek.Rows.Add("Fast Charge (spek HP)", $"{spec.FastChargeWatt:F0}W @ {spec.FastChargeVoltage:F0}V = {spec.FastChargeCurrentA:F2}A");
                    // The next rows are fixed notes; the VOOC note appears only when IsVoocFamily
                    // accepts the tech string and brand.
                    _gridSpek.Rows.Add("Sunshine D+/D-", "OFF (tap dilepas) — QC nego HP↔Sunshine; ESP hanya ukur V/I/P");
                    if (IsVoocFamily(spec.ChargingTech, merk))
                        _gridSpek.Rows.Add("Catatan VOOC", "Sunshine USB-A ≠ VOOC proprietary; ukur di 5V/QC fallback jika HP draw");
                    // The limits are constants formatted into the text, so this row reads the same
                    // for every device.
                    _gridSpek.Rows.Add("Batas ukur sensor", $"hingga ~{6.4:F1}A / ~{40.0:F0}W (bukan soft-cap 18W)");
                    if (!string.IsNullOrEmpty(spec.ChargingTech))
                        _gridSpek.Rows.Add("Teknologi", spec.ChargingTech);
                    // Charge-time estimates are shown only when a battery capacity is known, and
                    // each one only when it is positive.
                    if (spec.BatteryCapacityMah > 0)
                    {
                        if (spec.EstimatedChargeTimeStdH > 0)
                            _gridSpek.Rows.Add("Waktu (std)", $"~{spec.EstimatedChargeTimeStdH:F1} jam");
                        if (spec.EstimatedChargeTimeFastH > 0)
                            _gridSpek.Rows.Add("Waktu (fast)", $"~{spec.EstimatedChargeTimeFastH:F1} jam");
                    }
                    foreach (DataGridViewRow r in _gridSpek.Rows)
                        r.DefaultCellStyle.ForeColor = Color.FromArgb(80, 255, 140);
                }
                else
                {
                    _gridSpek.Rows.Add("Status", "Tidak ditemukan");
                    _gridSpek.Rows.Add("Info", spec.Description);
                    foreach (DataGridViewRow r in _gridSpek.Rows)
                        r.DefaultCellStyle.ForeColor = Color.FromArgb(230, 140, 40);
                }
                // After a successful lookup, both the shared display and the D+/D- mode push run;
                // the catch path below does neither.
                _gridSpek.Refresh();
                FitDiagGridSection(_gridSpek, _pnlSpekHost);
                RefreshDisplay();
                TryPushDpdmModeToEsp(true);
            }
            catch (Exception ex)
            {
                // The error path clears the grid again, so a partly filled listing is never left
                // on screen.
                _gridSpek.Rows.Clear();
                _gridSpek.Rows.Add("Error", ex.Message);
                foreach (DataGridViewRow r in _gridSpek.Rows)
                    r.DefaultCellStyle.ForeColor = Color.FromArgb(220, 60, 60);
                _gridSpek.Refresh();
                FitDiagGridSection(_gridSpek, _pnlSpekHost);
            }
            finally
            {
                // Runs on success, on not-found and on error, so the button always comes back with
                // its normal label.
                _btnUjiSpekAi.Enabled = true;
                _btnUjiSpekAi.Text = "SPESIFIKASI PENGISIAN DAYA";
            }
        }

        // ════════════════ ANALISA PENGISIAN DAYA REALTIME ════════════════
        // Dipanggil setiap poll tick, menampilkan status fast charging:
        // HP, Spek Charger, Tegangan Terukur, Arus Terukur, Daya Terukur,
        // Kapasitas Fast Charging, Fake Charging, Status
        private void AnalisaPengisianDayaRealtime(double vMeas, double aMeas)
        {
            // Same selection guard as the spec lookup; this method runs on every poll tick.
            string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
            string type = _cmbTypeHp.SelectedItem?.ToString() ?? "";

            // The grid is cleared only when it does not already hold a single Status row, so
            // repeated ticks do not reset the user's scroll position.
            if (merk == "(pilih merk...)" || merk == "Lainnya" || string.IsNullOrEmpty(merk) ||
                type == "(pilih type...)" || type == "Lainnya" || string.IsNullOrEmpty(type))
            {
                // Jangan clear grid (mengganggu scroll) — hanya update sekali
                if (_gridUji.Rows.Count != 1 || _gridUji.Rows[0].Cells[0].Value?.ToString() != "Status")
                {
                    _gridUji.Rows.Clear();
                    _gridUji.Rows.Add("Status", "Pilih Merk & Type HP");
                }
                return;
            }

            // A stored spec with Found false is treated like no spec at all; only a successful
            // lookup unlocks the full analysis.
            if (_chargingSpec == null || !_chargingSpec.Found)
            {
                if (_gridUji.Rows.Count != 1 || _gridUji.Rows[0].Cells[0].Value?.ToString() != "Status")
                {
                    _gridUji.Rows.Clear();
                    _gridUji.Rows.Add("Status", "Klik SPESIFIKASI PENGISIAN DAYA dulu");
                }
                return;
            }

            var spec = _chargingSpec;
            // Instantaneous power from the offset-adjusted readings, e.g. 9 V × 1.5 A = 13.5 W.
            double measuredWatt = vMeas * aMeas;

            // ── Hitung battery Wh ──
            double bat = spec.BatteryCapacityMah;
            double nominalVoltage = 3.8; // asumsi voltage nominal baterai
            // Energy uses a fixed 3.8 V nominal cell voltage: 5000 mAh gives 5000 / 1000 × 3.8 =
            // 19.0 Wh, and an unknown capacity gives 0.
            double batWh = bat > 0 ? (bat / 1000.0 * nominalVoltage) : 0;

            // ── Hitung spek charger ──
            double specWatt = spec.FastChargeWatt > 0 ? spec.FastChargeWatt : spec.StandardWatt;
            // specWatt prefers the fast-charge rating, then the standard one, and falls back to 5
            // W, so the status ratio further down always has a positive divisor.
            if (specWatt <= 0) specWatt = 5;

            // With the phone marked as on, the realtime grid is rebuilt from scratch on each tick;
            // otherwise control ends in AnalisaPengisianDayaMati at the bottom.
            if (_hpMenyala)
            {
                // Isi grid uji realtime (bukan listbox — bisa scroll)
                _gridUji.Rows.Clear();
                _gridUji.Rows.Add("HP", merk + " " + type);
                string socUji = !string.IsNullOrWhiteSpace(spec.SocType)
                    ? spec.SocType.Trim()
                    : (_deviceSpec.SocType ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(socUji))
                    _gridUji.Rows.Add("SoC", socUji);
                _gridUji.Rows.Add("Baterai", bat > 0 ? $"{bat:F0} mAh ({batWh:F1} Wh)" : "—");
                // Voltage, current and wattage each prefer the fast-charge value separately;
                // unlike specWatt, specW has no 5 W fallback.
                double specV = spec.FastChargeVoltage > 0 ? spec.FastChargeVoltage : spec.StandardVoltage;
                double specA = spec.FastChargeCurrentA > 0 ? spec.FastChargeCurrentA : spec.StandardCurrentA;
                double specW = spec.FastChargeWatt > 0 ? spec.FastChargeWatt : spec.StandardWatt;
                _gridUji.Rows.Add("Spek Charger", $"{specW:F0}W @ {specV:F0}V = {specA:F2}A");
                _gridUji.Rows.Add("Tegangan Terukur", $"{vMeas:F2}V");
                _gridUji.Rows.Add("Arus Terukur", aMeas > 0 ? $"{aMeas:F3}A" : "0A");
                _gridUji.Rows.Add("Daya Terukur", measuredWatt > 0 ? $"{measuredWatt:F2}W" : "0W");
                // A pair of exact zeros is read as no D+/D- sample yet, not as a measured 0 V.
                string dpdmDisplay = (_latestDplus == 0 && _latestDminus == 0)
                    ? "0.00V / 0.00V (menunggu sample)"
                    : $"{_latestDplus:F2}V / {_latestDminus:F2}V";
                _gridUji.Rows.Add("D+ / D-", dpdmDisplay);
                string protokolDisplay = _latestProtocol;
                // Branch order matters: a protocol string that contains one of the four configured
                // tokens and also "PD" is coloured green as configured, and "Unknown" must match
                // exactly.
                bool isConfigured = _latestProtocol.Contains("QC") || _latestProtocol.Contains("AFC")
                                 || _latestProtocol.Contains("FCP") || _latestProtocol.Contains("Apple 2.4");
                Color protokolColor;
                bool isUnknown = _latestProtocol == "Unknown";
                bool isPD = _latestProtocol.Contains("PD");
                if (isConfigured) { protokolDisplay = _latestProtocol + " (QC/AFC lewat D+/D−)"; protokolColor = Color.FromArgb(80, 255, 140); }
                else if (isPD) { protokolDisplay = _latestProtocol + " (hint saja — PD butuh CC, bukan D+/D−)"; protokolColor = Color.FromArgb(230, 140, 40); }
                else if (isUnknown) { protokolDisplay = _latestProtocol + " (D+/D- abnormal)"; protokolColor = Color.FromArgb(220, 60, 60); }
                else { protokolDisplay = _latestProtocol + " (5V standar)"; protokolColor = Color.FromArgb(180, 200, 220); }
                _gridUji.Rows.Add("Protokol Charging", protokolDisplay);
                // Each coloured row is styled through the last row index straight after Add,
                // because Add appends at the end.
                _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = protokolColor;
                if (!string.IsNullOrEmpty(_latestProtocolDetail))
                {
                    _gridUji.Rows.Add("Detail Protokol", _latestProtocolDetail);
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(160, 170, 180);
                }
                // 5, 9 and 12 V are shown in green as recognised request levels; any other
                // positive value is still listed, in orange, and 0 hides the row.
                if (_latestQcVoltage > 0 && (_latestQcVoltage == 5 || _latestQcVoltage == 9 || _latestQcVoltage == 12))
                {
                    _gridUji.Rows.Add("Voltage Negosiasi QC", $"{_latestQcVoltage}V (D+/D− Quick Charge)");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(80, 255, 140);
                }
                else if (_latestQcVoltage > 0)
                {
                    _gridUji.Rows.Add("Voltage Negosiasi QC", $"{_latestQcVoltage}V");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(230, 140, 40);
                }
                // The first matching window wins, so the order encodes priority. Both lines below
                // 0.3 V, which includes the zero no-sample case, fall into the first branch. D+
                // 0.1 V with D- 0.5 V falls into the second. D+ 0.6 V with D- 1.2 V matches the
                // 0.45–0.75 / 1.05–1.35 window. Anything above 0.3 V that fits no window gets the
                // unrecognised label. Readings on the window edges that miss every window and the
                // 0.3 V test leave the row out.
                string dpdmInterp = "";
                if (_latestDplus < 0.3 && _latestDminus < 0.3) dpdmInterp = "D+/D- shorted (BC1.2 DCP)";
                else if (_latestDplus < 0.3 && _latestDminus < 0.8) dpdmInterp = "D+ standby, D- bias lemah (standar 5V)";
                else if (_latestDplus >= 0.45 && _latestDplus <= 0.75 && _latestDminus < 0.3) dpdmInterp = "D+=0.6V D-=0V (QC 2.0 request 5V)";
                else if (_latestDplus >= 0.45 && _latestDplus <= 0.75 && _latestDminus >= 0.45 && _latestDminus <= 0.75) dpdmInterp = "D+=0.6V D-=0.6V (QC 2.0/3.0 negosiasi 9V/12V)";
                else if (_latestDplus >= 0.45 && _latestDplus <= 0.75 && _latestDminus >= 1.05 && _latestDminus <= 1.35) dpdmInterp = "D+=0.6V D-=1.2V (QC 2.0 negosiasi 12V/20V)";
                else if (_latestDplus >= 1.05 && _latestDplus <= 1.35 && _latestDminus >= 1.05 && _latestDminus <= 1.35) dpdmInterp = "D+=1.2V D-=1.2V (Samsung AFC)";
                else if (_latestDplus >= 1.85 && _latestDplus <= 2.15 && _latestDminus >= 1.85 && _latestDminus <= 2.15) dpdmInterp = "D+=2.0V D-=2.0V (Apple 1A)";
                else if ((_latestDplus >= 2.55 && _latestDplus <= 2.85 && _latestDminus >= 1.85 && _latestDminus <= 2.15) ||
                         (_latestDplus >= 1.85 && _latestDplus <= 2.15 && _latestDminus >= 2.55 && _latestDminus <= 2.85)) dpdmInterp = "D+/D- divider (Apple 2.4A)";
                else if (_latestDplus >= 3.15 && _latestDminus >= 1.05) dpdmInterp = "D+=3.3V (QC 2.0 20V continuous)";
                else if (_latestDplus > 0.3 || _latestDminus > 0.3) dpdmInterp = "D+/D- tidak dikenali (noise/abnormal)";
                if (!string.IsNullOrEmpty(dpdmInterp))
                {
                    _gridUji.Rows.Add("Interpretasi D+/D-", dpdmInterp);
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(160, 170, 180);
                }
                if (_latestPdActive)
                {
                    double pdA = _latestPdCurrentMa / 100.0;
                    _gridUji.Rows.Add("USB-PD", $"{_latestPdVoltage}V × {pdA:F2}A (hint) — PD penuh butuh CC USB-C, bukan D+/D−");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(230, 140, 40);
                }
                // Voltage above 3 V with current under 0.05 A counts as fake, e.g. 5.1 V at 0.02
                // A. Being fake rules out both the dedicated (2–5 W) and the fast (5 W and up)
                // states.
                bool isFake = vMeas > 3 && aMeas < 0.05;
                bool isFast = measuredWatt >= 5 && !isFake;
                bool isDedicated = measuredWatt >= 2 && measuredWatt < 5 && !isFake;
                // Singkat untuk HP (Samsung lihat "sedang berjalan" + arus rendah, bukan stek 5V)
                _gridUji.Rows.Add("Dedicated Charging", isDedicated ? "sedang berjalan" : "belum berjalan");
                _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = isDedicated ? Color.FromArgb(80, 255, 140) : Color.FromArgb(140, 150, 170);
                _gridUji.Rows.Add("Fast Charging", isFast ? "sedang berjalan" : "belum berjalan");
                _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = isFast ? Color.FromArgb(80, 255, 140) : Color.FromArgb(140, 150, 170);
                _gridUji.Rows.Add("Fake Charging", isFake ? "terdeteksi" : "tidak terdeteksi");
                _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = isFake ? Color.FromArgb(220, 60, 60) : Color.FromArgb(80, 255, 140);

                // Catatan: rail 12V tanpa arus sering normal di Sunshine+VOOC — VOOC tetap: QC/Dash→5V→0A = tolak rail.
                if (isFake && vMeas >= 8.5)
                {
                    _gridUji.Rows.Add("Catatan rail", "QC 12V + 0A = HP tolak rail; turun ke 5V (firmware/PC FORCE_5V)");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(230, 140, 40);
                }
                else if (IsVoocFamily(spec.ChargingTech, merk))
                {
                    _gridUji.Rows.Add("Catatan VOOC", "QC 12V + 0A = HP tolak rail; turun ke 5V");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(160, 170, 180);
                }

                // The percentage is taken against the fast-charge rating only, so it is skipped
                // when only a standard rating exists. Example: 13.5 W against 18 W gives 75%,
                // which is at least 60 and below 90, so BAIK.
                if (spec.FastChargeWatt > 0 && measuredWatt > 0 && !isFake)
                {
                    double pct = (measuredWatt / spec.FastChargeWatt) * 100.0;
                    string pctText;
                    Color pctColor;
                    if (pct >= 90) { pctText = $"{measuredWatt:F1}W / {spec.FastChargeWatt:F0}W × 100% = {pct:F0}% (MAKSIMAL)"; pctColor = Color.FromArgb(80, 255, 140); }
                    else if (pct >= 60) { pctText = $"{measuredWatt:F1}W / {spec.FastChargeWatt:F0}W × 100% = {pct:F0}% (BAIK)"; pctColor = Color.FromArgb(80, 255, 140); }
                    else if (pct >= 30) { pctText = $"{measuredWatt:F1}W / {spec.FastChargeWatt:F0}W × 100% = {pct:F0}% (LAMBAT)"; pctColor = Color.FromArgb(230, 140, 40); }
                    else { pctText = $"{measuredWatt:F1}W / {spec.FastChargeWatt:F0}W × 100% = {pct:F0}% (SANGAT LAMBAT)"; pctColor = Color.FromArgb(220, 60, 60); }
                    _gridUji.Rows.Add("Kapasitas Fast Charging", pctText);
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = pctColor;
                }

                // Rasio arus per V terukur (VOLTAGE: / CURRENT: manual).
                if (vMeas > 0 && specW > 0)
                {
                    double expA = spec.ExpectedCurrentAt(vMeas);
                    double capA = ChargingSpec.MaxCurrentAtBusVoltage(vMeas);
                    _gridUji.Rows.Add("Arus Maks @V Terukur", $"{expA:F2}A (= min({specW:F0}W/{vMeas:F1}V, rail {capA:F1}A))");
                    if (aMeas > 0)
                    {
                        // Ratio of measured to expected current, e.g. 1.5 A against 2.0 A shows
                        // 75%; an expected value of 0 shows 0% instead of dividing by zero.
                        double ratio = expA > 0 ? (aMeas / expA) : 0;
                        _gridUji.Rows.Add("Rasio Arus vs Beban", $"{ratio * 100:F0}% (terukur {aMeas:F2}A / harapan {expA:F2}A @ {vMeas:F1}V)");
                    }
                }

                if (measuredWatt > 0)
                {
                    // Status thresholds at 0.8, 0.5 and 0.2 of specWatt: 13.5 W against 18 W is
                    // 0.75, so Pengisian BAIK. Zero or negative power gives the red Tidak ada
                    // pengisian row instead.
                    double wattRatio = specWatt > 0 ? (measuredWatt / specWatt) : 0;
                    string statusText;
                    Color statusColor;
                    if (wattRatio >= 0.8) { statusText = "Pengisian MAKSIMAL (fast charge)"; statusColor = Color.FromArgb(80, 255, 140); }
                    else if (wattRatio >= 0.5) { statusText = "Pengisian BAIK"; statusColor = Color.FromArgb(80, 255, 140); }
                    else if (wattRatio >= 0.2) { statusText = "Pengisian LAMBAT"; statusColor = Color.FromArgb(230, 140, 40); }
                    else { statusText = "Pengisian SANGAT LAMBAT"; statusColor = Color.FromArgb(220, 60, 60); }
                    _gridUji.Rows.Add("Status", statusText);
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = statusColor;
                }
                else
                {
                    _gridUji.Rows.Add("Status", "Tidak ada pengisian");
                    _gridUji.Rows[_gridUji.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(220, 60, 60);
                }
            }
            // In this branch _gridUji is not touched and its panel is not refit; the off-phone
            // grid sizes its own panel.
            if (!_hpMenyala)
            {
                AnalisaPengisianDayaMati(vMeas, aMeas, merk, type);
                return;
            }

            FitDiagGridSection(_gridUji, _pnlUjiHost);
        }
        private void AnalisaPengisianDayaMati(double vMeas, double aMeas, string merk, string type)
        {
            // Rebuilt in full on every call, with the same header rows as the realtime grid:
            // model, voltage, current and power.
            _gridUjiMati.Rows.Clear();
            _gridUjiMati.Rows.Add("HP", merk + " " + type);
            _gridUjiMati.Rows.Add("Tegangan", $"{vMeas:F2}V");
            _gridUjiMati.Rows.Add("Arus", aMeas > 0 ? $"{aMeas:F3}A" : "0A");
            _gridUjiMati.Rows.Add("Daya", (vMeas * aMeas) > 0 ? $"{(vMeas * aMeas):F2}W" : "0W");

            List<double> history;
            // The history is copied under _lock so that the analysis works on a fixed snapshot
            // while the sampling side keeps adding values.
            lock (_lock) { history = new List<double>(_currentHistory); }

            double stableSeconds = CalculateStableSeconds(history, aMeas);
            // Falls back to the custom damage label when nothing is selected in the damage combo
            // box.
            string kerusakan = _cmbKerusakanHp.SelectedItem?.ToString() ?? _customKerusakanLabel;
            // The diagnosis takes instantaneous current, voltage and power together with the
            // history snapshot and the stable-run length computed above.
            var diag = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(aMeas, vMeas, vMeas * aMeas, history, stableSeconds, kerusakan);

            _gridUjiMati.Rows.Add("Diagnosa", diag.Title);
            _gridUjiMati.Rows[_gridUjiMati.Rows.Count - 1].DefaultCellStyle.ForeColor = UsbCurrentDiagnosis.GetColor(diag.Color);
            _gridUjiMati.Rows.Add("Kategori", diag.Category);
            _gridUjiMati.Rows[_gridUjiMati.Rows.Count - 1].DefaultCellStyle.ForeColor = UsbCurrentDiagnosis.GetColor(diag.Color);
            if (!string.IsNullOrEmpty(diag.Description))
            {
                // The multi-line description becomes one Info row per line; lines that are blank
                // after trimming trailing whitespace are dropped.
                foreach (string ln in diag.Description.Split('\n'))
                {
                    string t = ln.TrimEnd();
                    if (!string.IsNullOrEmpty(t))
                        _gridUjiMati.Rows.Add("Info", t);
                }
            }
            // A header row with the step count precedes the steps, and the whole block is left out
            // when the list is empty.
            if (diag.NextSteps.Count > 0)
            {
                _gridUjiMati.Rows.Add("Langkah Diagnosa", $"{diag.NextSteps.Count} langkah");
                _gridUjiMati.Rows[_gridUjiMati.Rows.Count - 1].DefaultCellStyle.ForeColor = Color.FromArgb(50, 120, 200);
                foreach (string step in diag.NextSteps)
                    _gridUjiMati.Rows.Add("→", step);
            }
            // The title is repeated as a closing row, so the verdict also shows at the end of a
            // long grid.
            _gridUjiMati.Rows.Add("Kesimpulan", diag.Title);
            _gridUjiMati.Rows[_gridUjiMati.Rows.Count - 1].DefaultCellStyle.ForeColor = UsbCurrentDiagnosis.GetColor(diag.Color);

            FitDiagGridSection(_gridUjiMati, _pnlUjiMatiHost);
        }

        private static double CalculateStableSeconds(List<double> history, double currentA)
        {
            // Fewer than two samples, or a current under 1 mA, counts as no stable run and returns
            // 0.
            if (history == null || history.Count < 2 || currentA < 0.001) return 0;
            // The tolerance is 20% of the current with a floor of 10 mA: 1.0 A gives 0.2 A, and
            // 0.03 A gives 0.006 A, which is raised to 0.01 A.
            double threshold = currentA * 0.2;
            if (threshold < 0.01) threshold = 0.01;
            int stableCount = 0;
            // Walks back from the newest sample and stops at the first one outside the tolerance,
            // so only the unbroken tail is counted.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (Math.Abs(history[i] - currentA) < threshold) stableCount++;
                else break;
            }
            // Each matching sample counts as half a second. With 1.0 A and a tail of 0.5, 0.95,
            // 1.1, 1.05, the last three match, giving 1.5 s.
            return stableCount * 0.5;
        }

        // ════════════════ ANALISA PENGISIAN DAYA (REALTIME) ════════════════
        // Dipanggil dari charging timer saat charging berjalan.
        // Membaca latest V & I dari variabel state → tampilkan di panel kanan.
        private void AnalisaPengisianDaya()
        {
            double vMeas, aMeas;
            // Voltage and current are read together under the lock, so the pair comes from one
            // consistent state.
            lock (_lock)
            {
                vMeas = _latestVoltage;
                aMeas = _latestCurrent;
            }
            // Terapkan offset manual
            vMeas += _voltageOffsetV;
            aMeas += _currentOffsetA;
            AnalisaPengisianDayaRealtime(vMeas, aMeas);
        }

        // ════════════════ ANALISA CHARGING AI ════════════════
        // ─────────────────────────────────────────────────────
        // Dikirim ke GLM-5.2 High atau Gemini Flash
        // UI thread → kirim async → hasil di-update ke textbox
        private async Task AnalisaAiAsync()
        {
            // Without keys the method returns at once with setup instructions, before the button
            // is disabled.
            if (!UsbAiAnalyzer.HasKeys())
            {
                _txtAiResult.Text = "⚠ Belum ada API key.\n\nKlik tombol ⚙ (Settings) untuk mengisi API key GLM atau Gemini.\n\nGratis:\n• GLM-5.2 High: open.bigmodel.cn\n• Gemini Flash: ai.google.dev";
                _lblAiStatus.Text = "Tidak ada API key";
                FitAiResultSection();
                return;
            }

            // The sampler must be running, or there would be no readings to send.
            if (!_running)
            {
                _txtAiResult.Text = "⚠ Tekan START dulu agar arus & tegangan terbaca,\nlalu klik ANALISA AI (menunggu 5–10 detik pembacaan).";
                _lblAiStatus.Text = "Belum START";
                FitAiResultSection();
                return;
            }

            string merk = _cmbMerkHp.SelectedItem?.ToString() ?? "";
            string type = _cmbTypeHp.SelectedItem?.ToString() ?? "";
            // A custom damage label takes priority over the on/off state as the condition text.
            string kondisiHp = string.IsNullOrEmpty(_customKerusakanLabel)
                ? (_hpMenyala ? "MENYALA" : "MATI TOTAL")
                : _customKerusakanLabel;

            // The button stays disabled across the sampling wait and the request; the finally
            // block re-enables it on every exit, including the early return after the wait.
            _btnAiAnalisa.Enabled = false;
            _btnAiAnalisa.Text = "MENUNGGU...";
            _lblAiStatus.ForeColor = Color.FromArgb(200, 200, 100);

            try
            {
                // A false result ends the analysis without sending anything.
                if (!await WaitForAiSampleWindowAsync())
                    return;

                double v, c;
                List<double> history;
                double windowSec;
                lock (_lock)
                {
                    v = _latestVoltage;
                    c = _latestCurrent;
                    history = new List<double>(_currentHistory);
                    // A start time of DateTime.MinValue means no window has started, so the window
                    // length is 0; otherwise the elapsed time is capped at AiMaxSampleSeconds.
                    windowSec = _aiSampleWindowStart == DateTime.MinValue
                        ? 0
                        : Math.Min(AiMaxSampleSeconds, (DateTime.Now - _aiSampleWindowStart).TotalSeconds);
                }
                v += _voltageOffsetV;
                c += _currentOffsetA;

                // Pertahankan beberapa detik terakhir tanpa melebihi 10 dtk buffer.
                int keepCount = Math.Max(1, (int)Math.Ceiling(50.0));
                if (history.Count > keepCount)
                    history = history.Skip(history.Count - keepCount).ToList();

                double watt = v * c;
                _btnAiAnalisa.Text = "ANALISA...";

                // The spec for the current selection is ensured before the device spec is
                // resolved, so the SoC can be filled without the user pressing the spec button.
                await EnsureChargingSpecForSelectionAsync(merk, type);
                UsbAiAnalyzer.DeviceSpecContext deviceSpec = ResolveDeviceSpecForAi(merk, type);
                // The summary line has three levels: SoC known, some spec without SoC, or no spec.
                string specSummary = deviceSpec.HasSoc
                    ? "SoC: " + FirstNonEmptyLocal(deviceSpec.SocType, deviceSpec.ChipsetDetail)
                    : deviceSpec.HasAnyDeviceSpec
                        ? "Spek sebagian ada — SoC belum (klik SPESIFIKASI PENGISIAN DAYA)"
                        : "Belum ada spek — klik SPESIFIKASI PENGISIAN DAYA (merk+type di form ini)";
                _lblAiStatus.Text = $"Mengirim data ke AI ({windowSec:F1}s, {history.Count} sampel)...";
                _txtAiResult.Text = "⏳ Menganalisa data pengukuran...\n" +
                    $"HP: {merk} {type} ({kondisiHp})\n" +
                    specSummary + "\nSumber: " + (string.IsNullOrWhiteSpace(deviceSpec.Source) ? "merk+type USB Analyzer" : deviceSpec.Source) +
                    "\nNota: " + (string.IsNullOrWhiteSpace(_serviceNota) ? "(tidak dipakai / standalone)" : _serviceNota) + "\n" +
                    $"Window: {Math.Max(AiMinSampleSeconds, windowSec):F1}–{AiMaxSampleSeconds:F0} dtk\n" +
                    $"V: {v:F2}V  A: {c:F3}A  P: {watt:F2}W\n" +
                    $"History: {history.Count} sampel";
                FitAiResultSection();

                // The request carries the offset-adjusted snapshot, the trimmed history, the
                // on/off flag, the selection, the custom label and the resolved device spec.
                var result = await UsbAiAnalyzer.AnalyzeAsync(
                    v, c, history, _hpMenyala, merk, type, _customKerusakanLabel, deviceSpec);

                if (result.Success)
                {
                    // When no SoC was available, the reply gets a note telling the user how to
                    // supply it.
                    string note = deviceSpec.HasSoc
                        ? ""
                        : "\n\nCatatan: SoC belum didapat. Klik SPESIFIKASI PENGISIAN DAYA (cukup merk+type di USB Analyzer; tidak perlu nota servis).";
                    _txtAiResult.Text = $"━━━ {result.Provider} ━━━\n\n{result.Analysis}{note}";
                    _lblAiStatus.Text = deviceSpec.HasSoc
                        ? "✓ " + result.Provider + " — selesai · SoC dipakai · klik hasil untuk memperbesar"
                        : "✓ " + result.Provider + " — selesai · SoC kosong · klik hasil untuk memperbesar";
                    _lblAiStatus.ForeColor = Color.FromArgb(100, 220, 100);
                }
                else
                {
                    // A failed result is shown with its error and provider; exceptions are caught
                    // separately below.
                    _txtAiResult.Text = $"✗ Gagal: {result.Error}\n\nProvider: {result.Provider}";
                    _lblAiStatus.Text = $"✗ {result.Provider} gagal";
                    _lblAiStatus.ForeColor = Color.FromArgb(220, 100, 100);
                }
                FitAiResultSection();
            }
            catch (Exception ex)
            {
                // Exceptions from the wait, the spec lookup or the request all end here as a red
                // Error status.
                _txtAiResult.Text = $"✗ Error: {ex.Message}";
                _lblAiStatus.Text = "Error";
                _lblAiStatus.ForeColor = Color.FromArgb(220, 100, 100);
                FitAiResultSection();
            }
            finally
            {
                // Restores the idle label on every exit path.
                _btnAiAnalisa.Enabled = true;
                _btnAiAnalisa.Text = "ANALISA AI (5–10 dtk)";
            }
        }
    }
}
