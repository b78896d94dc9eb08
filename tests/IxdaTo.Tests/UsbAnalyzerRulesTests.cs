using ZALDELIA.ProgramServis;

namespace IxdaTo.Tests;

/// <summary>Aturan USB Analyzer tanpa form: diagnosa arus, hitungan spek charging, jawaban spek AI, deteksi PC.</summary>
public class UsbAnalyzerRulesTests
{
    static List<double> Riwayat(Func<int, double> f) => Enumerable.Range(0, 30).Select(f).ToList();

    [Fact]
    public void DiagnosaMatiTotal_PolaArusDanAsumsiTeknisi()
    {
        var pulsa = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(0.15, 5, 0.75, Riwayat(k => k % 4 < 2 ? 0.25 : 0.05), 0, "TIDAK SHORT");
        Assert.Equal("[TIDAK SHORT] MATI TOTAL — CPU BOOT TERHENTI", pulsa.Category);
        Assert.Contains("BERPULSIR", pulsa.Description);
        Assert.Contains(pulsa.NextSteps, s => s.Contains("boot loop"));
        Assert.StartsWith("✅ MODE: TIDAK SHORT", pulsa.NextSteps[0]);

        var turun = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(0.15, 5, 0.75, Riwayat(k => 0.4 - k * 0.01), 0);
        Assert.Contains("MENURUN", turun.Description);
        Assert.Contains(turun.NextSteps, s => s.Contains("CPU shutdown saat boot"));

        var stabil = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(0.35, 5, 1.75, Riwayat(_ => 0.35), 6, "SHORT SETELAH CHARGER");
        Assert.Equal("[SHORT SETELAH CHARGER] MATI TOTAL — ARUS MENINGKAT, WASPADA SHORT", stabil.Category);
        Assert.True(stabil.IsStuck);
        Assert.Contains(stabil.NextSteps, s => s.Contains("Profil arus STABIL"));

        var kurang = UsbCurrentDiagnosis.AnalyzeHpMatiProfile(0.002, 5, 0.01, new List<double> { 0.002 }, 0, "SHORT SETELAH CHARGER");
        Assert.Equal(("Arus 2 mA — belum terlihat SHORT", "orange"), (kurang.Title, kurang.Color));
        Assert.Contains("data kurang", kurang.Description);
    }

    [Fact]
    public void DiagnosaMenyala_DibandingkanSpekAi()
    {
        var spec = ChargingSpecFetcher.Parse("Samsung", "A52", "{\"soc\":\"SD720G\",\"battery_mah\":4500,\"standard_w\":10,\"fast_w\":25}", "GLM");
        var standar = UsbCurrentDiagnosis.AnalyzeHpMenyala(0.4, 5.0, 2.0, 0, spec);
        Assert.Equal("CHARGING STANDAR — NORMAL", standar.Category);
        Assert.StartsWith("✅ Real 2.0W vs AI standar 10W", standar.NextSteps[0].Replace(',', '.'));

        var fast = UsbCurrentDiagnosis.AnalyzeHpMenyala(2.0, 9.0, 18.0, 0, spec);
        Assert.Equal("FAST CHARGING AKTIF — NORMAL", fast.Category);
        Assert.Contains("→ lebih rendah", fast.NextSteps[0]);

        Assert.Equal("FAKE CHARGING — ARUS TIDAK MASUK", UsbCurrentDiagnosis.AnalyzeHpMenyala(0.01, 5.1, 0.05, 0, null!).Category);
        Assert.Equal("OVER CURRENT — DAYA BERLEBIH", UsbCurrentDiagnosis.AnalyzeHpMenyala(3.0, 9.0, 27.0, 0, spec).Category);
    }

    [Fact]
    public void SpekCharging_ArusHarapanDanJawabanAi()
    {
        var spec = ChargingSpecFetcher.Parse("Xiaomi", "Note 10",
            "Berikut spek:\n```json\n{\"found\":true,\"soc\":\"Snapdragon 678\",\"battery_mah\":\"5000 mAh\",\"standard_w\":10," +
            "\"fast_w\":\"33W\",\"fast_v\":11,\"charging_tech\":\"QC 3+\"}\n```", "Gemini Flash");
        Assert.True(spec.Found);
        Assert.Equal(("Snapdragon 678", "QC 3+", 5000.0, 5.0, 2.0), (spec.SocType, spec.ChargingTech, spec.BatteryCapacityMah, spec.StandardVoltage, spec.StandardCurrentA));
        Assert.Equal(3.0, spec.FastChargeCurrentA, 3);
        Assert.Equal(19.25 / 8.0, spec.EstimatedChargeTimeStdH, 3);      // 5000 mAh × 3,85 V / (10 W × 0,8)
        Assert.StartsWith("Spek AI (Gemini Flash): baterai 5000 mAh, standar 10W, fast 33W (QC 3+)", spec.Description);

        // min(daya spek / V, batas rel charger di V itu)
        Assert.Equal(3.0, spec.ExpectedCurrentAt(5.0), 3);                // 33/5 = 6,6 → rel 5 V 3 A
        Assert.Equal(2.0, spec.ExpectedCurrentAt(9.0), 3);                // 3,67 → rel 9 V 2 A
        Assert.Equal(1.5, spec.ExpectedCurrentAt(12.0), 3);
        Assert.Equal(33.0 / 20.0, spec.ExpectedCurrentAt(20.0), 3);       // rel PD 20 V 3 A tidak membatasi
        Assert.Equal(0, spec.ExpectedCurrentAt(0));
        Assert.Equal(0, new ChargingSpec().ExpectedCurrentAt(5));

        var tidak = ChargingSpecFetcher.Parse("Nokia", "3310", "```json\n{\"found\": false, \"catatan\": \"tipe tidak dikenal\"}\n```", "GLM");
        Assert.False(tidak.Found);
        Assert.Equal("GLM: spek charging Nokia 3310 tidak dikenal. tipe tidak dikenal", tidak.Description);
        Assert.StartsWith("Jawaban AI bukan JSON spek", ChargingSpecFetcher.Parse("a", "b", "maaf, saya tidak tahu", "GLM").Description);
        Assert.StartsWith("JSON spek dari AI tidak terbaca", ChargingSpecFetcher.Parse("a", "b", "{\"fast_w\": 25,}", "GLM").Description);
    }

    [Theory]
    [InlineData("05C6", "9008", "", "", false, PcDetectionForm.DeviceType.Qualcomm9008)]
    [InlineData("05c6", "900e", "", "", false, PcDetectionForm.DeviceType.Qualcomm900E)]
    [InlineData("0e8d", "2000", "MediaTek PreLoader USB VCOM", "/dev/ttyACM0", false, PcDetectionForm.DeviceType.MtkPreLoader)]
    [InlineData("0E8D", "0003", "", "", false, PcDetectionForm.DeviceType.MtkDownloadAgent)]
    [InlineData("04E8", "685D", "SAMSUNG Mobile USB Modem", "COM7", false, PcDetectionForm.DeviceType.SamsungOdin)]
    [InlineData("18D1", "4EE7", "Pixel", "", true, PcDetectionForm.DeviceType.AndroidAdb)]
    [InlineData("1A86", "7523", "USB Serial", "/dev/ttyUSB0", false, PcDetectionForm.DeviceType.GenericSerial)]
    [InlineData("1D6B", "0002", "Linux Foundation root hub", "", false, null)]
    public void DeteksiPc_JenisDariVidPid(string vid, string pid, string name, string port, bool adb, PcDetectionForm.DeviceType? type)
    {
        var r = PcDetectionForm.Classify(vid, pid, name, port, adb);
        Assert.Equal(type, r?.Type);
        if (r == null) return;
        Assert.Equal(port, r.ComPort);
        Assert.NotEmpty(r.DiagnosisHint);
        Assert.NotEmpty(r.NextSteps);
    }
}
