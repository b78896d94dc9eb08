/*
 * Turns one USB current reading, given in amperes, into a diagnostic Result for a repair
 * technician. The Result holds a category label, a title, an explanation, an ordered list of next
 * steps, a color name and a stuck flag. Each analysis method converts the reading to milliamps and
 * walks a ladder of thresholds from low to high, returning at the first band that matches, so a
 * reading produces exactly one result. AnalyzeHpMati reuses Analyze with the smartphone step
 * lists. AnalyzeHpMatiProfile adds a trend classification of recent samples from
 * AnalyzeCurrentProfile, and a local Annotate step applies a technician's short or no-short
 * assumption to it. AnalyzeHpMenyala ranks first by power and can compare against an optional
 * charging spec, AnalyzeForKerusakan only answers when a complaint keyword matches, and GetColor
 * turns the color name into a drawing color; no state is kept between calls.
 */
namespace ZALDELIA.ProgramServis;

/// <summary>
/// Diagnosa cerdas berdasarkan nilai arus USB yang terbaca.
///
/// Pola arus → kategori diagnosa otomatis:
///
///   &lt;5 mA        → tidak ada arus (kabel, port, VBUS, fuse)
///   5-50 mA     → arus sangat rendah, perangkat belum boot
///   50-100 mA   → tegangan kerja CPU aktif, CPU belum bekerja
///   100-200 mA  → CPU mulai bekerja (boot in progress)
///   200-500 mA  → normal, perangkat aktif
///   500-1000 mA → arus tinggi (charging / aktivitas tinggi)
///   1000-6400 mA→ arus tinggi, masih dalam batas ukur sensor INA219
///   >6400 mA    → di atas batas ukur sensor / short serius
///
/// Juga ada diagnosa berdasarkan profil arus (lihat AnalyzeHpMatiProfile):
/// - Arus stabil → beban konstan
/// - Arus berpulsir (naik-turun berulang) → boot loop
/// - Arus menurun → CPU shutdown saat boot / protection trip
/// - Arus menaik → baterai mulai terisi
/// </summary>
public static class UsbCurrentDiagnosis
{
    /// <summary>
    /// Mutable output of every analysis method. Branches create it with an object initializer and
    /// then keep appending to NextSteps or rewriting fields before returning it, which is why every
    /// setter and the list are writable. Color holds one of the names that GetColor recognises.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Upper-case band label; AnalyzeHpMatiProfile may later prefix it with a bracketed mode
        /// tag, and some branches replace it outright when a mode or current threshold applies.
        /// </summary>
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Multi-line text joined with newline characters; profile-based results include the trend
        /// text from AnalyzeCurrentProfile, and Annotate may prepend an assumption sentence.
        /// </summary>
        public string Description { get; set; } = "";
        /// <summary>
        /// Ordered step lines shown to the technician; code both appends and inserts at index 0, so
        /// the front of the list carries the spec comparison or the mode-specific line.
        /// </summary>
        public List<string> NextSteps { get; set; } = new();
        /// <summary>
        /// The default "gray" matches no arm in GetColor and so maps to its neutral fallback; every
        /// branch in this class overwrites it with its own name.
        /// </summary>
        public string Color { get; set; } = "gray";
        /// <summary>
        /// Copied from the five-second stable test in every result, whichever band is chosen.
        /// </summary>
        public bool IsStuck { get; set; }
    }

    /// <summary>
    /// Classifies a reading into eight ascending current bands and returns the first that matches,
    /// so the order of the if blocks is what makes each upper bound exclusive: exactly 50 mA lands
    /// in the 50–100 band, not in 5–50. isStuck changes title, description and color only in the
    /// 50–200 range, changes only the description at 200–500, and elsewhere is merely copied into
    /// IsStuck.
    /// </summary>
    public static Result Analyze(double currentA, double voltageV, double stableSeconds, bool isSmartphone)
    {
        // Amperes to milliamps; every threshold below is in mA. Example: 0.065 A becomes 65 mA,
        // fails the below-5 and below-50 tests and stops at the below-100 test.
        double mA = currentA * 1000;
        // A reading held for exactly 5 seconds already counts as stuck; 4.9 seconds does not.
        bool isStuck = stableSeconds >= 5;

        // ── MATI TOTAL — Tidak ada daya masuk ──
        if (mA < 5)
        {
            // Negative readings land here as well, since they are below 5 mA; the title always
            // says 0 mA whatever the value, so 3.2 mA is also shown as 0 mA.
            return new Result
            {
                Category = "MATI / TIDAK TERHUBUNG",
                Title = "Tidak ada arus terbaca (0 mA)",
                Description = "Perangkat tidak menarik arus sama sekali.\n"
                    + "Kemungkinan: kabel USB putus, port USB rusak, atau perangkat MATI TOTAL.",
                NextSteps = new List<string>
                {
                    "Cek kabel USB — ganti dengan kabel yang diketahui baik",
                    "Cek port USB perangkat — bersihkan jika kotor/berkarat",
                    "Cek jalur VBUS di board — apakah ada tegangan 5V sampai ke IC power?",
                    "Jika VBUS ada tapi arus 0 → IC power / PMIC tidak aktif",
                    "Cek fuse/proteksi jalur power — mungkin putus",
                },
                Color = "red",
                IsStuck = isStuck
            };
        }

        // ── 5-50 mA — PMIC Idle ──
        if (mA < 50)
        {
            // F0 rounds to whole milliamps, so 49.6 mA is displayed as 50 mA even though it took
            // this below-50 branch.
            return new Result
            {
                Category = "ARUS SANGAT RENDAH",
                Title = $"Arus sangat rendah: {mA:F0} mA",
                Description = "Perangkat menarik arus minimum.\n"
                    + "Tegangan power rail mungkin aktif tapi perangkat belum boot.",
                NextSteps = new List<string>
                {
                    "Cek apakah tegangan 5V stabil di port USB perangkat",
                    "Kemungkinan IC power aktif tapi CPU belum mendapat tegangan kerja",
                    "Cek jalur power dari port USB → PMIC → CPU",
                    "Cek apakah ada proteksi over-voltage yang membatasi arus",
                    "Jika smartphone: cek kondisi battery — mungkin battery drop"
                },
                Color = "orange",
                IsStuck = isStuck
            };
        }

        // ── 50-100 mA — CPU Power Aktif Tapi Belum Boot ──
        if (mA < 100)
        {
            // Built with an empty step list because the steps depend on isSmartphone and are added
            // below; a stuck reading turns the color from blue to orange and switches to the stuck
            // wording.
            var result = new Result
            {
                Category = "CPU POWER AKTIF — CPU BELUM BEKERJA",
                Title = isStuck ? $"Arus STUCK di {mA:F0} mA — CPU belum bekerja" : $"Arus rendah: {mA:F0} mA — CPU power aktif",
                Description = isStuck
                    ? "Tegangan kerja CPU sudah aktif, tapi CPU belum mengeksekusi kode.\n"
                      + "Arus stabil di 50-100 mA menunjukkan CPU mendapat power tapi tidak boot."
                    : "Arus 50-100 mA = tegangan kerja CPU sudah aktif.\n"
                      + "CPU belum bekerja — menunggu sinyal boot.",
                NextSteps = new List<string>(),
                Color = isStuck ? "orange" : "blue",
                IsStuck = isStuck
            };

            // The smartphone list is a two-way decision tree keyed on whether a PC detects the
            // device; the leading spaces, bullets and arrows inside each string carry the nesting,
            // so keep them consistent when editing.
            if (isSmartphone)
            {
                result.NextSteps.Add("📱 Coba deteksi perangkat ke PC (USB)");
                result.NextSteps.Add("   → Jika PC terbaca (device manager/QFIL/SP Flash Tool):");
                result.NextSteps.Add("      • PBL (Pre-Boot Loader) sudah bisa dibaca");
                result.NextSteps.Add("      • Tapi CPU belum bisa bekerja penuh");
                result.NextSteps.Add("      → CEK koneksi BGA antara CPU dan board");
                result.NextSteps.Add("      → Cek solder ball CPU — mungkin ada cold/crack joint");
                result.NextSteps.Add("      → Reball CPU jika perlu");
                result.NextSteps.Add("   → Jika PC TIDAK terbaca:");
                result.NextSteps.Add("      • CPU belum inisialisasi USB");
                result.NextSteps.Add("      → Cek tegangan VDD_CPU, VDD_CORE (multimeter)");
                result.NextSteps.Add("      → Cek crystal oscillator CPU — apakah berdetak?");
                result.NextSteps.Add("      → Cek PMIC output — semua rail power sudah on?");
            }
            else
            {
                // Devices that are not smartphones get a short three-step list without the
                // PC-detection tree.
                result.NextSteps.Add("Coba deteksi perangkat ke PC");
                result.NextSteps.Add("Cek tegangan kerja CPU dengan multimeter");
                result.NextSteps.Add("Cek koneksi BGA CPU ke board");
            }

            return result;
        }

        // ── 100-200 mA — CPU Mulai Bekerja (Boot in Progress) ──
        if (mA < 200)
        {
            // Same pattern as the 50–100 band: the stuck flag swaps the wording and turns the
            // green color into orange.
            var result = new Result
            {
                Category = "CPU MULAI BEKERJA — BOOT IN PROGRESS",
                Title = isStuck ? $"Arus STUCK di {mA:F0} mA — boot terhenti" : $"Arus {mA:F0} mA — CPU mulai bekerja",
                Description = isStuck
                    ? "CPU mulai boot tapi terhenti di tengah jalan.\n"
                      + "Arus stabil 100-200 mA = CPU mengeksekusi tapi tidak lanjut ke OS."
                    : "Arus 100-200 mA = CPU sedang boot.\n"
                      + "PBL/Bootloader sedang mengeksekusi kode.",
                NextSteps = new List<string>(),
                Color = isStuck ? "orange" : "green",
                IsStuck = isStuck
            };

            // The phone list branches on which download-mode port the PC reports, pairs each mode
            // with its matching flashing step, and ends with the case where nothing is detected at
            // all.
            if (isSmartphone)
            {
                result.NextSteps.Add("📱 Coba deteksi perangkat ke PC (USB)");
                result.NextSteps.Add("   → Jika terbaca sebagai Qualcomm HS-USB QDLoader 9008:");
                result.NextSteps.Add("      • CPU masuk mode EDL (Emergency Download)");
                result.NextSteps.Add("      • Boot gagal — flash firmware via QFIL");
                result.NextSteps.Add("   → Jika terbaca sebagai MediaTek PreLoader/MTK USB Port:");
                result.NextSteps.Add("      • CPU masuk mode PreLoader");
                result.NextSteps.Add("      • Flash firmware via SP Flash Tool / MTK Flash Tool");
                result.NextSteps.Add("   → Jika terbaca sebagai Samsung USB Modem:");
                result.NextSteps.Add("      • Masuk mode download Odin");
                result.NextSteps.Add("      • Flash firmware via Odin");
                result.NextSteps.Add("   → Jika TIDAK terbaca di PC:");
                result.NextSteps.Add("      • Boot terhenti sebelum USB inisialisasi");
                result.NextSteps.Add("      → Cek eMMC/UFS storage — mungkin rusak/blank");
                result.NextSteps.Add("      → Cek firmware/Bootloader — mungkin corrupt");
                result.NextSteps.Add("      → Cek jalur data USB (D+/D-) dari port ke CPU");
            }
            else
            {
                // The non-phone list points at storage and firmware instead of download modes.
                result.NextSteps.Add("Coba deteksi perangkat ke PC");
                result.NextSteps.Add("Cek storage (eMMC/UFS/NVMe) — mungkin rusak");
                result.NextSteps.Add("Cek firmware — mungkin corrupt, perlu reflash");
            }

            return result;
        }

        // ── 200-500 mA — Charging/Boot Process Normal ──
        if (mA < 500)
        {
            // From this band upward isStuck no longer changes the color; at 200–500 mA it only
            // swaps the description between steady-running text and booting text.
            return new Result
            {
                Category = "NORMAL — PERANGKAT AKTIF",
                Title = $"Arus normal: {mA:F0} mA",
                Description = isStuck
                    ? "Arus stabil di range normal — perangkat aktif dan berjalan.\n"
                      + "Jika layar masih hitam, kemungkinan masalah display bukan power."
                    : "Arus 200-500 mA = perangkat sedang aktif/booting normal.\n"
                      + "CPU bekerja penuh, OS sedang loading atau sudah running.",
                NextSteps = new List<string>
                {
                    "✅ Power dan CPU bekerja normal",
                    "Jika layar hitam → cek display/backlight, bukan masalah power",
                    "Jika boot loop → cek software/firmware, bukan hardware power",
                    "Jika restart terus → cek battery health & thermal",
                    "Cek apakah perangkat bisa masuk recovery mode"
                },
                Color = "green",
                IsStuck = isStuck
            };
        }

        // ── 500-1000 mA — Arus Tinggi (Possibly Charging or Heavy Load) ──
        if (mA < 1000)
        {
            // Fixed text and blue color: no input here says whether the device is charging, so the
            // steps leave that question to the technician.
            return new Result
            {
                Category = "ARUS TINGGI — CHARGING / AKTIVITAS TINGGI",
                Title = $"Arus tinggi: {mA:F0} mA",
                Description = "Arus 500-1000 mA bisa normal (charging cepat) atau indikasi masalah.\n"
                    + "Jika perangkat charging → ini normal.\n"
                    + "Jika tidak charging → kemungkinan short atau beban berlebih.",
                NextSteps = new List<string>
                {
                    "Apakah perangkat sedang charging? Jika ya → NORMAL",
                    "Jika tidak charging → cek suhu perangkat (apakah panas?)",
                    "Jika panas → kemungkinan short di jalur power",
                    "Cek IC charging — mungkin rusak",
                    "Cek battery — mungkin short internal",
                    "Cek jalur VBUS ke PMIC — apakah ada leak?"
                },
                Color = "blue",
                IsStuck = isStuck
            };
        }

        // ── 1000-6400 mA — Arus Tinggi, masih dalam batas ukur sensor ──
        if (mA < 6400)
        {
            // Color splits inside the band at 4000 mA: 3999 mA stays blue, 4000 mA and above turns
            // orange. Readings of 6400 mA or more, and a NaN current that fails every comparison,
            // skip this block and reach the final over-current result in red.
            return new Result
            {
                Category = "ARUS TINGGI — BEBAN / FAST CHARGE",
                Title = $"Arus tinggi: {mA:F0} mA",
                Description = "Arus 1–6.4A masih dalam batas ukur INA219 (ikut beban; field hingga ~36W+).\n"
                    + "Tidak ada soft-cap 18W. Jika charging → bisa normal. Jika tidak charging dan panas → cek short.",
                NextSteps = new List<string>
                {
                    "⚠ CEK SUHU perangkat — jika panas cepat → MATIKAN",
                    "Cek VBUS terukur vs daya (P=V×I); bandingkan ke multimeter shunt",
                    "Jika tidak charging → cek short di board",
                    "Cek dengan multimeter: jalur power ke GND (continuity)",
                    "Cek IC power/PMIC — mungkin short internal",
                    "Cek capacitor tantal/ceramic di jalur power — mungkin short",
                    "Lepaskan komponen satu per satu untuk isolasi short"
                },
                Color = mA >= 4000 ? "orange" : "blue",
                IsStuck = isStuck
            };
        }

        // ── >6400 mA — Di atas batas ukur sensor ──
        return new Result
        {
            Category = "OVER CURRENT — SHORT SERIUS / DI ATAS SENSOR",
            Title = $"Arus ekstrem: {mA:F0} mA ⚠⚠",
            Description = "Arus > 6.4A (di atas batas ukur PGA INA219 / shunt 0.05Ω).\n"
                + "Segera matikan untuk mencegah kerusakan lebih lanjut.",
            NextSteps = new List<string>
            {
                "⚠ SEGERA MATIKAN perangkat — risiko kerusakan permanen",
                "Cek power supply USB — apakah ada current limiting?",
                "Board kemungkinan SHORT di jalur utama power",
                "Cek PMIC/IC power — mungkin rusak total",
                "Cek capacitor di jalur VBUS/VBAT — mungkin short",
                "Gunakan thermal camera untuk lokalisasi area panas",
                "Lepaskan komponen power satu per satu untuk isolasi"
            },
            Color = "red",
            IsStuck = isStuck
        };
    }

    /// <summary>
    /// Maps the color names stored in Result to fixed RGB colors. Matching is exact and
    /// case-sensitive, so "Red", "gray" or an empty name all fall to the neutral default arm.
    /// </summary>
    public static System.Drawing.Color GetColor(string colorName) => colorName switch
    {
        "red" => System.Drawing.Color.FromArgb(220, 60, 60),
        "orange" => System.Drawing.Color.FromArgb(230, 140, 40),
        "green" => System.Drawing.Color.FromArgb(40, 180, 80),
        "blue" => System.Drawing.Color.FromArgb(50, 120, 200),
        _ => System.Drawing.Color.FromArgb(120, 120, 130)
    };

    // =========================
    // DIAGNOSA: HP MENYALA (Charging)
    // Arus tinggi / cepat = CHARGING (normal jika HP menyala)
    // =========================
    public static Result AnalyzeHpMenyala(double currentA, double voltageV, double powerW, double stableSeconds, ChargingSpec spec)
    {
        // For a device that is switched on. Power is tested before current, then the current bands
        // 50, 200, 500 and 3000 mA follow. A spec that is non-null and Found only appends a note
        // to the description and puts a comparison line at the front of the steps; it never
        // changes category or color.
        double mA = currentA * 1000;
        // Same five-second stuck rule as Analyze; here it only fills IsStuck and does not alter
        // any text or color.
        bool isStuck = stableSeconds >= 5;

        // ── >25W = Berlebih ──
        if (powerW > 25)
        {
            // Uses the caller's powerW as given rather than recomputing it from current and
            // voltage, and runs first, so it overrides every current band. Example: 2.5 A reported
            // as 30 W lands here even though 2500 mA alone would be classed as fast charging.
            return new Result
            {
                Category = "OVER CURRENT — DAYA BERLEBIH",
                Title = $"Daya {powerW:F1}W ({mA:F0}mA × {voltageV:F1}V) ⚠",
                Description = "Daya melebihi 25W — kemungkinan short circuit.\n"
                    + "Arus tinggi TIDAK selalu over-current jika tegangan tinggi (fast charge 9V/12V).\n"
                    + "Tapi daya >25W menunjukkan beban tidak normal.",
                NextSteps = new List<string>
                {
                    "⚠ Daya > 25W — cek suhu HP segera",
                    "→ Jika panas → short circuit di board",
                    "→ Cek IC charging — mungkin rusak",
                    "→ Cek battery — mungkin short internal",
                    "→ Cek jalur power dengan multimeter",
                    "→ Lepaskan komponen satu per satu untuk isolasi",
                },
                Color = "red",
                IsStuck = isStuck
            };
        }

        // ── <50mA = FakeCharging (ikon ada, arus tidak masuk) ──
        if (mA < 50)
        {
            // Below 50 mA with the device on is treated as the charge icon showing while no
            // current flows; the spec is not consulted in this band.
            return new Result
            {
                Category = "FAKE CHARGING — ARUS TIDAK MASUK",
                Title = $"Arus {mA:F0}mA · {powerW:F1}W — fake charging",
                Description = "HP menyala tapi arus < 50mA.\n"
                    + "Ikon charging muncul tapi arus tidak masuk → FAKE CHARGING.\n"
                    + "PMIC mendeteksi VBUS tapi tidak menarik arus.",
                NextSteps = new List<string>
                {
                    "✅ Diagnosa: FAKE CHARGING terkonfirmasi",
                    "→ Cek IC charging — mungkin rusak",
                    "→ Cek jalur VBUS dari port ke IC charging",
                    "→ Cek koneksi battery ke board",
                    "→ Cek fuse/proteksi jalur charging",
                    "→ Ganti PCB charger / konektor jika jalur putus",
                    "→ Cek kondisi battery — mungkin rusak total"
                },
                Color = "red",
                IsStuck = isStuck
            };
        }

        // ── 50-200mA = Charging Lambat/Rendah ──
        if (mA < 200)
        {
            // specNote stays empty without a usable spec, so the description then gains nothing.
            string specNote = "";
            List<string> specNextSteps = new()
            {
                "→ Arus terlalu rendah untuk charging normal",
                "→ Cek IC charging — mungkin partially faulty",
                "→ Cek kondisi battery — mungkin sudah tua",
                "→ Cek jalur data D+/D- untuk fast charging negotiation",
                "→ Coba ganti kabel USB (kabel rusak batasi arus)",
                "→ Cek suhu HP saat charging — jika panas → short"
            };

            // A null spec and a spec with Found false are handled the same way: no note and no
            // extra step.
            if (spec != null && spec.Found)
            {
                // Spec watt figures are printed rounded to whole watts while the measured power
                // keeps one decimal.
                specNote = $"\n\nSpek AI: standar {spec.StandardWatt:F0}W, fast {spec.FastChargeWatt:F0}W.\n"
                    + $"Pengukuran {powerW:F1}W jauh di bawah spek standar.";
                // Inserted at index 0 so the spec comparison becomes the first step, ahead of the
                // generic list.
                specNextSteps.Insert(0, $"⚠ Real {powerW:F1}W vs AI standar {spec.StandardWatt:F0}W → jauh lebih rendah");
            }

            return new Result
            {
                Category = "CHARGING LAMBAT — ARUS RENDAH",
                Title = $"Arus {mA:F0}mA · {powerW:F1}W — charging lambat",
                Description = $"Arus 50-200mA dengan HP menyala = charging sangat lambat.\n"
                    + "Bisa jadi fake charging partial atau battery bermasalah." + specNote,
                NextSteps = specNextSteps,
                Color = "orange",
                IsStuck = isStuck
            };
        }

        // ── 200-500mA = Normal Charging ──
        if (mA < 500)
        {
            string specNote = "";
            List<string> specNextSteps = new()
            {
                "✅ Charging standar aktif",
                "→ Jika HP support fast charge tapi tidak aktif → cek D+/D-",
                "→ Cek charger & kabel — harus fast-charge compatible",
                "→ Cek port USB pin D+/D- — bersihkan jika kotor"
            };

            if (spec != null && spec.Found)
            {
                // Decides which spec figure the measurement is closer to. Example: standard 5 W,
                // fast 18 W and a measured 12 W give stdDiff 7 and fastDiff 6, so the
                // fast-not-active note is chosen; a measured 2 W gives 3 against 16 and the
                // matching note.
                double stdDiff = Math.Abs(powerW - spec.StandardWatt);
                double fastDiff = Math.Abs(powerW - spec.FastChargeWatt);
                // The second condition keeps a spec whose fast value is not above the standard
                // value from ever reporting fast charging as inactive; equal distances also go to
                // the matching note.
                if (fastDiff < stdDiff && spec.FastChargeWatt > spec.StandardWatt)
                {
                    specNote = $"\n\nSpek AI: fast charge {spec.FastChargeWatt:F0}W, tapi pengukuran {powerW:F1}W.\n"
                        + "Fast charging TIDAK aktif — hanya charging standar.";
                    specNextSteps.Insert(0, $"⚠ Real {powerW:F1}W vs AI fast {spec.FastChargeWatt:F0}W → fast charge tidak aktif");
                }
                else
                {
                    // Both outcomes insert one line at the front, so the step list always starts
                    // with the spec verdict when a spec is present.
                    specNote = $"\n\nSpek AI: standar {spec.StandardWatt:F0}W — pengukuran sesuai.";
                    specNextSteps.Insert(0, $"✅ Real {powerW:F1}W vs AI standar {spec.StandardWatt:F0}W → SESUAI");
                }
            }

            return new Result
            {
                Category = "CHARGING STANDAR — NORMAL",
                Title = $"Arus {mA:F0}mA · {powerW:F1}W — charging standar",
                Description = "Arus 200-500mA = charging standar 5V/500mA.\n"
                    + "HP menyala dan charging normal (standar, bukan fast charge)." + specNote,
                NextSteps = specNextSteps,
                Color = "green",
                IsStuck = isStuck
            };
        }

        // ── 500-3000mA = Fast Charging ──
        if (mA < 3000)
        {
            string specNote = "";
            List<string> specNextSteps = new()
            {
                "✅ Fast charging aktif",
                "→ Power & CPU bekerja normal",
                "→ Jika layar hitam → masalah display, bukan power",
                "→ Cek suhu HP — fast charge bisa membuat HP hangat (normal)"
            };

            if (spec != null && spec.Found)
            {
                // Relative deviation from the fast-charge spec in percent. Example: spec 18 W and
                // measured 16 W give diff 2 and pct 11.1, within tolerance; 10 W gives 44.4 % and
                // reads as lower; 22 W gives 22.2 % and reads as higher. A spec of 0 W or less
                // yields pct 0 and is reported as matching.
                double diff = Math.Abs(powerW - spec.FastChargeWatt);
                double pct = spec.FastChargeWatt > 0 ? (diff / spec.FastChargeWatt) * 100 : 0;
                // The 15 % tolerance is symmetric; only outside it does the sign of the difference
                // choose the lower or the higher note.
                if (pct <= 15)
                {
                    // The ± figure is the absolute percentage rounded to a whole number, never
                    // negative.
                    specNote = $"\n\nSpek AI: fast charge {spec.FastChargeWatt:F0}W — pengukuran SESUAI (±{pct:F0}%).";
                    specNextSteps.Insert(0, $"✅ Real {powerW:F1}W vs AI fast {spec.FastChargeWatt:F0}W → SESUAI");
                }
                else if (powerW < spec.FastChargeWatt)
                {
                    specNote = $"\n\nSpek AI: fast charge {spec.FastChargeWatt:F0}W, pengukuran {powerW:F1}W.\n"
                        + "Fast charging aktif tapi di bawah spek — bisa karena battery hampir penuh.";
                    specNextSteps.Insert(0, $"⚠ Real {powerW:F1}W vs AI fast {spec.FastChargeWatt:F0}W → lebih rendah");
                }
                else
                {
                    specNote = $"\n\nSpek AI: fast charge {spec.FastChargeWatt:F0}W, pengukuran {powerW:F1}W.\n"
                        + "Daya sedikit di atas spek — bisa normal (battery kosong menarik lebih).";
                    specNextSteps.Insert(0, $"ℹ Real {powerW:F1}W vs AI fast {spec.FastChargeWatt:F0}W → sedikit lebih tinggi");
                }
            }

            return new Result
            {
                Category = "FAST CHARGING AKTIF — NORMAL",
                Title = $"Arus {mA:F0}mA · {powerW:F1}W — fast charging",
                Description = "Arus 500-3000mA = fast charging aktif.\n"
                    + "HP menyala dan fast charging berjalan.\n"
                    + "Arus tinggi dengan V=5V adalah NORMAL untuk fast charge." + specNote,
                NextSteps = specNextSteps,
                Color = "green",
                IsStuck = isStuck
            };
        }

        // ── >3000mA = Arus Tinggi dengan V=5V ──
        string powerNote = $"Daya {powerW:F1}W ({mA:F0}mA × {voltageV:F1}V).\n";
        // Reaching this point means powerW was not above 25, because the first check returns
        // earlier; the description embeds power, current and voltage.
        string desc = "Arus > 3A — fast charging dengan arus tinggi.\n" + powerNote + "Arus tinggi normal untuk fast charge jika daya masih wajar.";
        var nextSteps = new List<string>
        {
            "✅ Fast charging arus tinggi",
            "→ Cek daya: jika < 25W → normal",
            "→ Cek suhu HP — fast charge arus tinggi bisa membuat HP panas",
            "→ Jika panas berlebih → cek battery health"
        };

        // With a spec, this band only states the fast-charge figure and gives no verdict, unlike
        // the lower bands.
        if (spec != null && spec.Found)
        {
            desc += $"\n\nSpek AI: fast charge {spec.FastChargeWatt:F0}W.";
            nextSteps.Insert(0, $"ℹ Real {powerW:F1}W vs AI fast {spec.FastChargeWatt:F0}W");
        }

        // Blue rather than green marks high-current fast charging as something to watch, while
        // lower charging bands use green.
        return new Result
        {
            Category = "FAST CHARGING ARUS TINGGI",
            Title = $"Arus {mA:F0}mA · {powerW:F1}W — fast charge arus tinggi",
            Description = desc,
            NextSteps = nextSteps,
            Color = "blue",
            IsStuck = isStuck
        };
    }

    // =========================
    // DIAGNOSA: HP MATI (DEAD)
    // Arus tertentu = kerusakan serius, bukan siklus charging normal
    // =========================
    public static Result AnalyzeHpMati(double currentA, double voltageV, double powerW, double stableSeconds)
    {
        // Gunakan base Analyze dengan isSmartphone=true
        return Analyze(currentA, voltageV, stableSeconds, isSmartphone: true);
    }

    /// <summary>
    /// Diagnosa HP mati berbasis profil arus + asumsi teknisi (short / tidak short).
    /// Menggabungkan POLA ARUS (stable/pulsing/dropping/rising) dengan TINGKAT ARUS
    /// untuk memberikan diagnosa yang lebih akurat dan informatif.
    ///
    /// Perbedaan pola:
    /// - Stable  → beban konstan (charging aktif tapi boot gagal, short, CPU crash)
    /// - Pulsing → boot loop (CPU coba boot berulang, storage corrupt/rusak)
    /// - Dropping→ CPU shutdown saat boot (PMIC tidak stabil, OCP trip)
    /// - Rising  → baterai mulai terisi (normal untuk charging, mencurigakan jika HP "mati")
    ///
    /// matiDetail berisi "SHORT SETELAH" atau "TIDAK SHORT" → hasil diberi tanda mode tersebut.
    /// </summary>
    public static Result AnalyzeHpMatiProfile(
        double currentA,
        double voltageV,
        double powerW,
        IReadOnlyList<double> history,
        double stableSeconds,
        string? matiDetail = null)
    {
        // Same milliamp conversion and stuck rule; the ladder below uses the same cut points as
        // Analyze (5, 50, 100, 200, 500, 1000 and 6400 mA), but every branch also shows the
        // current pattern and returns through Annotate.
        double mA = currentA * 1000;
        bool isStuck = stableSeconds >= 5;

        // ── Analisis profil arus dari history ──
        CurrentProfile profile = AnalyzeCurrentProfile(history);

        // ── Asumsi teknisi ──
        string detail = (matiDetail ?? "").Trim().ToUpperInvariant();
        // Substring tests on the trimmed, upper-cased detail, so letter case and surrounding text
        // do not matter; a null detail becomes empty and sets neither flag. Both flags can be true
        // for one string, and wherever code tests expectShort first, that mode wins.
        bool expectShort = detail.Contains("SHORT SETELAH");
        bool expectNoShort = detail.Contains("TIDAK SHORT");

        // Local function applied to each result just before it is returned. It captures the two
        // flags, changes the Result in place and prefixes Category and Description so the mode is
        // seen first; short mode takes priority when both flags are set. Because it runs after the
        // branch's own edits, its insert at index 0 lands above any line the branch inserted at
        // index 1.
        Result Annotate(Result r)
        {
            if (expectShort)
            {
                r.Category = "[SHORT SETELAH CHARGER] " + r.Category;
                r.Description = "Asumsi teknisi: SHORT setelah charger dipasang.\n" + r.Description;
                // Skips the mode line when a step already names the mode, compared
                // case-insensitively. Example: the over-6400 branch in short mode already has a
                // step containing the short-after-charger phrase, so nothing is added; the below-5
                // branch's own short line lacks the phrase, so the mode line is inserted.
                if (!r.NextSteps.Exists(s => s.Contains("SHORT SETELAH CHARGER", StringComparison.OrdinalIgnoreCase)))
                    r.NextSteps.Insert(0, "⚡ MODE: SHORT SETELAH CHARGER — prioritaskan cek short jalur VBUS/VBAT/PMIC");
            }
            else if (expectNoShort)
            {
                r.Category = "[TIDAK SHORT] " + r.Category;
                r.Description = "Asumsi teknisi: TIDAK SHORT.\n" + r.Description;
                // Same guard for no-short mode: the 1000–6400 branch already lists a line
                // containing TIDAK SHORT when that flag is set, so no second mode line appears
                // there.
                if (!r.NextSteps.Exists(s => s.Contains("TIDAK SHORT", StringComparison.OrdinalIgnoreCase)))
                    r.NextSteps.Insert(0, "✅ MODE: TIDAK SHORT — utamakan jalur open / PMIC / boot / storage, bukan short");
            }
            return r;
        }

        // ── TIDAK ADA ARUS / SANGAT RENDAH — offline, tidak ada power masuk ──
        if (mA < 5)
        {
            // Every branch appends profile.Description to its text, so with fewer than ten samples
            // the user sees the waiting-for-data text instead of a pattern.
            var r = new Result
            {
                Category = "MATI TOTAL — TIDAK ADA ARUS",
                Title = $"Arus {mA:F0} mA — tidak ada daya masuk",
                Description = "HP mati total dan tidak menarik arus sama sekali.\n"
                    + "Charging circuit tidak aktif — tidak ada power yang masuk ke board.\n"
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>
                {
                    "✅ Diagnosa: TIDAK ADA DAYA MASUK",
                    "→ Cek kabel USB — ganti dengan yang diketahui baik",
                    "→ Cek port USB HP — bersihkan jika kotor/berkarat",
                    "→ Cek jalur VBUS di board — apakah 5V sampai ke IC power?",
                    "→ Cek fuse/proteksi jalur power — mungkin putus",
                    "→ Jika VBUS ada di port tapi arus 0 → IC charging/PMIC rusak total",
                    "→ Cek kondisi baterai — lepas baterai, coba tanpa baterai (USB direct)",
                    "→ Cek test point EDL/DFU — apakah PC bisa detect?"
                },
                Color = "red",
                IsStuck = isStuck
            };
            // In short mode a near-zero current does not fit the assumption, so the title changes
            // and the color drops from red to orange. The extra step goes at index 1, right after
            // the verdict line, and Annotate later puts its mode line above both.
            if (expectShort)
            {
                r.Title = $"Arus {mA:F0} mA — belum terlihat SHORT";
                r.Description += "\n⚠ Mode SHORT SETELAH CHARGER tapi arus ~0: short belum terbentuk ATAU jalur charger putus sebelum short.";
                r.NextSteps.Insert(1, "→ Mode SHORT: pastikan charger/kabel benar-benar terhubung, lalu amati lonjakan arus");
                r.Color = "orange";
            }
            else if (expectNoShort)
            {
                r.Description += "\n✅ Sesuai asumsi TIDAK SHORT: tidak ada arus berlebih.";
            }
            return Annotate(r);
        }

        if (mA < 50)
        {
            var r = new Result
            {
                Category = "MATI TOTAL — ARUS SANGAT RENDAH",
                Title = $"Arus {mA:F0} mA — PMIC aktif tapi tidak boot",
                Description = "HP mati total, arus sangat rendah (5-50 mA).\n"
                    + "Tegangan power rail mungkin aktif tapi CPU belum mendapat tegangan kerja penuh.\n"
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>
                {
                    "✅ Diagnosa: PMIC aktif tapi CPU belum bekerja",
                    "→ Cek tegangan 5V stabil di port USB perangkat",
                    "→ Cek output PMIC — semua rail power sudah on? (multimeter)",
                    "   • VDD_CPU, VDD_CORE, VDD_RAM harus ada tegangan",
                    "→ Cek apakah ada proteksi over-voltage yang membatasi arus",
                    "→ Cek baterai — mungkin deep discharge (coba charge 30 menit)",
                    "→ Cek koneksi BGA CPU ke board — mungkin cold/crack joint",
                    "→ Cek crystal oscillator CPU — apakah berdetak? (oscilloscope)",
                    "→ Coba deteksi ke PC (EDL/DFU/PreLoader mode)"
                },
                Color = "orange",
                IsStuck = isStuck
            };
            // Short mode adds a watch-for-a-jump step at index 1; no-short mode only appends a
            // supporting sentence and leaves the steps alone.
            if (expectShort)
            {
                r.Description += "\n⚠ Mode SHORT: arus masih rendah — short mungkin intermittent atau baru muncul setelah charge lebih lama.";
                r.NextSteps.Insert(1, "→ Amati 1–2 menit: jika arus melonjak tajam → konfirmasi SHORT SETELAH CHARGER");
            }
            else if (expectNoShort)
            {
                r.Description += "\n✅ Arus rendah mendukung asumsi TIDAK SHORT.";
            }
            return Annotate(r);
        }

        if (mA < 100)
        {
            // The parentheses make the stuck choice pick only the first sentence, while the
            // pattern text is appended to either choice.
            var r = new Result
            {
                Category = "MATI TOTAL — CPU POWER AKTIF, CPU BELUM BEKERJA",
                Title = isStuck ? $"Arus STUCK di {mA:F0} mA — CPU tidak bekerja" : $"Arus {mA:F0} mA — CPU power aktif",
                Description = (isStuck
                    ? "Arus stabil di 50-100 mA — CPU mendapat power tapi tidak mengeksekusi kode.\n"
                    : "Arus 50-100 mA — tegangan kerja CPU sudah aktif, CPU belum bekerja.\n")
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>(),
                Color = isStuck ? "orange" : "blue",
                IsStuck = isStuck
            };

            // Unlike Analyze, this band always uses the smartphone detection tree, with an extra
            // storage check added at the end.
            r.NextSteps.Add("📱 Coba deteksi perangkat ke PC (USB):");
            r.NextSteps.Add("   → Jika PC terbaca (Device Manager/QFIL/SP Flash Tool):");
            r.NextSteps.Add("      • PBL (Pre-Boot Loader) bisa dibaca → CPU hidup sebagian");
            r.NextSteps.Add("      → Cek koneksi BGA CPU ke board (cold/crack joint)");
            r.NextSteps.Add("      → Reball CPU jika perlu");
            r.NextSteps.Add("   → Jika PC TIDAK terbaca:");
            r.NextSteps.Add("      • CPU belum inisialisasi USB");
            r.NextSteps.Add("      → Cek tegangan VDD_CPU, VDD_CORE (multimeter)");
            r.NextSteps.Add("      → Cek crystal oscillator CPU — berdetak?");
            r.NextSteps.Add("      → Cek PMIC output — semua rail power sudah on?");
            r.NextSteps.Add("      → Cek eMMC/UFS — mungkin rusak (CPU tunggu storage)");

            // Only a pulsing profile adds a block here; the empty entry starts a new group below
            // the tree.
            if (profile.IsPulsing)
            {
                r.NextSteps.Add("");
                r.NextSteps.Add("⚠ Arus berpulsir → CPU mencoba boot berulang kali");
                r.NextSteps.Add("   → Kemungkinan storage (eMMC/UFS) rusak/blank");
                r.NextSteps.Add("   → Atau firmware/bootloader corrupt");
            }

            return Annotate(r);
        }

        if (mA < 200)
        {
            // Stuck switches wording and turns green into orange, as in the matching band of
            // Analyze.
            var r = new Result
            {
                Category = "MATI TOTAL — CPU BOOT TERHENTI",
                Title = isStuck ? $"Arus STUCK di {mA:F0} mA — boot terhenti" : $"Arus {mA:F0} mA — CPU sedang boot",
                Description = (isStuck
                    ? "CPU mulai boot tapi terhenti di tengah jalan.\n"
                      + "Arus stabil 100-200 mA = CPU mengeksekusi tapi tidak lanjut ke OS.\n"
                    : "Arus 100-200 mA = CPU sedang boot (PBL/Bootloader mengeksekusi).\n")
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>(),
                Color = isStuck ? "orange" : "green",
                IsStuck = isStuck
            };

            // Steps are appended in a fixed order, one download mode after another, followed by
            // the not-detected case.
            r.NextSteps.Add("📱 Coba deteksi perangkat ke PC (USB):");
            r.NextSteps.Add("   → Qualcomm HS-USB QDLoader 9008 → mode EDL");
            r.NextSteps.Add("      • Flash firmware via QFIL");
            r.NextSteps.Add("      • Jika bisa read eMMC → storage OK, masalah CPU/boot");
            r.NextSteps.Add("      • Jika tidak bisa read eMMC → storage rusak ATAU CPU rusak");
            r.NextSteps.Add("   → MediaTek PreLoader/MTK USB Port → mode PreLoader");
            r.NextSteps.Add("      • Flash firmware via SP Flash Tool");
            r.NextSteps.Add("   → Samsung USB Modem → mode download Odin");
            r.NextSteps.Add("      • Flash firmware via Odin");
            r.NextSteps.Add("   → Jika TIDAK terbaca di PC:");
            r.NextSteps.Add("      • Boot terhenti sebelum USB inisialisasi");
            r.NextSteps.Add("      → Cek eMMC/UFS storage — mungkin rusak/blank");
            r.NextSteps.Add("      → Cek firmware/Bootloader — mungkin corrupt");
            r.NextSteps.Add("      → Cek jalur data USB (D+/D-) dari port ke CPU");

            // AnalyzeCurrentProfile sets at most one flag, so at most one of these two blocks is
            // added; rising and irregular profiles add nothing in this band.
            if (profile.IsPulsing)
            {
                r.NextSteps.Add("");
                r.NextSteps.Add("⚠ Arus berpulsir → boot loop (mencoba boot berulang)");
                r.NextSteps.Add("   → Kemungkinan besar storage (eMMC/UFS) rusak");
                r.NextSteps.Add("   → Atau firmware corrupt — perlu reflash");
            }
            else if (profile.IsDropping)
            {
                r.NextSteps.Add("");
                r.NextSteps.Add("⚠ Arus menurun → CPU shutdown saat boot");
                r.NextSteps.Add("   → Kemungkinan PMIC tidak stabil");
                r.NextSteps.Add("   → Atau over-current protection trip");
            }

            return Annotate(r);
        }

        if (mA < 500)
        {
            // Color is blue here regardless of the stuck flag; only short mode at 300 mA or more
            // changes it.
            var r = new Result
            {
                Category = "MATI TOTAL — CHARGING NORMAL, BOOT GAGAL",
                Title = $"Arus {mA:F0} mA · {powerW:F1}W — charging normal",
                Description = "Arus 200-500 mA = charging circuit berfungsi normal.\n"
                    + "Baterai terisi, tapi HP tidak bisa boot.\n"
                    + "Masalah BUKAN di power/charging — ada di boot process.\n"
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>(),
                Color = "blue",
                IsStuck = isStuck
            };

            // Fixed verdict lines and ranked causes come first, then one profile line, then a
            // fixed procedure; any line inserted later at index 0 goes above all of them.
            r.NextSteps.Add("✅ Power & charging circuit BERFUNGSI");
            r.NextSteps.Add("→ Masalah di boot process, BUKAN power");
            r.NextSteps.Add("");
            r.NextSteps.Add("Kemungkinan penyebab (urut probabilitas):");
            r.NextSteps.Add("   1. Baterai deep discharge — charge 30 menit, coba nyalakan");
            r.NextSteps.Add("   2. Power button rusak — cek dengan multimeter");
            r.NextSteps.Add("   3. Display rusak (HP hidup tapi layar hitam) — tes panggilan masuk");
            r.NextSteps.Add("   4. eMMC/UFS storage rusak — tes EDL/DFU mode");
            r.NextSteps.Add("   5. CPU/SoC rusak — cek panas CPU saat charging");
            r.NextSteps.Add("   6. PMIC rusak — cek rail power output");
            r.NextSteps.Add("");

            // Exactly one profile line is added. The final else covers rising, irregular and
            // too-few-samples cases, because none of the earlier flags is set in them.
            if (profile.IsStable)
            {
                r.NextSteps.Add("📊 Profil arus STABIL → baterai terisi, boot tidak mencoba");
                r.NextSteps.Add("   → Prioritas: baterai deep discharge / power button / display");
            }
            else if (profile.IsPulsing)
            {
                r.NextSteps.Add("📊 Profil arus BERPULSIR → HP mencoba boot berulang");
                r.NextSteps.Add("   → Prioritas: storage (eMMC/UFS) / firmware corrupt / CPU");
            }
            else if (profile.IsDropping)
            {
                r.NextSteps.Add("📊 Profil arus MENURUN → HP shutdown saat boot");
                r.NextSteps.Add("   → Prioritas: PMIC tidak stabil / over-current protection");
            }
            else
            {
                r.NextSteps.Add("📊 Profil arus berubah-ubah → monitor lebih lanjut");
            }

            r.NextSteps.Add("");
            r.NextSteps.Add("Langkah diagnosa berurutan:");
            r.NextSteps.Add("   1. Charge 30 menit → coba nyalakan (deep discharge?)");
            r.NextSteps.Add("   2. Tes panggilan masuk → apakah HP hidup tapi layar mati?");
            r.NextSteps.Add("   3. Cek power button dengan multimeter");
            r.NextSteps.Add("   4. Tes EDL mode (Qualcomm) / DFU (iPhone) → PC detect?");
            r.NextSteps.Add("   5. Baca eMMC via EDL → kalau bisa baca, storage OK");
            r.NextSteps.Add("   6. Cek panas CPU/PMIC saat charging");

            // Short mode escalates only in the upper part of this band: 350 mA in short mode
            // switches category and color to orange, 250 mA does not. The inserted line already
            // contains the short-after-charger phrase, so Annotate adds no second mode line.
            if (expectShort && mA >= 300)
            {
                r.Category = "MATI TOTAL — ARUS MENINGKAT, WASPADA SHORT";
                r.Color = "orange";
                r.NextSteps.Insert(0, "⚡ Mode SHORT SETELAH CHARGER: arus sudah >300mA — pantau lonjakan lanjut");
            }
            return Annotate(r);
        }

        if (mA < 1000)
        {
            // Short mode decides category and color up front; the no-short flag has no effect in
            // this band beyond what Annotate adds.
            var r = new Result
            {
                Category = expectShort
                    ? "MATI TOTAL — ARUS TINGGI, CURIGA SHORT SETELAH CHARGER"
                    : "MATI TOTAL — CHARGING AKTIF, BOOT GAGAL",
                Title = $"Arus {mA:F0} mA · {powerW:F1}W — charging aktif, HP mati",
                Description = "Arus 500-1000 mA = charging aktif (baterai terisi cepat).\n"
                    + "Charging circuit & PMIC berfungsi dengan baik.\n"
                    + "Tapi HP tidak bisa boot — masalah di boot process.\n"
                    + "Pola arus: " + profile.Description,
                NextSteps = new List<string>(),
                Color = expectShort ? "orange" : "blue",
                IsStuck = isStuck
            };

            if (expectShort)
            {
                // Short mode replaces the whole description rather than appending to it, so the
                // generic charging text is dropped and only the pattern is kept.
                r.Description = "Mode SHORT SETELAH CHARGER: arus 0.5–1A pada HP mati bisa awal short / charging agresif.\n"
                    + "Pantau suhu & lonjakan >1A. Pola: " + profile.Description;
                r.NextSteps.Add("⚡ Prioritas: cek short jalur power sambil pantau suhu");
            }

            r.NextSteps.Add("✅ Charging circuit & PMIC BERFUNGSI dengan baik");
            // Measured milliamps are embedded rounded to whole numbers, matching the title.
            r.NextSteps.Add("✅ Baterai menerima charge (arus " + mA.ToString("F0") + " mA)");
            // The not-a-power-problem line is left out in short mode, where it would contradict
            // the short suspicion shown above.
            if (!expectShort)
                r.NextSteps.Add("→ Masalah BUKAN di power/charging — di boot process");
            r.NextSteps.Add("");
            r.NextSteps.Add("⚠ Arus " + mA.ToString("F0") + " mA TIDAK otomatis berarti storage rusak!");
            r.NextSteps.Add("   0.6A sering charging NORMAL — jangan langsung ganti eMMC/UFS.");
            r.NextSteps.Add("");
            r.NextSteps.Add("Kemungkinan penyebab (urut probabilitas):");
            r.NextSteps.Add("   1. Baterai deep discharge — charge 30 menit, coba nyalakan");
            r.NextSteps.Add("   2. Power button rusak — cek dengan multimeter");
            r.NextSteps.Add("   3. Display rusak (HP hidup tapi layar hitam) — tes panggilan masuk");
            r.NextSteps.Add("   4. eMMC/UFS storage rusak — tes EDL/DFU mode");
            r.NextSteps.Add("   5. CPU/SoC rusak — cek panas CPU saat charging");
            r.NextSteps.Add("   6. PMIC rusak (partially) — cek rail power output");
            r.NextSteps.Add("   7. Water damage/korosi — visual inspection under microscope");
            r.NextSteps.Add("");

            // The profile can override the color set above: stable turns it green unless short
            // mode is on, pulsing and dropping force orange even in short mode, and rising or
            // irregular keeps the earlier color.
            if (profile.IsStable)
            {
                if (!expectShort)
                    r.Color = "green";
                r.NextSteps.Add("📊 Profil arus STABIL di " + mA.ToString("F0") + " mA → baterai terisi");
                r.NextSteps.Add("   → HP tidak mencoba boot (atau boot diam-diam)");
                r.NextSteps.Add("   → Prioritas: baterai deep discharge / power button / display");
                r.NextSteps.Add("   → Coba: charge 30 menit lalu tekan power 10 detik (force boot)");
            }
            else if (profile.IsPulsing)
            {
                r.Color = "orange";
                r.NextSteps.Add("📊 Profil arus BERPULSIR → HP mencoba boot berulang kali");
                r.NextSteps.Add("   → CPU hidup-mati-hidup-mati (boot loop)");
                r.NextSteps.Add("   → Prioritas: storage (eMMC/UFS) rusak / firmware corrupt");
                r.NextSteps.Add("   → Cek: tes EDL mode, read eMMC via QFIL");
                r.NextSteps.Add("   → Jika eMMC bisa dibaca → firmware corrupt, reflash");
                r.NextSteps.Add("   → Jika eMMC tidak bisa dibaca → storage rusak, perlu ganti");
            }
            else if (profile.IsDropping)
            {
                r.Color = "orange";
                r.NextSteps.Add("📊 Profil arus MENURUN → HP shutdown saat boot");
                r.NextSteps.Add("   → PMIC tidak stabil atau over-current protection trip");
                r.NextSteps.Add("   → Cek: rail power PMIC dengan multimeter");
                r.NextSteps.Add("   → Cek: kondisi baterai (mungkin short internal)");
            }
            else if (profile.IsRising)
            {
                r.NextSteps.Add("📊 Profil arus MENAIK → baterai mulai terisi dari kosong");
                r.NextSteps.Add("   → Normal jika baru colok charger");
                // Rising in short mode asks to watch for a climb above 1 A; otherwise it suggests
                // waiting and retrying.
                if (expectShort)
                    r.NextSteps.Add("   → Mode SHORT: jika terus naik ke >1A → konfirmasi short");
                else
                    r.NextSteps.Add("   → Tunggu 30 menit, coba nyalakan");
            }
            else
            {
                r.NextSteps.Add("📊 Profil arus berubah-ubah → monitor lebih lanjut (5-10 menit)");
            }

            r.NextSteps.Add("");
            r.NextSteps.Add("Langkah diagnosa berurutan:");
            r.NextSteps.Add("   1. Charge 30 menit → coba nyalakan (deep discharge?)");
            r.NextSteps.Add("   2. Tes panggilan masuk → apakah HP hidup tapi layar mati?");
            r.NextSteps.Add("   3. Cek power button dengan multimeter");
            r.NextSteps.Add("   4. Cek panas CPU/PMIC saat charging (jari/thermal camera)");
            r.NextSteps.Add("      • CPU panas → CPU hidup, mencoba boot → storage/CPU");
            r.NextSteps.Add("      • CPU dingin → CPU tidak aktif → CPU/PMIC rusak");
            r.NextSteps.Add("   5. Tes EDL mode (Qualcomm) / DFU (iPhone) → PC detect?");
            r.NextSteps.Add("      • EDL detect 'QUSB_BULK' → CPU hidup, cek eMMC");
            r.NextSteps.Add("      • Bisa read eMMC → storage OK, masalah CPU/boot");
            r.NextSteps.Add("      • Tidak bisa read eMMC → storage rusak ATAU CPU rusak");
            r.NextSteps.Add("   6. Visual inspection — water damage/korosi under microscope");

            return Annotate(r);
        }

        if (mA < 6400)
        {
            // Color is red in every mode for 1000–6400 mA. The no-short flag picks the softer
            // category and description, while short mode only shows up through the rising block
            // and Annotate.
            var r = new Result
            {
                Category = expectNoShort
                    ? "MATI TOTAL — ARUS TINGGI (ASUMSI BUKAN SHORT)"
                    : "MATI TOTAL — ARUS TINGGI, KEMUNGKINAN SHORT",
                Title = $"Arus {mA:F0} mA · {powerW:F1}W — arus tinggi (QC 5/9/12V)",
                Description = expectNoShort
                    ? "Arus 1–6.4A pada HP mati. Mode TIDAK SHORT: prioritaskan boot agresif / charging IC.\n"
                      + "Tidak ada soft-cap 18W (field hingga ~36W+).\n"
                      + "Pola arus: " + profile.Description
                    : "Arus 1–6.4A pada HP mati — masih dalam batas ukur sensor.\n"
                      + "Bukan auto-short hanya karena >2A/>3.6A; konfirmasi suhu/continuity.\n"
                      + "Pola arus: " + profile.Description,
                NextSteps = new List<string>(),
                Color = "red",
                IsStuck = isStuck
            };
            // The temperature warning is always the first branch step; Annotate may still insert a
            // mode line above it.
            r.NextSteps.Add("⚠ CEK SUHU perangkat segera — jika panas → MATIKAN");
            if (expectNoShort)
            {
                r.NextSteps.Add("→ Mode TIDAK SHORT: cek apakah charging IC menarik arus besar tanpa short ke GND");
                r.NextSteps.Add("→ Lepas baterai, ukur lagi — jika arus turun drastis, fokus baterai");
                r.NextSteps.Add("→ Cek rail power dengan multimeter (bukan langsung anggap short)");
            }
            else
            {
                r.NextSteps.Add("→ Arus tinggi pada HP mati: cek short; konfirmasi thermal + continuity");
            }
            r.NextSteps.Add("");
            r.NextSteps.Add("Pengecekan:");
            r.NextSteps.Add("   → Cek dengan multimeter: jalur power ke GND (continuity)");
            r.NextSteps.Add("   → Cek IC power/PMIC — mungkin short internal");
            r.NextSteps.Add("   → Cek capacitor tantal/ceramic di jalur power — mungkin short");
            r.NextSteps.Add("   → Lepaskan komponen satu per satu untuk isolasi short");
            r.NextSteps.Add("   → Cek baterai — mungkin short internal");

            // The stable block needs both a stable profile and the stuck flag, so a stable profile
            // held under five seconds adds nothing; the rising block needs no stuck check.
            if (profile.IsStable && isStuck)
            {
                r.NextSteps.Add("");
                r.NextSteps.Add("📊 Arus STABIL di " + mA.ToString("F0") + " mA → beban konsisten");
                r.NextSteps.Add("   → Short di komponen yang selalu aktif (PMIC/capacitor) ATAU charging aktif");
            }
            else if (profile.IsRising)
            {
                r.NextSteps.Add("");
                r.NextSteps.Add("📊 Arus MENAIK → segera matikan jika suhu naik cepat");
                // This line contains the short-after-charger phrase, so when it is added Annotate
                // skips its own mode line; with any other profile in short mode the mode line is
                // inserted at the top.
                if (expectShort)
                    r.NextSteps.Add("   → Mode SHORT SETELAH CHARGER: pola sesuai dugaan short progresif");
            }

            return Annotate(r);
        }

        // >6400 mA — SHORT EKSTREM (di atas batas ukur PGA INA219 / shunt 0.05Ω)
        var r2 = new Result
        {
            Category = expectNoShort
                ? "MATI TOTAL — ARUS EKSTREM (CEK ULANG ASUMSI TIDAK SHORT)"
                : "MATI TOTAL — SHORT SERIUS",
            Title = $"Arus {mA:F0} mA · {powerW:F1}W ⚠⚠ — di atas ~6.4A",
            Description = expectNoShort
                ? "Arus > 6.4A (di atas batas ukur PGA INA219). Mode TIDAK SHORT tapi arus ekstrem — konfirmasi thermal/continuity.\n"
                  + "Pola arus: " + profile.Description
                : "Arus > 6.4A pada HP mati = di atas batas sensor / short serius.\n"
                  + "Segera matikan untuk mencegah kerusakan lebih lanjut.\n"
                  + "Pola arus: " + profile.Description,
            NextSteps = new List<string>
            {
                "⚠ SEGERA MATIKAN perangkat — risiko kerusakan permanen",
                expectShort
                    ? "→ Mode SHORT SETELAH CHARGER: konfirmasi kuat — isolasi short segera"
                    : "→ Board kemungkinan SHORT di jalur utama power",
                "→ Cek PMIC/IC power — mungkin rusak total",
                "→ Cek capacitor di jalur VBUS/VBAT — mungkin short",
                "→ Gunakan thermal camera untuk lokalisasi area panas",
                "→ Lepaskan komponen power satu per satu untuk isolasi",
                "→ Cek baterai — mungkin short total (lepas baterai, test lagi)"
            },
            Color = "red",
            IsStuck = isStuck
        };
        // Above 6400 mA, and for a NaN current that fails every comparison, the result is always
        // red. In short mode the step list already holds the mode phrase, so Annotate only
        // prefixes the category and description.
        return Annotate(r2);
    }

    // =========================
    // ANALISIS PROFIL ARUS (maks. 30 sample terakhir)
    // =========================
    private static CurrentProfile AnalyzeCurrentProfile(IReadOnlyList<double> history)
    {
        // The returned object has at most one flag set, since each classification returns as soon
        // as it sets its flag; all flags false means an irregular pattern or too few samples.
        var profile = new CurrentProfile();
        // A null list or fewer than ten samples yields no flag and a message asking to wait for
        // more samples.
        if (history == null || history.Count < 10)
        {
            profile.Description = "data kurang (tunggu lebih banyak sample)";
            return profile;
        }

        // Only the last 30 entries by position are used, and samples[0] is the earliest of them.
        // Example: 45 entries copy indexes 15 through 44; 12 entries copy all 12.
        int count = Math.Min(30, history.Count);
        double[] samples = new double[count];
        for (int i = 0; i < count; i++)
            samples[i] = history[history.Count - count + i];

        // Seeded with the first sample rather than zero, so min and max are correct even when
        // every value is negative.
        double min = samples[0];
        double max = samples[0];
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            if (samples[i] < min) min = samples[i];
            if (samples[i] > max) max = samples[i];
            sum += samples[i];
        }

        double avg = sum / count;
        double range = max - min;
        // Spread relative to the mean. Samples are in amperes, so the 0.001 guard means a mean of
        // 1 mA or less, which is treated as 0 % and therefore stable. Example: readings from 0.100
        // to 0.108 A averaging 0.104 A give 7.7 %.
        double variationPct = avg > 0.001 ? range / avg * 100 : 0;

        // ── Stabil: variasi < 10% ──
        if (variationPct < 10)
        {
            profile.IsStable = true;
            // Average and variation are printed rounded; the average is converted back to
            // milliamps for display.
            profile.Description = $"STABIL di {avg * 1000:F0} mA (±{variationPct:F0}%)";
            return profile;
        }

        // ── Berpulsir: variasi > 30% dan melintasi nilai tengah berulang ──
        if (variationPct > 30)
        {
            // Counts how often consecutive samples switch sides of the midpoint between min and
            // max; a sample exactly on the midpoint counts as below. Example: 0.1, 0.1, 0.3, 0.3,
            // 0.1 A has midpoint 0.2 and switches twice, so it is pulsing.
            int crossings = 0;
            double mid = (min + max) / 2;
            bool above = samples[0] > mid;
            for (int i = 1; i < count; i++)
            {
                bool nowAbove = samples[i] > mid;
                if (nowAbove != above)
                {
                    crossings++;
                    above = nowAbove;
                }
            }

            // Two switches are needed, one up and one down; a single step from low to high gives
            // one switch and falls through to the trend test. Variation between 10 % and 30 %
            // never reaches the pulsing test at all.
            if (crossings >= 2)
            {
                profile.IsPulsing = true;
                profile.Description = $"BERPULSIR ({crossings}x naik-turun, {min * 1000:F0}-{max * 1000:F0} mA)";
                return profile;
            }
        }

        // ── Tren: bandingkan rata-rata paruh awal vs paruh akhir ──
        double firstAvg = 0;
        double secondAvg = 0;
        // Splits samples by index; with an odd count the later half gets the extra sample, so 15
        // samples give 7 and 8. The count is at least 10 here, so half is at least 5 and neither
        // division is by zero.
        int half = count / 2;
        for (int i = 0; i < half; i++)
            firstAvg += samples[i];
        for (int i = half; i < count; i++)
            secondAvg += samples[i];
        firstAvg /= half;
        secondAvg /= count - half;

        // Dropping means the later half averages under 70 % of the earlier half, and it is tested
        // before rising. Example: five samples of 0.1 A then five of 0.3 A give averages 0.1 and
        // 0.3, which fails this test and passes the 130 % rising test.
        if (secondAvg < firstAvg * 0.7)
        {
            profile.IsDropping = true;
            profile.Description = $"MENURUN ({firstAvg * 1000:F0} → {secondAvg * 1000:F0} mA)";
            return profile;
        }

        if (secondAvg > firstAvg * 1.3)
        {
            profile.IsRising = true;
            profile.Description = $"MENAIK ({firstAvg * 1000:F0} → {secondAvg * 1000:F0} mA)";
            return profile;
        }

        // No flag is set here: the spread is at least 10 %, yet there is neither a repeated swing
        // nor a 30 % shift between the halves.
        profile.Description = $"berubah-ubah ({min * 1000:F0}-{max * 1000:F0} mA, avg {avg * 1000:F0} mA)";
        return profile;
    }

    /// <summary>
    /// Result of AnalyzeCurrentProfile; the flags are mutually exclusive as that method sets them,
    /// and callers test them one after another.
    /// </summary>
    private sealed class CurrentProfile
    {
        public bool IsStable { get; set; }
        public bool IsPulsing { get; set; }
        public bool IsDropping { get; set; }
        public bool IsRising { get; set; }
        /// <summary>
        /// The default text is replaced on every return path of AnalyzeCurrentProfile.
        /// </summary>
        public string Description { get; set; } = "data kurang";
    }

    // =========================
    // DIAGNOSA: BERDASARKAN KERUSAKAN USER (PRIORITAS)
    // Ground truth dari user diprioritaskan, arus USB Analyzer sebagai validasi
    // =========================
    public static Result? AnalyzeForKerusakan(string kerusakan, double currentA, double voltageV, double stableSeconds)
    {
        // Null becomes empty, then the text is trimmed and upper-cased for substring matching.
        // Complaints are tested in the order fake, fast, no charging, so a text containing both
        // the fake and fast phrases is handled as fake charging.
        string k = (kerusakan ?? "").Trim().ToUpperInvariant();
        double mA = currentA * 1000;
        // The stuck flag is copied into every result here but never changes the text.
        bool isStuck = stableSeconds >= 5;

        // ── FAKE CHARGING: User sudah pastikan ikon charging muncul tapi arus tidak masuk ──
        if (k.Contains("FAKE CHARGING"))
        {
            // Three sub-bands by current: below 50 mA confirms the complaint, 50–200 mA is weak
            // charging, and 200 mA or more contradicts the complaint.
            if (mA < 50)
            {
                // Konfirmasi: arus < 50mA dengan ikon charging = fake charging terkonfirmasi
                return new Result
                {
                    Category = "FAKE CHARGING — ARUS TIDAK MASUK",
                    Title = $"Arus {mA:F0} mA — konfirmasi FAKE CHARGING",
                    Description = "Ikon charging muncul di HP tapi arus USB Analyzer < 50 mA.\n"
                        + "Ini KONFIRMASI fake charging: PMIC mendeteksi VBUS tapi tidak menarik arus.\n"
                        + "Kemungkinan: IC charging rusak, jalur VBUS ke PMIC putus, atau battery disconnected.",
                    NextSteps = new List<string>
                    {
                        "✅ Diagnosa terkonfirmasi: FAKE CHARGING",
                        "→ Cek IC charging (IC PMIC / IC Charger) — kemungkinan rusak",
                        "→ Cek jalur VBUS dari port USB ke IC charging",
                        "→ Cek koneksi battery ke board (BMS/flex battery)",
                        "→ Cek fuse/proteksi jalur charging",
                        "→ Cek kondisi battery — mungkin rusak total",
                        "→ Ganti PCB charger / konektor jika jalur VBUS putus",
                        "→ Ganti IC charging jika VBUS sampai tapi arus tidak ditarik"
                    },
                    Color = "red",
                    IsStuck = isStuck
                };
            }
            else if (mA < 200)
            {
                // Arus ada tapi rendah — ini bukan fake charging murni, tapi charging tidak full
                return new Result
                {
                    Category = "FAKE CHARGING — ARUS TERLALU RENDAH",
                    Title = $"Arus {mA:F0} mA — charging lambat / tidak penuh",
                    Description = "Arus 50-200 mA dengan ikon charging = charging sangat lambat.\n"
                        + "Battery mungkin tidak full-charge atau charging terbatas.",
                    NextSteps = new List<string>
                    {
                        "→ Arus terlalu rendah untuk charging normal",
                        "→ Cek IC charging — mungkin partially faulty",
                        "→ Cek kondisi battery — mungkin sudah tua/bermasalah",
                        "→ Cek jalur data D+/D- untuk fast charging negotiation",
                        "→ Coba ganti kabel USB (kabel rusak bisa batasi arus)",
                        "→ Cek suhu HP saat charging — jika panas → ada short"
                    },
                    Color = "orange",
                    IsStuck = isStuck
                };
            }
            else
            {
                // Arus normal (≥200 mA) tapi user bilang fake charging — kontradiksi
                return new Result
                {
                    Category = "FAKE CHARGING — ARUS NORMAL (TIDAK KONFIRMASI)",
                    Title = $"Arus {mA:F0} mA — arus terbaca normal",
                    Description = "Arus terlihat normal (≥200 mA) tapi user laporkan fake charging.\n"
                        + "Kemungkinan masalah di sisi software (kalibrasi battery) atau battery rusak (tidak simpan).",
                    NextSteps = new List<string>
                    {
                        "→ Arus masuk normal — bukan masalah IC charging",
                        "→ Cek kalibrasi battery — calibrate / reset battery stats",
                        "→ Cek kondisi battery — mungkin tidak simpan charge",
                        "→ Cek software / firmware — mungkin bug reporting battery",
                        "→ Test dengan battery lain untuk konfirmasi"
                    },
                    Color = "blue",
                    IsStuck = isStuck
                };
            }
        }

        // ── FAST CHARGING: User bilang fast charging tidak berfungsi ──
        if (k.Contains("FAST CHARGING") || k.Contains("FASTCHARGING"))
        {
            // The fast-charging complaint matches with or without the space and is split at 500
            // and 1000 mA.
            if (mA < 500)
            {
                // Below 500 mA counts as a confirmed failure to negotiate fast charging; orange
                // marks the confirmed complaint.
                return new Result
                {
                    Category = "FAST CHARGING TIDAK AKTIF — ARUS RENDAH",
                    Title = $"Arus {mA:F0} mA — fast charging tidak berfungsi",
                    Description = "Arus < 500 mA padahal seharusnya fast charging (1A+).\n"
                        + "Negosiasi gagal — HP hanya charging standar ~5V/500mA.\n"
                        + "QC/AFC lewat D+/D−; USB-PD penuh butuh CC (bukan D+/D− saja).",
                    NextSteps = new List<string>
                    {
                        "✅ Diagnosa terkonfirmasi: FAST CHARGING TIDAK BERFUNGSI",
                        "→ Cek apakah charger mendukung QC/AFC (D+/D−) atau PD (butuh CC USB-C)",
                        "→ Cek kabel USB — harus support fast charge (kabel biasa batasi arus)",
                        "→ Cek jalur D+/D- dari port USB ke IC charging (untuk QC 5/9/12V)",
                        "   • QC/AFC butuh komunikasi data D+/D-",
                        "   • Jika D+/D- putus → HP tidak bisa nego QC",
                        "→ Cek IC charging — support QC/AFC; PD butuh jalur CC",
                        "→ Cek PMIC — pastikan rail power untuk fast charge aktif",
                        "→ Cek port USB — pin data (D+/D-) mungkin kotor/rusak",
                        "→ Test dengan charger QC yang diketahui baik"
                    },
                    Color = "orange",
                    IsStuck = isStuck
                };
            }
            else if (mA < 1000)
            {
                // 500–1000 mA is read as standard charging only, shown in blue.
                return new Result
                {
                    Category = "FAST CHARGING PARTIAL — ARUS SEDANG",
                    Title = $"Arus {mA:F0} mA — charging tapi bukan fast charge",
                    Description = "Arus 500-1000 mA = charging normal (5V/1A standar).\n"
                        + "Fast charging tidak aktif — HP charge standar saja.\n"
                        + "Kemungkinan: fast charging negotiation gagal atau IC charging tidak mendukung.",
                    NextSteps = new List<string>
                    {
                        "→ Arus standar 5V/1A — fast charging tidak aktif",
                        "→ Cek D+/D- — fast charging butuh komunikasi data",
                        "→ Cek IC charging support QC/PD",
                        "→ Cek charger & kabel — harus fast-charge compatible",
                        "→ Cek port USB pin D+/D- — bersihkan jika kotor"
                    },
                    Color = "blue",
                    IsStuck = isStuck
                };
            }
            else
            {
                // 1000 mA or more with this complaint is treated as fast charging actually working
                // and is shown in green.
                return new Result
                {
                    Category = "FAST CHARGING AKTIF — ARUS TINGGI",
                    Title = $"Arus {mA:F0} mA — fast charging terbaca aktif",
                    Description = "Arus ≥1A menunjukkan fast charging sebenarnya berfungsi.\n"
                        + "Jika user masih merasa fast charge tidak berfungsi, mungkin masalah di sisi software/indikator.",
                    NextSteps = new List<string>
                    {
                        "✅ Fast charging terbaca aktif (≥1A)",
                        "→ Jika indikator HP tidak tampil 'fast charging' → cek software",
                        "→ Cek firmware / OS update — mungkin bug indikator",
                        "→ Cek battery health — battery tua bisa batasi fast charge",
                        "→ Test dengan charger/kabel fast-charge lain untuk konfirmasi"
                    },
                    Color = "green",
                    IsStuck = isStuck
                };
            }
        }

        // ── NO CHARGING: User bilang tidak charging ──
        if (k.Contains("NO CHARGING") || k == "TIDAK CHARGING")
        {
            // Only below 5 mA confirms the complaint; any current of 5 mA or more, for example 12
            // mA, is reported as contradicting it. TIDAK CHARGING counts only as the whole trimmed
            // text, while NO CHARGING may appear anywhere in it.
            if (mA < 5)
            {
                return new Result
                {
                    Category = "NO CHARGING — TIDAK ADA ARUS",
                    Title = $"Arus {mA:F0} mA — konfirmasi NO CHARGING",
                    Description = "Tidak ada arus terbaca — HP tidak menarik power dari charger.\n"
                        + "Kemungkinan: port USB rusak, jalur VBUS putus, atau PMIC tidak aktif.",
                    NextSteps = new List<string>
                    {
                        "✅ Diagnosa terkonfirmasi: NO CHARGING",
                        "→ Cek port USB — bersihkan, cek pin VBUS",
                        "→ Cek jalur VBUS dari port ke IC charging (multimeter)",
                        "→ Cek fuse/proteksi jalur charging",
                        "→ Cek IC charging — mungkin rusak total",
                        "→ Ganti PCB charger / konektor jika port rusak",
                        "→ Cek kabel USB — ganti dengan yang diketahui baik"
                    },
                    Color = "red",
                    IsStuck = isStuck
                };
            }
            else
            {
                // Ada arus tapi user bilang no charging — kontradiksi
                return new Result
                {
                    Category = "NO CHARGING — ARUS ADA (TIDAK KONFIRMASI)",
                    Title = $"Arus {mA:F0} mA — arus terbaca, bukan no charging",
                    Description = "Arus terbaca tapi user laporkan no charging.\n"
                        + "Mungkin masalah di sisi software (indikator battery) atau battery tidak simpan.",
                    NextSteps = new List<string>
                    {
                        "→ Arus ada — bukan masalah port/jalur charging",
                        "→ Cek battery — mungkin tidak simpan charge",
                        "→ Cek software indikator battery",
                        "→ Test dengan battery lain"
                    },
                    Color = "blue",
                    IsStuck = isStuck
                };
            }
        }

        // Null means none of the three complaint keywords matched, whatever the current reading.
        return null; // Tidak relevan dengan konteks fakecharging/fastcharging/nocharging
    }
}
