/*
 * Turns a schematic net name such as EMI_DQ0 or VCN33 into per-token explanations and a one-line
 * combined reading, using an embedded pipe-separated glossary of common abbreviations. The
 * glossary text is parsed once, during static initialization, into a case-insensitive dictionary
 * that every lookup shares. Split breaks the net name into uppercase tokens. Explain then walks
 * those tokens, using the previous token for context such as rail voltages, active-low suffixes
 * and V-prefixed rails, and ExplainText renders Explain's result as plain text. The dictionary is
 * written only by Build.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaTo.WinForms;

public static class JalurTokenDict
{
    /// <summary>
    /// One output row of Explain: the token as split, its explanation text, and Dikenal. Dikenal is
    /// false only when the exact lookup and both fallbacks miss the dictionary; digit-only tokens
    /// always count as known.
    /// </summary>
    public sealed record Line(string Token, string Teks, bool Dikenal);

    /// <summary>
    /// Number of distinct keys in the glossary, after lines that repeat a token (in any letter
    /// case) have collapsed into one entry.
    /// </summary>
    public static int Count => _kamus.Count;

    /// <summary>
    /// Filled by Build during static initialization; Raw is a const, so its text is available even
    /// though it is declared below this field.
    /// </summary>
    private static readonly Dictionary<string, TokenInfo> _kamus = Build();

    /// <summary>
    /// Each non-blank line is token|flag|meaning|function. Flag P marks a fixed meaning, and any
    /// other flag (K here) marks one that depends on context. Build ignores lines with fewer than
    /// four fields, and any text after a fourth pipe is dropped.
    /// </summary>
    private const string Raw = """
EMI|P|External Memory Interface (antarmuka memori eksternal MediaTek)|Bus/kontroler di SoC MediaTek yang terhubung ke DRAM (LPDDR3/4/4X/5). Net EMI_* biasanya jalur data/alamat/clock/kontrol antara SoC dan chip RAM (atau eMCP/uMCP).
DRAM|P|Dynamic Random Access Memory|Chip RAM utama. Terhubung ke kontroler memori SoC (EMI/DDR PHY).
DDR|P|Double Data Rate (SDRAM)|Jenis RAM; net DDR_* = jalur antara kontroler memori dan RAM.
LPDDR|P|Low Power DDR|RAM ponsel/laptop tipis; rail VDD1/VDD2/VDDQ dan bus DQ/CA.
DQ|P|Data (bit data memori)|Jalur data dua arah SoC<->RAM, biasanya ber-impedansi terkontrol, berdioda ESD internal di kedua sisi.
DQS|P|Data Strobe|Sinyal strobe diferensial (DQS_T/DQS_C) untuk sampling data RAM.
DQM|P|Data Mask|Masking byte data saat tulis RAM (pada LPDDR4 disebut DMI).
DMI|P|Data Mask Inversion|Gabungan data mask/bus inversion pada LPDDR4/5.
CA|P|Command/Address|Bus perintah/alamat dari SoC ke RAM (LPDDR4/5).
CS|K|Chip Select (atau Current Sense pada rangkaian power)|Pada bus memori/SPI: memilih chip. Pada power: sense arus. Lihat konteks net.
CKE|P|Clock Enable|Mengaktifkan clock RAM (keluar dari power-down/self-refresh).
CLK|P|Clock|Sinyal detak/referensi waktu.
CK|P|Clock|Clock (sering diferensial CK_T/CK_C pada RAM, atau lane clock MIPI).
ODT|P|On-Die Termination|Kontrol terminasi internal RAM.
ZQ|P|ZQ Calibration|Pin kalibrasi impedansi RAM, ke resistor presisi (umumnya 240 ohm) ke GND/VDDQ.
VREF|P|Voltage Reference|Tegangan acuan (mis. VREF RAM = setengah VDDQ, atau acuan ADC).
EXTR|K|External / Extra (mis. external reset, trigger, atau reference)|Arti tidak baku. Dalam konteks EMI/DRAM kemungkinan sinyal eksternal pendukung RAM (mis. reset/referensi). Pastikan lewat schematic/ball map model.
RST|P|Reset|Sinyal reset IC/blok.
RESET|P|Reset|Sinyal reset.
RSTB|P|Reset Bar (reset active-low)|Reset aktif saat LOW; biasanya ditarik pull-up ke rail IO.
RSTN|P|Reset active-low|Reset aktif saat LOW.
INT|P|Interrupt|Sinyal interupsi dari IC (sensor/charger/PD/touch) ke SoC; umumnya open-drain dengan pull-up.
EINT|P|External Interrupt (MediaTek)|Jalur interupsi eksternal ke SoC MediaTek.
IRQ|P|Interrupt Request|Interupsi ke prosesor.
EN|P|Enable|Mengaktifkan regulator/IC.
PWR|P|Power|Daya/jalur power.
PMU|P|Power Management Unit|IC manajemen daya; net *_PMU = rail/sinyal yang berasal dari PMIC.
PMIC|P|Power Management IC|IC pembangkit rail (buck/LDO) untuk SoC dan periferal.
VPROC|P|Voltage Processor (rail CPU MediaTek)|Rail core CPU; beban besar, nilai ohm ke GND rendah bisa normal.
VCORE|P|Voltage Core|Rail inti SoC; kapasitansi besar, ohm rendah bisa normal.
VGPU|P|Voltage GPU|Rail GPU.
VMODEM|P|Voltage Modem|Rail blok modem/baseband.
VSRAM|P|Voltage SRAM|Rail SRAM internal SoC.
VIO18|P|Voltage IO 1.8 V|Rail IO 1.8 V, dipakai banyak IC (pull-up I2C, sensor, dll).
VIO28|P|Voltage IO 2.8 V|Rail IO 2.8 V.
VA|K|Voltage Analog|Rail analog (mis. VA12 = analog 1.2 V, VA18 = 1.8 V).
VEMC|P|Voltage eMMC (MediaTek)|Rail untuk eMMC/UFS (VCC memori flash).
VUFS|P|Voltage UFS|Rail untuk UFS.
VMCH|P|Voltage MicroSD/Memory Card Host|Rail kartu memori.
VMC|P|Voltage Memory Card|Rail IO kartu SD.
VSIM|P|Voltage SIM|Rail kartu SIM (1.8/3 V).
VUSB|P|Voltage USB|Rail USB PHY.
VBAT|P|Voltage Battery|Tegangan baterai.
VBATT|P|Voltage Battery|Tegangan baterai.
VSYS|P|Voltage System|Rail sistem utama setelah charger.
VCHG|P|Voltage Charger|Input charger.
VBUS|P|USB Bus Voltage|5 V (atau PD lebih tinggi) dari port USB.
VCC|P|Voltage Common Collector (catu IC)|Catu daya IC.
VDD|P|Voltage Drain Drain (catu IC)|Catu daya IC digital.
VDDQ|P|VDD untuk IO (Q) memori|Rail IO RAM.
VCCQ|P|VCC IO memori flash|Rail IO eMMC/UFS.
VPH|P|Voltage Phone (Qualcomm)|Rail sistem utama Qualcomm (VPH_PWR).
CC|P|Configuration Channel (USB-C)|Pin CC1/CC2 untuk deteksi orientasi/role/PD.
SBU|P|Sideband Use (USB-C)|Pin sideband (audio analog/DisplayPort AUX).
DP|K|Data Plus (USB D+) atau DisplayPort|Pada USB: D+. Pada video: DisplayPort. Lihat konteks.
DM|P|Data Minus (USB D-)|Jalur D- USB 2.0.
USB|P|Universal Serial Bus|Jalur USB.
MIPI|P|Mobile Industry Processor Interface|Standar antarmuka kamera/LCD (CSI/DSI).
CSI|P|Camera Serial Interface (MIPI)|Jalur data kamera ke SoC.
DSI|P|Display Serial Interface (MIPI)|Jalur data SoC ke LCD.
RDP|P|Receive Data Positive|Kaki positif pasangan diferensial terima (mis. lane data MIPI CSI di sisi SoC).
RDN|P|Receive Data Negative|Kaki negatif pasangan diferensial terima.
TDP|P|Transmit Data Positive|Kaki positif pasangan diferensial kirim.
TDN|P|Transmit Data Negative|Kaki negatif pasangan diferensial kirim.
RCP|P|Receive Clock Positive|Clock diferensial positif (MIPI).
RCN|P|Receive Clock Negative|Clock diferensial negatif (MIPI).
D|K|Data (lane/bit data)|Lane atau bit data (mis. D0-D3, DAT0-3).
DAT|P|Data|Jalur data (mis. MSDC DAT0-3).
SCL|P|Serial Clock (I2C)|Clock I2C, open-drain dengan pull-up ke rail IO.
SDA|P|Serial Data (I2C)|Data I2C, open-drain dengan pull-up.
I2C|P|Inter-Integrated Circuit|Bus kontrol 2 kabel.
SPI|P|Serial Peripheral Interface|Bus serial 4 kabel.
MOSI|P|Master Out Slave In|Data SPI dari master.
MISO|P|Master In Slave Out|Data SPI ke master.
SCK|P|Serial Clock (SPI)|Clock SPI.
UART|P|Universal Asynchronous Receiver Transmitter|Serial debug/modem.
TX|P|Transmit|Kirim.
RX|P|Receive|Terima.
TXD|P|Transmit Data|Kirim data serial.
RXD|P|Receive Data|Terima data serial.
GPIO|P|General Purpose Input/Output|Pin serbaguna SoC.
ADC|P|Analog to Digital Converter|Input ukur analog.
NTC|P|Negative Temperature Coefficient (thermistor)|Sensor suhu; resistansinya turun saat panas (mis. 10k/100k pada 25 C).
BSI|P|Battery Size Indicator|Pin identifikasi baterai (resistor ID).
BTEMP|P|Battery Temperature|Suhu baterai via NTC.
BATID|P|Battery ID|Identifikasi baterai.
ID|K|Identification (board/baterai/USB ID)|Pin identifikasi; biasanya resistor ke GND atau strap.
BOARD|P|Board|Papan/PCB (mis. BOARD_ID = identitas versi board).
KPCOL|P|Keypad Column|Kolom matriks tombol.
KPROW|P|Keypad Row|Baris matriks tombol.
PWRKEY|P|Power Key|Tombol power, biasanya ke PMIC.
HOMEKEY|P|Home Key|Tombol home.
VOL|P|Volume|Tombol volume (VOL_UP/VOL_DN).
UP|P|Up|Naik.
DN|P|Down|Turun.
LCM|P|LCD Module|Modul LCD.
LCD|P|Liquid Crystal Display|Layar.
BL|P|Backlight|Lampu latar LCD (LED driver, tegangan tinggi pada anoda).
LED|P|Light Emitting Diode|LED.
TP|K|Touch Panel (atau Test Point)|Umumnya touch panel (TP_INT, TP_RST); bisa juga test point.
TPD|K|Touch Panel Device|Perangkat/driver touch.
CTP|P|Capacitive Touch Panel|Touchscreen kapasitif.
AUD|P|Audio|Jalur audio.
SPK|P|Speaker|Speaker (output amplifier).
RCV|P|Receiver (speaker telepon)|Earpiece.
MIC|P|Microphone|Mikrofon (MICBIAS + sinyal).
HP|P|Headphone|Jalur headset.
ACC|K|Accelerometer (atau Accessory)|Sensor percepatan; pada konektor bisa berarti aksesori.
ALS|P|Ambient Light Sensor|Sensor cahaya.
PS|K|Proximity Sensor (atau Power Supply)|Umumnya sensor jarak.
GYRO|P|Gyroscope|Sensor giro.
FP|P|Fingerprint|Sensor sidik jari.
NFC|P|Near Field Communication|Modul NFC.
WIFI|P|Wireless Fidelity|Modul WiFi.
WLAN|P|Wireless LAN|WiFi.
BT|P|Bluetooth|Bluetooth.
GPS|P|Global Positioning System|Penerima GPS.
GNSS|P|Global Navigation Satellite System|Penerima navigasi satelit.
RF|P|Radio Frequency|Jalur sinyal radio.
PA|P|Power Amplifier|Penguat daya pemancar RF.
LNA|P|Low Noise Amplifier|Penguat penerima RF.
ANT|P|Antenna|Antena (sering DC-short ke GND lewat matching, ohm ~0 bisa normal).
TCXO|P|Temperature Compensated Crystal Oscillator|Osilator referensi (mis. 26 MHz).
XTAL|P|Crystal|Kristal osilator.
XO|P|Crystal Oscillator|Osilator kristal.
RTC|P|Real Time Clock|Jam (kristal 32.768 kHz, backup).
MSDC|P|Memory Stick/SD Card Controller (MediaTek)|Kontroler SD/eMMC MediaTek (MSDC0 = eMMC, MSDC1 = microSD umumnya).
SD|P|Secure Digital|Kartu SD.
EMMC|P|embedded MultiMediaCard|Memori flash internal.
UFS|P|Universal Flash Storage|Memori flash internal cepat.
SIM|P|Subscriber Identity Module|Kartu SIM.
SRST|P|SIM Reset|Reset kartu SIM.
SCLK|P|SIM Clock (atau Serial Clock)|Clock kartu SIM.
SIO|P|SIM Input/Output|Data kartu SIM.
CAM|P|Camera|Kamera.
AF|P|Auto Focus|Motor fokus kamera (VCM).
OIS|P|Optical Image Stabilization|Stabilisasi optik.
FLASH|K|Flash LED (atau memori flash)|Umumnya LED flash kamera.
VIB|P|Vibrator|Motor getar.
CHG|P|Charger|IC/jalur charger.
OTG|P|On-The-Go (USB host)|Mode host / suplai 5 V keluar.
SENSE|P|Sense|Jalur pengukuran (tegangan/arus).
ISENSE|P|Current Sense|Pengukuran arus (resistor shunt; ohm sangat rendah normal).
CSP|P|Current Sense Positive|Sisi + shunt.
CSN|P|Current Sense Negative|Sisi - shunt.
NC|P|No Connect|Tidak terhubung (atau tidak dipasang).
GND|P|Ground|Massa/acuan 0 V; 0 ohm ke GND memang normal.
AGND|P|Analog Ground|Ground analog.
DGND|P|Digital Ground|Ground digital.
PP|P|Power Plane/Power Path (penamaan Apple)|Rail daya Apple (mis. PP1V8 = rail 1.8 V).
LDO|P|Low Dropout Regulator|Regulator linier.
BUCK|P|Buck Converter|Regulator step-down switching.
BOOST|P|Boost Converter|Regulator step-up.
LX|P|Switch node (induktor)|Titik switching buck/boost ke induktor; ohm ke rail output sangat rendah lewat induktor (normal).
SW|K|Switch node (atau switch)|Titik switching regulator.
FB|P|Feedback|Umpan balik pembagi tegangan regulator.
BOOT|K|Boot (mode boot atau bootstrap)|Strap mode boot atau kapasitor bootstrap.
BST|P|Bootstrap|Kapasitor bootstrap gate driver.
PG|P|Power Good|Indikator rail sudah stabil.
PGOOD|P|Power Good|Indikator rail stabil.
PWROK|P|Power OK|Sinyal daya OK.
SLP|P|Sleep|Sinyal tidur (mis. SLP_S3#).
SUSP|P|Suspend|Sinyal suspend.
S0|P|State S0 (menyala penuh)|Status ACPI hidup.
S3|P|State S3 (sleep/suspend to RAM)|Rail aktif saat S3 dan ke atas.
S4|P|State S4 (hibernate)|Status ACPI hibernasi.
S5|P|State S5 (soft off)|Rail always/standby.
PLTRST|P|Platform Reset|Reset platform dari PCH ke perangkat.
RSMRST|P|Resume Reset|Reset sumur resume PCH (dari EC).
PCH|P|Platform Controller Hub (Intel)|Chipset Intel.
FCH|P|Fusion Controller Hub (AMD)|Chipset AMD.
EC|P|Embedded Controller|Mikrokontroler laptop (power seq., keyboard, baterai).
KBC|P|Keyboard Controller|Pengendali keyboard (biasanya EC).
SMC|P|System Management Controller (Apple)|Pengendali sistem MacBook.
LPC|P|Low Pin Count bus|Bus PCH<->EC/TPM lama.
ESPI|P|Enhanced Serial Peripheral Interface|Pengganti LPC.
SMB|P|SMBus (System Management Bus)|Bus 2 kabel mirip I2C (baterai, charger).
SMBUS|P|System Management Bus|Bus manajemen.
PCIE|P|PCI Express|Bus serial kecepatan tinggi.
SATA|P|Serial ATA|Antarmuka storage.
NVME|P|NVM Express|SSD PCIe.
HDMI|P|High-Definition Multimedia Interface|Output video.
EDP|P|embedded DisplayPort|Jalur panel laptop.
LVDS|P|Low Voltage Differential Signaling|Jalur panel lama.
TBT|P|Thunderbolt|Antarmuka Thunderbolt.
TPM|P|Trusted Platform Module|Chip keamanan.
BIOS|P|Basic Input Output System|Firmware (chip SPI flash).
ACDET|P|AC Detect|Deteksi adaptor.
ACIN|P|AC In|Adaptor terpasang.
CSRP|P|Current Sense Resistor Positive|Shunt arus charger (sisi +).
CSRN|P|Current Sense Resistor Negative|Shunt arus charger (sisi -).
BATGATE|P|Battery Gate|Gate MOSFET jalur baterai.
VCCIN|P|VCC Input (Intel)|Rail input FIVR CPU Intel.
VCCCORE|P|VCC Core (Intel)|Rail core CPU.
VCCSA|P|VCC System Agent (Intel)|Rail system agent.
VCCGT|P|VCC Graphics (Intel)|Rail GPU terintegrasi.
VCCIO|P|VCC IO (Intel)|Rail IO CPU.
VCCST|P|VCC Sustain (Intel)|Rail sustain.
VCCPRIM|P|VCC Primary (Intel)|Rail primary/always PCH.
VDDCR|P|VDD Core Regulator (AMD)|Rail core AMD (VDDCR_CPU/SOC).
VCCRTC|P|VCC RTC|Rail RTC (baterai CMOS).
PWRBTN|P|Power Button|Tombol power laptop.
G3H|P|G3 Hot (Apple: selalu ada saat sumber daya ada)|Rail always-on Apple.
PPBUS|P|Power Bus utama (Apple)|Rail sistem utama MacBook.
CPU|P|Central Processing Unit|Prosesor.
SOC|P|System on Chip|Prosesor ponsel.
GPU|P|Graphics Processing Unit|Grafis.
AP|P|Application Processor|SoC utama.
BB|P|Baseband|Modem.
MODEM|P|Modem|Modem.
PD|K|Power Delivery (USB-C PD) atau Power Down|Umumnya IC USB PD (PD_INT); bisa juga sinyal power-down.
TYPEC|P|USB Type-C|Konektor USB-C.
VCONN|P|VCONN (USB-C)|Catu e-marker kabel lewat CC.
HDP|P|Hot Plug Detect|Deteksi sambungan display.
HPD|P|Hot Plug Detect|Deteksi sambungan display.
AUX|P|Auxiliary channel|Kanal bantu DisplayPort.
WAKE|P|Wake|Sinyal bangun.
DET|P|Detect|Deteksi.
SEL|P|Select|Pemilih.
CTRL|P|Control|Kontrol.
OUT|P|Output|Keluaran.
IN|P|Input|Masukan.
IO|P|Input/Output|Masukan/keluaran.
P|K|Positive (kaki positif)|Kaki positif pasangan diferensial.
N|K|Negative (kaki negatif / active-low)|Kaki negatif diferensial atau tanda active-low.
DIFF|P|Differential|Pasangan diferensial.
REF|P|Reference|Acuan.
BIAS|P|Bias|Tegangan bias.
MICBIAS|P|Microphone Bias|Catu mikrofon.
AVDD|P|Analog VDD|Catu analog.
DVDD|P|Digital VDD|Catu digital.
IOVDD|P|IO VDD|Catu IO.
VDDIO|P|VDD IO|Catu IO.
VDD1|P|VDD1 (LPDDR, 1.8 V)|Rail RAM.
VDD2|P|VDD2 (LPDDR, ~1.1 V)|Rail RAM.
VBST|P|Voltage Boost|Tegangan boost.
VOUT|P|Voltage Output|Tegangan keluaran.
VIN|P|Voltage Input|Tegangan masukan.
VREG|P|Voltage Regulator|Regulator.
VRTC|P|Voltage RTC|Catu RTC.
VXO|P|Voltage XO|Catu osilator.
VRF|P|Voltage RF|Catu RF.
VCN|P|Voltage Connectivity (MediaTek)|Catu WiFi/BT/GPS (VCN18/VCN33).
VFE|P|Voltage Front End|Catu RF front-end.
VCAMA|P|Voltage Camera Analog|Catu analog kamera.
VCAMD|P|Voltage Camera Digital|Catu digital kamera.
VCAMIO|P|Voltage Camera IO|Catu IO kamera.
VCAMAF|P|Voltage Camera Auto Focus|Catu AF.
VTOUCH|P|Voltage Touch|Catu touch.
VLCD|P|Voltage LCD|Catu LCD.
VSP|P|Voltage Source Positive (LCD)|Rail +5.x V panel.
VSN|P|Voltage Source Negative (LCD)|Rail -5.x V panel.
AVEE|P|Analog VEE (negatif panel)|Rail negatif panel.
ELVDD|P|EL VDD (OLED)|Rail positif OLED.
ELVSS|P|EL VSS (OLED)|Rail negatif OLED.
TE|P|Tearing Effect|Sinyal sinkron LCD.
PWM|P|Pulse Width Modulation|Kontrol PWM (backlight/vibrator).
SYNC|P|Synchronization|Sinkronisasi.
STROBE|P|Strobe|Pemicu flash.
TORCH|P|Torch|Mode senter flash.
HALL|P|Hall Sensor|Sensor magnet.
BARO|P|Barometer|Sensor tekanan.
MAG|P|Magnetometer|Kompas.
SAR|P|Specific Absorption Rate sensor|Sensor SAR (antena).
QI|P|Qi (wireless charging)|Pengisian nirkabel.
WLC|P|Wireless Charging|Pengisian nirkabel.
COIL|P|Coil|Kumparan (ohm sangat rendah normal).
FUEL|P|Fuel gauge|Pengukur kapasitas baterai.
FG|P|Fuel Gauge|Pengukur kapasitas baterai.
BAT|P|Battery|Baterai.
BATT|P|Battery|Baterai.
THERM|P|Thermistor|Termistor.
TEMP|P|Temperature|Suhu.
TS|K|Temperature Sense (atau Touch Screen)|Sensor suhu pada charger, atau touch screen.
LDO1|P|LDO nomor 1|Regulator linier kanal 1.
MAIN|P|Main|Utama.
SUB|P|Sub|Sekunder/board anak.
FPC|P|Flexible Printed Circuit|Kabel fleksibel.
BTB|P|Board To Board connector|Konektor antar board.
CONN|P|Connector|Konektor.
TVS|P|Transient Voltage Suppressor|Dioda pelindung lonjakan.
ESD|P|Electrostatic Discharge (proteksi)|Dioda proteksi ESD.
FUSE|P|Fuse|Sekring.
MOS|P|MOSFET|Saklar transistor.
DIODE|P|Diode|Dioda.
CAP|P|Capacitor|Kapasitor.
IND|P|Inductor|Induktor.
RES|P|Resistor|Resistor.
""";

    /// <summary>
    /// Parses Raw into the lookup table; a token listed twice keeps its last line because the
    /// indexer overwrites instead of throwing.
    /// </summary>
    private static Dictionary<string, TokenInfo> Build()
    {
        // OrdinalIgnoreCase makes every lookup, in Get and in Split, match regardless of case, so
        // vbus and VBUS hit the same entry.
        var d = new Dictionary<string, TokenInfo>(StringComparer.OrdinalIgnoreCase);
        // Splitting on newline alone leaves a trailing carriage return on CRLF text; the Trim on
        // the next line removes it along with the indentation.
        foreach (var line in Raw.Split('\n'))
        {
            var parts = line.Trim().Split('|');
            // Blank lines split into a single empty part and are skipped here.
            if (parts.Length >= 4)
            {
                // The key keeps the glossary spelling while the first argument is uppercased; only
                // the exact string P sets the certainty flag to true.
                d[parts[0]] = new TokenInfo(parts[0].ToUpperInvariant(), parts[1] == "P", parts[2], parts[3]);
            }
        }
        return d;
    }

    /// <summary>
    /// Returns the entry for a token in any letter case, or null when absent; Explain relies on
    /// that null to choose its fallbacks.
    /// </summary>
    public static TokenInfo? Get(string t) => _kamus.TryGetValue(t, out var v) ? v : null;

    /// <summary>Belah nama konvensi: pemisah _ - &#46; spasi, dan batas CamelCase.</summary>
    public static List<string> Split(string net)
    {
        var outList = new List<string>();
        // Separators are underscore, hyphen, dot, whitespace, slash, hash, square brackets and
        // parentheses. A run of them counts as one, and a leading or trailing separator yields an
        // empty part that the next check drops.
        foreach (var part in Regex.Split(net.Trim(), @"[_\-\.\s/#\[\]\(\)]+"))
        {
            if (part.Length == 0) continue;
            // A part that is itself a glossary key is kept whole, so VIO18 or LDO1 stays one token
            // instead of being cut into letters and digits.
            if (_kamus.ContainsKey(part))
            {
                outList.Add(part.ToUpperInvariant());
                continue;
            }
            // Otherwise a space is inserted at each lowercase-to-uppercase boundary, then each
            // word is cut into ASCII letter runs and digit runs and uppercased. Other characters,
            // such as + or non-ASCII letters, are dropped. For example, TpInt becomes TP and INT,
            // DQ0 becomes DQ and 0, and VCN33 becomes VCN and 33. An all-uppercase part such as
            // TPINT is not split.
            var camel = Regex.Replace(part, @"([a-z])([A-Z])", "$1 $2");
            foreach (var w in camel.Split(' '))
                foreach (Match m in Regex.Matches(w, @"[A-Za-z]+|[0-9]+"))
                    outList.Add(m.Value.ToUpperInvariant());
        }
        return outList;
    }

    /// <summary>
    /// Builds one Line per token plus a summary that joins the short meanings. Digit tokens add to
    /// the summary only when read as a voltage, so a name made only of numbers yields lines but an
    /// empty summary.
    /// </summary>
    public static (List<Line> Lines, string Ringkas) Explain(string net)
    {
        var toks = Split(net);
        var lines = new List<Line>();
        var combos = new List<string>();
        // Holds the last non-numeric token. Digit tokens do not update it, so in VCN_18_33 both
        // numbers are checked against VCN.
        string? prev = null;
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (Regex.IsMatch(t, @"^[0-9]+$"))
            {
                // A number is read as a voltage only if it has two or three digits and directly
                // follows a V-token whose own entry has an Arti beginning with Voltage. Tokens
                // matched through the B/N or V-prefix fallbacks have no entry of their own, so Get
                // returns null and any number after them is treated as an index.
                if (prev != null && prev.StartsWith("V") && Get(prev)?.Arti.StartsWith("Voltage") == true
                    && (t.Length == 2 || t.Length == 3))
                {
                    // The decimal point goes before the last digit for two digits and before the
                    // last two digits for three: the 12 in VA12 gives 1.2 V, and 125 gives 1.25 V.
                    var v = t.Length == 2 ? $"{t[0]}.{t[1]} V" : $"{t.Substring(0, t.Length - 2)}.{t.Substring(t.Length - 2)} V";
                    lines.Add(new Line(t, $"kemungkinan tegangan nominal {v} (konvensi umum penamaan rail, cek schematic)", true));
                    combos.Add(v);
                }
                else
                    lines.Add(new Line(t, $"nomor/indeks (kanal, lane, bit, atau instans ke-{t})", true));
                continue;
            }

            // Lookups run in this order: exact entry, then the suffix fallback, then the V-prefix
            // fallback. An exact hit skips both fallbacks because each requires info to be null.
            var info = Get(t);
            // A token longer than two characters ending in B or N is retried without that letter,
            // so ENB is explained through EN as active-low or a negative leg; two-character tokens
            // never take this path.
            if (info is null && t.Length > 2 && (t.EndsWith("B") || t.EndsWith("N")))
            {
                var baseT = t[..^1];
                var bi = Get(baseT);
                if (bi != null)
                {
                    lines.Add(new Line(t, $"{bi.Arti} + akhiran '{t[^1]}' (kemungkinan active-low / kaki negatif) [kemungkinan]: {bi.Fungsi}", true));
                    combos.Add(bi.Arti + " (active-low)");
                    prev = t;
                    continue;
                }
            }
            // Runs only when the suffix fallback did not match. The leading V is stripped and the
            // rest is looked up, so VCAM, which has no entry of its own, is explained as the
            // supply rail of CAM.
            if (info is null && t.StartsWith("V") && t.Length > 1)
            {
                var v = Get(t[1..]);
                if (v != null)
                {
                    lines.Add(new Line(t, "Voltage " + v.Arti + " (rail catu untuk blok ini) [kemungkinan]: " + v.Fungsi, true));
                    combos.Add("rail " + v.Arti);
                    prev = t;
                    continue;
                }
            }
            // The glossary's certainty flag decides whether the line is tagged pasti or
            // kemungkinan.
            if (info != null)
            {
                lines.Add(new Line(t, $"{info.Arti} [{(info.Pasti ? "pasti" : "kemungkinan")}]: {info.Fungsi}", true));
                combos.Add(info.Arti);
            }
            else
            {
                // An unknown token still gets a line, with Dikenal false, and appears in the
                // summary with a question mark, so no token is silently left out of the summary.
                lines.Add(new Line(t, "belum ada di kamus token; arti bergantung vendor/schematic.", false));
                combos.Add(t + " (?)");
            }
            // Set after each non-numeric token, known or not, so the next digit token sees it.
            prev = t;
        }
        // The summary is empty when nothing was added to combos; otherwise the parts are joined
        // with slashes between fixed lead-in and closing text.
        var ringkas = combos.Count == 0 ? "" :
            "Perkiraan arti gabungan: " + string.Join(" / ", combos) + ". Ini tafsiran dari singkatan umum; pastikan dengan schematic/ball map model.";
        return (lines, ringkas);
    }

    /// <summary>
    /// Renders Explain as text, with each line indented two spaces as TOKEN = text, then the
    /// summary as the last line, which is blank when the summary is empty.
    /// </summary>
    public static string ExplainText(string net)
    {
        var (lines, ringkas) = Explain(net);
        var sb = new StringBuilder();
        foreach (var l in lines)
            sb.AppendLine($"  {l.Token} = {l.Teks}");
        sb.AppendLine(ringkas);
        return sb.ToString();
    }
}
