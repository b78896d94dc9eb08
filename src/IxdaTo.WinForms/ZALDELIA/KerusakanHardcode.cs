/*
 * Holds the fixed damage catalogs for printers, smartphones and laptops, and the string rules that
 * classify free-text damage lines against them. Entry points take either a single label or a
 * combined text, which SplitKerusakanParts cuts on semicolons and line breaks. Each part goes
 * through NormalizeKerusakanLabel, which removes item numbers, category dash headers, bracket tags
 * and a trailing parenthesis, and is then matched case-insensitively. IsSoftwareItem and
 * IsInterfaceItem sort parts into software, interface and hardware tiers, and the text-level
 * checks for gabungan, software-only, pengerjaan form and IMEI deferral are built from those
 * per-part answers. Paired Strip/With/Has helpers add and remove the bracket tags, while the
 * storage-capacity and NO CHARGING temperature helpers keep a suffix on a label. All state is
 * static and read-only, and the catalog fields are initialized in textual order, so a list must
 * stay below every list it is built from.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZALDELIA
{
    internal static class KerusakanHardcode
    {
        /// <summary>
        /// These category header values are not compared against text by any method below. They are
        /// separate from the bracket tags in the prefix constants, which are what the Strip and Has
        /// helpers test.
        /// </summary>
        public const string CategoryHardware = "HARDWARE";
        public const string CategorySoftware = "SOFTWARE";
        /// <summary>Layanan pasang interface diagnosa basic.</summary>
        public const string CategoryInterface = "GANTI INTERFACE";
        public const string CategoryInterfaceLegacy = "PERGANTIAN INTERFACE";
        /// <summary>Layanan pasang IC basic — setara header "GANTI INTERFACE".</summary>
        public const string CategoryGantiIc = "GANTI IC";
        /// <summary>Perbaikan IC / reball — markah tipe kerusakan (bukan pilihan garis).</summary>
        public const string CategoryPerbaikanIc = "PERBAIKAN IC";
        /// <summary>Perbaikan jalur / flexibel — markah tipe kerusakan (bukan pilihan garis).</summary>
        public const string CategoryPerbaikanJalur = "PERBAIKAN JALUR";
        public const string CategoryGantiMotherboard = "GANTI MOTHERBOARD";
        /// <summary>Perkerjaan tambahan — bukan bagian diagnosa.</summary>
        public const string CategoryJasaPasang = "JASA PASANG INTERFACE";
        public const string CategoryMulti = "KERUSAKAN MULTI";
        public const string CategoryGabungan = "GABUNGAN";

        /// <summary>
        /// Each bracket tag carries a trailing space. Every Strip*Prefix and Has*Prefix helper also
        /// accepts the tag without that space, so "[SOFTWARE]LCD" strips to "LCD". Matching ignores
        /// case and the remainder is trimmed.
        /// </summary>
        public const string SoftwarePrefix = "[SOFTWARE] ";
        public const string InterfacePrefix = "[INTERFACE] ";
        public const string GantiIcPrefix = "[GANTI IC] ";
        public const string PerbaikanIcPrefix = "[PERBAIKAN IC] ";
        public const string PerbaikanJalurPrefix = "[PERBAIKAN JALUR] ";
        public const string GantiMotherboardPrefix = "[GANTI MOTHERBOARD] ";
        public const string JasaPasangPrefix = "[JASA PASANG] ";

        /// <summary>Tag disimpan di garis kerusakan.</summary>
        public const string GantiMotherboard = "GANTI MOTHERBOARD";
        /// <summary>
        /// GetGantiMotherboardOptions returns the upper and lower variants for phones that
        /// IsIphoneXOrNewer accepts, and the single GantiMotherboard value for everything else.
        /// IsGantiMotherboardChecklistItem accepts all three, and also their forms without the
        /// GANTI word.
        /// </summary>
        public const string GantiUpperMotherboard = "GANTI UPPER MOTHERBOARD";
        public const string GantiLowerMotherboard = "GANTI LOWER MOTHERBOARD";
        public const string JasaLemLcd = "JASA LEM LCD";

        /// <summary>Tag pilihan jenis identitas pemilik smartphone (chat servis: "Device Belum Ada Nama").</summary>
        public const string IdentitasPemilikNoName = "IDENTITAS PEMILIK — NO NAME";

        /// <summary>Nilai kolom database saat identitas dicatat sebagai NO NAME.</summary>
        public const string IdentitasPemilikNoNameValue = "NO NAME";

        /// <summary>Tag ringkasan — detail baterai hanya di Keluhan / analisa.</summary>
        public const string NoChargingBase = "NO CHARGING";

        /// <summary>Pemisah tetap setelah "NO CHARGING" untuk opsi suhu (chat servis).</summary>
        public const string NoChargingSuhuSeparator = " — ";

        /// <summary>
        /// Banding hanya pada unsur kerusakan (nomor urut dan awalan INTERFACE/SOFTWARE/dll dibuang).
        /// Dipakai lalu lintas USB / Smart Analyzer — tab Hardware tidak ikut membaca flag ini.
        /// </summary>
        public static bool IsUsbAnalyzerRelated(string kerusakan)
        {
            if (string.IsNullOrWhiteSpace(kerusakan))
                return false;
            // The label is normalized first, and then any NO CHARGING temperature suffix is
            // removed. So "2. [SOFTWARE] HANG LOGO" becomes "HANG LOGO" and "NO CHARGING — TANPA
            // NOTIF" becomes "NO CHARGING", and both match SmartphoneUsbAnalyzerRelated exactly. A
            // label that only contains one of those words, such as "RESTART TERUS", does not
            // match.
            string bare = StripNoChargingSuhuSuffix(NormalizeKerusakanLabel(kerusakan));
            return System.Linq.Enumerable.Any(SmartphoneUsbAnalyzerRelated, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Ada unsur kerusakan di teks gabungan yang memenuhi aturan USB analyzer (baris / ; / berjalan).</summary>
        public static bool HasUsbAnalyzerRelatedKerusakanText(string kerusakanText)
        {
            // Parts come from SplitKerusakanParts, so only semicolons and line breaks separate
            // items. A comma-joined list is treated as one label and fails the exact comparison.
            // Null or blank text gives no parts and returns false.
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0)
                return false;
            return System.Linq.Enumerable.Any(parts, p => IsUsbAnalyzerRelated(p));
        }

        /// <summary>Kode yang didukung tampil di form — selalu kode internal, bukan label UI.</summary>
        public static System.Collections.Generic.IReadOnlyCollection<string> SupportedJenis
            => System.Linq.Enumerable.ToArray(_itemsByJenis.Keys);

        /// <summary>Ambil daftar tetap untuk jenis (PRINTER / SMARTPHONE / LAPTOP).</summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetByJenis(string jenis)
        {
            // The internal code is used as-is, only trimmed. The dictionary ignores case, but UI
            // labels such as "Handphone" are not mapped here and yield an empty array. The
            // returned list is the combined catalog, holding hardware, interface and software rows
            // together.
            if (!_itemsByJenis.TryGetValue((jenis ?? string.Empty).Trim(), out var list))
                return System.Array.Empty<string>();
            return list;
        }

        /// <summary>Petakan label tipe (Handphone, Laptop, …) ke kode internal bundle kerusakan.</summary>
        public static string NormalizeJenisKey(string jenis)
        {
            // Tests run in a fixed order on the upper-cased text, and the first hit wins. "LAPTOP
            // PRINTER" maps to LAPTOP and "Handphone Android" maps to SMARTPHONE. HP is accepted
            // only as the whole text.
            string u = (jenis ?? "").Trim().ToUpperInvariant();
            if (u.Length == 0)
                return "";
            if (u.Contains("SMARTPHONE", System.StringComparison.Ordinal)
                || u.Contains("HANDPHONE", System.StringComparison.Ordinal)
                || u == "HP")
                return "SMARTPHONE";
            if (u.Contains("LAPTOP", System.StringComparison.Ordinal))
                return "LAPTOP";
            if (u.Contains("PRINTER", System.StringComparison.Ordinal))
                return "PRINTER";
            // Any text containing TV or MONITOR maps to the combined TV/MONITOR LCD code. None of
            // the Get*ByJenis methods below has a list for that code, so they return empty arrays
            // for it.
            if (u.Contains("TV", System.StringComparison.Ordinal) || u.Contains("MONITOR", System.StringComparison.Ordinal))
                return "TV/MONITOR LCD";
            if (u == "AIO" || u.Contains("AIO", System.StringComparison.Ordinal))
                return "AIO";
            // PC matches only as the whole text or as the first word followed by a space. "PC
            // RAKITAN" maps to PC, but "PCB" does not.
            if (u == "PC" || u.StartsWith("PC ", System.StringComparison.Ordinal))
                return "PC";
            // Unrecognized text comes back trimmed and upper-cased; for example "tablet" gives
            // "TABLET". Every Get*ByJenis method returns an empty array for such a key.
            return u;
        }

        /// <summary>Daftar kerusakan tabel keluhan hardware (tanpa garis interface/software).</summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetHardwareByJenis(string jenis)
        {
            // Unlike GetByJenis, this method normalizes the key first, so "Handphone" returns
            // SmartphoneHardware. Any type without a hardware list gets an empty array, not null.
            string key = NormalizeJenisKey(jenis);
            if (key == "LAPTOP") return LaptopHardware;
            if (key == "PRINTER") return PrinterHardware;
            if (key == "SMARTPHONE") return SmartphoneHardware;
            return System.Array.Empty<string>();
        }

        /// <summary>Daftar interface (pasang layanan).</summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetInterfaceByJenis(string jenis)
        {
            string key = NormalizeJenisKey(jenis);
            if (key == "LAPTOP") return LaptopInterface;
            if (key == "SMARTPHONE") return SmartphoneInterface;
            return System.Array.Empty<string>();
        }

        /// <summary>Daftar software (layanan support).</summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetSoftwareByJenis(string jenis)
        {
            string key = NormalizeJenisKey(jenis);
            if (key == "LAPTOP") return LaptopSoftware;
            if (key == "PRINTER") return PrinterSoftware;
            if (key == "SMARTPHONE") return SmartphoneSoftware;
            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Smartphones get the IC catalog and printers get their spare-part catalog under the same
        /// GANTI IC header; every other type gets an empty array. IsGantiIcChecklistItem checks
        /// labels against both lists together.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetGantiIcByJenis(string jenis)
        {
            string key = NormalizeJenisKey(jenis);
            if (key == "SMARTPHONE")
                return SmartphoneGantiIc;
            if (key == "PRINTER")
                return PrinterGantiSparepart;
            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Smartphones get the REBALL labels derived from SmartphoneGantiIc, printers get
        /// PrinterPerbaikan, and other types get an empty array.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetPerbaikanIcByJenis(string jenis)
        {
            string key = NormalizeJenisKey(jenis);
            if (key == "SMARTPHONE")
                return SmartphonePerbaikanIc;
            if (key == "PRINTER")
                return PrinterPerbaikan;
            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Smartphone jalur labels are generated from the IC catalog, for example "JALUR IC POWER".
        /// Printers use their own fixed list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetPerbaikanJalurByJenis(string jenis)
        {
            string key = NormalizeJenisKey(jenis);
            if (key == "SMARTPHONE")
                return SmartphonePerbaikanJalur;
            if (key == "PRINTER")
                return PrinterPerbaikanJalur;
            return System.Array.Empty<string>();
        }

        public static bool IsPerbaikanJalurChecklistItem(string name)
        {
            // The PERBAIKAN JALUR tag and any capacity suffix are removed before the exact
            // comparison. So "[PERBAIKAN JALUR] JALUR IC UFS 128 GB" reduces to "JALUR IC UFS" and
            // matches the smartphone list; StripStorageKapasitasSuffix also drops a GANTI IC tag
            // along the way.
            string bas = StripStorageKapasitasSuffix(StripPerbaikanJalurPrefix(name));
            if (string.IsNullOrWhiteSpace(bas))
                return false;
            foreach (string x in SmartphonePerbaikanJalur)
            {
                if (string.Equals(x, bas, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            foreach (string x in PrinterPerbaikanJalur)
            {
                if (string.Equals(x, bas, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The choice depends only on merk and type, through IsIphoneXOrNewer. A match returns the
        /// upper/lower pair the operator must choose from; anything else returns the one-item GANTI
        /// MOTHERBOARD list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> GetGantiMotherboardOptions(
            string jenis,
            string merk,
            string type)
        {
            if (IsIphoneXOrNewer(merk, type))
                return MotherboardIphoneXPlus;
            return MotherboardSingle;
        }

        /// <summary>iPhone X ke atas saja — karakter huruf disaring, angka 10..99 dicek di belakang seri.</summary>
        public static bool IsIphoneXOrNewer(string merk, string type)
        {
            // Merk and type are first passed through the MarketPriceEstimates display conversions.
            // When a display form comes back empty the raw argument is used instead, and both
            // values are trimmed and upper-cased before they are joined.
            string displayMerk = MarketPriceEstimates.ToDisplayMerk(merk ?? "");
            string displayType = MarketPriceEstimates.ToDisplayType(type ?? "", string.IsNullOrWhiteSpace(displayMerk) ? merk : displayMerk);
            string merkU = (displayMerk.Length > 0 ? displayMerk : merk ?? "").Trim().ToUpperInvariant();
            string typeU = (displayType.Length > 0 ? displayType : type ?? "").Trim().ToUpperInvariant();
            // Type and merk are joined, every character other than A-Z, digits and whitespace
            // becomes a space, and runs of spaces collapse. If the display forms leave them
            // unchanged, type "iPhone 11 Pro" with merk "Apple" becomes "IPHONE 11 PRO APPLE".
            string combined = System.Text.RegularExpressions.Regex.Replace(
                (typeU + " " + merkU).Trim(),
                @"[^A-Z0-9\s]",
                " ");
            combined = System.Text.RegularExpressions.Regex.Replace(combined, @"\s+", " ").Trim();
            if (combined.Length == 0)
                return false;
            // Several independent tests decide whether the device is Apple, and any single one is
            // enough. A non-Apple device returns false before any series parsing.
            bool isApple = combined.Contains("IPHONE", System.StringComparison.Ordinal)
                || string.Equals(merkU, "IPHONE", System.StringComparison.Ordinal)
                || string.Equals(merkU, "APPLE", System.StringComparison.Ordinal)
                || MarketPriceEstimates.IsIphoneMerk(merk)
                || MarketPriceEstimates.IsIphoneMerk(displayMerk)
                || IphoneBgaCatalog.IsAppleMerk(merk)
                || IphoneBgaCatalog.IsAppleMerk(displayMerk);
            if (!isApple)
                return false;
            // Buang kata APPLE/IPHONE — sisakan penanda seri.
            string seriesOnly = System.Text.RegularExpressions.Regex.Replace(combined, @"\b(APPLE|IPHONE)\b", " ");
            seriesOnly = System.Text.RegularExpressions.Regex.Replace(seriesOnly, @"\s+", " ").Trim();
            // If removing APPLE and IPHONE leaves nothing, as with type "iPhone" alone, the full
            // combined text is tested instead. None of the series patterns below matches it, so
            // the result is false.
            if (seriesOnly.Length == 0)
                seriesOnly = combined;
            // Second- and third-generation SE models (SE 2, SE 3, SE 2ND, SE 3RD, SE 2020, SE
            // 2022) return true at once. A plain SE with no X or two-digit series token returns
            // false, so "SE" alone stays on the single-motherboard list.
            if (System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\bSE\b"))
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\bSE\s*(2|3|2ND|3RD|2020|2022)\b"))
                    return true;
                if (!System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\b(X|XR|XS|10|1[1-9]|[2-9]\d)\b"))
                    return false;
            }
            // X, XR and XS, with or without MAX and with or without a space before it, count as X
            // or newer, as does a standalone 10.
            if (System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\bX(S|R)?(\s*MAX)?\b")
                || System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\bX(S|R)?MAX\b")
                || System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"\b10\b"))
                return true;
            // Any two-digit number from 11 to 99 counts if it is not part of a longer number and
            // not followed by GB or TB. For "11 PRO 128GB" the 11 matches; inside 128GB the 12 is
            // followed by a digit and the 28 is preceded by one, so the capacity cannot match. "8
            // 64 GB" returns false because 64 is followed by GB.
            if (System.Text.RegularExpressions.Regex.IsMatch(seriesOnly, @"(?:^|[^\d])(1[1-9]|[2-9]\d)(?!\d|\s*[GT]B)"))
                return true;
            return false;
        }

        // Kompatibilitas lama.
        public static System.Collections.Generic.IReadOnlyList<string> GetGantiByJenis(string jenis)
        {
            // Smartphones keep their own GANTI list. Other types rebuild a legacy list by putting
            // GANTI in front of each interface row, so LAPTOP yields "GANTI LCD", "GANTI KEYBOARD"
            // and "GANTI HOUSING". PRINTER has no interface list and yields an empty array.
            string key = NormalizeJenisKey(jenis);
            if (key == "SMARTPHONE")
                return SmartphoneGanti;
            // Legacy bucket lama — turunkan ke interface + label lama.
            return GetInterfaceByJenis(key)
                .Select(x => x.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase)
                    ? x
                    : "GANTI " + x)
                .ToArray();
        }

        /// <summary>Pasang interface diagnosa — sembunyikan item "GANTI …" untuk mode pilih.</summary>
        public static bool IsHiddenGantiSparepartOnChecklist(string name)
        {
            // Only labels starting with GANTI can be hidden, and IC and motherboard replacements
            // stay visible. "GANTI LCD" is hidden, while "GANTI IC POWER" and "GANTI UPPER
            // MOTHERBOARD" are not. Bracket tags are not removed first, so a label beginning
            // "[GANTI IC]" returns false at the prefix test.
            string u = (name ?? "").Trim();
            if (u.Length == 0)
                return false;
            if (!u.StartsWith("GANTI", System.StringComparison.OrdinalIgnoreCase))
                return false;
            if (IsGantiIcChecklistItem(u))
                return false;
            if (IsGantiMotherboardChecklistItem(u))
                return false;
            return true;
        }

        public static bool IsGantiIcChecklistItem(string name)
        {
            // The GANTI IC tag, a capacity suffix and then a leading GANTI word are removed. Both
            // "[GANTI IC] IC EMMC 64 GB" and "GANTI IC EMMC" reduce to "IC EMMC".
            string bas = StripStorageKapasitasSuffix(StripGantiIcPrefix(name));
            if (bas.Length == 0)
                return false;
            if (bas.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase))
                bas = bas.Substring(6).Trim();
            // The smartphone IC list and the printer spare-part list are searched together. So
            // printer parts such as "ROLLER" or "GANTI ROLLER" also count as GANTI IC items.
            foreach (string x in System.Linq.Enumerable.Concat(SmartphoneGantiIc, PrinterGantiSparepart))
            {
                string barisBas = StripStorageKapasitasSuffix(x);
                string barisBare = barisBas.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase)
                    ? barisBas.Substring(6).Trim()
                    : barisBas;
                // Each catalog row is accepted in four forms: as stored, without its capacity,
                // without its GANTI word, and matched against the input with GANTI added back. "IC
                // EMMC" matches the row "GANTI IC EMMC" through the third form.
                if (string.Equals(x, bas, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(barisBas, bas, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(barisBare, bas, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(barisBas, "GANTI " + bas, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool IsGantiMotherboardChecklistItem(string name)
        {
            // After the tag is removed, the label must equal one of six fixed forms, ignoring
            // case. Extra words, as in "GANTI MOTHERBOARD SAMSUNG", prevent a match.
            string n = StripGantiMotherboardPrefix(name).Trim();
            if (n.Length == 0)
                return false;
            return string.Equals(n, GantiMotherboard, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, GantiUpperMotherboard, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, GantiLowerMotherboard, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "UPPER MOTHERBOARD", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "LOWER MOTHERBOARD", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "MOTHERBOARD", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Petakan teks bebas ke katalog GANTI IC + keterangan (kapasitas + merk + type).</summary>
        public static bool TryResolveGantiIcCatalog(
            string rawName,
            string existingKeterangan,
            string merk,
            string type,
            out string catalogItem,
            out string keterangan)
        {
            // Both outputs are set before any early return: catalogItem is empty and keterangan
            // holds the trimmed existing text. So on a false result the caller still gets a usable
            // keterangan.
            catalogItem = "";
            keterangan = (existingKeterangan ?? "").Trim();
            // Cleaning removes the item number, everything after a pipe, Rupiah amounts and the
            // MENUNGGU tag. For example, "1. Ganti IC eMMC 64 GB Rp 150.000 | menunggu" becomes
            // "Ganti IC eMMC 64 GB".
            string n = CleanIcSourceText(rawName);
            if (n.Length == 0)
                return false;

            // Capacity is searched for anywhere in the cleaned name first, with the existing
            // keterangan as the fallback. In the example above it is "64 GB".
            string kapasitas = ExtractStorageKapasitasAnywhere(n);
            if (kapasitas.Length == 0)
                kapasitas = ExtractStorageKapasitasAnywhere(existingKeterangan);

            // All known bracket tags and a leading GANTI word are removed, so the text can be
            // compared with catalog rows both with and without their own GANTI word. The example
            // becomes "IC eMMC 64 GB".
            string bare = StripGantiIcPrefix(StripJasaPasangPrefix(StripInterfacePrefix(StripSoftwarePrefix(n)))).Trim();
            if (bare.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase))
                bare = bare.Substring(6).Trim();

            // Each capacity option is removed both as a trailing suffix and as a whole word
            // anywhere, so "IC eMMC 64 GB" becomes "IC eMMC". A capacity not in
            // StorageKapasitasOptions, such as "8 GB", stays in the text and can block an exact
            // catalog match.
            foreach (string kap in StorageKapasitasOptions)
            {
                string tail = " " + kap;
                if (bare.EndsWith(tail, System.StringComparison.OrdinalIgnoreCase))
                    bare = bare.Substring(0, bare.Length - tail.Length).Trim();
                bare = System.Text.RegularExpressions.Regex.Replace(
                    bare,
                    @"\b" + System.Text.RegularExpressions.Regex.Escape(kap) + @"\b",
                    " ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            }

            bare = System.Text.RegularExpressions.Regex.Replace(bare, @"\s+", " ").Trim();

            // An exact match against the smartphone IC catalog comes first; "IC eMMC" equals the
            // GANTI-less form of "GANTI IC EMMC". Only SmartphoneGantiIc is searched here, not the
            // printer list.
            foreach (string item in SmartphoneGantiIc)
            {
                string bareKatalog = item.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase)
                    ? item.Substring(6).Trim()
                    : item;
                if (string.Equals(bare, item, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bare, bareKatalog, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals("GANTI " + bare, item, System.StringComparison.OrdinalIgnoreCase))
                {
                    catalogItem = item;
                    break;
                }
            }

            // Without an exact match, keyword rules pick the item in a fixed order. NAND, eMMC and
            // UFS are checked on both the stripped and the cleaned text; then POWER, CHARGING, RF,
            // WIFI/BLUETOOTH, SOC/CPU and LAMPU/LED are checked on the stripped text only. Keyword
            // tests are plain substrings, so the first rule decides when several words appear:
            // text naming both POWER and CHARGING resolves to GANTI IC POWER.
            if (catalogItem.Length == 0)
            {
                if (IsNandFlashPart(bare) || IsNandFlashPart(n))
                    catalogItem = "GANTI NAND FLASH";
                else if (IsEmmcPart(bare) || IsEmmcPart(n))
                    catalogItem = "GANTI IC EMMC";
                else if (IsUfsPart(bare) || IsUfsPart(n))
                    catalogItem = "GANTI IC UFS";
                else if (ContainsIcToken(bare, "POWER"))
                    catalogItem = "GANTI IC POWER";
                else if (ContainsIcToken(bare, "CHARGING"))
                    catalogItem = "GANTI IC CHARGING";
                else if (ContainsIcToken(bare, "RF"))
                    catalogItem = "GANTI IC RF";
                else if (ContainsIcToken(bare, "WIFI") || ContainsIcToken(bare, "BLUETOOTH"))
                    catalogItem = "GANTI IC WIFI BLUETOOTH";
                else if (ContainsIcToken(bare, "SOC") || ContainsIcToken(bare, "CPU"))
                    catalogItem = "GANTI IC SOC";
                else if (ContainsIcToken(bare, "LAMPU") || ContainsIcToken(bare, "LED"))
                    catalogItem = "GANTI IC LAMPU / LED DRIVER";
            }

            // Text that matches neither the catalog nor a keyword returns false, with catalogItem
            // empty and keterangan left as the trimmed existing text.
            if (catalogItem.Length == 0)
                return false;

            // Capacity, merk and type are merged into keterangan. In the worked example, merk
            // Samsung, type A10 and no existing text yield "64 GB Samsung A10".
            keterangan = BuildGantiIcKeterangan(kapasitas, merk, type, existingKeterangan);
            return true;
        }

        private static bool ContainsIcToken(string text, string token)
        {
            // Hyphens become spaces before matching. The check is a plain substring test, so the
            // token can be found inside a longer word. An empty text or token returns false.
            string u = (text ?? "").ToUpperInvariant().Replace('-', ' ');
            string t = (token ?? "").ToUpperInvariant();
            if (u.Length == 0 || t.Length == 0)
                return false;
            return u.Contains("IC " + t) || u.Contains(t);
        }

        /// <summary>Buang awalan nomor urut, segment setelah |, dan tag harga/menunggu.</summary>
        public static string CleanIcSourceText(string raw)
        {
            // Numbering is removed before the pipe search, so the pipe cut applies to the item
            // text itself. A pipe at the very start is not treated as a cut.
            string n = StripLeadingItemNumber((raw ?? "").Trim());
            if (n.Length == 0)
                return "";
            int pipe = n.IndexOf('|');
            if (pipe > 0)
                n = n.Substring(0, pipe).Trim();
            // The Rupiah pattern matches "Rp" followed by digits, dots and spaces, so an amount
            // like " Rp 150.000" is replaced by a single space before whitespace is collapsed.
            n = System.Text.RegularExpressions.Regex.Replace(
                n,
                @"\s*Rp[\d.\s]+",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            n = System.Text.RegularExpressions.Regex.Replace(
                n,
                @"\[MENUNGGU\]",
                " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\s+", " ").Trim();
            return n;
        }

        /// <summary>Cari kapasitas di mana saja (kapasitas sering bukan di akhir kalimat).</summary>
        public static string ExtractStorageKapasitasAnywhere(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0)
                return "";
            // Longer options are tried first, and each must stand as whole words, so "upgrade 64
            // GB ke 128 GB" gives "128 GB". If no option appears anywhere, ExtractStorageKapasitas
            // is tried on the trimmed text as a last check.
            foreach (string opt in System.Linq.Enumerable.OrderByDescending(StorageKapasitasOptions, x => x.Length))
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(
                    t,
                    @"\b" + System.Text.RegularExpressions.Regex.Escape(opt) + @"\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return opt;
            }
            return ExtractStorageKapasitas(t);
        }

        /// <summary>Gabungkan kapasitas + merk + type (+ sisa keterangan) tanpa menggandakan teks lama.</summary>
        public static string BuildGantiIcKeterangan(string kapasitas, string merk, string type, string existingKeterangan)
        {
            // Parts are built in a fixed order: capacity, then "merk type" joined by one space,
            // then whatever is left of the existing text. Empty inputs add nothing, so all-empty
            // inputs return an empty string.
            var parts = new System.Collections.Generic.List<string>();
            string cap = (kapasitas ?? "").Trim();
            if (cap.Length > 0)
                parts.Add(cap);
            string deviceSig = ((merk ?? "").Trim() + " " + (type ?? "").Trim()).Trim();
            if (deviceSig.Length > 0)
                parts.Add(deviceSig);

            string existing = (existingKeterangan ?? "").Trim();
            if (existing.Length > 0)
            {
                // When the existing text contains the capacity and the device signature (or there
                // is no signature), it is either returned unchanged or marked covered. With cap
                // "64 GB", merk "Samsung" and type "A10", existing "64 GB Samsung A10 retak" is
                // returned as is, while "64 GB Samsung A10" equals the joined parts and is marked
                // covered.
                bool covered = false;
                if (cap.Length > 0 && existing.IndexOf(cap, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (deviceSig.Length == 0
                        || existing.IndexOf(deviceSig, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (parts.Count == 0)
                            return existing;
                        if (string.Equals(existing, cap, System.StringComparison.OrdinalIgnoreCase)
                            || string.Equals(existing, string.Join(" ", parts), System.StringComparison.OrdinalIgnoreCase))
                            covered = true;
                        else if (deviceSig.Length > 0 && existing.IndexOf(deviceSig, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            return existing;
                    }
                }

                // Existing text that is neither covered nor identical to a single part has each
                // part removed from it as a whole word, and any remainder is appended. With cap
                // "64 GB", merk "Samsung", type "A10" and existing "64 GB minta cepat", the
                // remainder is "minta cepat" and the result is "64 GB Samsung A10 minta cepat".
                if (!covered && !System.Linq.Enumerable.Any(parts, p =>
                    string.Equals(p, existing, System.StringComparison.OrdinalIgnoreCase)))
                {
                    string extra = existing;
                    foreach (string p in parts)
                    {
                        extra = System.Text.RegularExpressions.Regex.Replace(
                            extra,
                            @"\b" + System.Text.RegularExpressions.Regex.Escape(p) + @"\b",
                            " ",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                    }

                    extra = System.Text.RegularExpressions.Regex.Replace(extra, @"\s+", " ").Trim();
                    if (extra.Length > 0)
                        parts.Add(extra);
                }
            }
            // Parts are joined with single spaces. With only existing text and no capacity or
            // device, the result is just that text, trimmed.
            return string.Join(" ", parts).Trim();
        }

        public static bool HasStorageKapasitasInText(string text)
            => ExtractStorageKapasitasAnywhere(text).Length > 0;

        /// <summary>eMMC / UFS / NAND — operator wajib pilih kapasitas.</summary>
        public static bool NeedsStorageKapasitasChoice(string name)
        {
            // The tag and capacity suffix are removed before comparing, so "GANTI IC UFS 128 GB"
            // still counts. The answer only says whether the item is a storage part;
            // HasStorageKapasitasSuffix reports whether a capacity has already been chosen.
            string bare = StripStorageKapasitasSuffix(StripGantiIcPrefix(name));
            if (bare.Length == 0)
                return false;
            return string.Equals(bare, "GANTI IC EMMC", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(bare, "GANTI IC UFS", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(bare, "GANTI NAND FLASH", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(bare, "IC EMMC", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(bare, "IC UFS", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(bare, "NAND FLASH", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasStorageKapasitasSuffix(string name)
        {
            // Only a trailing option preceded by a space counts. "IC EMMC 64GB" without the space,
            // or a capacity in the middle of the text, gives false;
            // ExtractStorageKapasitasAnywhere is the looser search.
            string u = (name ?? "").Trim();
            if (u.Length == 0)
                return false;
            foreach (string opt in StorageKapasitasOptions)
            {
                if (u.EndsWith(" " + opt, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static string StripStorageKapasitasSuffix(string name)
        {
            // The GANTI IC tag is removed first, then at most one trailing capacity, so "[GANTI
            // IC] GANTI IC EMMC 32 GB" gives "GANTI IC EMMC". A value like "116 GB" is not cut,
            // because each option must follow a space.
            string u = StripGantiIcPrefix(name).Trim();
            if (u.Length == 0)
                return "";
            foreach (string opt in StorageKapasitasOptions)
            {
                string tail = " " + opt;
                if (u.EndsWith(tail, System.StringComparison.OrdinalIgnoreCase))
                    return u.Substring(0, u.Length - tail.Length).Trim();
            }
            return u;
        }

        public static string WithStorageKapasitas(string baseLabel, string kapasitas)
        {
            // An old capacity is replaced, not stacked: base "GANTI IC EMMC 32 GB" with "64 GB"
            // gives "GANTI IC EMMC 64 GB". An empty base returns just the capacity, an empty
            // capacity returns just the stripped base, and a GANTI IC tag is dropped from the
            // base.
            string basis = StripStorageKapasitasSuffix(baseLabel);
            string opt = (kapasitas ?? "").Trim();
            if (basis.Length == 0)
                return opt;
            if (opt.Length == 0)
                return basis;
            return basis + " " + opt;
        }

        public static string ExtractStorageKapasitas(string name)
        {
            // This checks the suffix only and strips no tag. "GANTI IC UFS 256 GB" gives "256 GB",
            // while "UFS 256 GB rusak" gives an empty string.
            string u = (name ?? "").Trim();
            foreach (string opt in StorageKapasitasOptions)
            {
                if (u.EndsWith(" " + opt, System.StringComparison.OrdinalIgnoreCase))
                    return opt;
            }
            return "";
        }

        public static bool NeedsNoChargingSuhuChoice(string name)
        {
            // True only for a plain NO CHARGING label that has no temperature option yet. "3. NO
            // CHARGING" is true; "NO CHARGING — TANPA NOTIF" and "FAKE CHARGING" are false.
            string u = NormalizeKerusakanLabel(name);
            if (u.Length == 0)
                return false;
            if (HasNoChargingSuhuSuffix(u))
                return false;
            return string.Equals(StripNoChargingSuhuSuffix(u), NoChargingBase,
                System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasNoChargingSuhuSuffix(string name)
        {
            string u = NormalizeKerusakanLabel(name);
            if (u.Length == 0)
                return false;
            // Three separator forms are accepted before each option: the standard " — ", "— " and
            // "- ". So "NO CHARGING - SUHU TERLALU TINGGI" also counts as having the suffix. The
            // test runs on the normalized label, so item numbers and tags do not matter.
            foreach (string opt in NoChargingSuhuOptions)
            {
                if (u.EndsWith(NoChargingSuhuSeparator + opt, System.StringComparison.OrdinalIgnoreCase))
                    return true;
                if (u.EndsWith("— " + opt, System.StringComparison.OrdinalIgnoreCase)
                    || u.EndsWith("- " + opt, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static string StripNoChargingSuhuSuffix(string name)
        {
            // The label is normalized first, so item numbers, category headers and bracket tags
            // are removed along with the suffix; "1. NO CHARGING - SUHU TERLALU RENDAH" gives "NO
            // CHARGING". A label with no known option comes back normalized but otherwise
            // unchanged.
            string u = NormalizeKerusakanLabel(name);
            if (u.Length == 0)
                return "";
            foreach (string opt in NoChargingSuhuOptions)
            {
                // Separators are tried from the standard em dash with spaces down to looser hyphen
                // forms, and the first tail that ends the label is cut. Only one suffix is
                // removed.
                string[] seps = new string[]
                {
                    NoChargingSuhuSeparator,
                    NoChargingSuhuSeparator.TrimStart(),
                    " —",
                    "— ",
                    " - ",
                    " -",
                    "- "
                };
                foreach (string sep in seps)
                {
                    string tail = sep + opt;
                    if (u.EndsWith(tail, System.StringComparison.OrdinalIgnoreCase))
                        return u.Substring(0, u.Length - tail.Length).Trim();
                }
            }
            return u;
        }

        public static string WithNoChargingSuhu(string baseLabel, string suhuOpt)
        {
            // A blank base falls back to NO CHARGING. Known options are written in their canonical
            // upper-case form with the standard separator, so base "no charging - suhu terlalu
            // tinggi" with option "tanpa notif" gives "no charging — TANPA NOTIF". Any other
            // non-empty option is appended as typed.
            string basis = StripNoChargingSuhuSuffix(baseLabel);
            if (basis.Length == 0)
                basis = NoChargingBase;
            string opt = (suhuOpt ?? "").Trim();
            if (opt.Length == 0)
                return basis;
            foreach (string canon in NoChargingSuhuOptions)
            {
                if (string.Equals(canon, opt, System.StringComparison.OrdinalIgnoreCase))
                    return basis + NoChargingSuhuSeparator + canon;
            }
            return basis + NoChargingSuhuSeparator + opt;
        }

        public static string ExtractNoChargingSuhu(string name)
        {
            // The option text returned comes from NoChargingSuhuOptions, not from the input's
            // casing. "NO CHARGING — suhu terlalu rendah" gives "SUHU TERLALU RENDAH", and a label
            // without an option gives an empty string.
            string u = NormalizeKerusakanLabel(name);
            foreach (string opt in NoChargingSuhuOptions)
            {
                if (u.EndsWith(NoChargingSuhuSeparator + opt, System.StringComparison.OrdinalIgnoreCase)
                    || u.EndsWith("— " + opt, System.StringComparison.OrdinalIgnoreCase)
                    || u.EndsWith("- " + opt, System.StringComparison.OrdinalIgnoreCase))
                    return opt;
            }
            return "";
        }

        /// <summary>
        /// The name is compared exactly against the combined catalog for the given internal code.
        /// jenis is not normalized and the name is not stripped, so tagged or numbered labels
        /// return false.
        /// </summary>
        public static bool IsHardcoded(string jenis, string namaKerusakan)
            => System.Linq.Enumerable.Any(GetByJenis(jenis), k =>
                string.Equals(k, namaKerusakan, System.StringComparison.OrdinalIgnoreCase));

        public static bool IsSmartphoneSoftware(string name)
        {
            string bare = NormalizeKerusakanLabel(name);
            return System.Linq.Enumerable.Any(SmartphoneSoftware, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// LCD and battery parts count as smartphone interface even when not listed. Other labels
        /// must equal a catalog row, or start with one followed by a space, slash or hyphen, as
        /// "KAMERA DEPAN 12MP" does.
        /// </summary>
        public static bool IsSmartphoneInterface(string name)
        {
            string n = NormalizeKerusakanLabel(name);
            if (n.Length == 0) return false;
            if (IsLcdPart(n)) return true;
            if (IsBatteryPart(n)) return true;
            return MatchesInterfaceCatalog(n, SmartphoneInterface);
        }

        public static bool IsLaptopSoftware(string name)
        {
            string bare = NormalizeKerusakanLabel(name);
            return System.Linq.Enumerable.Any(LaptopSoftware, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Kerusakan software laptop yang memuat instalasi Microsoft Office 365.
        /// </summary>
        public static bool IsOfficeInstallKerusakan(string kerusakan)
        {
            if (string.IsNullOrWhiteSpace(kerusakan)) return false;
            // Unlike SplitKerusakanParts, commas also separate items here, and only the software
            // and interface tags are removed, not item numbers or category headers. Each part must
            // equal a LaptopSoftware row that contains OFFICE 365, so "INSTALL WINDOWS 11 DAN
            // OFFICE 365" counts and "LUPA PASSWORD" does not.
            foreach (string raw in kerusakan.Replace("\r\n", "\n").Replace("\r", "\n")
                .Split(new char[] { '\n', ';', ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string bare = StripInterfacePrefix(StripSoftwarePrefix(raw)).Trim();
                if (bare.Length == 0) continue;
                foreach (string catalog in LaptopSoftware)
                {
                    if (!catalog.Contains("OFFICE 365", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(catalog, bare, System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Laptop interface adds loose LCD matching to the LCD, KEYBOARD and HOUSING rows. Battery
        /// parts are not included here.
        /// </summary>
        public static bool IsLaptopInterface(string name)
        {
            string n = NormalizeKerusakanLabel(name);
            if (n.Length == 0) return false;
            if (IsLcdPart(n)) return true;
            return MatchesInterfaceCatalog(n, LaptopInterface);
        }

        /// <summary>Cocok katalog: exact atau awalan khas (replace panel, LCD …).</summary>
        private static bool MatchesInterfaceCatalog(string bare, System.Collections.Generic.IReadOnlyList<string> catalog)
        {
            // Blank catalog rows are skipped so they cannot match as an empty prefix. Besides an
            // exact match, a row followed by a space, slash or hyphen counts: "BATERAI-ORI"
            // matches "BATERAI", while "LCDX" does not match "LCD".
            foreach (string item in catalog)
            {
                if (string.IsNullOrWhiteSpace(item)) continue;
                if (string.Equals(item, bare, System.StringComparison.OrdinalIgnoreCase))
                    return true;
                if (bare.StartsWith(item + " ", System.StringComparison.OrdinalIgnoreCase)
                    || bare.StartsWith(item + "/", System.StringComparison.OrdinalIgnoreCase)
                    || bare.StartsWith(item + "-", System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool IsLaptopHardware(string name)
        {
            // The laptop hardware and both printer checks strip only the software and interface
            // tags, not item numbers or category headers, before an exact case-insensitive
            // comparison.
            string bare = StripInterfacePrefix(StripSoftwarePrefix(name));
            return System.Linq.Enumerable.Any(LaptopHardware, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPrinterSoftware(string name)
        {
            string bare = StripInterfacePrefix(StripSoftwarePrefix(name));
            return System.Linq.Enumerable.Any(PrinterSoftware, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPrinterHardware(string name)
        {
            string bare = StripInterfacePrefix(StripSoftwarePrefix(name));
            return System.Linq.Enumerable.Any(PrinterHardware, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase));
        }

        public static string StripSoftwarePrefix(string name)
        {
            // Null becomes an empty string and every return value is trimmed. Only one leading tag
            // is removed, so with a doubled tag the second one stays.
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(SoftwarePrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(SoftwarePrefix.Length).Trim();
            if (u.StartsWith("[SOFTWARE]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[SOFTWARE]".Length).Trim();
            return u;
        }

        public static string StripInterfacePrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(InterfacePrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(InterfacePrefix.Length).Trim();
            if (u.StartsWith("[INTERFACE]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[INTERFACE]".Length).Trim();
            return u;
        }

        public static string WithSoftwarePrefix(string name)
        {
            // Only the software and interface tags are removed before the new tag is added, so
            // "[INTERFACE] LCD" becomes "[SOFTWARE] LCD"; any other tag stays behind the new one.
            // A blank remainder is returned without a tag.
            string bare = StripInterfacePrefix(StripSoftwarePrefix(name));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return SoftwarePrefix + bare;
        }

        public static string WithInterfacePrefix(string name)
        {
            // Software, interface and jasa-pasang tags are removed first, so moving an item
            // between these tiers replaces the tag instead of stacking it.
            string bare = StripJasaPasangPrefix(StripInterfacePrefix(StripSoftwarePrefix(name)));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return InterfacePrefix + bare;
        }

        public static string WithGantiIcPrefix(string name)
        {
            // Every tag except the two perbaikan ones is removed before the GANTI IC tag is added,
            // so "[GANTI MOTHERBOARD] X" becomes "[GANTI IC] X".
            string bare = StripGantiIcPrefix(StripGantiMotherboardPrefix(StripJasaPasangPrefix(
                StripInterfacePrefix(StripSoftwarePrefix(name)))));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return GantiIcPrefix + bare;
        }

        public static string StripGantiIcPrefix(string name)
        {
            // StripStorageKapasitasSuffix, NormalizeKerusakanLabel and many other helpers here
            // call this method, so changing what it accepts also changes capacity and catalog
            // matching.
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(GantiIcPrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(GantiIcPrefix.Length).Trim();
            if (u.StartsWith("[GANTI IC]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[GANTI IC]".Length).Trim();
            return u;
        }

        public static bool HasGantiIcPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(GantiIcPrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[GANTI IC]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string ToPerbaikanIcLabel(string name)
        {
            // Every bracket tag is removed, then a leading GANTI word becomes REBALL: "[GANTI IC]
            // GANTI IC POWER" gives "REBALL IC POWER". Labels without GANTI are only stripped, so
            // "PERBAIKAN ROLLER" stays as it is. SmartphonePerbaikanIc is built with this method.
            string bare = StripPerbaikanIcPrefix(StripPerbaikanJalurPrefix(StripGantiIcPrefix(StripGantiMotherboardPrefix(
                StripJasaPasangPrefix(StripInterfacePrefix(StripSoftwarePrefix(name)))))));
            if (bare.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase))
                return "REBALL " + bare.Substring("GANTI ".Length).Trim();
            return bare;
        }

        public static string WithPerbaikanIcPrefix(string name)
        {
            string bare = ToPerbaikanIcLabel(name);
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return PerbaikanIcPrefix + bare;
        }

        public static string StripPerbaikanIcPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(PerbaikanIcPrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(PerbaikanIcPrefix.Length).Trim();
            if (u.StartsWith("[PERBAIKAN IC]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[PERBAIKAN IC]".Length).Trim();
            return u;
        }

        public static bool HasPerbaikanIcPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(PerbaikanIcPrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[PERBAIKAN IC]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string WithPerbaikanJalurPrefix(string name)
        {
            // All other tags are removed first, so an item moved from any tier ends up with a
            // single PERBAIKAN JALUR tag. The remaining text is kept as is; GANTI is not rewritten
            // to JALUR here.
            string bare = StripPerbaikanJalurPrefix(StripPerbaikanIcPrefix(StripGantiIcPrefix(StripGantiMotherboardPrefix(
                StripJasaPasangPrefix(StripInterfacePrefix(StripSoftwarePrefix(name)))))));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return PerbaikanJalurPrefix + bare;
        }

        public static string StripPerbaikanJalurPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(PerbaikanJalurPrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(PerbaikanJalurPrefix.Length).Trim();
            if (u.StartsWith("[PERBAIKAN JALUR]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[PERBAIKAN JALUR]".Length).Trim();
            return u;
        }

        public static bool HasPerbaikanJalurPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(PerbaikanJalurPrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[PERBAIKAN JALUR]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string WithGantiMotherboardPrefix(string name)
        {
            // The motherboard tag replaces any software, interface, jasa-pasang or GANTI IC tag.
            // Blank text is returned blank.
            string bare = StripGantiMotherboardPrefix(StripGantiIcPrefix(StripJasaPasangPrefix(
                StripInterfacePrefix(StripSoftwarePrefix(name)))));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return GantiMotherboardPrefix + bare;
        }

        public static string StripGantiMotherboardPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(GantiMotherboardPrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(GantiMotherboardPrefix.Length).Trim();
            if (u.StartsWith("[GANTI MOTHERBOARD]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[GANTI MOTHERBOARD]".Length).Trim();
            return u;
        }

        public static bool HasGantiMotherboardPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(GantiMotherboardPrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[GANTI MOTHERBOARD]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string WithJasaPasangPrefix(string name)
        {
            // Only the software and interface tags are removed before the jasa-pasang tag is
            // added.
            string bare = StripJasaPasangPrefix(StripInterfacePrefix(StripSoftwarePrefix(name)));
            if (string.IsNullOrWhiteSpace(bare)) return bare;
            return JasaPasangPrefix + bare;
        }

        public static string StripJasaPasangPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.StartsWith(JasaPasangPrefix, System.StringComparison.OrdinalIgnoreCase))
                return u.Substring(JasaPasangPrefix.Length).Trim();
            if (u.StartsWith("[JASA PASANG]", System.StringComparison.OrdinalIgnoreCase))
                return u.Substring("[JASA PASANG]".Length).Trim();
            return u;
        }

        public static bool HasJasaPasangPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(JasaPasangPrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[JASA PASANG]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasSoftwarePrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(SoftwarePrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[SOFTWARE]", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasInterfacePrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            return u.StartsWith(InterfacePrefix, System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("[INTERFACE]", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Kerusakan software/program — bukan perbaikan hardware fisik.</summary>
        public static bool IsSoftwareItem(string kerusakan, string keterangan = null)
        {
            // Checks run in order and the first decisive one wins. A SOFTWARE tag on the name or
            // keterangan makes the item software. Otherwise any HANG LOGO or RESTART mention in
            // either makes it non-software, even though HANG LOGO is a SmartphoneSoftware row, and
            // only then are the three software lists checked. So "HANG LOGO" is hardware, while
            // "[SOFTWARE] HANG LOGO" and "LUPA POLA via USB" are software.
            if (HasSoftwarePrefix(kerusakan)) return true;
            if (HasSoftwarePrefix(keterangan)) return true;
            // Hang logo & Restart = boot/program — kalau tidak mau jadi fisik, operator pilih [SOFTWARE].
            if (IsHangLogoPart(kerusakan) || IsHangLogoPart(keterangan)
                || IsRestartPart(kerusakan) || IsRestartPart(keterangan)) return false;
            if (IsSmartphoneSoftware(kerusakan)) return true;
            if (IsLaptopSoftware(kerusakan)) return true;
            if (IsPrinterSoftware(kerusakan)) return true;
            return false;
        }

        /// <summary>Pasang interface diagnosa (LCD, baterai, …).</summary>
        public static bool IsInterfaceItem(string kerusakan, string keterangan = null)
        {
            // An INTERFACE tag on either field decides at once. Exact laptop hardware rows are
            // excluded before the smartphone rules run, because "KAMERA DEPAN TIDAK BERFUNGSI"
            // would otherwise match the smartphone row "KAMERA DEPAN" by prefix.
            if (HasInterfacePrefix(kerusakan)) return true;
            if (HasInterfacePrefix(keterangan)) return true;
            if (IsLaptopHardware(NormalizeKerusakanLabel(kerusakan))) return false;
            if (IsSmartphoneInterface(kerusakan)) return true;
            if (IsLaptopInterface(kerusakan)) return true;
            return false;
        }

        /// <summary>Semua pilihan berupa software (tanpa hardware fisik).</summary>
        public static bool IsSoftwareOnlySelection(System.Collections.Generic.IEnumerable<(string Name, string Keterangan)> items)
        {
            // Blank names are ignored. A null or all-blank sequence returns false, so an empty
            // selection is never software-only.
            if (items == null) return false;
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, x => !string.IsNullOrWhiteSpace(x.Name)));
            if (list.Count == 0) return false;
            return System.Linq.Enumerable.All(list, x => IsSoftwareItem(x.Name, x.Keterangan));
        }

        /// <summary>Ada minimal satu pasang interface — baterai/LCD tidak boleh ikut pesan Telegram servis.</summary>
        public static bool HasAnyInterfaceSelection(System.Collections.Generic.IEnumerable<(string Name, string Keterangan)> items)
        {
            // A null sequence returns false. Each non-blank row is tested together with its
            // keterangan, so an INTERFACE tag in the keterangan alone is enough.
            if (items == null) return false;
            return System.Linq.Enumerable.Any(items, x =>
                !string.IsNullOrWhiteSpace(x.Name) && IsInterfaceItem(x.Name, x.Keterangan));
        }

        /// <summary>Hanya pasang interface — tanpa software / program (bukan diagnosa gantung).</summary>
        public static bool IsInterfaceOnlySelection(System.Collections.Generic.IEnumerable<(string Name, string Keterangan)> items)
        {
            // Filtering matches IsSoftwareOnlySelection: blank names are dropped and an empty
            // result returns false.
            if (items == null) return false;
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, x => !string.IsNullOrWhiteSpace(x.Name)));
            if (list.Count == 0) return false;
            return System.Linq.Enumerable.All(list, x => IsInterfaceItem(x.Name, x.Keterangan));
        }

        /// <summary>Share chat servis non-gabungan: izinkan kecuali ada interface.</summary>
        public static bool AllowsKasusServisChatShare(System.Collections.Generic.IEnumerable<(string Name, string Keterangan)> items)
            => !HasAnyInterfaceSelection(items);

        public static bool AllowsKasusServisChatShareText(string kerusakanText)
            => !HasAnyInterfaceKerusakanText(kerusakanText);

        /// <summary>
        /// Parts are tested without keterangan, so only the tags and names inside the text decide.
        /// </summary>
        public static bool HasAnyInterfaceKerusakanText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return false;
            return System.Linq.Enumerable.Any(parts, p => IsInterfaceItem(p, null));
        }

        public static bool IsInterfaceOnlyKerusakanText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return false;
            return System.Linq.Enumerable.All(parts, p => IsInterfaceItem(p, null));
        }

        /// <summary>Ada hardware fisik selain software/interface (untuk disabled credit).</summary>
        public static bool HasAnyHardwareSelection(System.Collections.Generic.IEnumerable<(string Name, string Keterangan)> items)
        {
            if (items == null) return false;
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, x => !string.IsNullOrWhiteSpace(x.Name)));
            // An empty selection counts as having hardware, but a null sequence returns false. Any
            // row that is not software, including interface rows, counts as hardware here.
            if (list.Count == 0) return true;
            return System.Linq.Enumerable.Any(list, x => !IsSoftwareItem(x.Name, x.Keterangan));
        }

        /// <summary>Ada minimal satu unsur software atau interface.</summary>
        public static bool HasSoftwareOrInterfaceKerusakanText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), p => IsSoftwareItem(p, null) || IsInterfaceItem(p, null));

        public static bool IsSoftwareOnlyKerusakanText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return false;
            return System.Linq.Enumerable.All(parts, p => IsSoftwareItem(p, null));
        }

        /// <summary>Gabungan — ada hardware sekaligus software/interface.</summary>
        public static bool IsGabunganKerusakanText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return false;
            // Each part goes to exactly one tier, tested in the order software, interface,
            // hardware, and at least two different tiers make a gabungan. "MATI TOTAL; [SOFTWARE]
            // REPAIR IMEI" is true; "LCD; BATERAI" is false because both parts are interface.
            bool hw = false, iface = false, sw = false;
            foreach (string p in parts)
            {
                if (IsSoftwareItem(p, null)) sw = true;
                else if (IsInterfaceItem(p, null)) iface = true;
                else hw = true;
            }
            int tiers = (hw ? 1 : 0) + (iface ? 1 : 0) + (sw ? 1 : 0);
            return tiers >= 2;
        }

        /// <summary>
        /// Parts are counted after splitting on semicolons and line breaks and dropping empty
        /// pieces, so "LCD;" counts as one.
        /// </summary>
        public static bool HasMultipleKerusakanItems(string kerusakanText)
            => SplitKerusakanParts(kerusakanText).Count >= 2;

        /// <summary>Ada hardware / fisik di baris kerusakan (9000HH) — di luar toko = refund.</summary>
        public static bool HasAnyHardwareKerusakanText(string kerusakanText)
        {
            // Interface parts are not software, so text holding only "LCD" also returns true; only
            // an all-software text returns false.
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return true; // unknown → anggap hardware (aman)
            return System.Linq.Enumerable.Any(parts, p => !IsSoftwareItem(p, null));
        }

        /// <summary>Di luar toko: MOTHERBOARD = fisik; INTERFACE saja + SOFTWARE saja = boleh credit(0000).</summary>
        public static bool HasMotherboardHardwareKerusakanText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0) return true;
            // Unlike HasAnyHardwareKerusakanText, interface parts are excluded too, so "LCD;
            // [SOFTWARE] REPAIR IMEI" returns false. Empty text still returns true.
            return System.Linq.Enumerable.Any(parts, p => !IsSoftwareItem(p, null) && !IsInterfaceItem(p, null));
        }

        public static bool IsDirectEmmcUfsSoftwarePart(string part)
        {
            // The normalized label is upper-cased and hyphens become spaces, so "EMMC-UFS" matches
            // as "EMMC UFS". A VIA USB mention makes the answer false before the direct markers
            // are checked.
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            // Mode via USB tetap tanpa form pengerjaan.
            if (u.Contains("VIA USB"))
                return false;
            return u.Contains("DIRECT ISP")
                || u.Contains("DIRECT EMMC")
                || u.Contains("DIRECT UFS")
                || u.Contains("VIA EMMC")
                || u.Contains("VIA UFS")
                || u.Contains("CHIP OFF")
                || u.Contains("EMMC/UFS")
                || u.Contains("EMMC UFS");
        }

        /// <summary>
        /// Software saja yang dikerjakan langsung di chip (Direct ISP/EMMC/UFS, chip off) —
        /// wajib mengisi pengerjaan; software via USB mengembalikan false.
        /// </summary>
        public static bool NeedsDirectEmmcUfsPengerjaanForm(string kerusakanText)
        {
            // Two conditions must both hold: every part is software, and at least one works
            // directly on the chip. "LUPA POLA via DIRECT ISP; BYPASS FRP via USB" is true; adding
            // "LCD" makes it false because the text is no longer software-only.
            if (!IsSoftwareOnlyKerusakanText(kerusakanText))
                return false;
            return System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsDirectEmmcUfsSoftwarePart);
        }

        /// <summary>Hanya software via USB analyzer — tanpa form pengerjaan / custom SMS.</summary>
        public static bool IsSoftwareUsbOnlyKerusakanText(string kerusakanText)
            => IsSoftwareOnlyKerusakanText(kerusakanText)
               && !NeedsDirectEmmcUfsPengerjaanForm(kerusakanText);

        /// <summary>
        /// Returns the same value as HasAnyHardwareKerusakanText, where interface parts already
        /// count because they are not software.
        /// </summary>
        public static bool HasHardwareOrInterfaceKerusakanText(string kerusakanText)
            => HasAnyHardwareKerusakanText(kerusakanText);

        /// <summary>Pisah multi kerusakan — sama seperti <see cref="ArtifactCatalog"/>.</summary>
        public static System.Collections.Generic.List<string> SplitKerusakanParts(string text)
        {
            // Separators are semicolons and line breaks of any style; commas are not separators.
            // Each piece is trimmed, loses its item number, and is dropped if empty. "1. LCD\r\n2)
            // BATERAI; ;3- MATI TOTAL" gives LCD, BATERAI and MATI TOTAL, and null text gives an
            // empty list.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(
                    (text ?? string.Empty)
                        .Replace("\r\n", "\n")
                        .Replace('\r', '\n')
                        .Split(new char[] { ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries),
                    s => StripLeadingItemNumber(s.Trim())),
                s => s.Length > 0));
        }

        /// <summary>Buang nomor urut di awal (1. / 2) / 3- / 4:) — format print ArtifactCatalog.</summary>
        public static string StripLeadingItemNumber(string part)
        {
            string u = (part ?? "").Trim();
            if (u.Length == 0) return u;
            // Leading digits are counted and removed, with the spaces after them, only when
            // followed by ')', '.', '-' or ':'. "12. LCD" gives "LCD"; "128 GB" stays because a
            // space follows the digits; "12" alone stays because nothing follows.
            int i = 0;
            while (i < u.Length && char.IsDigit(u[i])) i++;
            if (i == 0 || i >= u.Length) return u;
            char c = u[i];
            if (c != ')' && c != '.' && c != '-' && c != ':')
                return u;
            i++;
            while (i < u.Length && char.IsWhiteSpace(u[i])) i++;
            // A number with its mark and nothing else, such as "3." or "4- ", becomes an empty
            // string, which SplitKerusakanParts then drops.
            if (i >= u.Length) return "";
            return u.Substring(i);
        }

        /// <summary>
        /// Normalisasi label untuk pencocokan: nomor urut (1. / 1) / 1- / 1:), awalan kategori
        /// (SOFTWARE -, INTERFACE -, HARDWARE -, MOTHERBOARD -), legacy [TAG], label " (18. SOFTWARE)".
        /// </summary>
        public static string NormalizeKerusakanLabel(string raw)
        {
            // Steps run in order: item number, one category dash header, then one each of the
            // software, interface, GANTI IC, GANTI MOTHERBOARD and jasa-pasang tags, then
            // everything from the first '(' unless it is the first character. "18. SOFTWARE -
            // REPAIR IMEI (18. SOFTWARE)" gives "REPAIR IMEI". PERBAIKAN IC and PERBAIKAN JALUR
            // tags are not removed here.
            string u = StripLeadingItemNumber(raw);
            u = StripCategoryDashPrefix(u);
            u = StripJasaPasangPrefix(StripGantiMotherboardPrefix(StripGantiIcPrefix(
                StripInterfacePrefix(StripSoftwarePrefix(u)))));
            int paren = u.IndexOf('(');
            if (paren > 0)
                u = u.Substring(0, paren).Trim();
            return u.Trim();
        }

        /// <summary>Buang awalan kategori tabel ("INTERFACE - LCD" → "LCD").</summary>
        public static string StripCategoryDashPrefix(string name)
        {
            string u = (name ?? string.Empty).Trim();
            if (u.Length == 0) return "";
            // The first matching marker wins and only one is removed. INTERFACE, SOFTWARE,
            // HARDWARE and MOTHERBOARD accept hyphen, en dash and em dash forms; JASA PASANG,
            // GANTI IC and GANTI MOTHERBOARD accept only hyphen forms.
            foreach (string marker in new[]
                     {
                         "INTERFACE - ", "INTERFACE-", "INTERFACE – ", "INTERFACE — ",
                         "SOFTWARE - ", "SOFTWARE-", "SOFTWARE – ", "SOFTWARE — ",
                         "HARDWARE - ", "HARDWARE-", "HARDWARE – ", "HARDWARE — ",
                         "MOTHERBOARD - ", "MOTHERBOARD-", "MOTHERBOARD – ", "MOTHERBOARD — ",
                         "JASA PASANG - ", "JASA PASANG-",
                         "GANTI IC - ", "GANTI IC-",
                         "GANTI MOTHERBOARD - ", "GANTI MOTHERBOARD-",
                     })
            {
                if (u.StartsWith(marker, System.StringComparison.OrdinalIgnoreCase))
                    return u.Substring(marker.Length).Trim();
            }
            return u;
        }

        /// <summary>Tag kategori di awal baris — teks tambahan bukan hardcode harus berawalan salah satu ini.</summary>
        public static bool HasNonHardwareCategoryMarker(string name)
        {
            string u = (name ?? "").Trim();
            if (u.Length == 0)
                return false;
            // Any bracket tag counts, as do dash headers for INTERFACE, SOFTWARE, MOTHERBOARD,
            // JASA PASANG, GANTI IC and GANTI MOTHERBOARD. A HARDWARE dash header does not count,
            // so "HARDWARE - X" is treated as a plain hardware line. These dash tests need no
            // space after the dash, so "SOFTWARE -X" also counts.
            if (HasSoftwarePrefix(u) || HasInterfacePrefix(u)
                || HasGantiIcPrefix(u) || HasPerbaikanIcPrefix(u)
                || HasPerbaikanJalurPrefix(u)
                || HasGantiMotherboardPrefix(u) || HasJasaPasangPrefix(u))
                return true;
            if (u.StartsWith("INTERFACE -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("INTERFACE-", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("INTERFACE –", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("INTERFACE —", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (u.StartsWith("SOFTWARE -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("SOFTWARE-", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("SOFTWARE –", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("SOFTWARE —", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (u.StartsWith("MOTHERBOARD -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("MOTHERBOARD-", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("MOTHERBOARD –", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("MOTHERBOARD —", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (u.StartsWith("JASA PASANG -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("JASA PASANG-", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("GANTI IC -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("GANTI IC-", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("GANTI MOTHERBOARD -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("GANTI MOTHERBOARD-", System.StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static bool IsJasaLemLcd(string name)
            => string.Equals(NormalizeKerusakanLabel(name), JasaLemLcd, System.StringComparison.OrdinalIgnoreCase);

        public static bool IsIdentitasPemilikNoName(string name)
        {
            string n = NormalizeKerusakanLabel(name);
            // After normalization, four spellings count: the em dash form stored in
            // IdentitasPemilikNoName, a hyphen form, a form with no dash, and the bare NO NAME
            // column value.
            return string.Equals(n, IdentitasPemilikNoName, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "IDENTITAS PEMILIK - NO NAME", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "IDENTITAS PEMILIK NO NAME", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, IdentitasPemilikNoNameValue, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasJasaLemLcdKerusakanText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsJasaLemLcd);

        /// <summary>
        /// Jasa lem LCD saja (boleh bersama identitas pemilik, jasa pasang, interface; tanpa hardware/software).
        /// Tidak ada diagnosa — nilai kolom Analisa tetap kosong.
        /// </summary>
        public static bool NeedsSkipAnalisaDirectPengerjaan(string kerusakanText)
        {
            // At least one JASA LEM LCD part is required, and every other part must be an identity
            // label, a jasa-pasang extra, a jasa-pasang tagged line or an interface item. "JASA
            // LEM LCD; [INTERFACE] LCD" is true, "JASA LEM LCD; MATI TOTAL" is false, and text
            // without lem LCD is false.
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0)
                return false;
            bool hasLem = System.Linq.Enumerable.Any(parts, IsJasaLemLcd);
            if (!hasLem)
                return false;
            bool lemOnly = true;
            foreach (string p in parts)
            {
                if (IsJasaLemLcd(p) || IsIdentitasPemilikNoName(p) || IsJasaPasangExtra(p))
                    continue;
                if (HasJasaPasangPrefix(p) || IsInterfaceItem(p, null))
                    continue;
                lemOnly = false;
                break;
            }
            return lemOnly;
        }

        /// <summary>Format harga untuk isian kartu servis (operator boleh menimpa).</summary>
        public static string FormatJasaLemLcdBiayaNote(double biaya)
        {
            // Zero or negative amounts give an empty note. Positive amounts are formatted by
            // CurrencyHelper.FormatRupiah and placed after the word BIAYA.
            if (biaya <= 0) return "";
            return "BIAYA " + CurrencyHelper.FormatRupiah(biaya);
        }

        /// <summary>Ambil nomor dari isian keterangan (berbagai format rupiah).</summary>
        public static bool TryParseJasaLemLcdBiaya(string keterangan, out double biaya)
        {
            biaya = 0;
            string t = (keterangan ?? "").Trim();
            if (t.Length == 0) return false;
            // biaya stays zero on blank input. The result is true only when CurrencyHelper parses
            // a positive amount; a parsed zero or negative value returns false but is still stored
            // in biaya.
            biaya = CurrencyHelper.ParseRupiahToDouble(t);
            return biaya > 0;
        }

        /// <summary>Jasa pasang tambahan (lem LCD) atau identitas pemilik.</summary>
        public static bool IsJasaPasangExtra(string name)
        {
            // The normalized label must equal a SmartphoneJasaPasangExtras row, which holds only
            // JASA LEM LCD, or be a NO NAME identity label.
            string bare = NormalizeKerusakanLabel(name);
            if (bare.Length == 0)
                return false;
            return System.Linq.Enumerable.Any(SmartphoneJasaPasangExtras, s =>
                string.Equals(s, bare, System.StringComparison.OrdinalIgnoreCase))
                || IsIdentitasPemilikNoName(bare);
        }

        /// <summary>Check list 9000AA/9000HH/9000UU/9000TT — jangan tampilkan interface, blocklist, atau katalog perbaikan baru.</summary>
        public static bool IsBlockedFromHardwareChecklist(string name)
        {
            // Blank names are never blocked. Both the raw trimmed text and its normalized form are
            // compared with the blocklist, and each blocklist entry is normalized too. "INTERFACE
            // - BATERAI" and "INTERFACE-BATERAI" both reduce to "BATERAI", so a plain "BATERAI"
            // line is blocked as well.
            string u = (name ?? "").Trim();
            if (u.Length == 0)
                return false;
            string bare = NormalizeKerusakanLabel(u);
            foreach (string blocked in HardwareChecklistBlocklist)
            {
                if (string.Equals(u, blocked, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bare, blocked, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bare, NormalizeKerusakanLabel(blocked), System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Any ECID conversion job is blocked by its prefix, not only the exact blocklist row.
            if (bare.StartsWith("JASA KONVERSI ECID", System.StringComparison.OrdinalIgnoreCase))
                return true;
            // Baris berawalan INTERFACE/SOFTWARE bukan katalog hardware polos.
            if (u.StartsWith("INTERFACE -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("INTERFACE-", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (u.StartsWith("SOFTWARE -", System.StringComparison.OrdinalIgnoreCase)
                || u.StartsWith("SOFTWARE-", System.StringComparison.OrdinalIgnoreCase))
                return true;
            // Next, jasa-pasang extras, GANTI IC items and GANTI MOTHERBOARD items are blocked by
            // label or tag, and finally any interface or software item. "LCD" and "GANTI IC POWER"
            // are blocked. "HANG LOGO" is not, because IsSoftwareItem treats an untagged HANG LOGO
            // as hardware.
            if (IsJasaPasangExtra(bare) || HasJasaPasangPrefix(u))
                return true;
            if (IsGantiIcChecklistItem(bare) || HasGantiIcPrefix(u))
                return true;
            if (IsGantiMotherboardChecklistItem(bare) || HasGantiMotherboardPrefix(u))
                return true;
            if (IsInterfaceItem(u, null) || IsSoftwareItem(u, null))
                return true;
            return false;
        }

        private static bool PartMatchesAny(string part, params string[] needles)
        {
            // Needles are matched as upper-case substrings of the normalized label, so "RESTART
            // TERUS" counts as RESTART and "NO SIGNAL 4G" counts as no signal. An empty label
            // never matches.
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            if (u.Length == 0) return false;
            foreach (string n in needles)
            {
                if (u.Contains(n.ToUpperInvariant()))
                    return true;
            }
            return false;
        }

        public static bool IsMatiTotalPart(string part)
            => PartMatchesAny(part, "MATI TOTAL");

        public static bool IsRestartPart(string part)
            => PartMatchesAny(part, "RESTART");

        public static bool IsHangLogoPart(string part)
            => PartMatchesAny(part, "HANG LOGO");

        /// <summary>Kerusakan menyebut NAND Flash.</summary>
        public static bool IsNandFlashPart(string part)
        {
            // Hyphens become spaces first. NAND FLASH and NANDFLASH match directly; a bare NAND
            // counts unless the text also contains COMMAND.
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            return u.Contains("NAND FLASH")
                || u.Contains("NANDFLASH")
                || u.Contains("NAND") && !u.Contains("COMMAND");
        }

        public static bool IsEmmcPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            return u.Contains("EMMC") || u.Contains("E MMC");
        }

        public static bool IsUfsPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            return u.Contains("UFS");
        }

        public static bool IsEmmcOrUfsPart(string part)
            => IsEmmcPart(part) || IsUfsPart(part);

        /// <summary>Teks pengukuran android → jenis storage (EMMC / UFS).</summary>
        public static string ResolveAndroidStorageJenis(string storageType)
        {
            // UFS is checked before eMMC, and the eMMC result uses mixed case. Blank text, or text
            // naming neither, returns null rather than an empty string.
            string u = (storageType ?? "").Trim().ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return null;
            if (u.Contains("UFS"))
                return "UFS";
            if (u.Contains("EMMC") || u.Contains("E MMC"))
                return "eMMC";
            return null;
        }

        /// <summary>
        /// Kerusakan yang menuntut cek NAND/eMMC/UFS di survei — wajib pilih storage sebelum tulis sysconfig.
        /// Murni jasa (Jasa Lem LCD, identitas pemilik) mengembalikan false.
        /// </summary>
        public static bool IsAndroidStorageFailureKerusakanPart(string part)
            => IsHangLogoPart(part)
               || IsRestartPart(part)
               || IsMatiTotalPart(part);

        public static bool HasAndroidStorageFailureKerusakan(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsAndroidStorageFailureKerusakanPart);

        public static bool ContainsNandFlash(string text)
        {
            string u = text ?? "";
            if (u.Length == 0)
                return false;
            // Whole-text searches for NAND FLASH and NANDFLASH return true before any line
            // splitting.
            if (u.IndexOf("NAND FLASH", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (u.IndexOf("NANDFLASH", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Each line then loses an item number of one to three digits before a dot, and
            // everything from an arrow (or, if there is no arrow, a pipe) onward. So "3. NAND
            // rusak → ganti" is tested as "NAND rusak".
            foreach (string line in u.Replace("\r\n", "\n").Split('\n'))
            {
                string part = line.Trim();
                if (part.Length == 0)
                    continue;
                int dotN = part.IndexOf('.');
                if (dotN > 0 && dotN < 4
                    && int.TryParse(part.Substring(0, dotN).Trim(), out _))
                    part = part.Substring(dotN + 1).Trim();
                int cut = part.IndexOf('→');
                if (cut < 0)
                    cut = part.IndexOf('|');
                if (cut > 0)
                    part = part.Substring(0, cut).Trim();
                if (IsNandFlashPart(part))
                    return true;
            }
            // A final pass tests the semicolon and line-break parts without the arrow and pipe
            // cut. A NAND mention after an arrow on a line therefore still counts.
            return System.Linq.Enumerable.Any(SplitKerusakanParts(u), IsNandFlashPart);
        }

        public static bool ContainsEmmcOrUfs(string text)
        {
            string u = text ?? "";
            if (u.Length == 0)
                return false;
            // Any EMMC or UFS substring anywhere returns true at once. The per-line pass after
            // these checks adds spellings such as "E-MMC" or "E MMC", which IsEmmcPart accepts
            // after turning hyphens into spaces.
            if (u.IndexOf("eMMC", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (u.IndexOf("EMMC", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (u.IndexOf("UFS", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            foreach (string line in u.Replace("\r\n", "\n").Split('\n'))
            {
                string part = line.Trim();
                if (part.Length == 0)
                    continue;
                int dotN = part.IndexOf('.');
                if (dotN > 0 && dotN < 4
                    && int.TryParse(part.Substring(0, dotN).Trim(), out _))
                    part = part.Substring(dotN + 1).Trim();
                int cut = part.IndexOf('→');
                if (cut < 0)
                    cut = part.IndexOf('|');
                if (cut > 0)
                    part = part.Substring(0, cut).Trim();
                if (IsEmmcOrUfsPart(part))
                    return true;
            }
            return System.Linq.Enumerable.Any(SplitKerusakanParts(u), IsEmmcOrUfsPart);
        }

        /// <summary>Jenis storage dari baris kasus, lalu teks analisa, lalu teks pengukuran.</summary>
        public static string ResolveAndroidStorageJenisFromCase(string storageType,
            System.Collections.Generic.IEnumerable<string> rowTexts,
            params string[] analisaBlobs)
        {
            // Sources are tried in priority order: case rows first, then analisa texts, then the
            // measured storage text. Within a row UFS is checked before eMMC, so a row naming both
            // gives UFS.
            if (rowTexts != null)
            {
                foreach (string t in rowTexts)
                {
                    if (IsUfsPart(t))
                        return "UFS";
                    if (IsEmmcPart(t))
                        return "eMMC";
                }
            }

            foreach (string blob in analisaBlobs)
            {
                if (string.IsNullOrWhiteSpace(blob))
                    continue;
                if (ContainsEmmcOrUfs(blob))
                {
                    // For an analisa text that mentions any storage, UFS anywhere in it gives UFS
                    // and anything else gives eMMC, so "E-MMC 32GB" gives eMMC.
                    if (blob.IndexOf("UFS", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return "UFS";
                    return "eMMC";
                }
            }

            // Only when no row and no analisa text names a storage type does the measured text
            // decide, and that step can return null.
            return ResolveAndroidStorageJenis(storageType);
        }

        /// <summary>Komponen fisik yang harus dicek di diagnoser (NAND, emmc, UFS, cpu).</summary>
        public static bool IsHardwareStorageOrCpuPart(string part)
        {
            if (IsNandFlashPart(part))
                return true;
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            // Besides NAND, eMMC and UFS, any CPU, PROCESSOR or PROSESOR mention counts. SOC
            // counts unless SOCKET also appears in the text.
            return u.Contains("EMMC") || u.Contains("E MMC")
                || u.Contains("UFS")
                || u.Contains("CPU")
                || u.Contains("PROCESSOR") || u.Contains("PROSESOR")
                || (u.Contains("SOC") && !u.Contains("SOCKET"));
        }

        /// <summary>
        /// HANG LOGO and RESTART parts are the ones that need two analisa entries;
        /// NeedsDualAnalisaText applies this test to each split part.
        /// </summary>
        public static bool IsDualAnalisaPart(string part)
            => IsHangLogoPart(part) || IsRestartPart(part);

        public static bool NeedsDualAnalisaText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsDualAnalisaPart);

        /// <summary>No signal / tanpa sinyal — wajib pengukuran JTAG KOMPONEN di diagnoser.</summary>
        public static bool IsNoSinyalPart(string part)
            => PartMatchesAny(part, "NO SIGNAL", "NO SINYAL", "TANPA SINYAL", "TIDAK ADA SINYAL");

        /// <summary>
        /// Both fields of each tuple are checked, so the damage may sit in either one, and a null
        /// sequence returns false. HasRestart and HasNoSinyal follow the same pattern.
        /// </summary>
        public static bool HasMatiTotal(System.Collections.Generic.IEnumerable<(string Left, string Right)> items)
        {
            if (items == null) return false;
            return System.Linq.Enumerable.Any(items, x =>
                IsMatiTotalPart(x.Left) || IsMatiTotalPart(x.Right));
        }

        public static bool HasRestart(System.Collections.Generic.IEnumerable<(string Left, string Right)> items)
        {
            if (items == null) return false;
            return System.Linq.Enumerable.Any(items, x =>
                IsRestartPart(x.Left) || IsRestartPart(x.Right));
        }

        public static bool HasNoSinyal(System.Collections.Generic.IEnumerable<(string Left, string Right)> items)
        {
            if (items == null) return false;
            return System.Linq.Enumerable.Any(items, x =>
                IsNoSinyalPart(x.Left) || IsNoSinyalPart(x.Right));
        }

        public static bool HasMatiTotalText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsMatiTotalPart);

        public static bool HasRestartText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsRestartPart);

        public static bool HasNoSinyalText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsNoSinyalPart);

        /// <summary>Mati total / restart / no signal — chat servis wajib servis masuk + pengukuran penuh + simulasi.</summary>
        public static bool NeedsServisMasukPengukuranText(string kerusakanText)
            => HasMatiTotalText(kerusakanText) || HasRestartText(kerusakanText) || HasNoSinyalText(kerusakanText);

        /// <summary>Kerusakan yang menuntut simulasi/pengukuran penuh — skip phone check di intake.</summary>
        public static bool IsImeiDeferredAtIntakePart(string part)
        {
            // Checks run in order: MATI TOTAL, unlock code or pattern, FRP bypass and LCD parts
            // defer the IMEI step. Battery parts do not, since IsBatteryPart is not consulted
            // here.
            if (IsMatiTotalPart(part))
                return true;
            if (IsBukaKodeAtauPolaPart(part))
                return true;
            if (IsBypassFrpPart(part))
                return true;
            if (IsLcdPart(part))
                return true;
            return false;
        }

        /// <summary>Buka kode / buka pola / hapus kunci layar — input IMEI di diagnoser.</summary>
        public static bool IsBukaKodeAtauPolaPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            if (u.Length == 0)
                return false;
            // Matching uses upper-case substrings of the normalized label. "HAPUS KUNCI LAYAR"
            // matches through KUNCI LAYAR, and "BYPASS IPHONE ICLOUD PASSCODE" matches through
            // PASSCODE.
            if (u.Contains("BUKA KODE") || u.Contains("BUKA POLA") || u.Contains("KODE/POLA")
                || u.Contains("KODE POLA") || u.Contains("KUNCI LAYAR"))
                return true;
            if (u.Contains("PASSCODE") || u.Contains("PATTERN") || u.Contains("POLA KUNCI"))
                return true;
            return false;
        }

        /// <summary>Bypass FRP / Google — input IMEI di Unlocking.</summary>
        public static bool IsBypassFrpPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            if (u.Length == 0)
                return false;
            // Any FRP substring counts, so both "BYPASS FRP via USB" and "BYPASS FRP via DIRECT
            // ISP" match.
            return u.Contains("FRP") || u.Contains("BYPASS FRP");
        }

        public static bool IsIcloudBypassPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            if (u.Length == 0)
                return false;
            // ICLOUD, I CLOUD, APPLE ID or BYPASS HELLO anywhere in the normalized label counts;
            // "BYPASS IPHONE ICLOUD HELLO" matches through ICLOUD.
            return u.Contains("ICLOUD") || u.Contains("I CLOUD")
                || u.Contains("APPLE ID") || u.Contains("BYPASS HELLO");
        }

        /// <summary>
        /// Kasus reportable via form Unlocking (tidak ada Analisa/Pengerjaan oleh diagnoser).
        /// Termasuk kode/pola, bypass FRP/Google, iCloud/Hello, repair IMEI.
        /// </summary>
        public static bool IsUnlockReportPart(string part)
        {
            if (IsBukaKodeAtauPolaPart(part))
                return true;
            if (IsBypassFrpPart(part))
                return true;
            if (IsIcloudBypassPart(part))
                return true;
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            // Code/pattern, FRP and iCloud parts are caught by the helpers above. Beyond those,
            // only the two IMEI repair phrases in the upper-cased normalized label count.
            return u.Contains("REPAIR IMEI") || u.Contains("FIX IMEI");
        }

        public static bool HasUnlockReportText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsUnlockReportPart);

        public static bool IsLcdPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant();
            if (u.Length == 0)
                return false;
            // LCD counts as the whole label, as the first or last word, next to a slash, or after
            // a GANTI word. "GANTI LCD ORI" and "LCD/TOUCHSCREEN" match; "BACKLIGHT LCD MATI" does
            // not, because there LCD is neither first nor last nor beside GANTI or a slash.
            if (u == "LCD" || u.StartsWith("LCD ") || u.EndsWith(" LCD")
                || u.Contains(" GANTI LCD") || u.StartsWith("GANTI LCD")
                || u.Contains("LCD/") || u.Contains("/LCD"))
                return true;
            if (u.Equals("LCD", System.StringComparison.Ordinal))
                return true;
            return u.Contains("GANTI LCD");
        }

        /// <summary>Baterai / battery / batre — imei di diagnoser (scenario-baterai), bukan intake.</summary>
        public static bool IsBatteryPart(string part)
        {
            string u = NormalizeKerusakanLabel(part).ToUpperInvariant().Replace('-', ' ');
            if (u.Length == 0)
                return false;
            // The label is upper-cased with hyphens as spaces. It counts when it is one of five
            // words, starts with BATERAI, BATTERY or BATRE plus a space, starts with a GANTI form
            // of them, or contains GANTI BATERAI or GANTI BATTERY after a space. "BATERAI ORI"
            // matches; "BATERAIKU" does not.
            if (u == "BATERAI" || u == "BATTERY" || u == "BATRE" || u == "AKI" || u == "ACCU")
                return true;
            if (u.StartsWith("BATERAI ") || u.StartsWith("BATTERY ") || u.StartsWith("BATRE "))
                return true;
            if (u.StartsWith("GANTI BATERAI") || u.StartsWith("GANTI BATTERY") || u.StartsWith("GANTI BATRE"))
                return true;
            return u.Contains(" GANTI BATERAI") || u.Contains(" GANTI BATTERY");
        }

        public static bool HasImeiDeferredAtIntake(
            System.Collections.Generic.IEnumerable<(string Left, string Right)> items)
        {
            if (items == null)
                return false;
            return System.Linq.Enumerable.Any(items, x =>
                IsImeiDeferredAtIntakePart(x.Left) || IsImeiDeferredAtIntakePart(x.Right));
        }

        public static bool HasImeiDeferredAtIntakeText(string kerusakanText)
            => System.Linq.Enumerable.Any(SplitKerusakanParts(kerusakanText), IsImeiDeferredAtIntakePart);

        public static bool ShouldEmphasizeImeiAtIntake(
            System.Collections.Generic.IEnumerable<(string Left, string Right)> items)
        {
            if (items == null)
                return false;
            // Rows blank on both sides are dropped, and with none left the answer is false, so an
            // empty selection never asks for emphasis. Otherwise the answer is true only when no
            // row defers the IMEI step.
            var list = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(items,
                    x => !string.IsNullOrWhiteSpace(x.Left) || !string.IsNullOrWhiteSpace(x.Right)));
            if (list.Count == 0)
                return false;
            return !HasImeiDeferredAtIntake(list);
        }

        public static bool ShouldEmphasizeImeiAtIntakeText(string kerusakanText)
        {
            var parts = SplitKerusakanParts(kerusakanText);
            if (parts.Count == 0)
                return false;
            // The same rule applies to split text: empty text gives false, otherwise the answer is
            // true only when no part defers IMEI.
            return !System.Linq.Enumerable.Any(parts, IsImeiDeferredAtIntakePart);
        }

        /// <summary>Tabel statis + tambahan Firestore yang lolos saringan hardware (tanpa interface/software/jasa).</summary>
        public static System.Collections.Generic.List<string> Merge(
            string jenis, System.Collections.Generic.IEnumerable<string> firestoreExtras)
        {
            // The result starts as a copy of the full static list for the internal code, which for
            // SMARTPHONE and LAPTOP already includes interface and software rows; only the extras
            // are filtered. jenis reaches GetByJenis without normalization. Because a copy is
            // returned, callers that change the list leave the static arrays untouched.
            var bucket = new System.Collections.Generic.List<string>(GetByJenis(jenis));
            if (firestoreExtras != null)
            {
                foreach (string extra in firestoreExtras)
                {
                    if (string.IsNullOrWhiteSpace(extra))
                        continue;
                    string trimmed = extra.Trim();
                    // An extra is rejected if its trimmed text is blocked, carries a category tag
                    // or header, or classifies as an interface, software, jasa-pasang extra, GANTI
                    // IC or GANTI MOTHERBOARD item.
                    if (IsBlockedFromHardwareChecklist(trimmed) || HasNonHardwareCategoryMarker(trimmed))
                        continue;
                    if (IsInterfaceItem(trimmed) || IsSoftwareItem(trimmed)
                        || IsJasaPasangExtra(trimmed) || IsGantiIcChecklistItem(trimmed)
                        || IsGantiMotherboardChecklistItem(trimmed))
                        continue;
                    // The surviving text loses software and interface tags and a category dash
                    // header, then is checked again in that form, because removing a header can
                    // reveal an interface or software label. "hardware - Tombol Power Rusak"
                    // passes both rounds and is stored as "Tombol Power Rusak".
                    string bare = StripCategoryDashPrefix(StripInterfacePrefix(StripSoftwarePrefix(extra)));
                    if (string.IsNullOrWhiteSpace(bare)
                        || IsBlockedFromHardwareChecklist(bare)
                        || IsInterfaceItem(bare) || IsSoftwareItem(bare)
                        || IsJasaPasangExtra(bare) || IsGantiIcChecklistItem(bare)
                        || IsGantiMotherboardChecklistItem(bare))
                        continue;
                    // An extra is skipped when either its stripped or its trimmed text already
                    // equals a bucket entry, ignoring case; an extra "mati total" adds nothing to
                    // a list that holds MATI TOTAL.
                    if (System.Linq.Enumerable.Any(bucket, b =>
                        string.Equals(b, bare, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(b, trimmed, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // The stripped form is what gets stored, and accepted extras follow the static
                    // rows in their incoming order.
                    bucket.Add(bare);
                }
            }
            return bucket;
        }

        /// <summary>
        /// IsBlockedFromHardwareChecklist compares these entries both raw and normalized, so the
        /// two INTERFACE BATERAI rows also block a plain BATERAI line.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> HardwareChecklistBlocklist =
            new[]
            {
                "JASA KONVERSI ECID KE SYSCONFIG",
                "INTERFACE - BATERAI",
                "INTERFACE-BATERAI",
            };

        // --- Printer ---------------------------------------------------------
        public static readonly System.Collections.Generic.IReadOnlyList<string> PrinterHardware =
            new[]
            {
                "MATI TOTAL",
                "TIDAK BISA MENARIK KERTAS",
                "TINTA HITAM TIDAK KELUAR",
                "TINTA BIRU TIDAK KELUAR",
                "TINTA MERAH TIDAK KELUAR",
                "TINTA KUNING TIDAK KELUAR",
                "SEMUA TINTA TIDAK KELUAR",
                "SCAN TIDAK BERFUNGSI",
            };

        public static readonly System.Collections.Generic.IReadOnlyList<string> PrinterSoftware =
            new[]
            {
                "RESET COUNTER",
                "FLASH EEPROM",
            };

        /// <summary>
        /// Static readonly fields are initialized in textual order, so this concatenation works
        /// only while PrinterHardware and PrinterSoftware are declared above it. Moving either
        /// below would leave it null at this point, and type initialization would fail.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Printer =
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(PrinterHardware, PrinterSoftware));

        /// <summary>
        /// GetPerbaikanIcByJenis returns this list for printers, in place of the REBALL labels that
        /// smartphones get.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> PrinterPerbaikan =
            new[]
            {
                "PEMBERSIHAN HEAD PRINTER",
                "PERBAIKAN ROLLER",
                "PERBAIKAN CAP UNIT",
                "PERBAIKAN MAINBOARD",
                "PERBAIKAN PSU / ADAPTOR",
                "PERBAIKAN MEKANIK / GEAR",
            };

        /// <summary>
        /// This is the printer GANTI IC list. IsGantiIcChecklistItem searches it together with
        /// SmartphoneGantiIc, but TryResolveGantiIcCatalog searches only the smartphone list.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> PrinterGantiSparepart =
            new[]
            {
                "GANTI CAP UNIT",
                "GANTI ROLLER",
                "GANTI HEADPRINT",
                "GANTI MAINBOARD",
                "GANTI PSU / ADAPTOR",
                "GANTI KABEL SCANNER",
                "GANTI TIMING BELT",
            };

        /// <summary>
        /// Printer jalur rows are fixed text, unlike the generated smartphone list;
        /// IsPerbaikanJalurChecklistItem checks both.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> PrinterPerbaikanJalur =
            new[]
            {
                "JALUR FLEXIBLE HEAD",
                "JALUR FLEXIBLE SCANNER",
                "JALUR FLEXIBLE PANEL / TOMBOL",
                "JALUR FLEXIBLE CARRIAGE",
                "JALUR SENSOR / ENCODER",
                "JALUR MAINBOARD",
            };

        // --- Smartphone ------------------------------------------------------
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneGanti =
            new[]
            {
                "GANTI LCD",
                "GANTI BATERAI",
                "GANTI PCB CHARGER / KONEKTOR",
                "GANTI FLEXIBEL CHARGER",
                "GANTI FLEXIBEL MESIN",
            };

        /// <summary>
        /// SmartphonePerbaikanIc and SmartphonePerbaikanJalur are computed from this list at type
        /// initialization, and TryResolveGantiIcCatalog resolves only to rows found here. A GANTI
        /// row becomes both a REBALL label and a JALUR label; for example, "GANTI NAND FLASH" gives
        /// "REBALL NAND FLASH" and "JALUR NAND FLASH".
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneGantiIc =
            new[]
            {
                "GANTI IC POWER",
                "GANTI IC CHARGING",
                "GANTI IC RF",
                "GANTI IC WIFI BLUETOOTH",
                "GANTI IC SOC",
                "GANTI IC EMMC",
                "GANTI IC UFS",
                "GANTI NAND FLASH",
                "GANTI IC LAMPU / LED DRIVER",
            };

        /// <summary>
        /// This list is built once from SmartphoneGantiIc through ToPerbaikanIcLabel. The source
        /// must stay declared above this field so the initializer can see it.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphonePerbaikanIc =
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(SmartphoneGantiIc,
                ToPerbaikanIcLabel));

        /// <summary>Jalur Android — label "JALUR …" diturunkan dari katalog GANTI IC.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphonePerbaikanJalur =
            System.Linq.Enumerable.ToArray(EnumerateAndroidComponentLabels().Where(x => x.Length > 0));

        /// <summary>
        /// Each IC row yields one JALUR label: a GANTI word is replaced, a row already starting
        /// with JALUR is kept, and any other row gets JALUR in front. "GANTI IC LAMPU / LED DRIVER"
        /// gives "JALUR IC LAMPU / LED DRIVER".
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> EnumerateAndroidComponentLabels()
        {
            foreach (string x in SmartphoneGantiIc)
            {
                string bare = (x ?? "").Trim();
                if (bare.StartsWith("GANTI ", System.StringComparison.OrdinalIgnoreCase))
                    yield return "JALUR " + bare.Substring(6).Trim();
                else if (!bare.StartsWith("JALUR ", System.StringComparison.OrdinalIgnoreCase))
                    yield return "JALUR " + bare;
                else
                    yield return bare;
            }
        }

        /// <summary>Opsi tunggal ganti motherboard (selain iPhone X ke atas).</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> MotherboardSingle =
            new[] { GantiMotherboard };

        /// <summary>iPhone X ke atas — wajib pilih upper atau lower.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> MotherboardIphoneXPlus =
            new[] { GantiUpperMotherboard, GantiLowerMotherboard };

        // --- EMMC / UFS — kapasitas wajib dipilih operator -------------------
        public static readonly System.Collections.Generic.IReadOnlyList<string> StorageKapasitasOptions =
            new[] { "16 GB", "32 GB", "64 GB", "128 GB", "256 GB", "512 GB", "1 TB" };

        // --- NO CHARGING — opsi suhu -----------------------------------------
        public static readonly System.Collections.Generic.IReadOnlyList<string> NoChargingSuhuOptions =
            new[] { "SUHU TERLALU RENDAH", "SUHU TERLALU TINGGI", "TANPA NOTIF" };

        /// <summary>
        /// NO CHARGING here is the base label that NeedsNoChargingSuhuChoice extends with a
        /// temperature option. The MATI TOTAL, RESTART and HANG LOGO rows also drive the storage,
        /// dual-analisa and intake checks through the substring helpers.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneHardware =
            new[]
            {
                // Checklist tabel 9000AA / 9000HH.
                "MATI TOTAL",
                "NO CHARGING",
                "FAKE CHARGING",
                "FAST CHARGING TIDAK BERFUNGSI",
                "NO DISPLAY",
                "NO DISPLAY NO LIGHT",
                "NO LIGHT",
                "NO SIGNAL",
                "RESTART",
                "HANG LOGO",
                "TIDAK ADA SUARA / BUZZER",
                "TIDAK ADA SUARA / SPEAKER",
                "TIDAK BISA KIRIM SUARA",
            };

        // Catatan: "JASA KONVERSI ECID KE SYSCONFIG" tidak ada di tabel 9000AA/9000HH
        // dan tidak muncul di checklist diagnoser.
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneHardwareChecklist =
            SmartphoneHardware;

        /// <summary>
        /// Unsur tabel 9000HH untuk lalu lintas <see cref="MarketAnalyzer"/> — yang bersentuhan dengan USB / sarana diagnosa.
        /// Tab Hardware tetap memakai <see cref="SmartphoneHardware"/> penuh.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneUsbAnalyzerRelated =
            new[]
            {
                "NO CHARGING",
                "FAKE CHARGING",
                "FAST CHARGING TIDAK BERFUNGSI",
                "MATI TOTAL",
                "HANG LOGO",
                "RESTART",
            };

        /// <summary>
        /// Interface matching also accepts these rows followed by a space, slash or hyphen, so "LCD
        /// ORI" or "MIC-BAWAH" count. LCD and battery are matched more loosely through IsLcdPart
        /// and IsBatteryPart.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneInterface =
            new[]
            {
                "LCD",
                "BATERAI",
                "KONEKTOR CHARGER",
                "FLEXIBEL CHARGER",
                "FLEXIBEL BOARD",
                "KAMERA DEPAN",
                "KAMERA BELAKANG",
                "SPEAKER",
                "LOUDSPEAKER/BUZZER",
                "MIC",
            };

        /// <summary>Item jasa pasang tambahan tab HANDPHONE (LEM LCD).</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneJasaPasangExtras =
            new[]
            {
                JasaLemLcd,
            };

        /// <summary>
        /// HANG LOGO is listed here, but IsSoftwareItem returns false for it without a SOFTWARE
        /// tag, because the hang-logo check runs before the lists. IsDirectEmmcUfsSoftwarePart
        /// tells the via USB variants apart from the via DIRECT ISP variants.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> SmartphoneSoftware =
            new[]
            {
                "HANG LOGO",
                "LUPA SANDI via USB",
                "LUPA POLA via USB",
                "BYPASS FRP via USB",
                "LUPA SANDI via DIRECT ISP",
                "LUPA POLA via DIRECT ISP",
                "BYPASS FRP via DIRECT ISP",
                "BYPASS IPHONE ICLOUD PASSCODE",
                "BYPASS IPHONE ICLOUD HELLO",
                "REPAIR IMEI",
            };

        // --- Laptop ----------------------------------------------------------
        public static readonly System.Collections.Generic.IReadOnlyList<string> LaptopHardware =
            new[]
            {
                // Checklist tabel 9000AA / 9000HH.
                "MATI TOTAL",
                "REPASTA PROCESOR",
                "NO CHARGING",
                "WIFI/BT TIDAK BERFUNGSI",
                "BACKLIGHT LCD MATI",
                "KAMERA DEPAN TIDAK BERFUNGSI",
                "LOUDSPEAKER TIDAK BERFUNGSI",
                "MICROPHONE TIDAK BERFUNGSI",
            };

        /// <summary>
        /// The LCD row also gets the loose LCD matching, and any laptop row followed by a space,
        /// slash or hyphen also counts as interface.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> LaptopInterface =
            new[]
            {
                "LCD",
                "KEYBOARD",
                "HOUSING",
            };

        /// <summary>
        /// The three rows containing OFFICE 365 are the only ones IsOfficeInstallKerusakan accepts.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> LaptopSoftware =
            new[]
            {
                "INSTALL WINDOWS 10 DAN OFFICE 365",
                "INSTALL WINDOWS 11 DAN OFFICE 365",
                "INSTALL OFFICE 365",
                "LUPA PASSWORD",
                "BIOS TERKUNCI",
            };

        /// <summary>
        /// Concatenates hardware, interface and software in that order; like the other combined
        /// lists, it depends on its sources being declared above it.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Laptop =
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Concat(LaptopHardware, LaptopInterface),
                    LaptopSoftware));

        /// <summary>
        /// The combined smartphone list holds GANTI, hardware, GANTI IC, interface and software
        /// rows, in that order. HANG LOGO appears twice, once from the hardware list and once from
        /// the software list, so callers that count rows see both.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Smartphone =
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Concat(
                        System.Linq.Enumerable.Concat(SmartphoneGanti, SmartphoneHardware),
                        SmartphoneGantiIc),
                    System.Linq.Enumerable.Concat(SmartphoneInterface, SmartphoneSoftware)));

        /// <summary>
        /// Declared last so every combined list already exists when the dictionary is built. Keys
        /// ignore case, so "printer" finds PRINTER. TV/MONITOR LCD, AIO and PC from
        /// NormalizeJenisKey have no entry, so GetByJenis returns an empty array for them.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> _itemsByJenis =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(
                System.StringComparer.OrdinalIgnoreCase)
            {
                ["PRINTER"] = Printer,
                ["SMARTPHONE"] = Smartphone,
                ["LAPTOP"] = Laptop,
            };
    }
}
