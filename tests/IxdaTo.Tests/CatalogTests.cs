using System.Windows.Forms;
using ZALDELIA;
using ZALDELIA.Forms;
using ZALDELIA.Models;
using ZENTATIA_MANAGEMENT;
using Snap = ZENTATIA_MANAGEMENT.GsmArenaMemoryVariants.PhoneSnapshot;

namespace IxdaTo.Tests;

/// <summary>Katalog kerusakan: daftar per jenis dan aturan teksnya.</summary>
public class KerusakanCatalogTests
{
    [Fact]
    public void ListsPerJenis_AndFirestoreExtrasFiltered()
    {
        var hp = KerusakanHardcode.GetByJenis("SMARTPHONE");
        Assert.Contains("GANTI FLEXIBEL MESIN", hp);                       // slip: tanpa "\" nyasar
        Assert.DoesNotContain(hp, x => x.EndsWith("\\"));
        Assert.Equal(KerusakanHardcode.SmartphoneHardware, KerusakanHardcode.GetHardwareByJenis("Handphone"));
        Assert.Empty(KerusakanHardcode.GetInterfaceByJenis("PRINTER"));
        Assert.Contains("GANTI ROLLER", KerusakanHardcode.GetGantiIcByJenis("printer"));
        Assert.Contains("REBALL IC EMMC", KerusakanHardcode.GetPerbaikanIcByJenis("HP"));
        Assert.Contains("JALUR NAND FLASH", KerusakanHardcode.GetPerbaikanJalurByJenis("SMARTPHONE"));
        Assert.Equal(new[] { "GANTI LCD", "GANTI KEYBOARD", "GANTI HOUSING" }, KerusakanHardcode.GetGantiByJenis("LAPTOP"));

        var merged = KerusakanHardcode.Merge("SMARTPHONE", new[]
        {
            "LCD", "[SOFTWARE] FLASH ULANG", "INTERFACE - BATERAI", "GANTI IC POWER", "mati total", "  TOMBOL POWER RUSAK ",
        });
        Assert.Equal(hp.Count + 1, merged.Count);
        Assert.Equal("TOMBOL POWER RUSAK", merged[^1]);
    }

    [Fact]
    public void TextRules_NormalizeSplitClassify()
    {
        Assert.Equal("LCD", KerusakanHardcode.NormalizeKerusakanLabel("2. INTERFACE - LCD (18. SOFTWARE)"));
        Assert.Equal(new[] { "MATI TOTAL", "LCD", "HANG LOGO" }, KerusakanHardcode.SplitKerusakanParts("1. MATI TOTAL;2) LCD\r\nHANG LOGO"));
        Assert.True(KerusakanHardcode.IsSoftwareOnlyKerusakanText("LUPA POLA via USB"));
        Assert.True(KerusakanHardcode.IsInterfaceOnlyKerusakanText("LCD;GANTI BATERAI"));
        Assert.True(KerusakanHardcode.IsGabunganKerusakanText("MATI TOTAL;LCD"));
        Assert.False(KerusakanHardcode.IsGabunganKerusakanText("MATI TOTAL;NO SIGNAL"));
        Assert.True(KerusakanHardcode.IsGabunganKerusakanText("KAMERA DEPAN TIDAK BERFUNGSI;LCD"));   // kerusakan hardware laptop + interface
        Assert.True(KerusakanHardcode.NeedsServisMasukPengukuranText("1. NO SIGNAL"));
        Assert.True(KerusakanHardcode.HasImeiDeferredAtIntakeText("BUKA POLA"));
        Assert.False(KerusakanHardcode.ShouldEmphasizeImeiAtIntakeText("LCD"));
        Assert.True(KerusakanHardcode.HasUnlockReportText("SPEAKER;REPAIR IMEI"));
        Assert.True(KerusakanHardcode.NeedsDualAnalisaText("RESTART"));
        Assert.True(KerusakanHardcode.NeedsDirectEmmcUfsPengerjaanForm("LUPA POLA via DIRECT ISP"));
        Assert.False(KerusakanHardcode.NeedsDirectEmmcUfsPengerjaanForm("LUPA POLA via USB"));
        Assert.True(KerusakanHardcode.HasUsbAnalyzerRelatedKerusakanText("LCD\n3. NO CHARGING — SUHU TERLALU TINGGI"));
        Assert.Equal("NO CHARGING — TANPA NOTIF", KerusakanHardcode.WithNoChargingSuhu("NO CHARGING - suhu terlalu rendah", "tanpa notif"));
        Assert.True(KerusakanHardcode.NeedsNoChargingSuhuChoice("NO CHARGING"));
        Assert.Equal("[GANTI IC] IC POWER", KerusakanHardcode.WithGantiIcPrefix("[INTERFACE] IC POWER"));
        Assert.Equal("GANTI IC UFS 128 GB", KerusakanHardcode.WithStorageKapasitas("[GANTI IC] GANTI IC UFS 64 GB", "128 GB"));
        Assert.True(KerusakanHardcode.NeedsStorageKapasitasChoice("GANTI NAND FLASH"));
        Assert.Equal("UFS", KerusakanHardcode.ResolveAndroidStorageJenisFromCase("eMMC", new[] { "GANTI IC UFS" }));
        Assert.True(KerusakanHardcode.IsOfficeInstallKerusakan("[SOFTWARE] INSTALL OFFICE 365; LCD"));
    }

    [Fact]
    public void GantiIc_FreeTextResolvesToCatalogWithNote()
    {
        Assert.True(KerusakanHardcode.TryResolveGantiIcCatalog("1. emmc 64 GB Rp150.000 | x", "", "Samsung", "Galaxy A12", out var item, out var ket));
        Assert.Equal("GANTI IC EMMC", item);
        Assert.Equal("64 GB Samsung Galaxy A12", ket);
        Assert.True(KerusakanHardcode.TryResolveGantiIcCatalog("ic charging", "garansi 1 bulan", "Oppo", "A5s", out item, out ket));
        Assert.Equal(("GANTI IC CHARGING", "Oppo A5s garansi 1 bulan"), (item, ket));
        Assert.False(KerusakanHardcode.TryResolveGantiIcCatalog("speaker", "", "Oppo", "A5s", out _, out _));
    }

    [Fact]
    public void JasaLemLcd_FeeNoteAndSkipAnalisa()
    {
        var note = KerusakanHardcode.FormatJasaLemLcdBiayaNote(150000);
        Assert.StartsWith("BIAYA Rp", note);
        Assert.EndsWith("150.000", note);
        Assert.Equal("", KerusakanHardcode.FormatJasaLemLcdBiayaNote(0));
        Assert.True(KerusakanHardcode.TryParseJasaLemLcdBiaya(note, out var biaya));
        Assert.Equal(150000, biaya);
        Assert.False(KerusakanHardcode.TryParseJasaLemLcdBiaya("gratis", out _));
        Assert.True(KerusakanHardcode.NeedsSkipAnalisaDirectPengerjaan("JASA LEM LCD;LCD"));
        Assert.False(KerusakanHardcode.NeedsSkipAnalisaDirectPengerjaan("JASA LEM LCD;MATI TOTAL"));
    }

    [Theory]
    [InlineData("Apple", "iPhone 11", true)]
    [InlineData("iPhone", "X 64GB", true)]
    [InlineData("Apple", "iPhone SE 2020", true)]
    [InlineData("Apple", "iPhone 13 Pro 256 GB", true)]
    [InlineData("iPhone", "7 32GB", false)]          // slip: kapasitas bukan nomor seri
    [InlineData("Apple", "iPhone 6 Plus 16GB", false)]
    [InlineData("Apple", "iPhone SE 64GB", false)]
    [InlineData("Samsung", "Galaxy S20", false)]
    public void MotherboardOptions_ByIphoneGeneration(string merk, string type, bool upperLower)
    {
        var opts = KerusakanHardcode.GetGantiMotherboardOptions("SMARTPHONE", merk, type);
        Assert.Equal(upperLower ? new[] { "GANTI UPPER MOTHERBOARD", "GANTI LOWER MOTHERBOARD" } : new[] { "GANTI MOTHERBOARD" }, opts);
    }
}

public class JenisPerangkatTests
{
    [Fact]
    public void ComboNotaCodeKasusPrefixRamRom()
    {
        var items = Ui.Run(() => { var c = new ComboBox(); JenisPerangkatHardcode.FillComboBox(c); return c.Items.Cast<string>().ToArray(); });
        Assert.Equal(new[] { "PRINTER", "TV/MONITOR LCD", "PC", "AIO", "LAPTOP", "SMARTPHONE" }, items);
        Assert.Equal(new[] { "SP", "LP", "PR", "PC", "AO", "TV", "GEN", "TAB" },
            new[] { "smartphone", "LAPTOP", "Printer", "pc", "AIO", "TV/MONITOR LCD", "", "Tablet" }.Select(JenisPerangkatHardcode.GetNotaCode));
        Assert.Equal(new[] { "S", "L", "C", "A", "T", "P", "S" },
            new[] { "SMARTPHONE", "laptop", "PC", "AIO", "MONITOR", "PRINTER", null }.Select(JenisPerangkatHardcode.GetKasusPrefix));
        Assert.True(JenisPerangkatHardcode.UsesRamRom("aio"));
        Assert.False(JenisPerangkatHardcode.UsesRamRom("PRINTER"));
    }

    [Fact]
    public void ActiveLines_FromOwnerConfig_DeveloperKeepsPreserved()
    {
        var dir = Path.Combine(AppDataPaths.Root, "config");
        Directory.CreateDirectory(dir);
        var lines = Path.Combine(dir, "owner_device_lines.txt");
        var flag = Path.Combine(dir, "device_lines_developer.flag");
        string[] Fill(string? keep) => Ui.Run(() =>
        {
            var c = new ComboBox();
            JenisPerangkatHardcode.FillActiveComboBox(c, keep);
            return c.Items.Cast<string>().Append("=" + c.SelectedItem).ToArray();
        });
        try
        {
            Assert.Equal(6, JenisPerangkatHardcode.ActiveItems().Count);
            File.WriteAllText(lines, "SMARTPHONE\nPC/AIO\n");
            Assert.Equal(new[] { "PC", "AIO", "SMARTPHONE", "=SMARTPHONE" }, Fill("LAPTOP"));
            File.WriteAllText(flag, "");
            Assert.Equal(new[] { "PC", "AIO", "SMARTPHONE", "LAPTOP", "=LAPTOP" }, Fill("laptop"));
            File.WriteAllText(lines, "LAPTOP");
            Assert.Equal(new[] { "LAPTOP", "PC", "AIO", "=LAPTOP" }, Fill("PC/AIO"));
            File.WriteAllText(lines, "KULKAS");
            Assert.Equal(new[] { "SMARTPHONE" }, JenisPerangkatHardcode.ActiveItems());
        }
        finally
        {
            File.Delete(lines);
            File.Delete(flag);
        }
    }
}

/// <summary>Kisaran harga dari katalog master dan dari teks halaman Google.</summary>
public class HargaPasarTests
{
    static MasterMerkType Row(string jenis, string merk, string type, string ram, string rom, double baru, double bekas) =>
        new() { Jenis = jenis, Merk = merk, Type = type, Ram = ram, Rom = rom, NewPrice = baru, SecondPrice = bekas };

    static readonly MasterMerkType[] Master =
    {
        Row("SMARTPHONE", "Samsung", "Galaxy A12", "6 GB", "128 GB", 2_600_000, 1_900_000),
        Row("SMARTPHONE", "Samsung", "Galaxy A12", "4 GB", "64 GB", 2_000_000, 1_500_000),
        Row("HP", "SAMSUNG", "Samsung Galaxy A12", "4 GB", "64 GB", 2_100_000, 1_400_000),
        Row("SMARTPHONE", "Samsung", "Galaxy A12", "4 GB", "128 GB", 2_300_000, 0),
        Row("SMARTPHONE", "Samsung", "Galaxy A13", "4 GB", "64 GB", 2_500_000, 1_800_000),
        Row("PRINTER", "Epson", "L3110", "", "", 2_200_000, 1_300_000),
        Row("SMARTPHONE", "Epson", "L3110", "", "", 9_000_000, 0),
    };

    [Fact]
    public void FromMasterList_ModelRangeAndExactVariant()
    {
        var model = HargaPasarKisaran.FromMasterList(Master, "SMARTPHONE", "samsung", "galaxy a12")!;
        Assert.Equal(("model", 3), (model.Mode, model.VariantCount));
        Assert.Equal((2_100_000d, 2_600_000d, 1_400_000d, 1_900_000d), (model.BaruMin, model.BaruMax, model.BekasMin, model.BekasMax));
        Assert.Equal(("4 GB / 64 GB", "6 GB / 128 GB"), (model.SpekRendah, model.SpekTinggi));
        Assert.Equal("katalog-master-model", model.Source);

        var sku = HargaPasarKisaran.FromMasterList(Master, "SMARTPHONE", "Samsung", "Galaxy A12", "4 GB", "128 GB")!;
        Assert.Equal(("variant", 2_300_000d, 0d), (sku.Mode, sku.BaruMin, sku.BekasMax));
        Assert.Null(HargaPasarKisaran.FromMasterList(Master, "SMARTPHONE", "Samsung", "Galaxy A12", "4 GB", "", forceMode: "variant"));
        Assert.Equal("model", HargaPasarKisaran.FromMasterList(Master, "SMARTPHONE", "Samsung", "Galaxy A12", "8 GB", "256 GB")!.Mode);

        var printer = HargaPasarKisaran.FromMasterList(Master, "PRINTER", "EPSON", "l3110")!;
        Assert.Equal((2_200_000d, 1_300_000d, "(tanpa RAM/ROM)"), (printer.BaruMax, printer.BekasMax, printer.SpekRendah));
        Assert.Null(HargaPasarKisaran.FromMasterList(Master, "SMARTPHONE", "Xiaomi", "Galaxy A12"));
    }

    [Fact]
    public void SpecRankAndCapacity()
    {
        Assert.Equal(new long[] { 1024, 1, 128, 0, 6 },
            new[] { "1 TB", "512 MB", "128", "", "6gb" }.Select(HargaPasarKisaran.ParseCapacityGb));
        Assert.True(HargaPasarKisaran.SpecRank("12 GB", "256 GB") > HargaPasarKisaran.SpecRank("8 GB", "1 TB"));
        Assert.True(HargaPasarKisaran.SpecRank("8 GB", "512 GB") > HargaPasarKisaran.SpecRank("8 GB", "256 GB"));
    }

    [Fact]
    public void MerkTypeLooseEquals_Rules()
    {
        Assert.True(MarketPriceEstimates.MerkTypeLooseEquals("SAMSUNG", "Samsung Galaxy-A12", "Samsung", "galaxy a12"));
        Assert.True(MarketPriceEstimates.MerkTypeLooseEquals("iPhone", "13 Pro", "Apple", "iPhone 13 Pro"));
        Assert.False(MarketPriceEstimates.MerkTypeLooseEquals("Samsung", "Galaxy A12", "Samsung", "Galaxy A13"));
        Assert.False(MarketPriceEstimates.MerkTypeLooseEquals("Oppo", "A12", "Samsung", "A12"));
        Assert.False(MarketPriceEstimates.MerkTypeLooseEquals("", "A12", "", "A12"));
    }

    const string Page =
        "Semua Gambar Berita AI Overview Harga Samsung Galaxy A12 di Bandung bervariasi. Untuk kondisi baru (4/64GB): " +
        "Rp2.300.000 hingga Rp2.600.000. Kondisi bekas: Rp1.200.000 hingga Rp1.500.000 tergantung kelengkapan. " +
        "Orang juga bertanya Berapa harga A12 second? Rp900.000";

    [Fact]
    public void GooglePageText_ParsedToRange()
    {
        var r = GoogleMarketPriceExtract.ParseFromPageText(Page, "Samsung", "Galaxy A12");
        Assert.Equal((2_300_000d, 2_600_000d, 1_200_000d, 1_500_000d), (r.BaruMin, r.BaruMax, r.BekasMin, r.BekasMax));
        Assert.StartsWith("Samsung Galaxy A12 · (sumber teks: AI Overview", r.SourceHint);
        var h = r.ToHargaRange();
        Assert.Equal(("google-live-overview", 2_600_000d, 1_200_000d), (h.Source, h.BaruMax, h.BekasMin));

        var noAi = GoogleMarketPriceExtract.ParseFromPageText("Hasil toko: unit baru Rp3.000.000, unit bekas Rp2.000.000 murah");
        Assert.Equal((2_850_000d, 3_150_000d, 1_900_000d, 2_100_000d), (noAi.BaruMin, noAi.BaruMax, noAi.BekasMin, noAi.BekasMax));
        Assert.False(GoogleMarketPriceExtract.ParseFromPageText("kosong").HasAny);
        Assert.True(GoogleMarketPriceExtract.ParseFromPageText("Hasil: AI Overview harga baru Rp2.000.000").BaruMin > 0);   // < 80 karakter setelahnya
    }

    [Fact]
    public void GoogleQueryUrlAndLocation()
    {
        var spec = new GoogleMarketPriceExtract.DeviceSpecForSearch { Ram = "4 GB", Rom = "64 GB", Imei = "356938035643809", JenisLayar = "PLS LCD", Usb = "-" };
        Assert.Equal("Samsung Galaxy A12 4 GB RAM 64 GB ROM PLS LCD harga baru bekas Bandung",
            GoogleMarketPriceExtract.BuildGoogleSearchQuery(" Samsung ", "Galaxy A12", "Bandung", spec));
        Assert.Equal("Oppo harga baru bekas Indonesia", GoogleMarketPriceExtract.BuildGoogleSearchQuery("Oppo", "", "indonesia"));
        Assert.Equal("https://www.google.com/search?hl=id&gl=id&pws=0&q=Epson%20L3110%20spesifikasi%20printer",
            PrinterSpecCatalog.BuildSearchUrl("Epson", " L3110"));
        Assert.EndsWith("q=harga%20HP%20baru%20bekas%20Indonesia", GoogleMarketPriceExtract.BuildGoogleSearchUrl(" "));
        Assert.Equal("Bandung", GoogleMarketPriceExtract.GuessLocationHint("Jl. Merdeka No. 5, Kota Bandung, Jawa Barat"));
        Assert.Equal("Sleman", GoogleMarketPriceExtract.GuessLocationHint("Jl. Kaliurang No 9, Sleman, DIY 55281"));
        Assert.Equal("Medan", GoogleMarketPriceExtract.GuessLocationHint("", "Konter Medan Jaya"));
        Assert.Equal("Indonesia", GoogleMarketPriceExtract.GuessLocationHint(null, "Konter Jaya"));
    }
}

/// <summary>BGA storage, port Tool PC dari SoC, opsi printer.</summary>
public class BgaSocPrinterTests
{
    [Theory]
    [InlineData("iPhone", "SE 2", "110")]          // slip: dulu 70 (SE generasi 1)
    [InlineData("Apple", "iPhone SE 2020 64GB", "110")]
    [InlineData("Apple", "iPhone SE 2022", "110")]
    [InlineData("Apple", "iPhone SE 2016", "70")]
    [InlineData("Apple", "iPhone SE", "70")]
    [InlineData("Apple", "iPhone 14 Pro Max 256gb", "315")]
    [InlineData("Apple", "iPhone 6", "60")]
    public void Iphone_BgaByType(string merk, string type, string bga)
    {
        Assert.Equal(bga, IphoneBgaCatalog.TryResolveBga(merk, type));
        Assert.Equal(bga, StorageBgaResolver.Resolve(merk, type, "UFS 3.1"));
    }

    [Fact]
    public void StorageBga_TextHeuristicAndSnapshot()
    {
        Assert.Null(IphoneBgaCatalog.TryResolveBga("Samsung", "iPhone 11"));
        Assert.Equal("153", StorageBgaResolver.Resolve("Samsung", "Galaxy A12", "eMMC 5.1"));
        Assert.Equal("254", StorageBgaResolver.Resolve("Samsung", "Galaxy S22", "UFS 3.1"));
        Assert.Equal("153", StorageBgaResolver.Resolve("Xiaomi", "Redmi 10", "UFS 2.2"));
        Assert.Equal("221", StorageBgaResolver.Resolve("Xiaomi", "Redmi 10", "UFS 2.2", "<td>Storage</td><td>UFS&nbsp;2.2 BGA-221</td>"));
        Assert.Equal("110", StorageBgaResolver.HeuristicFromStorage("NVMe", "Apple"));
        Assert.Null(StorageBgaResolver.Resolve("Nokia", "3310"));
        Assert.Equal("162", StorageBgaResolver.ParseFromText("eMMC 162 ball package"));
        Assert.Null(StorageBgaResolver.NormalizeCount("BGA 999"));

        var s = new Snap { Merk = "iPhone", Type = "SE 2020" };
        StorageBgaResolver.EnrichSnapshot(s);
        Assert.Equal("110", s.StorageBga);
        s = new Snap { Merk = "Samsung", Type = "A12", StorageBga = " BGA153 " };
        StorageBgaResolver.EnrichSnapshot(s);
        Assert.Equal("153", s.StorageBga);
    }

    [Fact]
    public void SocBrand_PcPortOptions()
    {
        Assert.Equal(new[] { "mediatek", "qualcomm", "spreadtrum", "exynos", "apple", "unknown" },
            new[] { "MediaTek Helio G85", "Snapdragon 680 (SM6225)", "Unisoc T606", "Exynos 850", "A15 Bionic", "" }.Select(SocBrandHelper.DetectBrand));
        Assert.Equal(new[] { "DFU MODE", "RECOVERY MODE", "Tidak terdeteksi" }, SocBrandHelper.DeteksiPcOptionsForDevice("SMARTPHONE", "iPhone", "Helio"));
        Assert.Equal(new[] { "MTK PORT", "Tidak terdeteksi" }, SocBrandHelper.DeteksiPcOptionsForDevice("SMARTPHONE", "Samsung", "MT6765"));
        Assert.Equal(7, SocBrandHelper.DeteksiPcOptionsForSoc("Kirin 710").Length);

        var (items, selected) = Ui.Run(() =>
        {
            var c = new ComboBox();
            c.Items.AddRange(new object[] { "QS 9008", "Tidak terdeteksi" });
            c.SelectedIndex = 1;
            SocBrandHelper.FillComboPreserving(c, SocBrandHelper.DeteksiPcOptionsForSoc("MT6765"));
            return (c.Items.Count, c.SelectedItem as string);
        });
        Assert.Equal((2, "Tidak terdeteksi"), (items, selected));
    }

    [Fact]
    public void Printer_IsPrinter()
    {
        Assert.True(PrinterSpecCatalog.IsPrinter(" printer inkjet"));
        Assert.False(PrinterSpecCatalog.IsPrinter("LAPTOP"));
        Assert.False(PrinterSpecCatalog.IsPrinter(null));
    }
}

/// <summary>Katalog spek lokal di data/MANAJEMEN SERVIS/katalog (satu kelas: berkasnya dipakai bergantian).</summary>
public partial class SpecCatalogFileTests
{
    static string Katalog(string name) => Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog", name);

    [Fact]
    public void GsmArenaCache_SaveFindMerge()
    {
        var type = "Galaxy T" + Guid.NewGuid().ToString("N").Substring(0, 6);
        GsmArenaMemoryVariants.SaveSnapshot(new Snap
        {
            Merk = "Samsung", Type = type, Chipset = "Exynos 850",
            Pairs = { new() { Ram = "4 GB", Rom = "64 GB" } },
        });
        GsmArenaMemoryVariants.SaveSnapshot(new Snap { Merk = "SAMSUNG", Type = type.ToLowerInvariant(), Colors = { "Hitam" }, StorageType = "eMMC 5.1" });
        GsmArenaMemoryVariants.SaveSnapshot(new Snap { Merk = "Samsung", Type = type + " X" });   // kosong: tidak disimpan

        var got = GsmArenaMemoryVariants.GetCachedSnapshot("samsung", "Samsung " + type)!;
        Assert.Equal(("Exynos 850", "eMMC 5.1", "64 GB", "Hitam"), (got.Chipset, got.StorageType, got.Pairs[0].Rom, got.Colors[0]));
        Assert.True(got.HasMemory && got.HasColors && got.HasDeviceSpecs);
        Assert.Null(GsmArenaMemoryVariants.GetCachedSnapshot("Samsung", type + " X"));
    }

    [Fact]
    public void LaptopCatalog_FromSnapshotUpsertFind_SurvivesBrokenFile()
    {
        var type = "Vivobook " + Guid.NewGuid().ToString("N").Substring(0, 6);
        var e = LaptopGoogleSpecLocalCatalog.FromSnapshot(new Snap
        {
            Merk = "ASUS", Type = type, Chipset = "Core i3-1115G4", DisplayShape = "Intel UHD", DisplayPanel = "14 inch",
            UsbType = "DC 19V", Pairs = { new() { Ram = "", Rom = "256 GB" }, new() { Ram = "8 GB", Rom = "512 GB" } },
            RamOptions = new() { "4 GB", "8 GB" },
        });
        Assert.Equal(("Intel UHD", "14 inch", "8 GB", "DC 19V", "google-spek"), (e.Graphics, e.DisplaySize, e.Ram, e.PortCharger, e.Source));
        Assert.Equal("", LaptopGoogleSpecLocalCatalog.FromSnapshot(null!).Merk);

        LaptopGoogleSpecLocalCatalog.Upsert(e);
        LaptopGoogleSpecLocalCatalog.Upsert(new LaptopGoogleSpecLocalCatalog.Entry
        {
            Merk = "asus", Type = type.ToUpperInvariant(), Processor = "Core i5-1135G7", RamOptions = { "8 gb", "16 GB" }, Source = "manual",
        });
        var got = LaptopGoogleSpecLocalCatalog.Find("Asus", "ASUS " + type)!;
        Assert.Equal(("Core i5-1135G7", "Intel UHD", "manual"), (got.Processor, got.Graphics, got.Source));
        Assert.Equal(new[] { "4 GB", "8 GB", "16 GB" }, got.RamOptions);
        Assert.Null(LaptopGoogleSpecLocalCatalog.Find("Asus", "Zenbook Tidak Ada"));

        File.WriteAllText(Katalog("laptop_google_spec_local.json"), "{ rusak");
        Assert.Null(LaptopGoogleSpecLocalCatalog.Find("Asus", type));
        LaptopGoogleSpecLocalCatalog.Upsert(e);
        Assert.Equal("Core i3-1115G4", LaptopGoogleSpecLocalCatalog.Find("ASUS", type)!.Processor);
    }
}

public class PengukuranAwalSchemaTests
{
    [Fact]
    public void FromMap_LegacyKeys_AndPartialMap()
    {
        var v = PengukuranAwalSchema.FromMap(new Dictionary<string, string>
        {
            ["chargingVoltageMode"] = "Fast charging", ["chargingCurrentValue"] = "1500–1800", ["chargingCurrentUnit"] = "ampere",
            ["deteksiPc"] = "QC9008", ["powerOnVcell"] = "4,2 V", ["powerOnCurrentValue"] = "0,35", ["oadVbat"] = " 0,45 ",
        });
        Assert.Equal(("", "1500–1800", "1500", "1800"), (v.StdCurrent, v.FastCurrent, v.FastCurrentMin, v.FastCurrentMax));
        Assert.Equal(("A", "QS 9008", "0,35", "", "0,45"), (v.ChargingCurrentUnit, v.DeteksiPc, v.PowerOn42V, v.PowerOn4V, v.OadVbat));

        var m = PengukuranAwalSchema.ToPartialMap(v, "video/restart.mp4");
        Assert.Equal("1800", m["fastChargingCurrentMax"]);
        Assert.Equal("video/restart.mp4", m["videoRestartLocal"]);
        Assert.False(m.ContainsKey("stdChargingCurrent"));
        var legacy = PengukuranAwalSchema.FromMap(new Dictionary<string, string> { ["chargingCurrentMin"] = "300" });
        Assert.Equal(("300", "300", ""), (legacy.StdCurrentMin, legacy.StdCurrentMax, legacy.FastCurrentMin));
        // arus lama berikut satuannya: satuan lepas dari angka; teks yang bukan angka tetap utuh
        var satuan = PengukuranAwalSchema.FromMap(new Dictionary<string, string> { ["stdChargingCurrent"] = "540–900 mA", ["fastChargingCurrent"] = "NA" });
        Assert.Equal(("540", "900", "NA", "NA"), (satuan.StdCurrentMin, satuan.StdCurrentMax, satuan.FastCurrentMin, satuan.FastCurrentMax));
    }

    [Fact]
    public void TryCollectFromFields_BuildsPayload_AndRefusesMissingFields()
    {
        var v = new PengukuranAwalSchema.FieldValues
        {
            StdCurrentMin = "500", StdCurrentMax = "900", DeteksiPc = "DFU Mode", PowerOn4V = "0,2", OadGnd = "OL",
        };
        Assert.True(PengukuranAwalSchema.TryCollectFromFields(v, "1. RESTART", "r.mp4", out var map, out var err));
        Assert.Null(err);
        Assert.Equal((5d, 900d, "DFU MODE", "Standard charging"), (map["stdChargingVoltage"], map["chargingCurrentMax"], map["deteksiPc"], map["chargingVoltageMode"]));
        Assert.Equal((0.2, "4 V", "r.mp4", "OL"), (map["powerOnCurrent4V"], map["powerOnVcell"], map["videoArusRestart"], map["oadGnd"]));

        string Refused(Action<PengukuranAwalSchema.FieldValues> change, bool laptop = false)
        {
            var f = new PengukuranAwalSchema.FieldValues();
            f.CopyFrom(v);
            change(f);
            Assert.False(PengukuranAwalSchema.TryCollectFromFields(f, "", "", out _, out var e, laptop));
            return e;
        }
        Assert.StartsWith("Pilih hasil DETEKSI PC", Refused(f => f.DeteksiPc = " "));
        Assert.StartsWith("Lengkapi Standard charging", Refused(f => f.StdCurrentMax = ""));
        Assert.Contains("arus min tidak boleh lebih besar", Refused(f => f.StdCurrentMin = "1000"));
        Assert.StartsWith("Fast charging: pilih tegangan 9 V", Refused(f => { f.FastVoltage = "20"; f.FastCurrent = "1000-2000"; }));
        Assert.StartsWith("Isi Standard charging atau Fast", Refused(f => { f.StdCurrentMin = f.StdCurrentMax = ""; }));
        Assert.StartsWith("Arus 4 V harus angka", Refused(f => f.PowerOn4V = "x"));

        var lap = new PengukuranAwalSchema.FieldValues { StdCurrent = "2,1-3,4", LaptopPowerOn19V = "0,8" };
        Assert.True(PengukuranAwalSchema.TryCollectFromFields(lap, "", "", out map, out _, isLaptop: true));
        Assert.Equal((19d, 2.1, 3.4, "19 V"), (map["stdChargingVoltage"], map["chargingCurrentMin"], map["chargingCurrentMax"], map["powerOnVcell"]));
        Assert.StartsWith("Isi arus charging (tegangan 19 V", Refused(f => { f.StdCurrentMin = f.StdCurrentMax = ""; }, laptop: true));
    }
}
