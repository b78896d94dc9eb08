/*
 * Turns a board net name into an expansion and a short explanation, and turns one diode-mode
 * reading into a note. NetKamus.Cari tries a fixed table of known nets first. It then tries regex
 * patterns for regulator rails, auto-numbered nets and GPIO pins. Failing those, it builds an
 * expansion token by token from the underscore-separated parts, and PenjelasanUmum picks a generic
 * explanation by prefix. NetKamusAi keeps a second dictionary of AI answers, loaded lazily from a
 * JSON file and rewritten after each new answer. CobaCache only reads that dictionary, TanyaAsync
 * asks and stores, and every access to it happens under one lock.
 */
namespace ZALDELIA.Forms;
/// <summary>
/// Kamus arti NET board HP. Digabung dari serpihan kepanjangan yang sering dipakai produsen
/// (CSI, UFS, PMIC, GPIO, RF, dll.) dan dari pengetahuan umum jalur elektronika. Arti di sini
/// adalah terjemahan kata dalam nama jalurnya — bukan penanda bahwa HP pasti punya jalur itu.
/// Yang memegang keputusan tetap hasil pengukuran dioda vs board jenis sama.
/// </summary>
internal static class NetKamus
{
    /// <summary>Isi cepat baris Kepanjangan/Penjelasan worksheet bila cache AI belum punya arti.</summary>
    internal static ArtiNet Cari(string net)
    {
        // The same object comes back unfilled on every no-match path, including blank input and
        // names where no token could be translated.
        var a = new ArtiNet();
        // Null becomes empty and the name is upper-cased. Pasti also compares ignoring case, so
        // its lower-case key "unknown" still matches. Inner spaces are kept, so "BAT ID" matches
        // its key.
        string n = (net ?? "").Trim().ToUpperInvariant();
        if (n.Length == 0) return a;
        // An exact table entry wins over every pattern below. For example, "ERR_INT_N" gets its
        // fixed text instead of a token-by-token expansion.
        if (Pasti.TryGetValue(n, out var tepat))
        {
            a.Kepanjangan = tepat.Kepanjangan; a.Penjelasan = tepat.Penjelasan;
            return a;
        }
        // VREG_L1_1P80 = Voltage Regulator keluaran 1,80 V rel L1 (LDO)
        var v = System.Text.RegularExpressions.Regex.Match(n, @"^VREG_(.+)_(\d)P(\d{1,3})$");
        if (v.Success)
        {
            string rel = v.Groups[1].Value;
            // PadRight only widens a short fraction: "1P8" gives "1,80" and "1P80" stays "1,80". A
            // three-digit fraction is kept whole, so "1P200" gives "1,200".
            string nilai = v.Groups[2].Value + "," + v.Groups[3].Value.PadRight(2, '0');
            // Only the first letter of the rail decides the type: L gives LDO, S gives SMPS, and
            // anything else the plain word "regulator". For example, S4A gives "SMPS (buck)".
            string jenis = rel.StartsWith("L", StringComparison.Ordinal) ? "LDO" :
                           rel.StartsWith("S", StringComparison.Ordinal) ? "SMPS (buck)" : "regulator";
            a.Kepanjangan = "Voltage Regulator — rel " + rel + ", " + jenis + " " + nilai + " V";
            a.Penjelasan = "Keluaran regulator daya ke SoC. Di mode dioda nilainya mengikuti beban rail, jadi bandingkan antar board sejenis.";
            return a;
        }
        // NET16 = nama otomatis Borneo untuk NET tanpa nama
        var auto = System.Text.RegularExpressions.Regex.Match(n, @"^NET(\d+)$");
        if (auto.Success)
        {
            a.Kepanjangan = "Nama NET otomatis Borneo (Net" + auto.Groups[1].Value + ")";
            a.Penjelasan = "Borneo memberi nomor sendiri karena nama asli tidak terbaca; arti teknisnya tidak diketahui.";
            // Pola is set here for auto-numbered names. In the token path below it is set only
            // when some token stayed untranslated.
            a.Pola = true; return a;
        }
        // GPIO_50 = General Purpose Input/Output nomor 50 — fungsinya tergantung rangkaian board
        var g = System.Text.RegularExpressions.Regex.Match(n, @"^GPIO_?(\d{1,3})$");
        if (g.Success)
        {
            a.Kepanjangan = "General Purpose Input/Output nomor " + g.Groups[1].Value;
            a.Penjelasan = "Pin serba guna SoC; fungsinya tergantung rangkaian di board ini.";
            return a;
        }
        // Susun dari serpihan; lane MIPI/PCIE mendapat arah + dan -
        string[] bagian = n.Split('_', StringSplitOptions.RemoveEmptyEntries);
        var hasil = new List<string>();
        // dikenal counts translated tokens only. Pure numbers are added but not counted, so a name
        // like "12_34" returns the empty result. bersisa records that at least one token was kept
        // verbatim.
        int dikenal = 0; bool bersisa = false;
        // The order of the checks matters. The sign, active-low, direction and lane rules run
        // before the Kata lookup, so a token such as "L0" or "P" is read by position, not looked
        // up.
        foreach (string b in bagian)
        {
            // P/M sesudah lane atau data jadi "diferensial positif/negatif"; N jadi "aktif rendah"
            if (System.Text.RegularExpressions.Regex.IsMatch(b, @"^[PM]$") && hasil.Count > 0 &&
                (hasil[hasil.Count - 1].Contains("Lane") || hasil[hasil.Count - 1].Contains("Data")))
            { hasil.Add(b == "P" ? "Positive" : "Negative"); dikenal++; continue; }
            // N after any earlier token becomes "aktif rendah". N as the first token has no
            // predecessor, is not in Kata, and ends up kept verbatim.
            if (b == "N" && hasil.Count > 0) { hasil.Add("aktif rendah"); dikenal++; continue; }
            // Arah data: RX0/TX0; lane: L0/L1
            if (System.Text.RegularExpressions.Regex.IsMatch(b, @"^(RX|TX)\d$"))
            {
                // b[2] is the single digit the regex allows, so "TX0" becomes "Transmit 0".
                hasil.Add((b.Substring(0, 2) == "RX" ? "Receive" : "Transmit") + " " + b[2]);
                dikenal++; continue;
            }
            // Exactly one digit is required. "L10" reaches the prefix rule, where "L" is not a
            // Kata key, so it stays verbatim.
            if (System.Text.RegularExpressions.Regex.IsMatch(b, @"^L\d$"))
            { hasil.Add("Lane " + b[1]); dikenal++; continue; }
            // Angka murni (nomor jalur/paket) dibiarkan apa adanya
            if (System.Text.RegularExpressions.Regex.IsMatch(b, @"^\d+$")) { hasil.Add(b); continue; }
            if (Kata.TryGetValue(b, out var baca)) { hasil.Add(baca); dikenal++; continue; }
            // Awalan dikenal + angka pin, contoh CSI2/MIPI0
            string huruf = System.Text.RegularExpressions.Regex.Replace(b, @"\d+$", "");
            if (huruf.Length > 0 && huruf != b && Kata.TryGetValue(huruf, out var bacaHuruf))
            { hasil.Add(bacaHuruf + " " + b.Substring(huruf.Length)); dikenal++; continue; }
            // Unknown tokens stay in place, so the expansion keeps the original token order.
            bersisa = true; hasil.Add(b);
        }
        if (dikenal == 0) return a;
        // Trace BT_EN: the tokens give "Bluetooth · Enable" and dikenal is 2. The "_EN" rule
        // supplies the explanation, and Pola stays false.
        a.Kepanjangan = string.Join(" · ", hasil);
        // The explanation is chosen from the whole normalised name, not from the translated
        // tokens.
        a.Penjelasan = PenjelasanUmum(n);
        a.Pola = bersisa;
        return a;
    }
    /// <summary>Fungsi jalur secara umum, dipakai saat NET belum ada di kamus pasti.</summary>
    private static string PenjelasanUmum(string nama)
    {
        // The checks run in order and the first match wins. The interface prefixes come before the
        // substring rules, so "UFS_RESET_N" gets the storage text even though it contains RESET. A
        // name starting with bare "DSI" matches no rule and gets the generic text.
        if (nama.StartsWith("CSI", StringComparison.Ordinal))
            return "Jalur kamera MIPI; pasangan P/M harus mirip nilainya.";
        if (nama.StartsWith("MIPI_DSI", StringComparison.Ordinal) || nama.StartsWith("LCD", StringComparison.Ordinal))
            return "Jalur layar MIPI; pasangan P/M harus mirip nilainya.";
        if (nama.StartsWith("UFS", StringComparison.Ordinal))
            return "Jalur penyimpanan UFS; pasangan P/M harus mirip nilainya.";
        if (nama.StartsWith("PCIE", StringComparison.Ordinal))
            return "Jalur PCI Express ke Wi-Fi atau modem; pasangan P/M harus mirip.";
        if (nama.Contains("JTAG", StringComparison.Ordinal))
            return "Pin debug CPU; hanya dipakai saat flashing/diagnosa.";
        // Contains makes these rules match anywhere in the name. "SPMI" does not contain "SPI", so
        // the SPI rule skips it.
        if (nama.Contains("UART", StringComparison.Ordinal))
            return "Jalur komunikasi serial; cek dengan mengukur tegangan diam (biasanya 1,8 V).";
        if (nama.Contains("I2C", StringComparison.Ordinal))
            return "Bus I2C; SCL dan SDA punya nilai dioda yang berdekatan.";
        if (nama.Contains("SPI", StringComparison.Ordinal))
            return "Bus SPI; CLK, CS, MISO, MOSI bergerak bersamaan saat dipakai.";
        // "_INT" is tested before the reset and enable rules, so a name containing both "_INT" and
        // "_EN" gets the interrupt text.
        if (nama.Contains("_INT", StringComparison.Ordinal))
            return "Jalur interupsi; biasanya diam di tegangan tinggi dan turun saat kejadian.";
        if (nama.Contains("RESET", StringComparison.Ordinal) || nama.Contains("_RST", StringComparison.Ordinal))
            return "Jalur reset; aktif saat level rendah (N = active low).";
        // This is a plain substring test, so any name with "_EN" somewhere in it, such as
        // "_ENABLE", lands here if no earlier rule matched.
        if (nama.Contains("_EN", StringComparison.Ordinal))
            return "Jalur enable: mengaktifkan IC/rail terkait.";
        return "Nama mengikuti pola singkatan pabrik; fungsinya jalur sinyal/kontrol. Nilai dioda dipakai sebagai pembanding antar board.";
    }

    /// <summary>Catatan bacaan satu nilai dioda.</summary>
    internal static string NilaiDioda(string nilai)
    {
        // Null or blank input gives an empty note. Upper-casing makes "ol" match the OL case too.
        string t = (nilai ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return "";
        if (t == "OL") return "OL = tidak ada sambungan (open) ke GND saat diukur mode dioda.";
        // A comma is accepted as the decimal separator by turning it into a dot before invariant
        // parsing. Text with a unit such as "0.45 V" does not parse and returns an empty note.
        if (!decimal.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal v)) return "";
        // The bands run from the bottom up. 0.02 or below counts as a short, and negative readings
        // fall here too. 0.10 is very low. 0.15 through 0.85 is normal. 0.86 and above is the rail
        // or loaded-line band.
        if (v <= 0.02m) return "≈0 V: jalur ini tampak hubung singkat ke GND — periksa sebelum menyalakan board.";
        if (v < 0.15m) return "Nilai sangat rendah: curigai jalur bocor/hubung singkat.";
        if (v <= 0.85m) return "Rentang wajar junction dioda (0,15–0,85 V).";
        return "Di atas 0,85 V: umum pada rel daya atau jalur berbeban; bandingkan dengan pin sejenis.";
    }

    /// <summary>NET yang sudah dipastikan artinya.</summary>
    private static readonly Dictionary<string, ArtiNet> Pasti = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ACCEL_INT"] = new() { Kepanjangan = "Accelerometer Interrupt", Penjelasan = "Interupsi sensor akselerometer (getar/orientasi layar) ke CPU." },
        ["ALS_INT"] = new() { Kepanjangan = "Ambient Light Sensor Interrupt", Penjelasan = "Interupsi sensor cahaya yang mengatur kecerahan layar." },
        ["AP2MDM_ERR_FATAL"] = new() { Kepanjangan = "Application Processor to Modem — Error Fatal", Penjelasan = "Sinyal AP memberi tahu modem bahwa ada error fatal." },
        ["AP2MDM_STATUS"] = new() { Kepanjangan = "Application Processor to Modem — Status", Penjelasan = "Sinyal status AP ke modem saat boot." },
        ["APPS_I2C_SCL"] = new() { Kepanjangan = "Applications I2C — Serial Clock", Penjelasan = "Detak bus I2C untuk periferal lambat (sensor, charger)." },
        ["APPS_I2C_SDA"] = new() { Kepanjangan = "Applications I2C — Serial Data", Penjelasan = "Data bus I2C untuk periferal lambat (sensor, charger)." },
        ["AUXSPKR_INT"] = new() { Kepanjangan = "Auxiliary Speaker Interrupt", Penjelasan = "Interupsi IC speaker tambahan ke CPU." },
        ["DEBUG_UART_RX"] = new() { Kepanjangan = "Debug UART — Receive", Penjelasan = "Port serial debug SoC; dipakai membaca log boot." },
        ["DEBUG_UART_TX"] = new() { Kepanjangan = "Debug UART — Transmit", Penjelasan = "Port serial debug SoC; dipakai membaca log boot." },
        ["DISP_TE"] = new() { Kepanjangan = "Display Tearing Effect", Penjelasan = "Sinkron panel layar supaya gambar tidak robek saat digulir." },
        ["DNC6"] = new() { Kepanjangan = "Do Not Connect 6", Penjelasan = "Pin tanpa sambungan; Borneo menandainya DNC." },
        ["EBI02_CAL"] = new() { Kepanjangan = "External Bus Interface 02 — Calibration", Penjelasan = "Pin kalibrasi bus memori DDR; nilainya harus mirip pasangannya." },
        ["EBI13_CAL"] = new() { Kepanjangan = "External Bus Interface 13 — Calibration", Penjelasan = "Pin kalibrasi bus memori DDR; nilainya harus mirip pasangannya." },
        ["ERR_INT_N"] = new() { Kepanjangan = "Error Interrupt (aktif rendah)", Penjelasan = "Sinyal interupsi error; aktif saat levelnya rendah." },
        ["FORCED_USB_BOOT"] = new() { Kepanjangan = "Forced USB Boot", Penjelasan = "Memaksa SoC masuk mode USB boot (EDL/9008) walau HP mati total." },
        ["GYRO_INT"] = new() { Kepanjangan = "Gyroscope Interrupt", Penjelasan = "Interupsi sensor gyroscope ke CPU." },
        ["HST_SW_CTRL"] = new() { Kepanjangan = "High-Speed Transport — Switch Control", Penjelasan = "Saklar pemilih jalur HST (bus cepat AP ↔ chip konektivitas Wi-Fi/BT). Diukur mode dioda sebagai pembanding jalur kontrol." },
        ["INFARED_SPI_MOSI"] = new() { Kepanjangan = "Infrared SPI — Master Out Slave In", Penjelasan = "Jalur data pengirim IR (blaster); nama di Borneo tertulis INFARED." },
        ["LCD_RESET_N"] = new() { Kepanjangan = "LCD Reset (aktif rendah)", Penjelasan = "Reset panel layar; harus tinggi saat layar dipakai." },
        ["OLED_DET"] = new() { Kepanjangan = "OLED Detect", Penjelasan = "Deteksi panel OLED terpasang pada board." },
        ["PM8008_I2C_SCL"] = new() { Kepanjangan = "PM8008 (PMIC kamera) — I2C Serial Clock", Penjelasan = "Detak bus I2C ke PMIC kamera PM8008." },
        ["PM8008_I2C_SDA"] = new() { Kepanjangan = "PM8008 (PMIC kamera) — I2C Serial Data", Penjelasan = "Data bus I2C ke PMIC kamera PM8008." },
        ["PM8008_IRQ"] = new() { Kepanjangan = "PM8008 (PMIC kamera) — Interrupt", Penjelasan = "Interupsi PMIC kamera ke CPU." },
        ["PM8008_RESET_N"] = new() { Kepanjangan = "PM8008 (PMIC kamera) — Reset (aktif rendah)", Penjelasan = "Reset PMIC kamera; harus tinggi saat kamera dipakai." },
        ["PMIC_SPMI_CLK"] = new() { Kepanjangan = "PMIC SPMI — Clock", Penjelasan = "Detak bus SPMI antara SoC dan PMIC pengatur daya." },
        ["PMIC_SPMI_DATA"] = new() { Kepanjangan = "PMIC SPMI — Data", Penjelasan = "Data bus SPMI antara SoC dan PMIC pengatur daya." },
        ["REFGEN_REXT0"] = new() { Kepanjangan = "Reference Generator — External Resistor 0", Penjelasan = "Pin resistor acuan eksternal; di board ada resistor ke GND." },
        ["REFGEN_REXT1"] = new() { Kepanjangan = "Reference Generator — External Resistor 1", Penjelasan = "Pin resistor acuan eksternal; di board ada resistor ke GND." },
        ["RESOUT_N"] = new() { Kepanjangan = "Reset Out (aktif rendah)", Penjelasan = "Reset dari SoC ke periferal; aktif saat levelnya rendah." },
        ["SDM_RESIN_N"] = new() { Kepanjangan = "Snapdragon — Reset In (aktif rendah)", Penjelasan = "Jalur tombol/daya reset masuk ke SoC." },
        ["SDM_WDOG_DISABLE"] = new() { Kepanjangan = "Snapdragon — Watchdog Disable", Penjelasan = "Menonaktifkan watchdog SoC; dipakai saat debug." },
        ["SLEEP_CLK"] = new() { Kepanjangan = "Sleep Clock", Penjelasan = "Detak 32,768 kHz untuk mode tidur SoC; harus berdetak." },
        ["USB0_HS_DM"] = new() { Kepanjangan = "USB 0 High-Speed — Data Minus", Penjelasan = "Jalur data USB; pasangan dengan DP." },
        ["USB0_HS_DP"] = new() { Kepanjangan = "USB 0 High-Speed — Data Plus", Penjelasan = "Jalur data USB; pasangan dengan DM." },
        ["USB_AUDIO_INT"] = new() { Kepanjangan = "USB Audio Interrupt", Penjelasan = "Interupsi IC audio USB ke CPU." },
        ["USB_CC_DIR"] = new() { Kepanjangan = "USB Type-C — Configuration Channel Direction", Penjelasan = "Arah jalur CC pada konektor USB-C." },
        ["VREF_MSM"] = new() { Kepanjangan = "Voltage Reference MSM (SoC)", Penjelasan = "Tegangan acuan internal SoC; nilainya khas, jangan disamakan dengan pin sinyal." },
        ["ZQ_A"] = new() { Kepanjangan = "ZQ Calibration — kanal A", Penjelasan = "Resistor kalibrasi impedansi DRAM; terhubung ke resistor ke GND." },
        ["ZQ_D"] = new() { Kepanjangan = "ZQ Calibration — kanal D", Penjelasan = "Resistor kalibrasi impedansi DRAM; terhubung ke resistor ke GND." },
        ["unknown"] = new() { Kepanjangan = "NET tanpa nama", Penjelasan = "Borneo menulis 'unknown': nama NET tidak terbaca atau memang tidak ada." },
        ["GND"] = new() { Kepanjangan = "Ground (GND)", Penjelasan = "Titik ground board — acuan semua pengukuran voltase dan dioda. Probe hitam menempel di sini." },
        ["BATERAI"] = new() { Kepanjangan = "Baterai (BAT+)", Penjelasan = "Tegangan baterai langsung di konektor baterai (3,7–4,4 V); diukur VOLT DC ke GND." },
        ["BAT ID"] = new() { Kepanjangan = "Battery ID", Penjelasan = "Pin resistor penanda baterai asli; nilainya dibaca PMIC lewat pembagi tegangan." },
        ["BAT TEMP"] = new() { Kepanjangan = "Battery Temperature", Penjelasan = "Pin NTC suhu baterai; PMIC memakai nilainya untuk menghentikan pengisian saat baterai panas." },
        ["ARUS STORAGE"] = new() { Kepanjangan = "Arus storage (mA)", Penjelasan = "Konsumsi arus eMMC/UFS; diukur dengan mode arus seri, bukan voltase. Nilai wajar bergantung mode kerja storage." },
    };
    /// <summary>Serpihan nama jalur → kepanjangan (sesuai pola penamaan MSM).</summary>
    private static readonly Dictionary<string, string> Kata = new(StringComparer.OrdinalIgnoreCase)
    {
        // Umum
        ["ACCEL"] = "Accelerometer", ["ALS"] = "Ambient Light Sensor",
        ["APPS"] = "Applications", ["AP"] = "Application Processor", ["MDM"] = "Modem",
        ["IPC"] = "Inter-Processor Communication",
        ["ERR"] = "Error", ["FATAL"] = "Fatal", ["STATUS"] = "Status",
        ["INT"] = "Interrupt", ["IRQ"] = "Interrupt",
        // Bus
        ["I2C"] = "I2C", ["SCL"] = "Serial Clock", ["SDA"] = "Serial Data",
        ["SPI"] = "SPI", ["CLK"] = "Clock", ["CS"] = "Chip Select",
        ["MISO"] = "Master In Slave Out", ["MOSI"] = "Master Out Slave In",
        ["UART"] = "UART", ["TX"] = "Transmit", ["RX"] = "Receive",
        ["CTS"] = "Clear To Send", ["RFR"] = "Ready For Receive",
        // Kontrol
        ["EN"] = "Enable", ["BT"] = "Bluetooth", ["BLE"] = "Bluetooth Low Energy",
        ["WLAN"] = "WLAN", ["SNS"] = "Sensor", ["SLIM"] = "SLIMbus",
        ["SW"] = "Switch", ["CTRL"] = "Control", ["CAM"] = "Camera",
        ["RESET"] = "Reset", ["RST"] = "Reset", ["RSTN"] = "Reset (aktif rendah)",
        ["PWR"] = "Power", ["DRV"] = "Driver", ["VREF"] = "Voltage Reference",
        // Chip & antarmuka
        ["MSM"] = "MSM (serial SoC Qualcomm)", ["SDM"] = "Snapdragon",
        ["UFS"] = "Universal Flash Storage", ["USB"] = "USB",
        ["HS"] = "High Speed", ["DM"] = "Data Minus", ["DP"] = "Data Plus",
        ["CC"] = "Configuration Channel", ["DIR"] = "Direction", ["AUDIO"] = "Audio",
        ["CSI"] = "Camera Serial Interface", ["DSI"] = "Display Serial Interface",
        ["MIPI"] = "MIPI", ["LN"] = "Lane", ["LANE"] = "Lane",
        ["DISP"] = "Display", ["TE"] = "Tearing Effect", ["TS"] = "Touch Screen",
        ["WCD"] = "WCD (codec audio Qualcomm)",
        ["SWR"] = "SoundWire", ["SPKR"] = "Speaker",
        ["I2S"] = "I2S", ["BCK"] = "Bit Clock", ["WS"] = "Word Select",
        ["DIN"] = "Data In", ["DOUT"] = "Data Out", ["PA"] = "Power Amplifier",
        ["SSC"] = "Snapdragon Sensor Core", ["MAG"] = "Magnetometer",
        ["SLEEP"] = "Sleep", ["ZQ"] = "ZQ Calibration",
        ["HST"] = "High-Speed Transport", ["PCIE"] = "PCI Express",
        ["WAKE"] = "Wake", ["REFCLK"] = "Reference Clock",
        ["GPIO"] = "General Purpose Input/Output",
        // JTAG & debug
        ["JTAG"] = "JTAG", ["TCK"] = "Test Clock", ["TDI"] = "Test Data In",
        ["TDO"] = "Test Data Out", ["TMS"] = "Test Mode Select",
        ["TRST"] = "Test Reset", ["SRST"] = "System Reset",
        ["RESIN"] = "Reset In", ["WDOG"] = "Watchdog", ["DISABLE"] = "Disable",
        ["FOD"] = "Fingerprint On Display", ["HAP"] = "Haptic",
        ["GYRO"] = "Gyroscope", ["NFC"] = "Near Field Communication",
        ["SE"] = "Secure Element", ["DWL"] = "Download", ["DET"] = "Detect",
        ["EBI"] = "External Bus Interface", ["CAL"] = "Calibration",
        // Tambahan
        ["LCD"] = "Liquid Crystal Display",
        ["PMIC"] = "Power Management IC",
        ["SPMI"] = "System Power Management Interface",
        ["DATA"] = "Data",
        ["FORCED"] = "Forced",
        ["BOOT"] = "Boot",
        ["DEBUG"] = "Debug",
        ["AUXSPKR"] = "Auxiliary Speaker",
        ["DNC"] = "Do Not Connect",
        ["REFGEN"] = "Reference Generator",
        ["REXT"] = "External Resistor",
        ["RESOUT"] = "Reset Out",
        ["INFARED"] = "Infrared (tulisan Borneo)",
        ["USB_AUDIO"] = "USB Audio",
    };
}

/// <summary>
/// Kamus arti NET yang dimengerti AI. Hasil tanya AI disimpan permanen di file lokal supaya
/// NET yang sama tidak ditanya ulang (hemat AI).
/// </summary>
internal static class NetKamusAi
{
    /// <summary>
    /// Shape of one cached answer in the JSON file. The JsonPropertyName attributes fix the
    /// lower-case keys on disk, so renaming the properties keeps existing files readable.
    /// </summary>
    private sealed class Entri
    {
        [System.Text.Json.Serialization.JsonPropertyName("kepanjangan")]
        public string Kepanjangan { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("penjelasan")]
        public string Penjelasan { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("sumber")]
        public string Sumber { get; set; } = "";
        /// <summary>
        /// The time is stored as local-time text in "yyyy-MM-dd HH:mm" form, not as a DateTime.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("waktu")]
        public string Waktu { get; set; } = "";
    }
    /// <summary>
    /// Guards _kamus and the file write. Muat and Simpan expect the caller to already hold it.
    /// </summary>
    private static readonly object Kunci = new();
    private static readonly string Jalur =
        System.IO.Path.Combine(AppDataPaths.Root, "net_kamus_ai.json");
    /// <summary>
    /// Null until the first Muat. After that it stays set, so the file is read at most once per
    /// process and later changes on disk are not seen.
    /// </summary>
    private static Dictionary<string, Entri>? _kamus;
    internal static string JalurCache => Jalur;
    /// <summary>
    /// Reading the count loads the file if it has not been loaded yet.
    /// </summary>
    internal static int Jumlah { get { lock (Kunci) return Muat().Count; } }
    /// <summary>
    /// Returns the shared dictionary and must be called under Kunci. A missing file, unreadable
    /// file or invalid JSON gives an empty dictionary instead of an exception.
    /// </summary>
    private static Dictionary<string, Entri> Muat()
    {
        if (_kamus != null) return _kamus;
        try
        {
            // System.Text.Json builds the loaded dictionary with the default case-sensitive
            // comparer. Lookups still hit because every key is upper-cased before it is stored or
            // looked up.
            if (System.IO.File.Exists(Jalur))
                _kamus = System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string, Entri>>(System.IO.File.ReadAllText(Jalur));
        }
        catch { }
        // This covers three cases: no file, a swallowed exception, and a file whose content is
        // JSON null.
        _kamus ??= new Dictionary<string, Entri>(StringComparer.OrdinalIgnoreCase);
        return _kamus;
    }
    /// <summary>Hanya dari cache; tidak menghubungi AI.</summary>
    internal static bool CobaCache(string net, out ArtiNet arti)
    {
        // Returns false with an empty ArtiNet on a miss, so the caller can fall back to
        // NetKamus.Cari.
        arti = new ArtiNet();
        string n = (net ?? "").Trim().ToUpperInvariant();
        if (n.Length == 0) return false;
        Entri? e;
        // The lock covers only the lookup. Reading the entry afterwards is fine because TanyaAsync
        // replaces entries with new objects and never edits one in place.
        lock (Kunci) { if (!Muat().TryGetValue(n, out e)) return false; }
        // An entry with a blank expansion counts as absent, so the caller falls back.
        if (e == null || e.Kepanjangan.Trim().Length == 0) return false;
        arti.Kepanjangan = e.Kepanjangan.Trim();
        arti.Penjelasan = (e.Penjelasan ?? "").Trim();
        arti.Sumber = (e.Sumber ?? "").Trim();
        arti.Waktu = (e.Waktu ?? "").Trim();
        // Marks the result as coming from the AI cache, unlike the results of NetKamus.Cari.
        arti.DariAi = true;
        return true;
    }
    /// <summary>
    /// Tanya AI satu NET; jawaban disimpan permanen.
    /// (false, pesan) pada kesalahan.
    /// </summary>
    internal static async Task<(bool Ok, string Pesan)> TanyaAsync(string net, string? ic,
        CancellationToken ct = default)
    {
        string nama = (net ?? "").Trim().ToUpperInvariant();
        if (nama.Length == 0) return (false, "Sel ini tidak punya nama NET.");
        // A net already in the cache reports success without contacting the AI at all.
        lock (Kunci) { if (Muat().ContainsKey(nama)) return (true, ""); }
        // The await runs outside the lock. Two calls for the same net can both ask, and the later
        // write at the store step wins. The prompt asks for two labelled lines, and the IC line is
        // included only when one is given.
        var ai = await ProgramServis.UsbAiAnalyzer.TanyaAsync(
            "Jelaskan singkatan nama NET pada jalur board HP (skematik/boardview).\n" +
            "NET: " + nama + "\n" +
            (string.IsNullOrWhiteSpace(ic) ? "" : "IC yang dipilih: " + ic.Trim().ToUpperInvariant() + "\n") +
            "Balas HANYA dua baris tanpa markdown:\n" +
            "KEPANJANGAN: <kepanjangan singkatan>\n" +
            "PENJELASAN: <1-2 kalimat bahasa Indonesia: fungsi jalur dan cara cek dengan multimeter mode dioda>\n" +
            "Jika tidak yakin, tulis KEPANJANGAN: (tidak diketahui) lalu jelaskan singkat alasannya.",
            ct).ConfigureAwait(false);
        // Nothing is stored on failure, so a later call for the same net asks again.
        if (!ai.Success)
            return (false, ai.Error.Length > 0 ? ai.Error : "AI tidak menjawab.");
        // The reply is flattened to plain text before Ambil searches it for the labels.
        string t = ProgramServis.UsbAiAnalyzer.FormatAnalisisPlainText(ai.Analysis);
        string kp = Ambil(t, "KEPANJANGAN");
        string pj = Ambil(t, "PENJELASAN");
        // If neither label is found, the whole reply becomes the explanation.
        if (kp.Length == 0 && pj.Length == 0) pj = t.Trim();
        // These placeholders keep the stored expansion non-blank, so CobaCache serves the entry
        // from now on and the net is not asked again.
        if (kp.Length == 0) kp = "(AI tidak memberi kepanjangan)";
        if (pj.Length == 0) pj = "Belum ada penjelasan dari AI.";
        var e = new Entri
        {
            Kepanjangan = kp,
            Penjelasan = pj,
            Sumber = ai.Provider, Waktu = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        };
        // The entry is added and the whole file rewritten under one lock, so concurrent saves
        // cannot interleave.
        lock (Kunci) { Muat()[nama] = e; Simpan(); }
        return (true, "");
    }
    /// <summary>
    /// Collects the text after "LABEL:" plus any following non-blank lines, up to the next label
    /// line. For "PENJELASAN: Mengaktifkan" followed by "chip BT", it returns "Mengaktifkan chip
    /// BT".
    /// </summary>
    private static string Ambil(string teks, string label)
    {
        string pola = label + ":";
        var hasil = new List<string>(); bool mulai = false;
        foreach (var baris in teks.Split('\n'))
        {
            // Trim also drops a trailing '\r', so replies with CRLF line breaks split cleanly on
            // '\n'.
            string b = baris.Trim();
            // The own-label check runs before the other-label check. A repeated own label
            // therefore adds more text instead of stopping.
            if (b.StartsWith(pola, StringComparison.OrdinalIgnoreCase))
            {
                mulai = true;
                string sisa = b.Substring(pola.Length).Trim();
                if (sisa.Length > 0) hasil.Add(sisa);
                continue;
            }
            if (b.StartsWith("KEPANJANGAN:", StringComparison.OrdinalIgnoreCase) ||
                b.StartsWith("PENJELASAN:", StringComparison.OrdinalIgnoreCase))
            {
                // A label line stops collection only after collecting has started. A label before
                // the wanted one is simply skipped.
                if (mulai) break; continue;
            }
            if (mulai && b.Length > 0) hasil.Add(b);
        }
        return string.Join(" ", hasil).Trim();
    }
    /// <summary>
    /// Serialises the whole in-memory dictionary, must be called under Kunci, and creates the
    /// folder if it is missing. Errors are swallowed, so a failed write keeps the answer only for
    /// the current session.
    /// </summary>
    private static void Simpan()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Jalur);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            string json = System.Text.Json.JsonSerializer.Serialize(Muat(),
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // WriteAllText replaces the whole file, so the file always mirrors the in-memory
            // dictionary at the moment of the last successful save.
            System.IO.File.WriteAllText(Jalur, json);
        }
        catch { }
    }
}
