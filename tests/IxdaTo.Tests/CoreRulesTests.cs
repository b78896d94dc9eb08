using IxdaTo.Core;

namespace IxdaTo.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ScopeAnalyzer_MeasuresSquareWave_AndFindsTrigger()
    {
        // 1 kHz, duty 25 %, 0..3.3 V, 100 kS/s, 10 periode
        var samples = Enumerable.Range(0, 1000).Select(i => (ushort)(i % 100 < 25 ? 4095 : 0)).ToArray();
        var frame = new ScopeFrame { Samples = samples, SampleRateHz = 100_000 };
        var m = ScopeAnalyzer.Measure(frame);
        Assert.True(m.HasValidFreq);
        Assert.Equal(1000, m.FrequencyHz, 1);
        Assert.Equal(25, m.DutyPercent, 1);
        Assert.Equal(3.3, m.Vpp, 3);
        Assert.Equal(100, ScopeAnalyzer.FindTriggerIndex(frame, 1.65, rising: true, searchFrom: 1));
        Assert.Equal(25, ScopeAnalyzer.FindTriggerIndex(frame, 1.65, rising: false));
        Assert.Equal(-1, ScopeAnalyzer.FindTriggerIndex(frame, 5.0, rising: true));
        Assert.False(ScopeAnalyzer.Measure(new ScopeFrame { Samples = new ushort[100], SampleRateHz = 1000 }).HasValidFreq);
    }

    [Fact]
    public void FwVersion_PolicyAndKeyValues()
    {
        Assert.True(FwVersion.AtLeast("v2.1.3+b7", FwVersion.Minimum));
        Assert.True(FwVersion.AtLeast("2.10.0", FwVersion.Recommended));
        Assert.False(FwVersion.AtLeast("2.1.2-rc", FwVersion.Minimum));
        Assert.False(FwVersion.AtLeast("", FwVersion.Minimum));
        Assert.Equal(0, FwVersion.Compare("2.2", "2.2.0"));
        var line = "BIND device=ATL-01 fw=2.2.0 install=abc";
        Assert.Equal("2.2.0", FwVersion.FromStatusLine(line));
        Assert.Equal("ATL-01", FwVersion.KeyValue(line, "DEVICE"));
        Assert.Null(FwVersion.KeyValue(line, "sig"));
    }

    [Fact]
    public void DeviceCrypto_MatchesFirmwareHmac()
    {
        Assert.Equal("074864D5CAB118B4", DeviceCrypto.AnnounceSig("SIGKEY", "ATL-01", "inst-9"));
        Assert.Equal("F9B8B50855DC0D6D", DeviceCrypto.ChallengeSig("SIGKEY", "ABCD", "ATL-01", "inst-9"));
        Assert.Equal("83aa3bc610c5", DeviceCrypto.HotspotPassword("unit-secret"));
        Assert.Matches("^[0-9A-F]{16}$", DeviceCrypto.NewNonce());
    }

    [Fact]
    public void LicenseToken_HanyaKunciBekuAms_SelainItuDitolak()
    {
        // Payload sah (INST-1, a@b.id, berlaku s.d. 2100), tanda tangan bukan dari kunci AMS: string tetap,
        // tanpa kunci privat atau penanda tangan di repo.
        const string asing = "eyJlbWFpbCI6ImFAYi5pZCIsImluc3RhbGxfaWQiOiJJTlNULTEiLCJkZXZpY2VfaWRzIjpbIkFUTC0wMSJdLCJpYXQiOjE3MDAwMDAwMDAsImV4cCI6NDEwMjQ0NDgwMH0.AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gISIjJCUmJygpKissLS4vMDEyMzQ1Njc4OTo7PD0-P0BBQkNERUZHSElKS0xNTk9QUVJTVFVWV1hZWltcXV5fYGFiY2RlZmdoaWprbG1ub3BxcnN0dXZ3eHl6e3x9fn-AgYKDhIWGh4iJiouMjY6PkJGSk5SVlpeYmZqbnJ2en6ChoqOkpaanqKmqq6ytrq-wsbKztLW2t7i5uru8vb6_wMHCw8TFxsfIycrLzM3Oz9DR0tPU1dbX2Nna29zd3t_g4eLj5OXm5-jp6uvs7e7v8PHy8_T19vf4-fr7_P3-_w";
        var now = DateTimeOffset.UtcNow;
        Assert.Null(AmsLicenseToken.Verify(asing, "INST-1", "a@b.id", now));
        Assert.Null(AmsLicenseToken.Verify(asing.Replace("NULTEiLC", "NULTIiLC"), "INST-2", null, now));   // payload diubah: INST-2
        Assert.Null(AmsLicenseToken.Verify("bukan-token", "INST-1", null, now));
        Assert.Null(AmsLicenseToken.Verify("", "INST-1", null, now));
    }

    [Fact]
    public void SandiHasher_ModernAndLegacyForms()
    {
        const string python = "pbkdf2$210000$AAECAwQFBgcICQoLDA0ODw==$XEUUKhFWRsloLs7tOoB24gEU0sWGhTyxTYjgymoRyhQ=";
        Assert.True(SandiHasher.Verify("rahasia123", python, ""));
        Assert.False(SandiHasher.Verify("rahasia124", python, ""));
        var fresh = SandiHasher.Hash("sandi-baru");
        Assert.StartsWith("pbkdf2$210000$", fresh);
        Assert.NotEqual(fresh, SandiHasher.Hash("sandi-baru"));
        Assert.True(SandiHasher.Verify("sandi-baru", fresh, ""));
        Assert.True(SandiHasher.Verify("lama", "eeefeae8698f2e8f6cef4a819f922d63212e9c0f2c691eee51ac7a0ab6122096", "garam"));
        Assert.False(SandiHasher.Verify("lama", "EEEFEAE8698F2E8F6CEF4A819F922D63212E9C0F2C691EEE51AC7A0AB6122096", "garam2"));
        Assert.False(SandiHasher.Verify("x", "", ""));
    }

    [Fact]
    public void BoardNormalCanonical_SelfTest_AndAmsSignedBoard()
    {
        Assert.True(BoardNormalCanonical.SelfTest(out var detail), detail);
        // ditandatangani oleh .NET 10 ECDsa (sisi AMS), format P1363
        const string pub = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ3bmx5LytXeVbZRGtVaJcMtUBgGcvMCk8ilqVpB2MQ8BMgR9p94q9lzKWoBEa6VzDlASScuySUh06TuPqiIFVw==";
        const string sig = "SLOAuxlB9q+QHZ2d3QUBoksvIp8Efq8QtTFOzvzM1gzA+aH1XKbSHBCYxOvRgTJs43GehjDqqmAC649e0d48aA==";
        var canonical = BoardNormalCanonical.TestVectorCanonical();
        Assert.True(BoardNormalCanonical.Verify(pub, canonical, sig));
        Assert.False(BoardNormalCanonical.Verify(pub, canonical.Replace("0.452 V", "0.453 V"), sig));
        Assert.False(BoardNormalCanonical.Verify(pub, canonical, ""));
    }
}
