/*
 * Builds the measurement-source strip and metric cards of the analyzer form, switches between
 * USB-charger and bench-PSU measurement, starts and stops the serial or UDP listeners, and records
 * timed screen frames with a CSV of readings. The source toggle drives TerapkanModePsu, which
 * relabels the strip, resets voice state and restarts listening when already running;
 * SinkronSumberDariJenis sets that toggle from the catalog type when AUTO is on. StartListening
 * opens a serial port, a UDP socket on 8888 or the PSU telemetry listener, and StopListening tears
 * all of them down and zeroes the shared latest values under _lock. CatatSamplePsu turns each PSU
 * voltage reading plus the typed current into the same latest values, min/max/sum statistics and
 * history queues, then publishes them. MulaiRekam needs a running listener; its timer ends the
 * session through StopRekam, which writes the metadata.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ZENTATIA_MANAGEMENT;
using ManajemenServis.Core.Models;
using Microsoft.Win32;
using ZENTATIA_MANAGEMENT.Forms;
using ZALDELIA.Forms;
using IxdaTo.Core;
using IxdaTo.WinForms;
using IxdaTo.Broker;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        /// <summary>
        /// Creates one dark card in row 1 at column col of parent, with an accent stripe, an
        /// uppercase title, a unit at the top right and a large value label, and returns only the
        /// value label so the caller can write readings into it later. Label positions are computed
        /// from the card's size at creation time; the anchors then stretch them as the Fill dock
        /// resizes the card.
        /// </summary>
        private static Label MakeMetricCard(TableLayoutPanel parent, string title, string unit, Color accentColor, int col)
        {
            var card = new Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = Color.FromArgb(32, 40, 56),
                Margin = new Padding(4, 4, 4, 4)
            };
            // Docked left, so the stripe spans the full card height whatever Size says; the Width
            // set after Dock keeps it 4 px wide.
            var accent = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(4, card.Height),
                BackColor = accentColor,
                Dock = System.Windows.Forms.DockStyle.Left,
                Width = 4
            };
            card.Controls.Add(accent);

            var lbl = new Label
            {
                AutoSize = false,
                Location = new Point(10, 6),
                Size = new Size(card.Width - 60, 18),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(140, 150, 170),
                Text = title.ToUpper(),
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var unitLbl = new Label
            {
                AutoSize = false,
                Location = new Point(card.Width - 50, 6),
                Size = new Size(44, 18),
                Font = new Font("Segoe UI", 7f),
                ForeColor = Color.FromArgb(100, 110, 130),
                Text = unit,
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            // Shows a dash until the first reading is written; anchored on all four sides so it
            // grows with the card.
            var valueLbl = new Label
            {
                AutoSize = false,
                Location = new Point(10, 26),
                Size = new Size(card.Width - 20, card.Height - 32),
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = accentColor,
                Text = "—",
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            card.Controls.Add(lbl);
            card.Controls.Add(unitLbl);
            card.Controls.Add(valueLbl);
            // The row is fixed at 1, so the parent table needs at least two rows; only the column
            // varies between cards.
            parent.Controls.Add(card, col, 1);

            return valueLbl;
        }

        /// <summary>
        /// Lays out the 36 px top strip with fixed X positions; only the note label at the end is
        /// anchored right, so it takes whatever width is left. The toggle feeds TerapkanModePsu,
        /// while AUTO and SUARA write to _asSet and save at once.
        /// </summary>
        private void BuildPsuStrip()
        {
            _psuStrip.Dock = System.Windows.Forms.DockStyle.Top;
            _psuStrip.Height = 36;
            _psuStrip.BackColor = Color.FromArgb(24, 32, 44);
            _psuStrip.Controls.Add(new Label { AutoSize = false, Location = new Point(16, 9), Size = new Size(106, 18),
                Text = "SUMBER UKUR:", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 210, 120) });

            _tglSumberPsu.Size = new Size(56, 24);
            _tglSumberPsu.Location = new Point(126, 6);
            // Every change of Checked, by a click or by code, goes through TerapkanModePsu;
            // SinkronSumberDariJenis and StartListening rely on this when they set the toggle.
            _tglSumberPsu.CheckedChanged += (_, __) => TerapkanModePsu();
            _psuStrip.Controls.Add(_tglSumberPsu);

            _lblSumberState.AutoSize = false; _lblSumberState.Location = new Point(190, 9);
            _lblSumberState.Size = new Size(250, 18);
            _lblSumberState.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _psuStrip.Controls.Add(_lblSumberState);

            // Checked is set in the initializer before the handler below is attached, so building
            // the strip neither saves settings nor syncs the source.
            _chkSumberAuto = new CheckBox
            {
                Text = "AUTO", Checked = _asSet.SumberOtomatis, AutoSize = true,
                Location = new Point(448, 8), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            };
            // Turning AUTO on immediately aligns the source with the current catalog type; turning
            // it off only saves the setting.
            _chkSumberAuto.CheckedChanged += (_, __) =>
            {
                _asSet.SumberOtomatis = _chkSumberAuto.Checked;
                _asSet.Save();
                if (_chkSumberAuto.Checked) SinkronSumberDariJenis();
            };
            _psuStrip.Controls.Add(_chkSumberAuto);

            var chkSuara = new CheckBox
            {
                Text = "SUARA", Checked = _asSet.Suara, AutoSize = true,
                Location = new Point(520, 8), ForeColor = Color.White,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold)
            };
            chkSuara.CheckedChanged += (_, __) =>
            {
                _asSet.Suara = chkSuara.Checked;
                _asSet.Save();
                // Also pushes the new setting to the narrator so speech stops or resumes at once.
                AlatUkurTab.AturNarator(chkSuara.Checked);
            };
            _psuStrip.Controls.Add(chkSuara);

            // Arus M3005D tidak dikirim ESP: teknisi mengetiknya dari display PSU (daya = psu_v × arus ini).
            _psuStrip.Controls.Add(new Label { AutoSize = true, Location = new Point(610, 10), Text = "ARUS PSU (A):", ForeColor = Color.White });
            // Range 0 to 5 A in 0.01 steps with three decimals. The value lands in _psuCurrentA,
            // which CatatSamplePsu uses as the current of every PSU sample, e.g. 12.00 V × 1.250 A
            // gives 15.0 W.
            var numArusPsu = new NumericUpDown { Location = new Point(712, 7), Width = 70, DecimalPlaces = 3, Increment = 0.01M, Maximum = 5 };
            numArusPsu.ValueChanged += (_, __) => _psuCurrentA = (double)numArusPsu.Value;
            _psuStrip.Controls.Add(numArusPsu);

            // Shows either the laptop warning from TerapkanModePsu or the voltage line from
            // LaporTeganganPsu.
            _lblSumberNote.AutoSize = false; _lblSumberNote.Location = new Point(792, 9);
            _lblSumberNote.Size = new Size(520, 18);
            _lblSumberNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblSumberNote.Font = new Font("Segoe UI", 8f);
            _lblSumberNote.ForeColor = Color.FromArgb(150, 165, 190);
            _psuStrip.Controls.Add(_lblSumberNote);
        }

        /// <summary>Toggle sumber ditekan / dipaksa otomatis — label + mode + suara + ulang baca bila aktif.</summary>
        private void TerapkanModePsu()
        {
            bool psu = _tglSumberPsu.Checked;
            _psuMode = psu;
            // Suara menyebut sumber hanya saat PERUBAHAN nyata, dan hanya bila ada
            // teknisi yang memakainya (monitor/jendela-terbuka-tanpa-fokus tidak
            // memicu) — mis. USB dicolok/dicabut jadi tak sampai tiga kali sebut.
            bool firstAnnounce = !_lastSrcAnnounced.HasValue;
            // A nullable comparison: true on the first call, when nothing is recorded yet, and on
            // each real change. On the first call nothing is spoken and _voiceForceOnce stays
            // false, so merely opening the form makes no announcement.
            if (_lastSrcAnnounced != psu)
            {
                _lastSrcAnnounced = psu;
                if (!firstAnnounce && _asSet.Suara && AktifDiLayar())
                    AlatUkurTab.SpeakAms(psu ? "Sumber ukur, power supply M3005D" : "Sumber ukur, USB charger");
                // Clearing the announced and pending voltages makes the voltage narration start
                // over for the new source; after a real change one announcement is forced.
                _voiceAnnouncedV = double.NaN;
                _voicePendingV = double.NaN;
                _voiceForceOnce = !firstAnnounce;
            }
            _lblSumberState.Text = psu ? "M3005D (power supply)" : "USB CHARGER SUNSHINE";
            _lblSumberState.ForeColor = psu ? Color.FromArgb(255, 200, 90) : Color.FromArgb(120, 200, 255);
            // The note is cleared on every call so an old laptop warning or PSU voltage line does
            // not linger after the source changes.
            _lblSumberNote.Text = "";
            _lblSumberNote.ForeColor = Color.FromArgb(150, 165, 190);
            // laptop + USB charger = salah pakai: beri peringatan kontekstual
            if (!psu && GolonganLaptop(JenisKatalog))
            {
                _lblSumberState.ForeColor = Color.FromArgb(255, 170, 80);
                _lblSumberNote.ForeColor = Color.FromArgb(255, 170, 80);
                _lblSumberNote.Text = "JENIS laptop — charger USB SUNSHINE tidak sanggup jadi sumber. " +
                                      "Geser SUMBER UKUR ke M3005D sebelum MULAI.";
            }
            // StopListening zeroes the readings, so switching source while running also clears the
            // cards before the new listener starts.
            if (_running) { StopListening(); StartListening(); }  // pendengar ikut mode baru
            else RefreshDisplay();
        }

        /// <summary>Golongan device dari JENIS katalog selaras sumber ukur —
        /// laptop→M3005D, gadget→USB charger.</summary>
        private void SinkronSumberDariJenis()
        {
            // Only an unchecked AUTO box stops the sync; a null checkbox, before BuildPsuStrip has
            // run, does not block it.
            if (_chkSumberAuto != null && !_chkSumberAuto.Checked) return;
            bool wantPsu = GolonganLaptop(JenisKatalog);
            // The key joins the type and the wanted source, e.g. "X|True"; berubah is true only
            // when it differs from the previous call, so repeated calls for the same type speak at
            // most once.
            string key = $"{JenisKatalog}|{wantPsu}";
            bool berubah = key != _lastDevSrcKey;
            _lastDevSrcKey = key;
            // If the toggle disagrees, setting Checked fires TerapkanModePsu through its handler
            // and this method returns without speaking itself; if it already agrees,
            // TerapkanModePsu is called directly so the labels and warning are still refreshed.
            if (_tglSumberPsu.Checked != wantPsu)
            {
                _tglSumberPsu.Checked = wantPsu;            // picu TerapkanModePsu
                return;
            }
            TerapkanModePsu();                              // sudah selaras
            // Suara hanya saat device/JENIS berganti
            if (berubah && IsHandleCreated && _asSet.Suara && AktifDiLayar())
                AlatUkurTab.SpeakAms(wantPsu ? "Sumber ukur, power supply M3005D" : "Sumber ukur, USB charger");
        }

        /// <summary>Terbitkan data live ke hub lokal dan ke modul; bila gagal, hub lokal saja.</summary>
        private static void PublishUsbLiveToModular(
            double v, double cur, double pwr, double shunt, string protocol, bool receiving)
        {
            // The local hub is published first. The modular publish is not awaited, so only an
            // exception thrown before PublishAsync returns reaches the catch, which then publishes
            // to the local hub alone and ignores any second failure. A null protocol is sent as an
            // empty string, and HasHeldValues simply mirrors receiving.
            try
            {
                UsbAnalyzerLiveHub.Publish(v, cur, pwr, shunt, protocol, receiving);
                _ = ModularComposition.UsbLive.PublishAsync(new UsbLiveSnapshot
                {
                    VoltageV = v,
                    CurrentA = cur,
                    PowerW = pwr,
                    ShuntMv = shunt,
                    Protocol = protocol ?? "",
                    Receiving = receiving,
                    HasHeldValues = receiving,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    Sumber = "local-hub"
                });
            }
            catch
            {
                try { UsbAnalyzerLiveHub.Publish(v, cur, pwr, shunt, protocol, receiving); } catch { }
            }
        }

        /// <summary>
        /// Remembers the current selection before clearing, so a refresh can reselect it.
        /// </summary>
        private void RefreshComPorts()
        {
            string? prev = _cmbPort.SelectedItem?.ToString();
            _cmbPort.Items.Clear();
            string[] ports;
            try { ports = SerialPort.GetPortNames(); }
            catch (PlatformNotSupportedException) { ports = GetComPortsFromRegistry(); }
            // The placeholder item starts with "(tidak ada", which StartListening checks to refuse
            // starting without a port.
            if (ports.Length == 0)
            {
                _cmbPort.Items.Add("(tidak ada COM)");
                _cmbPort.SelectedIndex = 0;
                return;
            }
            foreach (var p in ports) _cmbPort.Items.Add(p);
            // Selection order: "COM19" whenever it is listed, otherwise the previous selection if
            // still present, otherwise the first item; e.g. ports COM3 and COM5 with COM5 selected
            // before keeps COM5.
            if (Array.Exists(ports, p => p == "COM19"))
                _cmbPort.SelectedItem = "COM19";
            else if (prev != null && _cmbPort.Items.Contains(prev))
                _cmbPort.SelectedItem = prev;
            else
                _cmbPort.SelectedIndex = 0;
        }

        /// <summary>
        /// Each value under the SerialComm device map holds a port name; names are sorted ordinally
        /// ignoring case, so "COM10" comes before "COM3". A missing key or any failure gives an
        /// empty array.
        /// </summary>
        private static string[] GetComPortsFromRegistry()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SerialComm");
                if (key == null) return Array.Empty<string>();
                string[] names = key.GetValueNames();
                var list = new List<string>(names.Length);
                foreach (var name in names)
                {
                    var val = key.GetValue(name)?.ToString();
                    if (!string.IsNullOrEmpty(val))
                        list.Add(val);
                }
                list.Sort(StringComparer.OrdinalIgnoreCase);
                return list.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Refuses to record unless a listener is running, since the CSV samples come from the live
        /// values.
        /// </summary>
        private void MulaiRekam()
        {
            if (!_running)
            {
                AmsNotify.Show(this,
                    "Klik MULAI dulu untuk menerima data dari USB Analyzer.",
                    "Rekam",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string sessionTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The folder name is the timestamp in yyyyMMdd_HHmmss, prefixed with the sanitized
            // service note and an underscore when a note is set.
            string folderName = string.IsNullOrWhiteSpace(_serviceNota)
                ? sessionTag
                : SanitizeFileToken(_serviceNota) + "_" + sessionTag;
            string folder = Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "recordings", folderName);
            Directory.CreateDirectory(folder);
            _rekamFolder = folder;
            _rekamStart = DateTime.Now;
            _rekamFrameCount = 0;

            string csvPath = Path.Combine(folder, "data.csv");
            // Writes only the header, overwriting any file of the same name; each timer tick
            // appends one row.
            File.WriteAllText(csvPath, "timestamp,voltage,current,power,shunt_mv\r\n");

            _btnRekam.Enabled = false;
            _btnRekam.Text = "REKAM...";
            _btnRekam.BackColor = Color.FromArgb(200, 60, 60);
            _cmbDurasiRekam.Enabled = false;
            _lblStatus.Text = $"MEREKAM ({_rekamDurationSec}dtk)... frame 0";
            _lblStatus.ForeColor = Color.FromArgb(255, 100, 100);

            // A WinForms timer ticks on the UI thread every 200 ms, about five frames per second;
            // the duration check runs first in each tick, so the first tick past the limit ends
            // the session instead of capturing.
            _rekamTimer = new System.Windows.Forms.Timer();
            _rekamTimer.Interval = 200;
            _rekamTimer.Tick += (_, _) =>
            {
                double elapsed = (DateTime.Now - _rekamStart).TotalSeconds;
                if (elapsed >= _rekamDurationSec)
                {
                    StopRekam();
                    return;
                }

                try
                {
                    // Captures the screen rectangle where the form sits; a top-level form's
                    // Location is already in screen coordinates, while a child form's is converted
                    // through its parent. Anything covering the form on screen is captured too.
                    var bmp = new Bitmap(this.Width, this.Height);
                    var asal = Parent == null ? Location : Parent.PointToScreen(Location);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(
                            asal.X, asal.Y,
                            0, 0,
                            bmp.Size);
                    }

                    // D5 pads the counter, e.g. frame_00000.png, frame_00001.png, so files sort in
                    // capture order.
                    string framePath = Path.Combine(_rekamFolder, $"frame_{_rekamFrameCount:D5}.png");
                    bmp.Save(framePath, System.Drawing.Imaging.ImageFormat.Png);
                    bmp.Dispose();

                    double v, c, pwr, sMv;
                    // Readings and calibration offsets are read together under _lock; power is
                    // recomputed from the corrected values, e.g. (5.000 + 0.020) V × 0.5000 A =
                    // 2.510 W.
                    lock (_lock)
                    {
                        v = _latestVoltage + _voltageOffsetV;
                        c = _latestCurrent + _currentOffsetA;
                        pwr = v * c;
                        sMv = _latestShuntMv;
                    }

                    double tSec = (DateTime.Now - _rekamStart).TotalSeconds;
                    // Invariant formatting keeps dot decimals, so cultures with a comma decimal
                    // separator do not break the comma-separated row.
                    File.AppendAllText(csvPath,
                        FormattableString.Invariant($"{tSec:F2},{v:F3},{c:F4},{pwr:F3},{sMv:F2}\r\n"));

                    _rekamFrameCount++;
                    _lblStatus.Text = $"MEREKAM ({_rekamDurationSec}dtk)... frame {_rekamFrameCount} / {elapsed:F1}s";
                }
                catch { }
            };
            _rekamTimer.Start();
        }

        private void StopRekam()
        {
            // A call with no active timer does nothing, so a second stop has no effect.
            if (_rekamTimer is null) return;
            _rekamTimer.Stop();
            _rekamTimer.Dispose();
            _rekamTimer = null;

            // Metadata is written once at the end, with the actual elapsed time, which can exceed
            // the chosen duration by up to one tick.
            string metaPath = Path.Combine(_rekamFolder, "metadata.txt");
            var dur = DateTime.Now - _rekamStart;
            string merkHpStr = _cmbMerkHp.SelectedItem?.ToString() ?? "";
            string typeHpStr = _cmbTypeHp.SelectedItem?.ToString() ?? "";
            File.WriteAllText(metaPath,
                $"Waktu: {_rekamStart:yyyy-MM-dd HH:mm:ss}\r\n" +
                $"Durasi: {dur.TotalSeconds:F1} detik\r\n" +
                $"Frame: {_rekamFrameCount}\r\n" +
                $"Nota Servis: {_serviceNota}\r\n" +
                $"Merk {DeviceWord}: {merkHpStr}\r\n" +
                $"Type {DeviceWord}: {typeHpStr}\r\n" +
                $"Kondisi: {(_hpMenyala ? DeviceWord + " MENYALA" : DeviceWord + " MATI TOTAL")}\r\n");

            _btnRekam.Enabled = true;
            _btnRekam.Text = "REKAM";
            _btnRekam.BackColor = Color.FromArgb(140, 30, 30);
            _cmbDurasiRekam.Enabled = true;
            _lblStatus.Text = $"Rekam selesai: {_rekamFrameCount} frame, {dur.TotalSeconds:F1}s → {_rekamFolder}";
            _lblStatus.ForeColor = Color.DarkGreen;

            try
            {
                // Opening the folder with explorer is optional; any failure of the dialog or
                // process start is ignored.
                var result = AmsNotify.Show(this,
                    $"Rekam selesai!\n{_rekamFrameCount} frame, {dur.TotalSeconds:F1} detik.\n\nBuka folder hasil?",
                    "Rekam Selesai",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                    Process.Start("explorer.exe", _rekamFolder);
            }
            catch { }
        }

        private void StartListening()
        {
            // Already running means nothing to do.
            if (_running) return;
            // Charger laptop via USB charger SUNSHINE tidak bisa membaca power laptop —
            // pakai M3005D sesuai ketentuan "cari power source yang cocok dulu".
            if (!_psuMode && GolonganLaptop(JenisKatalog))
            {
                // Setting the toggle applies PSU mode through its handler; the method then returns
                // without listening, so the technician must press start again after wiring the
                // supply.
                _tglSumberPsu.Checked = true;  // memicu TerapkanModePsu
                AmsNotify.Show(this,
                    "JENIS device = laptop. Charger laptop tidak bisa diukur lewat USB " +
                    "charger SUNSHINE, jadi SUMBER UKUR digeser ke M3005D.\n\n" +
                    "Sambungkan keluaran M3005D ke board laptop, pastikan PSU + ESP32-C3 hidup, " +
                    "lalu tekan MULAI lagi.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Closes any leftover port, socket or thread and zeroes the readings before a new
                // session opens.
                StopListening();
                _packetCount = 0;   // sesi baru: frame readiness dinilai dari nol
                _aiSampleWindowStart = DateTime.MinValue;
                if (IsUdpMode())
                {
                    if (_psuMode)
                    {
                        // In PSU mode the telemetry listener owns port 8888 and _udp stays null,
                        // so no receive thread is started below.
                        if (!PsuEspListener.TryStart(this, out string psuErr))
                        {
                            AmsNotify.Show(this,
                                "Port telemetri :8888 tidak bisa dibuka: " + psuErr, Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _lblStatus.Text = "Gagal membuka pendengar telemetri M3005D: " + psuErr;
                            _lblStatus.ForeColor = Color.DarkRed;
                            return;
                        }
                        // Pancing pemancar ESP sekarang juga (sebelum paket pertama)
                        PsuEspListener.Discover("pc-usb-analyzer");
                        PsuEspListener.SetChargerMode();
                    }
                    else
                        _udp = LanUdp.BindIPv4(8888);

                    _running = true;
                    if (_udp != null)
                    {
                        _recvThread = new Thread(ReceiveLoopUdp) { IsBackground = true };
                        _recvThread.Start();
                    }
                    // The discover beacon runs in both UDP sub-modes.
                    StartUdpDiscoverBeacon();
                    var ips = LanUdp.LocalIpv4();
                    string ipStr = ips.Count > 0 ? string.Join(", ", ips) : "(tidak ada IP LAN)";
                    _lblStatus.Text = "UDP :8888 siap. IP PC: " + ipStr + " — ESP dan PC harus satu WiFi/LAN.";
                    _lblStatus.ForeColor = Color.DarkGreen;
                    _lblWifi.Text = "UDP mendengarkan :8888\nPC: " + ipStr + "\nDiscover → ESP :8889";
                    _lblWifi.ForeColor = Color.FromArgb(0xFF, 0xC8, 0x50);
                }
                else
                {
                    // With nothing selected the port defaults to "COM19"; the placeholder item
                    // from RefreshComPorts is rejected next.
                    string portName = _cmbPort.SelectedItem?.ToString() ?? "COM19";
                    if (portName.StartsWith("(tidak ada"))
                    {
                        AmsNotify.Show(this,
                            "Tidak ada COM port terdeteksi. Hubungkan ESP32-C3 via USB.",
                            Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Opened at 115200 baud with DTR and RTS off; RTS is then raised for 100 ms
                    // after opening, which blocks the UI thread for that time.
                    _serial = new SerialPort(portName, 115200)
                    {
                        ReadTimeout = 5000,
                        WriteTimeout = 1000,
                        DtrEnable = false,
                        RtsEnable = false
                    };
                    _serial.DataReceived += SerialDataReceived;
                    _serial.Open();
                    _serial.RtsEnable = true;
                    Thread.Sleep(100);
                    _serial.RtsEnable = false;
                    _running = true;
                    _lblStatus.Text = "Membaca dari " + portName + " @115200 baud...";
                    _lblStatus.ForeColor = Color.DarkGreen;
                }

                // In PSU mode this status replaces the UDP or serial status set above, and
                // _psuTungguSejak records when waiting for telemetry began.
                if (_psuMode)
                {
                    _psuTungguSejak = DateTime.Now;
                    _lblStatus.Text = IsUdpMode()
                        ? "Sumber M3005D: menunggu paket psu_v dari ESP — nyalakan M3005D dan pastikan ESP satu WiFi/USB."
                        : "Sumber M3005D: menunggu paket psu_v dari ESP serial — nyalakan M3005D.";
                    _lblStatus.ForeColor = Color.FromArgb(255, 200, 80);
                    _lblSumberState.Text = "M3005D: menunggu telemetri…";
                    _lblSumberState.ForeColor = Color.FromArgb(255, 200, 90);
                }
                _btnStart.Enabled = false;
                _btnStop.Enabled = true;
                _cmbMode.Enabled = false;
                ApplyConnectionModeUi();
            }
            catch (Exception ex)
            {
                // Any failure while opening is reported both in a dialog and in the status label.
                AmsNotify.Show(this,
                    "Gagal membuka: " + ex.Message,
                    Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _lblStatus.Text = "Gagal: " + ex.Message;
                _lblStatus.ForeColor = Color.DarkRed;
            }
        }

        private void StopListening()
        {
            // Each teardown step below is wrapped separately so one failing step does not skip the
            // rest.
            _running = false;
            _psuTungguSejak = DateTime.MinValue;
            UsbAnalyzerLiveHub.SetReceiving(false);
            StopUdpDiscoverBeacon();
            try { PsuEspListener.Stop(this); } catch { }
            // The socket is closed before the thread is joined, and the join waits at most one
            // second.
            try { _udp?.Close(); } catch { }
            _udp = null;
            try { _recvThread?.Join(1000); } catch { }
            _recvThread = null;
            try
            {
                // The handler is detached before closing; a port that is not open is left as it is
                // and the field is cleared anyway.
                if (_serial is not null && _serial.IsOpen)
                {
                    _serial.DataReceived -= SerialDataReceived;
                    _serial.Close();
                    _serial.Dispose();
                }
            }
            catch { }
            _serial = null;
            _btnStart.Enabled = true;
            _btnStop.Enabled = false;
            _cmbMode.Enabled = true;
            ApplyConnectionModeUi();
            // Rebuilds the port list so ports plugged in or removed during the session appear.
            try { RefreshComPorts(); } catch { }

            if (!_running)
            {
                _lblStatus.Text = "Berhenti.";
                _lblStatus.ForeColor = Color.Gray;
            }

            lock (_lock)
            {
                // Reset nilai realtime saat berhenti agar kartu tidak menampilkan
                // data terakhir terus — konfirmasi visual bahwa berhenti benar-benar
                // mereset tampilan, sesuai standar usability (tidak ada aksi berhenti
                // yang ambigu).
                _latestVoltage = 0;
                _latestCurrent = 0;
                _latestPower = 0;
                _latestShuntMv = 0;
            }
            try
            {
                // The cards show zeros and subscribers receive a zero, not-receiving snapshot.
                _lblVoltage.Text = "0.000 V";
                _lblCurrent.Text = "0.0 mA";
                _lblPower.Text = "0.0 mW";
                _lblShunt.Text = "0.00 mV";
                PublishUsbLiveToModular(0, 0, 0, 0, "", false);
            }
            catch { }
        }

        private void CatatSamplePsu()
        {
            // psu_v = tegangan keluaran PSU; arus tidak dikirim ESP, jadi diketik
            // teknisi dari display PSU.
            double v = double.IsNaN(PsuTelemetry.RawVoltage) ? 0.0 : PsuTelemetry.RawVoltage;
            double c = _psuCurrentA;
            var nowPsu = DateTime.Now;
            double pwr = v * c;               // daya min–maks dihitung dari sampel psu_v
            // The whole sample is written under _lock; charger-only fields are zeroed so values
            // from the charger source do not carry over.
            lock (_lock)
            {
                _latestVoltage = v; _latestCurrent = c; _latestPower = pwr; _latestTime = nowPsu;
                _latestShuntMv = 0;
                _latestProtocol = "M3005D"; _latestProtocolDetail = "sumber M3005D — tegangan psu_v, arus diketik dari display PSU";
                _latestDplus = 0;
                _latestDminus = 0;
                _latestQcVoltage = 0;
                _latestPdActive = false;
                _latestPdVoltage = 0;
                _latestPdCurrentMa = 0;
                _packetCount++;
                if (_aiSampleWindowStart == DateTime.MinValue) _aiSampleWindowStart = DateTime.Now;

                // StartListening reset _packetCount, so the first sample of a session seeds min,
                // max and sum; e.g. 5.0, 5.2, 4.9 V gives min 4.9, max 5.2, sum 15.1.
                if (_packetCount == 1)
                {
                    _minV = _maxV = v; _sumV = v;
                    _minC = _maxC = c; _sumC = c;
                    _minP = _maxP = pwr; _sumP = pwr;
                }
                else
                {
                    if (v < _minV) _minV = v; if (v > _maxV) _maxV = v; _sumV += v;
                    if (c < _minC) _minC = c; if (c > _maxC) _maxC = c; _sumC += c;
                    if (pwr < _minP) _minP = pwr; if (pwr > _maxP) _maxP = pwr; _sumP += pwr;
                }

                // Both histories are capped at MaxSamples by dropping the oldest values.
                _voltageHistory.Enqueue(v);
                _currentHistory.Enqueue(c);
                while (_voltageHistory.Count > MaxSamples) _voltageHistory.Dequeue();
                while (_currentHistory.Count > MaxSamples) _currentHistory.Dequeue();
            }
            // Publishing happens after the lock is released.
            UsbAnalyzerLiveHub.SetReceiving(true);
            PublishUsbLiveToModular(v, c, pwr, 0, "M3005D", true);

            LaporTeganganPsu();
        }

        /// <summary>Satu baris status di bawah strip sumber: tegangan PSU,
        /// atau peringatan bila PSU aktif tapi belum benar-benar konek ke device.</summary>
        private void LaporTeganganPsu()
        {
            // Below 0.3 V, or NaN, counts as no output; e.g. 0.25 V shows the warning and 12.0 V
            // shows "psu_v 12.00 V".
            double v = PsuTelemetry.RawVoltage;
            bool aktif = !double.IsNaN(v) && v >= 0.3;
            string pesan = aktif
                ? "psu_v " + v.ToString("0.00", CultureInfo.InvariantCulture) + " V masuk — arus diketik dari display M3005D."
                : "M3005D konek tapi psu_v 0,00 V — naikkan tegangan/keluarkan arus PSU dulu.";
            // Skips the update when the text is unchanged, so a steady voltage does not rewrite
            // the label on every sample.
            if (_lblSumberNote.Text == pesan) return;
            _lblSumberNote.Text = pesan;
            _lblSumberNote.ForeColor = aktif ? Color.FromArgb(150, 165, 190) : Color.FromArgb(255, 200, 80);
        }
    }
}
