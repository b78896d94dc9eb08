using System.Diagnostics;
using ZENTATIA_MANAGEMENT;
using Snap = ZENTATIA_MANAGEMENT.GsmArenaMemoryVariants.PhoneSnapshot;

namespace IxdaTo.Tests;

/// <summary>LocalDeviceSpecCatalog (data/MANAJEMEN SERVIS/katalog/device_spec_local.json); butuh LocalServisDb (nota/servis).</summary>
[Collection("MsServis")] // DB MANAJEMEN SERVIS dipakai bergantian dengan test nota/servis (MsDb)
public partial class SpecCatalogFileTests
{
    [Fact]
    public void DeviceSpecCatalog_UpsertFindImport_SurvivesBrokenFile()
    {
        var id = Guid.NewGuid().ToString("N").Substring(0, 6);
        var type = "Galaxy D" + id;
        LocalDeviceSpecCatalog.Upsert("Samsung", type, "MediaTek Helio P35", "eMMC 5.1", "USB Type-C", "PLS LCD", "Infinity-V", storageBga: "153");
        LocalDeviceSpecCatalog.Upsert("SAMSUNG", type.ToLowerInvariant(), "Helio P35 (12nm)", "", "", "", "", "manual");
        var e = LocalDeviceSpecCatalog.Find("samsung", "Samsung " + type)!;
        Assert.Equal(("Helio P35 (12nm)", "eMMC 5.1", "153", "manual"), (e.SocType, e.StorageType, e.StorageBga, e.Source));

        LocalDeviceSpecCatalog.Upsert("Epson", "L" + id, "CETAK + SCAN", "", "Infus / Tank", "", "Inkjet Tank / Infus");
        Assert.Null(LocalDeviceSpecCatalog.Find("Epson", "L" + id));                           // nilai printer bukan spek HP

        var n = LocalDeviceSpecCatalog.ImportFromHostingerCatalog(new[]
        {
            new Snap { Merk = "Xiaomi", Type = "Redmi R" + id, Chipset = "Helio G85", UsbType = "USB Type-C", Pairs = { new() { Ram = "4 GB", Rom = "64 GB" } } },
            new Snap { Merk = "Canon", Type = "G" + id, Chipset = "CETAK", UsbType = "Cartridge" },
            new Snap { Merk = "Oppo", Type = "A" + id },
            new Snap { Merk = "", Type = "X" + id, Chipset = "Helio G99" },
        });
        Assert.Equal(1, n);
        Assert.Equal(("Helio G85", "hostinger-catalog"), (LocalDeviceSpecCatalog.Find("Xiaomi", "Redmi R" + id)!.SocType, LocalDeviceSpecCatalog.Find("Xiaomi", "Redmi R" + id)!.Source));
        Assert.Equal("64 GB", GsmArenaMemoryVariants.GetCachedSnapshot("Xiaomi", "Redmi R" + id)!.Pairs[0].Rom);
        Assert.Null(LocalDeviceSpecCatalog.Find("Canon", "G" + id));

        File.WriteAllText(Katalog("device_spec_local.json"), "bukan json");
        Assert.Null(LocalDeviceSpecCatalog.Find("Samsung", type));
        Assert.Equal(0, LocalDeviceSpecCatalog.CountItems());
        LocalDeviceSpecCatalog.Upsert("Samsung", type, "Helio P35", "", "", "", "");
        Assert.Equal(1, LocalDeviceSpecCatalog.CountItems());
    }

    [Fact]
    public void DeviceSpecCatalog_SeedFromServisRecords()
    {
        var id = Guid.NewGuid().ToString("N").Substring(0, 6);
        var db = Path.Combine(AppDataPaths.Root, "servis-test-" + id, "program-servis-local.db");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        var py = Process.Start(new ProcessStartInfo("python3", "-c \"" +
            "import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); " +
            "c.execute('CREATE TABLE servis_lokal (id INTEGER PRIMARY KEY, jenis, merk, type, soc_type, storage_type, storage_bga, usb_type, display_panel, display_shape)'); " +
            "c.executemany('INSERT INTO servis_lokal (jenis, merk, type, soc_type, storage_type, storage_bga, usb_type, display_panel, display_shape) VALUES (?,?,?,?,?,?,?,?,?)', [" +
            "('SMARTPHONE','Vivo','Y" + id + "','Helio P35','eMMC 5.1','153','Micro USB','IPS LCD','Waterdrop'), " +
            "('PRINTER','Epson','L" + id + "','CETAK','','','Infus / Tank','',''), " +
            "('SMARTPHONE','Vivo','Z" + id + "','','','','','',''), " +
            "('SMARTPHONE','','W" + id + "','Helio G85','','','','','')]); c.commit()\" \"" + db + "\"")
        { UseShellExecute = false })!;
        py.WaitForExit();
        Assert.Equal(0, py.ExitCode);

        MsDb.With(db, () =>
        {
            Assert.Equal(1, LocalDeviceSpecCatalog.SeedFromLocalServis());
            var e = LocalDeviceSpecCatalog.Find("vivo", "Vivo Y" + id)!;
            Assert.Equal(("Helio P35", "153", "Waterdrop", "sqlite-local"), (e.SocType, e.StorageBga, e.DisplayShape, e.Source));
            Assert.Null(LocalDeviceSpecCatalog.Find("Epson", "L" + id));
        });
    }
}
