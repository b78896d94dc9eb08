/*
 * Prepares the USB analyzer form for AI analysis of a service case. It waits until a usable window
 * of voltage/current packets has been collected. It maps a damage label and the nota's device
 * condition onto the mode and detail controls, and copies nota, merk and type into the combo
 * boxes. It also builds a device spec for the AI by layering session, local-history, catalog and
 * cached sources. Shared state runs through these methods: `_deviceSpec` is replaced by
 * `TerapkanKonteks` and enriched later, `_chargingSpec` holds the last fetched charging spec, and
 * `_pendingMerk`/`_pendingType` wait until matching combo items exist.
 */
using ZALDELIA;
using ZALDELIA.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace ZALDELIA.ProgramServis
{
    public sealed partial class UsbAnalyzerForm : Form
    {
        /// <summary>
        /// Polls every 200 ms and returns true once a sample window has started, at least
        /// AiMinSampleSeconds have passed since it started, the last packet arrived under 3 s ago
        /// and at least one packet was counted. Example: window started 6 s ago, minimum 5 s, last
        /// packet 1 s ago, 40 packets gives true. Between polls it rewrites the status label and
        /// result box with progress. It returns false after 12 s of polling.
        /// </summary>
        private async Task<bool> WaitForAiSampleWindowAsync()
        {
            // The deadline counts from this call, not from the window start, so a window that
            // starts late has less than 12 s to reach the minimum.
            var waitDeadline = DateTime.Now.AddSeconds(12);
            while (true)
            {
                DateTime windowStart;
                DateTime latest;
                int count;
                // The three sample fields are copied together under the lock so that the checks
                // below see one consistent snapshot.
                lock (_lock)
                {
                    windowStart = _aiSampleWindowStart;
                    latest = _latestTime;
                    count = _packetCount;
                }

                if (windowStart != DateTime.MinValue)
                {
                    var elapsed = (DateTime.Now - windowStart).TotalSeconds;
                    // With no packet time yet, idle is forced to 99 s, which fails the idle check
                    // and shows the "waiting for live data" text.
                    var idle = latest == DateTime.MinValue ? 99.0 : (DateTime.Now - latest).TotalSeconds;
                    if (elapsed >= AiMinSampleSeconds && idle < 3 && count > 0)
                    {
                        return true;
                    }

                    // Clamped at zero so that once the minimum has elapsed but idle or count still
                    // fail, the text switches to "Hampir siap..." instead of a negative wait.
                    var waitLeft = Math.Max(0, AiMinSampleSeconds - elapsed);
                    _lblAiStatus.Text = idle >= 3
                        ? "Menunggu data USB hidup..."
                        : $"Pembacaan V/I: {elapsed:F1}s / min {AiMinSampleSeconds:F0}s (maks window {AiMaxSampleSeconds:F0}s)";
                    _txtAiResult.Text = $"⏳ Mengumpulkan pembacaan arus & tegangan...\n\n" +
                        $"Sudah: {elapsed:F1} detik\n" +
                        $"Minimal: {AiMinSampleSeconds:F0} detik\n" +
                        $"Window AI: maks {AiMaxSampleSeconds:F0} detik\n" +
                        (waitLeft > 0 ? $"Sisa tunggu: ~{waitLeft:F1}s" : "Hampir siap...");
                    FitAiResultSection();
                }
                else
                {
                    _lblAiStatus.Text = "Menunggu paket USB Analyzer...";
                    _txtAiResult.Text = "⏳ Belum ada data arus/tegangan.\nPastikan ESP terhubung (START) dan HP tercolok charger.";
                    FitAiResultSection();
                }

                // The deadline is checked after the status update, so on timeout the progress text
                // just written is replaced by the timeout message.
                if (DateTime.Now >= waitDeadline)
                {
                    _txtAiResult.Text = "✗ Timeout: belum terkumpul minimal 5 detik pembacaan V/I.\nPastikan START aktif dan data ESP masuk, lalu coba lagi.";
                    _lblAiStatus.Text = "Timeout pembacaan";
                    // The red colour is set only here and is not reset by this method on a later
                    // successful wait.
                    _lblAiStatus.ForeColor = Color.FromArgb(220, 100, 100);
                    FitAiResultSection();
                    return false;
                }

                // Awaiting rather than blocking keeps the form responsive while the sample fields
                // are filled elsewhere.
                await Task.Delay(200);
            }
        }
        /// <summary>
        /// Shows the settings dialog modally; the using declaration disposes it when the dialog
        /// closes.
        /// </summary>
        private void OpenAiSettings()
        {
            using var dlg = new UsbAiSettingsForm();
            dlg.ShowDialog(this);
        }

        /// <summary>Buka hasil analisa AI dari tombol OPEN hasil AI.</summary>
        private void OpenAiResultViewer()
        {
            // A null or whitespace-only result box ends the method, and so do the initial prompt
            // text and the hourglass progress text, so only real analysis output is opened.
            var text = _txtAiResult.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(text)) return;
            if (text.StartsWith("Klik \"ANALISA AI", StringComparison.Ordinal) ||
                text.StartsWith("⏳", StringComparison.Ordinal))
                return;
            var plain = UsbAiAnalyzer.FormatAnalisisPlainText(text);
            var title = "Hasil analisa AI — USB Analyzer";
            UsbAiResultViewForm.ShowResult(this, title, plain);
        }

        /// <summary>Set kerusakan dari Service HP (auto-sync toggle ON/OFF).</summary>
        public void SetKerusakan(string? kerusakan)
        {
            // Null becomes an empty string. The first combo item that matches case-insensitively
            // is selected; if none matches, the combo selection is left unchanged.
            _selectedKerusakan = (kerusakan ?? "").Trim();

            for (var i = 0; i < _cmbKerusakan.Items.Count; i++)
            {
                if (string.Equals(_cmbKerusakan.Items[i]?.ToString(),
                        _selectedKerusakan, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbKerusakan.SelectedIndex = i;
                    break;
                }
            }

            // An empty label stops here, after the combo scan, so mode and detail are not touched.
            if (string.IsNullOrEmpty(_selectedKerusakan))
                return;

            // The nota's effective device condition decides first. The label text is only used on
            // its own when the condition is neither "MATI TOTAL" nor "MENYALA".
            var normalized = KerusakanHardcode.NormalizeKerusakanLabel(_selectedKerusakan);
            var kondisi = AmsNota.KondisiEfektif(AmsNota.EffectiveDevice());
            bool actualOn;
            string efektif;

            if (kondisi == "MATI TOTAL")
            {
                actualOn = false;
                // With the device dead, any label containing "SHORT" becomes "SHORT SETELAH
                // CHARGER"; everything else becomes "TIDAK SHORT".
                efektif = normalized.Contains("SHORT", StringComparison.OrdinalIgnoreCase)
                    ? "SHORT SETELAH CHARGER"
                    : "TIDAK SHORT";
            }
            else if (kondisi == "MENYALA")
            {
                actualOn = true;
                // Order matters here: the first contained phrase wins. A label with none of these
                // phrases, including "HANG LOGO", maps to "NORMAL" while the device is on.
                if (normalized.Contains("NO CHARGING", StringComparison.OrdinalIgnoreCase))
                    efektif = "NO CHARGING";
                else if (normalized.Contains("FAKE CHARGING", StringComparison.OrdinalIgnoreCase))
                    efektif = "FAKE CHARGING";
                else if (normalized.Contains("FAST CHARGING", StringComparison.OrdinalIgnoreCase))
                    efektif = "FAST CHARGING TIDAK BERFUNGSI";
                else if (normalized.Contains("RESTART", StringComparison.OrdinalIgnoreCase))
                    efektif = "RESTART";
                else
                    efektif = "NORMAL";
            }
            else if (KerusakanHardcode.HasMatiTotalText(_selectedKerusakan) ||
                normalized.Contains("MATI TOTAL", StringComparison.OrdinalIgnoreCase))
            {
                // In this fallback path "MATI TOTAL" is tested before "SHORT", so a label such as
                // "MATI TOTAL SHORT" gives "TIDAK SHORT". The condition-based path above gives
                // "SHORT SETELAH CHARGER" for the same label.
                actualOn = false;
                efektif = "TIDAK SHORT";
            }
            else if (normalized.Contains("NO CHARGING", StringComparison.OrdinalIgnoreCase))
            {
                actualOn = true;
                efektif = "NO CHARGING";
            }
            else if (normalized.Contains("FAKE CHARGING", StringComparison.OrdinalIgnoreCase))
            {
                actualOn = true;
                efektif = "FAKE CHARGING";
            }
            else if (normalized.Contains("FAST CHARGING", StringComparison.OrdinalIgnoreCase))
            {
                actualOn = true;
                efektif = "FAST CHARGING TIDAK BERFUNGSI";
            }
            else if (normalized.Contains("HANG LOGO", StringComparison.OrdinalIgnoreCase))
            {
                actualOn = true;
                efektif = "HANG LOGO";
            }
            else if (KerusakanHardcode.IsRestartPart(_selectedKerusakan) ||
                normalized.Contains("RESTART", StringComparison.OrdinalIgnoreCase))
            {
                actualOn = true;
                efektif = "RESTART";
            }
            else if (normalized.Contains("SHORT", StringComparison.OrdinalIgnoreCase))
            {
                // "SHORT" is tested last before the default, so a label containing both "RESTART"
                // and "SHORT" maps to "RESTART" with the device on.
                actualOn = false;
                efektif = "SHORT SETELAH CHARGER";
            }
            else
            {
                actualOn = true;
                efektif = "NORMAL";
            }

            // Applies the chosen on/off state and detail before the custom-label step, which
            // depends on the result being "NORMAL".
            SetModeAndDetail(actualOn, efektif);

            // A label that fell through to "NORMAL" but is not itself "NORMAL" or "HP MENYALA" is
            // kept as a custom label. Example: "lcd bergaris" becomes "LCD BERGARIS", and the
            // diagnosis controls are refreshed.
            if (string.Equals(efektif, "NORMAL", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "HP MENYALA", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "NORMAL", StringComparison.OrdinalIgnoreCase))
            {
                _customKerusakanLabel = normalized.ToUpperInvariant();
                UpdateDiagControlsEnabled();
            }
            // The caption labels are reset after SetModeAndDetail so they always read "KONDISI
            // DEVICE:" and "KERUSAKAN:" when this method ends.
            _lblModeHp.Text = "KONDISI DEVICE:";
            _lblDetailKondisi.Text = "KERUSAKAN:";
        }

        public void SetCaseContext(string? nota, string? merk, string? type, bool autoToggleOn = false,
            UsbAiAnalyzer.DeviceSpecContext? deviceSpec = null)
        {
            // The context is applied through TanpaDorongBalik. autoToggleOn defaults to false, so
            // callers that omit it never switch diagnosis on.
            TanpaDorongBalik(() => TerapkanKonteks(nota, merk, type, autoToggleOn, deviceSpec));   // konteks tab lain diikuti
        }

        private void TerapkanKonteks(string? nota, string? merk, string? type, bool autoToggleOn,
            UsbAiAnalyzer.DeviceSpecContext? deviceSpec)
        {
            // Null inputs become empty strings, and the stored values are trimmed before use in
            // labels and combo matching.
            _serviceNota = (nota ?? "").Trim();
            _pendingMerk = (merk ?? "").Trim();
            _pendingType = (type ?? "").Trim();
            _autoToggleOn = autoToggleOn;
            // The previous device spec is discarded on every call; a null argument starts from an
            // empty spec rather than keeping old data.
            _deviceSpec = deviceSpec ?? new UsbAiAnalyzer.DeviceSpecContext();
            // Merk and type from the arguments only fill the spec when it has none, so a
            // caller-supplied spec keeps its own values.
            if (string.IsNullOrWhiteSpace(_deviceSpec.Merk) && !string.IsNullOrWhiteSpace(_pendingMerk))
                _deviceSpec.Merk = _pendingMerk;
            if (string.IsNullOrWhiteSpace(_deviceSpec.Type) && !string.IsNullOrWhiteSpace(_pendingType))
                _deviceSpec.Type = _pendingType;
            // Runs after merk/type are set on the spec, so the local record for this nota is
            // merged into the spec just built.
            TryMergeSpecsFromLocalDb();
            _lblServiceNota.Text = string.IsNullOrEmpty(_serviceNota) ? "" : $"NOTA: {_serviceNota}";
            _lblNotaCase.Text = string.IsNullOrEmpty(_serviceNota) ? "-" : _serviceNota;

            // With no nota the title shows the generic name; otherwise it includes the nota, and
            // both pass through StoreDisplayName.WithStore.
            this.Text = string.IsNullOrEmpty(_serviceNota)
                ? StoreDisplayName.WithStore("USB ANALYZER BY NORTHWIND LAB")
                : StoreDisplayName.WithStore($"USB Analyzer - {_serviceNota}");

            // Sync Jenis Device + Kondisi HP dari nota.
            var eff = AmsNota.EffectiveDevice();
            // A negative index means the nota's device kind matched no combo entry, and the
            // current selection stays.
            var jenisIdx = IndeksJenisDevice(eff.Jenis);
            if (jenisIdx >= 0 && _cmbJenisDevice.SelectedIndex != jenisIdx)
            {
                // The flag is raised only around the SelectedIndex assignment. The finally block
                // clears it even if a change handler throws, so later user changes are not
                // suppressed.
                _suppressKondisiEvents = true;
                try
                {
                    _cmbJenisDevice.SelectedIndex = jenisIdx;
                }
                finally
                {
                    _suppressKondisiEvents = false;
                }
                // Labels are updated and the merk list reloaded only when the device kind actually
                // changed; the reload is started without awaiting it.
                UpdateDeviceLabels();
                LoadMerkDropdownAsync();
            }

            // Runs whether or not the device kind changed.
            SinkronSumberDariJenis();

            var cond = AmsNota.KondisiEfektif(eff);
            if (cond.Length > 0)
            {
                // "MATI TOTAL" selects mode index 1 and any other non-empty condition selects
                // index 0. An empty condition leaves the mode combo alone.
                var targetIdx = cond == "MATI TOTAL" ? 1 : 0;
                if (_cmbModeHp.SelectedIndex != targetIdx)
                    _cmbModeHp.SelectedIndex = targetIdx;
            }

            // If the merk or type list does not yet hold the pending value, for example while the
            // reload started above is still running, the pending value is kept for a later
            // attempt.
            TryApplyPendingMerkType();
            // This only switches diagnosis on; a false autoToggleOn never turns an already active
            // diagnosis off.
            if (_autoToggleOn && !_toggleDiag.Checked)
            {
                _toggleDiag.Checked = true;
                _lblToggleState.Text = "DIAGNOSA AKTIF";
                _lblToggleState.ForeColor = Color.FromArgb(80, 255, 140);
                UpdateDiagControlsEnabled();
                RefreshDisplay();
            }
        }

        /// <summary>Gabung spek dari riwayat lokal berdasarkan nota.</summary>
        private void TryMergeSpecsFromLocalDb()
        {
            // Without a nota there is nothing to look up. Any lookup or merge exception is
            // swallowed, leaving the spec as it was.
            if (string.IsNullOrWhiteSpace(_serviceNota)) return;
            try
            {
                var local = LocalServisDb.FindForCase(null, _serviceNota);
                if (local == null) return;
                _deviceSpec.MergePreferExisting(
                    UsbAiAnalyzer.DeviceSpecContext.FromLocalRecord(local));
            }
            catch
            {
            }
        }

        /// <summary>Prefetch spek + SoC dari merk/type agar AI dapat acuan.</summary>
        private async Task EnsureChargingSpecForSelectionAsync(string merk, string type)
        {
            // Null inputs are treated as empty. Blank values, the combo placeholders and "Lainnya"
            // skip the fetch, because there is no concrete model to look up.
            merk = (merk ?? "").Trim();
            type = (type ?? "").Trim();
            if (string.IsNullOrWhiteSpace(merk) || string.IsNullOrWhiteSpace(type) ||
                string.Equals(merk, "(pilih merk...)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "(pilih type...)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(merk, "Lainnya", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "Lainnya", StringComparison.OrdinalIgnoreCase))
                return;

            // Counts as already fetched only when the cached result was found for the same merk
            // and type (case-insensitive) and holds a SoC or charging tech. A found result with
            // neither is fetched again.
            if (_chargingSpec != null && _chargingSpec.Found &&
                string.Equals(_chargingSpec.Merk, merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_chargingSpec.Type, type, StringComparison.OrdinalIgnoreCase) &&
                (!string.IsNullOrWhiteSpace(_chargingSpec.SocType) ||
                 !string.IsNullOrWhiteSpace(_chargingSpec.ChargingTech)))
                return;

            try
            {
                // The status text is set before the fetch and is not cleared by this method
                // afterwards.
                _lblAiStatus.Text = $"Mengambil spek+SoC AI untuk {merk} {type}...";
                var spec = await ChargingSpecFetcher.FetchAsync(merk, type);
                // A not-found result leaves the earlier _chargingSpec in place. Fetch exceptions
                // are swallowed below.
                if (spec.Found)
                {
                    _chargingSpec = spec;
                    // The fetched charging tech overwrites the spec's value, while the fetched SoC
                    // only fills an empty SoC.
                    if (!string.IsNullOrWhiteSpace(spec.ChargingTech))
                        _deviceSpec.ChargingTech = spec.ChargingTech.Trim();
                    if (!string.IsNullOrWhiteSpace(spec.SocType) &&
                        string.IsNullOrWhiteSpace(_deviceSpec.SocType))
                        _deviceSpec.SocType = spec.SocType.Trim();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acuan AI dari merk+type: API AI → riwayat lokal → katalog hardcode → cache GSM Arena.
        /// </summary>
        private UsbAiAnalyzer.DeviceSpecContext ResolveDeviceSpecForAi(string merk, string type)
        {
            // Builds a fresh spec: the caller's merk and type plus a copy of the session spec's
            // fields. It then fills gaps from the fetched charging spec, recent local records, the
            // spec catalog and the cached snapshot, in that order. The session spec itself is not
            // modified here apart from the local-DB merge.
            TryMergeSpecsFromLocalDb();
            var spec = new UsbAiAnalyzer.DeviceSpecContext
            {
                Merk = (merk ?? "").Trim(),
                Type = (type ?? "").Trim(),
                Jenis = _deviceSpec.Jenis,
                SocType = _deviceSpec.SocType,
                ChipsetDetail = _deviceSpec.ChipsetDetail,
                UsbType = _deviceSpec.UsbType,
                StorageType = _deviceSpec.StorageType,
                StorageBga = _deviceSpec.StorageBga,
                DisplayPanel = _deviceSpec.DisplayPanel,
                DisplayShape = _deviceSpec.DisplayShape,
                RamRom = _deviceSpec.RamRom,
                ChargingTech = _deviceSpec.ChargingTech,
                HasChargingSpec = _deviceSpec.HasChargingSpec,
                ChargingSummary = _deviceSpec.ChargingSummary,
                BatteryMah = _deviceSpec.BatteryMah,
                StandardWatt = _deviceSpec.StandardWatt,
                FastWatt = _deviceSpec.FastWatt,
                Source = !string.IsNullOrWhiteSpace(_serviceNota)
                    ? (_deviceSpec.Source ?? "USB Analyzer + nota")
                    : "USB Analyzer (merk+type)",
            };

            // Blank arguments fall back to the merk and type held by the session spec.
            if (string.IsNullOrWhiteSpace(spec.Merk)) spec.Merk = _deviceSpec.Merk;
            if (string.IsNullOrWhiteSpace(spec.Type)) spec.Type = _deviceSpec.Type;

            // Merging the fetched charging spec before the other sources can give the spec a SoC
            // early, which lets the local-history scan below be skipped.
            if (_chargingSpec != null && _chargingSpec.Found &&
                string.Equals(_chargingSpec.Merk, spec.Merk, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_chargingSpec.Type, spec.Type, StringComparison.OrdinalIgnoreCase))
            {
                MergeChargingIntoSpec(spec, _chargingSpec);
            }

            var merkTrim = spec.Merk;
            var typeTrim = spec.Type;
            // Without a concrete merk and type, only session data and the fetched charging spec
            // are returned.
            if (string.IsNullOrWhiteSpace(merkTrim) || string.IsNullOrWhiteSpace(typeTrim) ||
                string.Equals(merkTrim, "(pilih merk...)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(typeTrim, "(pilih type...)", StringComparison.OrdinalIgnoreCase))
                return spec;

            try
            {
                // The history scan runs only when the SoC or all device spec is missing. It looks
                // at up to 80 recent records and stops at the first one that supplies a SoC.
                if (!spec.HasSoc || !spec.HasAnyDeviceSpec)
                {
                    foreach (var row in LocalServisDb.ListRecent(80))
                    {
                        if (!MarketPriceEstimates.MerkTypeLooseEquals(
                                row.Merk, row.Type, merkTrim, typeTrim))
                            continue;
                        var fromLocal = UsbAiAnalyzer.DeviceSpecContext.FromLocalRecord(row);
                        spec.MergePreferExisting(fromLocal);
                        if (spec.HasSoc) break;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var catalog = LocalDeviceSpecCatalog.Find(merkTrim, typeTrim);
                if (catalog != null && catalog.HasAny)
                {
                    spec.MergePreferExisting(new UsbAiAnalyzer.DeviceSpecContext
                    {
                        SocType = catalog.SocType,
                        StorageType = catalog.StorageType,
                        StorageBga = catalog.StorageBga,
                        UsbType = catalog.UsbType,
                        DisplayPanel = catalog.DisplayPanel,
                        DisplayShape = catalog.DisplayShape,
                        Source = "katalog spek",
                    });
                }
            }
            catch
            {
            }

            try
            {
                var cached = GsmArenaMemoryVariants.GetCachedSnapshot(merkTrim, typeTrim);
                if (cached != null && cached.HasAnyUseful)
                {
                    // The chipset falls back to the board chipset; if both are blank it is an
                    // empty string and supplies nothing.
                    var chipset = FirstNonEmptyLocal(cached.Chipset, cached.BoardChipset);
                    var ramRom = "";
                    if (cached.Pairs != null && cached.Pairs.Count > 0)
                    {
                        // Only the first memory pair is used. Example: Ram "8GB" and Rom "256GB"
                        // give "8GB / 256GB"; if only one of them is non-blank, that value alone
                        // is used.
                        var p = cached.Pairs[0];
                        ramRom = string.Join(" / ", new[] { p.Ram, p.Rom }
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Select(x => x.Trim()));
                    }
                    spec.MergePreferExisting(new UsbAiAnalyzer.DeviceSpecContext
                    {
                        SocType = chipset,
                        ChipsetDetail = chipset,
                        StorageType = cached.StorageType ?? "",
                        UsbType = cached.UsbType ?? "",
                        DisplayPanel = cached.DisplayPanel ?? "",
                        DisplayShape = cached.DisplayShape ?? "",
                        RamRom = ramRom,
                        Source = "GSM Arena cache",
                    });
                }
            }
            catch
            {
            }

            // A second merge with the same spec can still change it. If the description stored by
            // the first merge does not mention the SoC, the else branch in MergeChargingIntoSpec
            // now appends " · SoC: " and the SoC to the summary.
            if (_chargingSpec != null && _chargingSpec.Found &&
                string.Equals(_chargingSpec.Merk, merkTrim, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_chargingSpec.Type, typeTrim, StringComparison.OrdinalIgnoreCase))
                MergeChargingIntoSpec(spec, _chargingSpec);

            // A source label is guaranteed even if every merge left it blank.
            if (string.IsNullOrWhiteSpace(spec.Source))
                spec.Source = "USB Analyzer (merk+type)";
            return spec;
        }

        /// <summary>
        /// Copies fetched charging data into a spec, filling only empty fields apart from the
        /// summary and source text. The SoC goes to SocType when that is empty. If SocType differs
        /// (example: "X100" vs "Y200") and ChipsetDetail is empty, it goes to ChipsetDetail
        /// instead.
        /// </summary>
        private static void MergeChargingIntoSpec(UsbAiAnalyzer.DeviceSpecContext spec, ChargingSpec charging)
        {
            if (!string.IsNullOrWhiteSpace(charging.ChargingTech) &&
                string.IsNullOrWhiteSpace(spec.ChargingTech))
                spec.ChargingTech = charging.ChargingTech.Trim();

            if (!string.IsNullOrWhiteSpace(charging.SocType))
            {
                if (string.IsNullOrWhiteSpace(spec.SocType))
                    spec.SocType = charging.SocType.Trim();
                else if (string.IsNullOrWhiteSpace(spec.ChipsetDetail) &&
                    !spec.SocType.Contains(charging.SocType, StringComparison.OrdinalIgnoreCase))
                    spec.ChipsetDetail = charging.SocType.Trim();
            }

            // Battery capacity and watt values are copied only when the spec had no charging data
            // yet, so existing figures are never replaced.
            if (!spec.HasChargingSpec)
            {
                spec.HasChargingSpec = true;
                spec.BatteryMah = charging.BatteryCapacityMah;
                spec.StandardWatt = charging.StandardWatt;
                spec.FastWatt = charging.FastChargeWatt;
                spec.ChargingSummary = charging.Description ?? "";
                // An empty, catalog or snapshot-cache source is replaced outright. Any other
                // source gets the suffix appended unless it already mentions "spek charging" or
                // "USB Analyzer". Example: "USB Analyzer + nota" stays unchanged.
                if (string.IsNullOrWhiteSpace(spec.Source) || spec.Source == "katalog spek"
                    || spec.Source == "GSM Arena cache")
                    spec.Source = "USB Analyzer (merk+type) + spek charging sesi";
                else if (!spec.Source.Contains("spek charging", StringComparison.OrdinalIgnoreCase)
                    && !spec.Source.Contains("USB Analyzer", StringComparison.OrdinalIgnoreCase))
                    spec.Source += " + spek charging sesi";
            }
            else if (!string.IsNullOrWhiteSpace(charging.SocType))
            {
                // The summary gets the SoC appended only when it does not already contain it. An
                // empty summary is replaced by the description, which may itself be null.
                if (!(spec.ChargingSummary ?? "").Contains(charging.SocType, StringComparison.OrdinalIgnoreCase))
                    spec.ChargingSummary = string.IsNullOrWhiteSpace(spec.ChargingSummary)
                        ? charging.Description
                        : spec.ChargingSummary + " · SoC: " + charging.SocType;
            }
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string when all are blank or no
        /// values are given.
        /// </summary>
        private static string FirstNonEmptyLocal(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return "";
        }

        private void TryApplyPendingMerkType()
        {
            // A pending value is cleared once it has been applied, so later calls do not reselect
            // it over the user's choice.
            if (!string.IsNullOrEmpty(_pendingMerk) && _cmbMerkHp.FindStringExact(_pendingMerk) >= 0)
            {
                _cmbMerkHp.SelectedIndex = _cmbMerkHp.FindStringExact(_pendingMerk); // huruf besar/kecil nota boleh beda
                _pendingMerk = "";
            }
            if (!string.IsNullOrEmpty(_pendingType) && _cmbTypeHp.FindStringExact(_pendingType) >= 0)
            {
                _cmbTypeHp.SelectedIndex = _cmbTypeHp.FindStringExact(_pendingType);
                _pendingType = "";
            }
        }

        /// <summary>
        /// Maps a detected device type to a short display label; any value without a case here
        /// shows a dash.
        /// </summary>
        private static string GetDeviceTypeShort(PcDetectionForm.DeviceType type)
        {
            return type switch
            {
                PcDetectionForm.DeviceType.Qualcomm9008 => "Qualcomm 9008 (EDL)",
                PcDetectionForm.DeviceType.Qualcomm900E => "Qualcomm 900E (Diag)",
                PcDetectionForm.DeviceType.MtkPreLoader => "MTK PreLoader",
                PcDetectionForm.DeviceType.MtkDownloadAgent => "MTK Download Agent",
                PcDetectionForm.DeviceType.SamsungOdin => "Samsung Odin",
                PcDetectionForm.DeviceType.AndroidAdb => "Android ADB",
                PcDetectionForm.DeviceType.GenericSerial => "Serial/UART",
                PcDetectionForm.DeviceType.Unknown => "Tidak dikenal",
                _ => "—"
            };
        }
    }
}
