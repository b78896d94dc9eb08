/*
 * Receives charger telemetry as JSON from a board over UDP or serial and folds each reading into
 * shared state: the latest values, running min/max/sum statistics and bounded history queues. From
 * that state it drives labels, diagnosis, speech and published live data. ReceiveLoopUdp and
 * SerialDataReceived run off the UI thread and both pass packets to ParsePacket, which writes the
 * shared state under _lock and marshals UI work through BeginInvoke; RefreshDisplay later copies
 * that state under the same lock and renders it. A discover beacon broadcasts on a timer until the
 * board's address is learned from replies or packets, and in PSU mode AwasiKoneksiPsu gives
 * telemetry eight seconds to appear before cancelling the run. The remaining helpers enable the
 * diagnosis controls and match device-type text against the catalog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using ZALDELIA.Forms;
using IxdaTo.Core;

namespace ZALDELIA.ProgramServis;

/// <summary>USB Analyzer terintegrasi AMS — UDP + Serial M3005D, diagnosis Pengisian daya, notifikasi tegangan.</summary>
public sealed partial class UsbAnalyzerForm : Form
{
    // === Port / Perangkat ===
    private void AwasiKoneksiPsu()
    {
        // Hanya menilai transisi TERHUBUNG/TERPUTUS M3005D (mode m3005d).
        if (!_psuMode || !_running) return;

        // _psuTungguSejak holds the moment a wait began, and DateTime.MinValue means no wait is
        // pending, so the connected labels and LaporTeganganPsu run once per wait and not on every
        // call that finds fresh telemetry.
        bool psuFresh = PsuTelemetry.Fresh(6);
        if (psuFresh)
        {
            if (_psuTungguSejak == DateTime.MinValue) return;
            _psuTungguSejak = DateTime.MinValue;
            _lblSumberState.Text = "M3005D TERHUBUNG";
            _lblSumberState.ForeColor = Color.FromArgb(120, 255, 170);
            _lblStatus.Text = "M3005D tersambung — pengukuran charger laptop jalan.";
            _lblStatus.ForeColor = Color.DarkGreen;
            LaporTeganganPsu();
            return;
        }

        // Belum ada paket psu_v → tunggu cukup lama sebelum dianggap GAGAL.
        if (_psuTungguSejak == DateTime.MinValue) return;             // sudah pernah hidup, skip
        // Example: if the wait began at 10:00:00, a call at 10:00:05 returns here, while a call at
        // 10:00:08 or later falls through to the failure path.
        if ((DateTime.Now - _psuTungguSejak).TotalSeconds < 8) return; // masih periode tunggu

        // ========== GAGAL ==========
        // Diagnosa singkat memperlihatkan alasan ke operator (sering: M3005D mati,
        // kabel psu_v ke C3 belum terpasang, atau C3 belum nyala).
        string pcIp = PsuEspListener.PcIp();
        // Listener details are captured before StopListening and ClearHistory run, so the warning
        // reports what was seen while the listener was still active.
        int ownerCount = PsuEspListener.OwnerCount;
        DateTime lastPkt = PsuEspListener.LastPacketAt;
        StopListening();
        // A failure inside ClearHistory is ignored so the failure labels and the warning still
        // appear.
        try { ClearHistory(); } catch { }
        // Resetting _latestTime together with the packet count that ClearHistory zeroes makes
        // RefreshDisplay skip its "last packet" status update, so the failure text stays visible.
        lock (_lock) _latestTime = DateTime.MinValue;

        _lblStatus.Text = "M3005D belum aktif/konek — MULAI dibatalkan.";
        _lblStatus.ForeColor = Color.DarkRed;
        _lblSumberState.Text = "M3005D: TIDAK ADA TELEMETRI";
        _lblSumberState.ForeColor = Color.FromArgb(255, 120, 120);
        // When LastPacketAt is still DateTime.MinValue, the message says no packet was ever
        // received instead of printing a time.
        AmsNotify.Show(this,
            "Pengukuran tidak bisa dimulai: telemetri M3005D tidak masuk dalam 8 detik.\n\n" +
            "Cek:\n" +
            "1. M3005D nyala dan keluarannya tersambung ke ADC ESP32-C3 (kanal psu_v).\n" +
            "2. ESP32-C3 hidup — mode UDP: satu WiFi/LAN dengan PC; mode serial: tertancap USB.\n" +
            $"3. Port :{PsuEspListener.TelemetryPort} — PC {pcIp}, pendengar aktif, {ownerCount} pemilik.\n" +
            "   Paket psu terakhir diterima: " +
            (lastPkt == DateTime.MinValue ? "belum pernah" : lastPkt.ToString("HH:mm:ss")) + ".",
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Resets the queues and statistics under _lock so a packet parsed at the same moment never
    /// sees half-cleared totals; the next packet then counts as packet 1 and reseeds min/max/sum in
    /// ParsePacket.
    /// </summary>
    private void ClearHistory()
    {
        lock (_lock)
        {
            _voltageHistory.Clear();
            _currentHistory.Clear();
            _packetCount = 0;
            _aiSampleWindowStart = DateTime.MinValue;
            _minV = _maxV = _sumV = 0;
            _minC = _maxC = _sumC = 0;
            _minP = _maxP = _sumP = 0;
            _wifiIp = "";
            _wifiRssi = 0;
        }
        _pnlGraph.Invalidate();
    }

    /// <summary>
    /// Collects IPv4 addresses of interfaces that are up, skipping loopback and tunnel adapters as
    /// well as 127.x and 169.254.x link-local addresses, and collapses addresses that appear on
    /// several adapters into one entry. If enumeration throws, the addresses gathered so far are
    /// returned, possibly an empty list.
    /// </summary>
    private static List<string> GetLocalIpv4Addresses()
    {
        var result = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var ip = ua.Address.ToString();
                    if (ip.StartsWith("127.") || ip.StartsWith("169.254."))
                        continue;
                    result.Add(ip);
                }
            }
        }
        catch { }
        return result.Distinct(StringComparer.Ordinal).ToList();
    }
    private void StartUdpDiscoverBeacon()
    {
        // Stopping first means a repeated start never leaves a second timer running.
        StopUdpDiscoverBeacon();
        // The first discover goes out at once instead of after the first 2 s tick.
        SendUdpDiscoverOnce();
        _udpDiscoverTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _udpDiscoverTimer.Tick += (_, _) =>
        {
            // The timer stops itself once _running is false, so the end of a run needs no separate
            // stop call.
            if (!_running)
            {
                StopUdpDiscoverBeacon();
                return;
            }
            // Once either address is known, ticks slow from 2 s to 8 s, and they stay at 8 s until
            // the beacon is restarted.
            if (!string.IsNullOrWhiteSpace(_espCommandIp) || !string.IsNullOrWhiteSpace(_wifiIp))
                _udpDiscoverTimer!.Interval = 8000;
            SendUdpDiscoverOnce();
        };
        _udpDiscoverTimer.Start();
    }

    private void StopUdpDiscoverBeacon()
    {
        try { _udpDiscoverTimer?.Stop(); } catch { }
        try { _udpDiscoverTimer?.Dispose(); } catch { }
        _udpDiscoverTimer = null;
    }

    /// <summary>
    /// Broadcasts the discover JSON to every endpoint from LanUdp.BroadcastEnds and then unicasts
    /// it to the known address, preferring _espCommandIp over _wifiIp. A failed send to one
    /// broadcast endpoint does not stop the rest, and any other failure is swallowed.
    /// </summary>
    private void SendUdpDiscoverOnce()
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes("{\"cmd\":\"discover\",\"from\":\"pc-ams\",\"pc\":\"IXDATO SYSTEM\"}");
            using var sender = LanUdp.SenderIPv4();
            foreach (var ep in LanUdp.BroadcastEnds(EspDpdmCmdPort))
            {
                try { sender.Send(bytes, bytes.Length, ep); } catch { }
            }
            var targetIp = (_espCommandIp ?? "").Trim();
            if (string.IsNullOrWhiteSpace(targetIp))
                targetIp = (_wifiIp ?? "").Trim();
            // An address that does not parse simply skips the unicast.
            if (!string.IsNullOrWhiteSpace(targetIp) && IPAddress.TryParse(targetIp, out var directIp))
            {
                sender.Send(bytes, bytes.Length, new IPEndPoint(directIp, EspDpdmCmdPort));
            }
        }
        catch { }
    }
    /// <summary>
    /// Blocking loop off the UI thread. The sender of each datagram becomes _espCommandIp, so later
    /// commands and unicast discovers go to whichever board actually sent data. A SocketException
    /// ends the loop, and any other exception skips only that datagram.
    /// </summary>
    private void ReceiveLoopUdp()
    {
        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
        while (_running && _udp != null)
        {
            try
            {
                var bytes = _udp.Receive(ref remoteEp);
                if (remoteEp.Address != null && !remoteEp.Address.Equals(IPAddress.Any))
                    _espCommandIp = remoteEp.Address.ToString();
                var json = Encoding.UTF8.GetString(bytes);
                ParsePacket(json);
            }
            catch (SocketException) { break; }
            catch { }
        }
    }

    // === Serial Receive (SERIAL_DPDM_SLOW_STREAM_ONLY MODE) ===
    private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Runs on the SerialPort event thread; this guard drops data that arrives after a stop or
        // a port close.
        if (!_running || _serial == null || !_serial.IsOpen) return;

        try
        {
            int bytesAvail = _serial.BytesToRead;
            if (bytesAvail <= 0) return;

            byte[] buf = new byte[bytesAvail];
            // Read can return fewer bytes than were available, so only the bytes actually read are
            // decoded.
            int read = _serial.Read(buf, 0, bytesAvail);
            string chunk = Encoding.ASCII.GetString(buf, 0, read);

            // The buffer lives across events because one line can be split over several
            // DataReceived calls.
            _serialLineBuffer ??= new StringBuilder();

            // Incremental line accumulation (exact SERIAL_DPDM_SLOW_STREAM_ONLY guard)
            foreach (char c in chunk)
            {
                if (c == '\n')
                {
                    // Trim also removes the '\r' of CRLF line endings before the JSON checks.
                    string completeLine = _serialLineBuffer.ToString().Trim();
                    _serialLineBuffer.Clear();

                    // SERIAL_DPDM_SLOW_STREAM_ONLY: hanya proses baris JSON lengkap dengan field "voltage"
                    if (completeLine.StartsWith("{") && completeLine.Contains("\"voltage\""))
                    {
                        // Only lines that start with '{' and contain "voltage" get here, so
                        // pong/info replies and debug text arriving over serial never reach
                        // ParsePacket.
                        ParsePacket(completeLine);
                    }
                }
                else
                {
                    _serialLineBuffer.Append(c);
                }
            }
        }
        catch { }
    }

    // === Parse Packet (SERIAL / UDP) ===
    private void ParsePacket(string json)
    {
        // Called from the receive threads. Any parse or type error, for example a fractional
        // wifi_rssi hitting GetInt32, lands in the outer catch, which drops the whole packet with
        // no change to state.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("type", out var type))
            {
                var t = type.GetString() ?? "";
                // pong/info replies update only the target address and the status labels, then
                // return before the telemetry handling; the labels change through BeginInvoke, and
                // only once the window handle exists.
                if (t == "pong" || t == "info")
                {
                    var wifiIp = root.TryGetProperty("wifi_ip", out var pwi) ? pwi.GetString() ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(wifiIp))
                        _espCommandIp = wifiIp.Trim();

                    var fw = root.TryGetProperty("firmware", out var fwEl) ? fwEl.GetString() ?? "" : "";
                    try
                    {
                        if (IsHandleCreated)
                        {
                            BeginInvoke(new Action(() =>
                            {
                                _lblWifi.Text =
                                    "ESP online" +
                                    (string.IsNullOrWhiteSpace(wifiIp) ? "" : " · " + wifiIp) +
                                    (string.IsNullOrWhiteSpace(fw) ? "" : " · FW " + fw);
                                _lblWifi.ForeColor = Color.FromArgb(40, 180, 90);
                                _lblStatus.Text = "ESP terhubung (discover). Menunggu data charger…";
                                _lblStatus.ForeColor = Color.DarkGreen;
                            }));
                        }
                    }
                    catch { }
                    return;
                }
            }
            // Packets without voltage are ignored. Every other field falls back to 0, "",
            // "Standard" or false when it is missing.
            if (!root.TryGetProperty("voltage", out var vEl)) return;

            double voltage = vEl.GetDouble();
            double current = root.TryGetProperty("current", out var iEl) ? iEl.GetDouble() : 0;
            double power = root.TryGetProperty("power", out var pEl) ? pEl.GetDouble() : 0;
            double shuntMv = root.TryGetProperty("shunt_mv", out var smEl) ? smEl.GetDouble() : 0;
            var wifiIpStr = root.TryGetProperty("wifi_ip", out var wi) ? wi.GetString() ?? "" : "";
            var wifiRssi = root.TryGetProperty("wifi_rssi", out var wr) ? wr.GetInt32() : 0;
            // A non-empty wifi_ip in telemetry also replaces the command target.
            if (!string.IsNullOrWhiteSpace(wifiIpStr))
                _espCommandIp = wifiIpStr.Trim();
            var dplus = root.TryGetProperty("dplus", out var dp) ? dp.GetDouble() : 0;
            var dminus = root.TryGetProperty("dminus", out var dm) ? dm.GetDouble() : 0;
            var protocol = root.TryGetProperty("protocol", out var proto) ? proto.GetString() ?? "Standard" : "Standard";
            var protocolDetail = root.TryGetProperty("protocol_detail", out var pd) ? pd.GetString() ?? "" : "";
            // Data handshake protokol charger yang beredar.
            int qcVoltage = root.TryGetProperty("qc_voltage", out var qcv) ? qcv.GetInt32() : 0;
            bool pdActive = root.TryGetProperty("pd_active", out var pda) && pda.GetBoolean();
            int pdVoltage = root.TryGetProperty("pd_voltage", out var pdv) ? pdv.GetInt32() : 0;
            int pdCurrentMa = root.TryGetProperty("pd_current_ma", out var pdc) ? pdc.GetInt32() : 0;

            // Pembacaan M3005D (psu_v / psu_i).
            double psuV = double.NaN;
            double psuI = double.NaN;
            // NaN marks a missing psu field. PsuTelemetry and VideoRekamServisForm receive values
            // only when at least one of the two fields is present.
            if (root.TryGetProperty("psu_v", out _) || root.TryGetProperty("psu_i", out _))
            {
                psuV = root.TryGetProperty("psu_v", out var pvEl) ? pvEl.GetDouble() : double.NaN;
                psuI = root.TryGetProperty("psu_i", out var piEl) ? piEl.GetDouble() : double.NaN;
                PsuTelemetry.Set(psuV, psuI);
                ZENTATIA_MANAGEMENT.Forms.VideoRekamServisForm.SetPsuReading(psuV, psuI);
            }

            // Override voltage/current dengan psu_v dan arus PSU di mode M3005D.
            if (_psuMode)
            {
                // In PSU mode the board's own measurement is replaced: voltage comes from psu_v (0
                // if missing) and current from _psuCurrentA. For example, psu_v 19.5 and
                // _psuCurrentA 2.0 give a power of 39.0.
                voltage = double.IsNaN(psuV) ? 0.0 : psuV;
                current = _psuCurrentA;
                power = voltage * current;
                shuntMv = 0; // informasi shunt tidak relevan di mode bench
                protocol = "M3005D"; // override label protokol
            }

            lock (_lock)
            {
                _latestVoltage = voltage;
                _latestCurrent = current;
                _latestPower = power;
                _latestShuntMv = shuntMv;
                // _latestTime is the freshness stamp that RefreshDisplay uses for its "last
                // packet" status.
                _latestTime = DateTime.Now;
                _wifiIp = wifiIpStr;
                _wifiRssi = wifiRssi;
                _latestDplus = dplus;
                _latestDminus = dminus;
                _latestProtocol = protocol;
                _latestProtocolDetail = protocolDetail;
                _latestQcVoltage = qcVoltage;
                _latestPdActive = pdActive;
                _latestPdVoltage = pdVoltage;
                _latestPdCurrentMa = pdCurrentMa;
                _packetCount++;

                // The window start is set once per history and cleared again by ClearHistory.
                if (_aiSampleWindowStart == DateTime.MinValue)
                    _aiSampleWindowStart = DateTime.Now;

                // A step of more than 20 mA restarts _stableSince: 1.500 A to 1.525 A (25 mA)
                // restarts it, while 1.500 A to 1.510 A (10 mA) keeps it. A _prevCurrentA still
                // holding the double.MinValue sentinel forces a restart.
                double currentDeltaMa = Math.Abs((current - _prevCurrentA) * 1000.0);
                if (_prevCurrentA == double.MinValue || currentDeltaMa > 20.0)
                    _stableSince = DateTime.Now;

                _prevCurrentA = current;
                _stableSeconds = (DateTime.Now - _stableSince).TotalSeconds;

                // The statistics use voltage × current, not the reported power field, so outside
                // PSU mode the two can differ.
                double pkt_power = voltage * current;
                // Packet 1 seeds min, max and sum; later packets only widen min/max and add to the
                // sums.
                if (_packetCount == 1)
                {
                    _minV = _maxV = voltage; _sumV = voltage;
                    _minC = _maxC = current; _sumC = current;
                    _minP = _maxP = pkt_power; _sumP = pkt_power;
                }
                else
                {
                    if (voltage < _minV) _minV = voltage;
                    if (voltage > _maxV) _maxV = voltage;
                    _sumV += voltage;
                    if (current < _minC) _minC = current;
                    if (current > _maxC) _maxC = current;
                    _sumC += current;
                    if (pkt_power < _minP) _minP = pkt_power;
                    if (pkt_power > _maxP) _maxP = pkt_power;
                    _sumP += pkt_power;
                }

                // Both queues are capped at MaxSamples by dropping the oldest samples first.
                _voltageHistory.Enqueue(voltage);
                _currentHistory.Enqueue(current);

                while (_voltageHistory.Count > MaxSamples) _voltageHistory.Dequeue();
                while (_currentHistory.Count > MaxSamples) _currentHistory.Dequeue();
            }

            // Publish ke modular (di luar lock, hanya saat packet baru)
            {
                // M3005D adalah acuan kalibrasi: tanpa offset koreksi, output sama
                // dengan display PSU. Mode lain tetap memakai offset kalibrasi.
                double offV = _psuMode ? voltage : voltage + _voltageOffsetV;
                double offC = _psuMode ? current : current + _currentOffsetA;
                double offP = offV * offC;
                // Publishing happens outside _lock. RefreshDisplay publishes too, so consumers
                // receive both per-packet values and per-refresh values.
                PublishUsbLiveToModular(offV, offC, offP, shuntMv, protocol, _running);
                // Ajukan mode DPDM ke ESP pada paket awal atau bila belum pernah terkirim.
                if ((_packetCount <= 3) || string.IsNullOrEmpty(_lastDpdmModeSent))
                {
                    // The DPDM mode push is requested for the first three packets, or for as long
                    // as _lastDpdmModeSent is empty, and it runs on the UI thread.
                    try
                    {
                        if (IsHandleCreated)
                            BeginInvoke(new Action(() => TryPushDpdmModeToEsp(false)));
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    // === Update Display ===
    private void RefreshDisplay()
    {
        if (IsDisposed) return;

        double v, c, p, shuntMv;
        int packets;
        DateTime lastTime;
        string? wifiIp;
        int wifiRssi;
        double minV, maxV, sumV, minC, maxC, sumC, minP, maxP, sumP;

        // Shared values are copied into locals so formatting and drawing happen without holding
        // _lock while the receive threads keep writing.
        lock (_lock)
        {
            v = _latestVoltage;
            c = _latestCurrent;
            p = _latestPower;
            shuntMv = _latestShuntMv;
            packets = _packetCount;
            lastTime = _latestTime;
            wifiIp = _wifiIp;
            wifiRssi = _wifiRssi;
            minV = _minV; maxV = _maxV; sumV = _sumV;
            minC = _minC; maxC = _maxC; sumC = _sumC;
            minP = _minP; maxP = _maxP; sumP = _sumP;
        }

        // Terapkan offset kalibrasi hanya di display (data raw tetap di memory)
        // M3005D mode: TIDAK ada offset (display = M3005D readout murni).
        if (!_psuMode)
        {
            // Offsets are applied only to these copies; the stored raw values and sums stay
            // unshifted.
            v += _voltageOffsetV;
            c += _currentOffsetA;
            p = v * c;
            minV += _voltageOffsetV;
            maxV += _voltageOffsetV;
            minC += _currentOffsetA;
            maxC += _currentOffsetA;
            // These are products of the shifted extremes, not values tracked per packet.
            minP = minV * minC;
            maxP = maxV * maxC;
            // Expands Σ(V+a)(C+b) = ΣVC + aΣC + bΣV + n·a·b from the raw sums, so it must run
            // before sumV and sumC are shifted. Example: a=0.1, b=0.01 and two packets of 5 V/1 A
            // give 10 + 0.2 + 0.1 + 0.002 = 10.302, which equals 2 × 5.1 × 1.01.
            sumP += _voltageOffsetV * sumC + _currentOffsetA * sumV + packets * _voltageOffsetV * _currentOffsetA;
            sumV += packets * _voltageOffsetV;
            sumC += packets * _currentOffsetA;
        }

        // Zero or negative voltage shows a dash.
        _lblVoltage.Text = v > 0 ? v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " V" : "—";
        // Below 1 A the value switches to mA (0.25 A shows "250.0 mA"); negative current shows its
        // magnitude with a warning mark.
        if (c > 0)
        {
            _lblCurrent.Text = c >= 1 ? c.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " A" : (c * 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " mA";
        }
        else if (c < 0)
        {
            double absC = Math.Abs(c);
            _lblCurrent.Text = absC >= 1 ? absC.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " A ⚠" : (absC * 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " mA ⚠";
        }
        else
        {
            _lblCurrent.Text = "0.0 mA";
        }
        // Zero or negative power shows "0.0 mW".
        _lblPower.Text = p > 0 ? (p >= 1 ? p.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " W" : (p * 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " mW") : "0.0 mW";
        // Shunt tidak relevan di mode M3005D.
        _lblShunt.Text = _psuMode ? "—" : (shuntMv != 0 ? shuntMv.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " mV" : "0.00 mV");
        _lblPackets.Text = packets.ToString() + " paket";

        string? protocolName;
        // The protocol is read under a second lock, so it can come from a newer packet than the
        // values copied above.
        lock (_lock)
        {
            protocolName = _latestProtocol;
        }

        // Publish ke modular (setiap RefreshDisplay)
        PublishUsbLiveToModular(v, c, p, shuntMv, protocolName ?? "", _running);

        if (!string.IsNullOrEmpty(wifiIp))
        {
            // Example: -65 dBm fails the -60 test but passes -70, so it shows "Cukup".
            string rssiStatus = wifiRssi >= -50 ? "Sangat baik" :
                                wifiRssi >= -60 ? "Baik" :
                                wifiRssi >= -70 ? "Cukup" :
                                wifiRssi >= -80 ? "Lemah" : "Sangat lemah";
            _lblWifi.Text = $"IP: {wifiIp}  RSSI: {wifiRssi} dBm ({rssiStatus})";
            _lblWifi.ForeColor = Color.FromArgb(80, 255, 140);
        }
        else
        {
            // An empty _wifiIp, including the one left by ClearHistory, shows the serial-mode
            // text.
            _lblWifi.Text = "Tidak terhubung WiFi (mode Serial)";
            _lblWifi.ForeColor = Color.FromArgb(160, 170, 190);
        }

        // Tampilkan statistik Min/Max/Avg
        if (packets > 0)
        {
            // Averages divide the offset-adjusted sums by the packet count; the guard above
            // prevents division by zero.
            double avgV = sumV / packets;
            double avgC = sumC / packets;
            double avgP = sumP / packets;
            _lblStatsV.Text = $"Min: {minV:F3}V  Max: {maxV:F3}V  Avg: {avgV:F3}V";
            // mA/mW is used only when both extremes stay below 1 in magnitude.
            _lblStatsC.Text = (Math.Abs(minC) >= 1 || Math.Abs(maxC) >= 1)
                ? $"Min: {minC:F3}A  Max: {maxC:F3}A  Avg: {avgC:F3}A"
                : $"Min: {(minC * 1000):F1}mA  Max: {(maxC * 1000):F1}mA  Avg: {(avgC * 1000):F1}mA";
            _lblStatsP.Text = (Math.Abs(minP) >= 1 || Math.Abs(maxP) >= 1)
                ? $"Min: {minP:F3}W  Max: {maxP:F3}W  Avg: {avgP:F3}W"
                : $"Min: {(minP * 1000):F1}mW  Max: {(maxP * 1000):F1}mW  Avg: {(avgP * 1000):F1}mW";
        }
        else
        {
            _lblStatsV.Text = "Min: —  Max: —  Avg: —";
            _lblStatsC.Text = "Min: —  Max: —  Avg: —";
            _lblStatsP.Text = "Min: —  Max: —  Avg: —";
        }

        // With no packet yet, or after the failure reset, the status label is left unchanged so
        // earlier text stays.
        if (packets > 0 && lastTime != DateTime.MinValue)
        {
            double ago = (DateTime.Now - lastTime).TotalSeconds;
            if (ago < 3)
            {
                _lblStatus.Text = $"Menerima data · terakhir {ago:F1}s lalu";
                _lblStatus.ForeColor = Color.DarkGreen;
            }
            else
            {
                _lblStatus.Text = $"Tidak ada data baru · terakhir {ago:F0}s lalu";
                _lblStatus.ForeColor = Color.DarkOrange;
            }
        }

        UpdateDiagnosis(c, v, packets, lastTime);

        _pnlGraph.Invalidate();

        // Bagikan snapshot jika standalone.
        if (AmsToolContext.IsStandalone) MaybeShareSnapshot();

        // Pengumuman tegangan per perubahan besar.
        UmumkanTegangan(v);
    }

    // Pengumuman tegangan — debounce & toggle.

    /// <summary>True jika panel ini aktif di layar (tab terpilih di parent chain).</summary>
    private bool AktifDiLayar()
    {
        // Looks only at the nearest TabPage ancestor and returns true only when its parent
        // TabControl has that page selected. A TabPage without a TabControl parent gives false.
        for (Control? c = Parent; c != null; c = c.Parent)
        {
            if (c is TabPage tp)
            {
                var host = tp.Parent as TabControl;
                return host != null && host.SelectedTab == tp;
            }
        }
        // Bukan dalam TabPage (mode standalone) — anggap aktif.
        return true;
    }

    /// <summary>
    /// Readings under 0.05 V are skipped without touching the pending state. The first reading
    /// after _voiceAnnouncedV is NaN only sets the baseline.
    /// </summary>
    private void UmumkanTegangan(double v)
    {
        if (v < 0.05) return;   // 0V/nol tidak diumumkan
        if (double.IsNaN(_voiceAnnouncedV))
        {
            // Hitung pertama — jadikan baseline saja, tanpa bicara.
            _voiceAnnouncedV = v;
            // Kalibrasi: bicara SEKALI bila diminta.
            if (_voiceForceOnce)
            {
                _voiceForceOnce = false;
                // _voiceForceOnce is cleared even when sound is off or the panel is hidden, so the
                // one-time request is consumed either way.
                if (_asSet.Suara && AktifDiLayar())
                    IxdaTo.WinForms.AlatUkurTab.SpeakAms(
                        "Tegangan " + v.ToString("0.##",
                            System.Globalization.CultureInfo.GetCultureInfo("id-ID")) + " volt");
            }
            return;
        }
        // A change of 0.30 V or more from the announced value starts a pending value. Example:
        // announced 5.0, a reading of 9.0 becomes pending, and a reading of 9.05 at least 700 ms
        // later announces 9.0, the pending value rather than the latest one.
        if (Math.Abs(v - _voiceAnnouncedV) < 0.30) { _voicePendingV = double.NaN; return; }

        // A reading more than 0.15 V away from the pending value restarts the 700 ms hold with
        // that new reading.
        if (double.IsNaN(_voicePendingV) || Math.Abs(v - _voicePendingV) > 0.15)
        {
            _voicePendingV = v;
            _voicePendingSince = DateTime.Now;
            return;
        }
        if ((DateTime.Now - _voicePendingSince).TotalMilliseconds < 700) return;

        // The baseline moves even when speech is suppressed, so a hidden panel does not build up
        // announcements; the id-ID culture prints a decimal comma, for example "9,05".
        _voiceAnnouncedV = _voicePendingV;
        _voicePendingV = double.NaN;
        if (_asSet.Suara && AktifDiLayar())
            IxdaTo.WinForms.AlatUkurTab.SpeakAms(
                "Tegangan " + _voiceAnnouncedV.ToString("0.##",
                    System.Globalization.CultureInfo.GetCultureInfo("id-ID")) + " volt");
    }

    /// <summary>Cek throttle threshold lalu share.</summary>
    private void MaybeShareSnapshot()
    {
        // TickCount64 is monotonic. The stamp is updated before the snapshot is built, so a failed
        // or empty build still waits 1500 ms before the next try.
        long now = Environment.TickCount64;
        if (now - _lastShareMs < 1500) return;
        _lastShareMs = now;
        try
        {
            if (TryBuildSnapshot(out var snap) && snap != null)
                ShareSnapshotForMs(snap);
        }
        catch { /* ignore */ }
    }

    // === Diagnosis ===
    private void UpdateDiagnosis(double currentA, double voltageV, int packetCount, DateTime latestTime)
    {
        // The forced-5V check runs on every refresh regardless of the toggle; the realtime
        // analysis runs only while diagnosis is checked.
        MaybeAutoForce5vOnFakeHighV(voltageV, currentA);

        if (_toggleDiag.Checked)
            AnalisaPengisianDayaRealtime(voltageV, currentA);
    }

    // === Deteksi PC ===
    private void OpenPcDetection()
    {
        // The dialog is disposed by using. Its result is kept only on OK with a non-null Result,
        // after which RefreshDisplay redraws.
        using var dlg = new PcDetectionForm();
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
        {
            _pcDetectionResult = dlg.Result;
            RefreshDisplay();
        }
    }

    // === Update Diag Controls ===
    private void UpdateDiagControlsEnabled()
    {
        // The two analysis grids are exclusive through _hpMenyala: the powered-on grid is active
        // only when diagnosis is on and the device is on, and the off grid together with PC
        // detection only when diagnosis is on and the device is off.
        bool diagOn = _toggleDiag.Checked;
        bool hpOn = _hpMenyala;
        bool hpOff = !_hpMenyala;

        // Tombol lain di panel kanan tetap aktif saat diagnosis mati;
        // input dan grid analisa baru aktif setelah diagnosis diaktifkan.
        _btnUjiSpekAi.Enabled = diagOn;
        _btnAiAnalisa.Enabled = diagOn;

        bool menyalaActive = diagOn && hpOn;

        string headerMenyalaLabel = DeviceWord + " MENYALA";
        // A custom label replaces the header unless it is NORMAL or TIDAK SHORT, compared
        // case-insensitively, and this check does not look at _hpMenyala.
        if (!string.IsNullOrEmpty(_customKerusakanLabel)
            && !string.Equals(_customKerusakanLabel, "NORMAL", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(_customKerusakanLabel, "TIDAK SHORT", StringComparison.OrdinalIgnoreCase))
        {
            headerMenyalaLabel = _customKerusakanLabel;
        }
        _lblHeaderUjiMenyala.Text = "ANALISA PENGISIAN DAYA - " + headerMenyalaLabel;
        _lblHeaderUjiMenyala.ForeColor = menyalaActive ? Color.FromArgb(80, 200, 140) : Color.FromArgb(80, 80, 80);
        _gridUji.Enabled = menyalaActive;
        _gridUji.BackgroundColor = menyalaActive ? Color.FromArgb(30, 38, 54) : Color.FromArgb(20, 24, 32);

        bool matiTotalActive = diagOn && hpOff;
        string headerMatiLabel = DeviceWord + " MATI TOTAL";
        // The off header is replaced only while the device is off and the label is not NORMAL;
        // TIDAK SHORT is allowed here.
        if (!_hpMenyala && !string.IsNullOrEmpty(_customKerusakanLabel)
            && !string.Equals(_customKerusakanLabel, "NORMAL", StringComparison.OrdinalIgnoreCase))
        {
            headerMatiLabel = _customKerusakanLabel;
        }
        _lblHeaderUjiMati.Text = "ANALISA PENGISIAN DAYA - " + headerMatiLabel;
        _lblHeaderUjiMati.ForeColor = matiTotalActive ? Color.FromArgb(220, 100, 100) : Color.FromArgb(80, 80, 80);
        _gridUjiMati.Enabled = matiTotalActive;
        _gridUjiMati.BackgroundColor = matiTotalActive ? Color.FromArgb(30, 38, 54) : Color.FromArgb(20, 24, 32);

        _lblHeaderDeteksiPc.ForeColor = matiTotalActive ? Color.FromArgb(180, 140, 255) : Color.FromArgb(80, 80, 80);
        _btnDeteksiPc.Enabled = matiTotalActive;
        _gridDeteksiPc.Enabled = matiTotalActive;
        _gridDeteksiPc.BackgroundColor = matiTotalActive ? Color.FromArgb(30, 38, 54) : Color.FromArgb(20, 24, 32);

        // The type, brand and model combos are always enabled; the mode and damage combos follow
        // the diagnosis toggle.
        _cmbJenisDevice.Enabled = true;
        _cmbMerkHp.Enabled = true;
        _cmbTypeHp.Enabled = true;
        _cmbModeHp.Enabled = diagOn;
        _cmbKerusakanHp.Enabled = diagOn;
    }

    // === Helpers ===

    /// <summary>Kata utama sesuai jenis katalog (HP atau LAPTOP).</summary>
    private string DeviceWord => GolonganLaptop(JenisKatalog) ? "LAPTOP" : "HP";

    /// <summary>
    /// Empty when nothing is selected, which DeviceWord then treats as HP.
    /// </summary>
    private string JenisKatalog => _cmbJenisDevice.SelectedItem?.ToString() ?? "";

    /// <summary>
    /// Case-insensitive substring match after trimming; for example " notebook gaming " counts as
    /// laptop.
    /// </summary>
    private static bool GolonganLaptop(string jenis)
    {
        string u = (jenis ?? "").Trim().ToUpperInvariant();
        return u.Contains("LAPTOP") || u.Contains("NOTEBOOK");
    }

    /// <summary>
    /// For a laptop catalog the text must contain LAPTOP or NOTEBOOK. Otherwise blank text, any
    /// text containing SMARTPHONE, or exactly HP matches: "Smartphone" against "HP" is true,
    /// "Tablet" against "HP" is false.
    /// </summary>
    private static bool CocokKatalog(string teksJenis, string katalog)
    {
        string t = (teksJenis ?? "").Trim().ToUpperInvariant();
        if (GolonganLaptop(katalog))
            return t.Contains("LAPTOP") || t.Contains("NOTEBOOK");
        return string.IsNullOrEmpty(t)
            || t.Contains("SMARTPHONE")
            || t.Equals("HP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Combo Jenis: hanya HP dan Laptop (katalog merek/tipe memakai pilihan ini).</summary>
    private void IsiJenisDevice()
    {
        // The previous selection text is kept so the refill can restore it.
        var prev = _cmbJenisDevice.SelectedItem?.ToString();
        _cmbJenisDevice.BeginUpdate();
        try
        {
            _cmbJenisDevice.Items.Clear();
            foreach (var j in LocalMerkTypeCatalog.DaftarJenis())
            {
                // Only entries that match the laptop group or the smartphone group stay; a plain
                // "HP" entry passes through its exact-match rule.
                if (CocokKatalog(j, "LAPTOP") || CocokKatalog(j, "SMARTPHONE"))
                    _cmbJenisDevice.Items.Add(j);
            }

            // Restores the previous entry if it is still present, otherwise selects the first
            // entry, and selects -1 when the list is empty.
            int idx = prev == null ? -1 : _cmbJenisDevice.Items.IndexOf(prev);
            _cmbJenisDevice.SelectedIndex = _cmbJenisDevice.Items.Count == 0
                ? -1
                : (idx >= 0 ? idx : 0);
        }
        finally
        {
            // EndUpdate sits in finally so the combo resumes drawing even if the catalog call
            // throws.
            _cmbJenisDevice.EndUpdate();
        }
    }

    /// <summary>
    /// Blank input gives -1. An exact case-insensitive match wins first, then the first item whose
    /// group matches. Example: "notebook" with items "HP" and "Laptop" has no exact match, and the
    /// second pass returns 1 for "Laptop".
    /// </summary>
    private int IndeksJenisDevice(string jenis)
    {
        string t = (jenis ?? "").Trim();
        if (t.Length == 0) return -1;
        for (int i = 0; i < _cmbJenisDevice.Items.Count; i++)
        {
            if (string.Equals(_cmbJenisDevice.Items[i]?.ToString(), t, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        for (int i = 0; i < _cmbJenisDevice.Items.Count; i++)
        {
            string item = _cmbJenisDevice.Items[i]?.ToString() ?? "";
            if (CocokKatalog(t, item)) return i;
        }
        return -1;
    }

    private bool JenisCocok(string teksJenis)
    {
        // Compares against the current selection; with nothing selected, blank, HP and smartphone
        // text all match.
        return CocokKatalog(teksJenis, JenisKatalog);
    }
}
