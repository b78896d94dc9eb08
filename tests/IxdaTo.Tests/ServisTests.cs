using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using IxdaTo.WinForms;
using Microsoft.Data.Sqlite;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.ProgramServis;

namespace IxdaTo.Tests;

/// <summary>
/// DB MANAJEMEN SERVIS untuk test: dibuat dari skema yang dikirim bersama program (MsServisDb.schema.sql)
/// dan ditunjuk lewat data/config/ms_servis_db.txt, tempat pertama yang dicari MsServisDb.
/// </summary>
public static class MsDb
{
    public static readonly string FilePath = Create();

    static string Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ixdato-ms-" + Guid.NewGuid().ToString("N")[..8], "ZentaTia", "MANAJEMEN SERVIS");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "program-servis-local.db");
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString()))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = File.ReadAllText(Path.Combine(Stub.RepoRoot, "src/IxdaTo.WinForms/MsServisDb.schema.sql")) + """
                INSERT INTO servis_lokal(cloud_doc_id, nomer_kasus, no_nota, jenis, merk, type, kerusakan, status, nama_pemilik, kondisi_device, payload_json)
                VALUES ('doc-1', 'MS-0001', 'N-0001', 'HP', 'Samsung', 'Galaxy A12', 'MATI TOTAL', 'PROSES', 'Budi', '',
                        '{"estimasiPengerjaan":"2 hari","analisaItems":"[{\"nama\":\"IC power\"}]","estimasiBiaya":350000}');
                INSERT INTO servis_lokal(cloud_doc_id, nomer_kasus, no_nota, jenis, merk, type, kerusakan, status, nama_pemilik, kondisi)
                VALUES ('doc-2', 'MS-0002', 'N-0002', 'LAPTOP', 'Asus', 'X441MA', 'NO DISPLAY', 'ANTRI', 'Sari', 'hidup');
                INSERT INTO servis_lokal(cloud_doc_id, nomer_kasus, no_nota, jenis, merk, type, kerusakan, status, nama_pemilik)
                VALUES ('doc-3', 'MS-0003', 'TOKO/N-0003', 'HP', 'Oppo', 'A57', 'LCD', 'SELESAI', 'Andi');
                """;
            cmd.ExecuteNonQuery();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, path);
        return path;
    }

    static string ConfigPath => Path.Combine(AppDataPaths.Root, "config", "ms_servis_db.txt");

    /// <summary>Jalankan <paramref name="body"/> dengan <paramref name="otherDb"/> sebagai DB MANAJEMEN SERVIS, lalu kembali ke DB test.
    /// Berkas yang tidak dipakai disingkirkan agar cache path MsServisDb (10 detik) tidak menunjuk ke DB yang salah.</summary>
    public static void With(string otherDb, Action body)
    {
        File.Move(FilePath, FilePath + ".off");
        File.WriteAllText(ConfigPath, otherDb);
        try { body(); }
        finally
        {
            File.Delete(otherDb);
            File.WriteAllText(ConfigPath, FilePath);
            File.Move(FilePath + ".off", FilePath);
        }
    }
}

// DB MANAJEMEN SERVIS, AmsNota (konteks statis satu proses) dan hub (beacon UDP 19036): tidak paralel dengan apa pun.
[CollectionDefinition("MsServis", DisableParallelization = true)]
public sealed class MsServisCollection { }

[Collection("MsServis")]
public class ServisDbTests
{
    public ServisDbTests() => _ = MsDb.FilePath;

    [Fact]
    public void ServisDb_ListsNewestFirst_FindsByDocKasusOrNota_MissingDbIsEmpty()
    {
        var all = LocalServisDb.ListRecent();
        Assert.Equal(new[] { "MS-0003", "MS-0002", "MS-0001" }, all.Select(r => r.NomerKasus));
        var a12 = all[2];
        Assert.Equal(("HP", "Samsung", "Galaxy A12", "MATI TOTAL", "Budi", "Budi"),
            (a12.Jenis, a12.Merk, a12.Type, a12.Kerusakan, a12.NamaPelanggan, a12.NamaPemilik));
        Assert.Equal("", a12.StoreName); // NULL dibaca ""
        Assert.Equal(new[] { "MS-0003", "MS-0002" }, LocalServisDb.ListRecent(2).Select(r => r.NomerKasus));

        Assert.Equal("MS-0002", LocalServisDb.FindForCase("doc-2", null)?.NomerKasus);
        Assert.Equal("MS-0001", LocalServisDb.FindForCase(null, "MS-0001")?.NomerKasus);
        Assert.Equal("MS-0002", LocalServisDb.FindForCase(null, "N-0002")?.NomerKasus);
        Assert.Equal("MS-0003", LocalServisDb.FindForCase(null, "N-0003")?.NomerKasus); // no_nota LIKE
        Assert.Null(LocalServisDb.FindForCase(null, "MS-9999"));
        Assert.Null(LocalServisDb.FindForCase(" ", ""));
        // nomor kasus yang juga bagian dari no_nota record lain yang lebih baru: record yang persis sama yang dipilih
        void Sql(string q) { using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = MsDb.FilePath }.ToString()); c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = q; cmd.ExecuteNonQuery(); }
        Sql("INSERT INTO servis_lokal(cloud_doc_id, nomer_kasus, no_nota) VALUES ('doc-4', 'MS-0004', 'TOKO/MS-00012')");
        try { Assert.Equal("MS-0001", LocalServisDb.FindForCase(null, "MS-0001")?.NomerKasus); }
        finally { Sql("DELETE FROM servis_lokal WHERE cloud_doc_id = 'doc-4'"); }

        // Gabung payload: AMS tidak menulis ke DB MANAJEMEN SERVIS.
        Assert.True(LocalServisDb.TryMergePayloadFields("doc-1", "MS-0001", new() { ["estimasiPengerjaan"] = "5 hari" }));
        Assert.Equal("2 hari", LocalServisWorkflow.ReadPayloadString(LocalServisDb.FindForCase("doc-1", null)!, "estimasiPengerjaan"));

        File.Move(MsDb.FilePath, MsDb.FilePath + ".off");
        try
        {
            Assert.False(MsServisDb.Available);
            Assert.Empty(LocalServisDb.ListRecent());
            Assert.Null(LocalServisDb.FindForCase("doc-1", "MS-0001"));
            using var bar = Ui.Run(() => new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar());
            Assert.Equal("MS tidak ditemukan", Ui.Run(() => ((Label)Ui.Field(bar, "_lblState")!).Text));
            Assert.Equal(1, Ui.Run(() => ((ComboBox)Ui.Field(bar, "_cmb")!).Items.Count)); // hanya "— tanpa nota —"
        }
        finally { File.Move(MsDb.FilePath + ".off", MsDb.FilePath); }
        Assert.True(MsServisDb.Available);
    }

    [Fact]
    public void NotaBar_DbMunculSetelahBarDibuat_DaftarDanLabelTerhubung()
    {
        File.Move(MsDb.FilePath, MsDb.FilePath + ".off");
        ZENTATIA_MANAGEMENT.Forms.AmsNotaBar bar;
        try { bar = Ui.Run(() => new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar()); }
        finally { File.Move(MsDb.FilePath + ".off", MsDb.FilePath); }
        using (bar)
        {
            var cmb = (ComboBox)Ui.Field(bar, "_cmb")!;
            Ui.Run(() => typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(cmb, new object[] { EventArgs.Empty }));
            Assert.Equal((3, "terhubung MS"), Ui.Run(() => (cmb.Items.Count, ((Label)Ui.Field(bar, "_lblState")!).Text)));
        }
    }
}

// Katalog lokal satu berkas: sekoleksi dengan test awan yang juga menulisnya (tarik katalog management).
[Collection("Awan")]
public class ServisRulesTests
{
    [Fact]
    public void PayloadString_ReadsOnlyStringFields()
    {
        var rec = new LocalServisRecord { PayloadJson = """{"estimasiAlasan":"tunggu part","analisaItems":"[{\"nama\":\"IC\"}]","estimasiBiaya":350000}""" };
        Assert.Equal("tunggu part", LocalServisWorkflow.ReadPayloadString(rec, "estimasiAlasan"));
        Assert.Equal("""[{"nama":"IC"}]""", LocalServisWorkflow.ReadPayloadString(rec, "analisaItems"));
        Assert.Equal("", LocalServisWorkflow.ReadPayloadString(rec, "estimasiBiaya"));
        Assert.Equal("", LocalServisWorkflow.ReadPayloadString(rec, "exServisRiwayat"));
        Assert.Equal("", LocalServisWorkflow.ReadPayloadString(new LocalServisRecord { PayloadJson = "{rusak" }, "estimasiAlasan"));
        Assert.Equal("", LocalServisWorkflow.ReadPayloadString(new LocalServisRecord(), "estimasiAlasan"));
    }

    [Fact]
    public void DokStore_PhaseFoldersAndFileNames()
    {
        Assert.Equal(new[] { "ANALISA", "ANALISA", "ANALISA", "KONFIRMASI", "PENGERJAAN", "BERHASIL", "GAGAL", "ANALISA" },
            new[] { "PRA_SERVIS", "PRA SERVIS", "kerusakan", "KONFIRMASI", " pengerjaan ", "BERHASIL", "GAGAL", null }
                .Select(ServisDokStore.PhaseFromStage));

        var nota = "UJI/" + Guid.NewGuid().ToString("N")[..6];
        var dir = ServisDokStore.PhaseDir(nota, ServisDokStore.PhasePengerjaan);
        Assert.True(Directory.Exists(dir));
        Assert.Equal(Path.Combine(AppDataPaths.Root, "dokumentasi", "servis", nota.Replace('/', '-'), "PENGERJAAN"), dir);
        Assert.EndsWith(Path.Combine("servis", "tanpa-nota", "ANALISA"), ServisDokStore.PhaseDir(" ", "ANALISA"));

        Assert.Equal("MS-1_Budi_A12_LCD-pecah_ANALISA", ServisDokStore.FileBase("MS-1", "Budi", " ", "A12", "LCD/pecah", "ANALISA"));
    }

    [Fact]
    public void Rupiah_FormatParseAndLiveTextBox()
    {
        Assert.Equal("Rp1.234.567", CurrencyHelper.FormatRupiah(1234567));
        Assert.Equal(1234567d, CurrencyHelper.ParseRupiahToDouble("Rp 1.234.567"));
        Assert.Equal(0d, CurrencyHelper.ParseRupiahToDouble("gratis"));

        var texts = Ui.Run(() =>
        {
            var tb = new TextBox { Text = "150" };
            CurrencyHelper.EnableRealtimeRupiah(tb);
            var first = tb.Text;
            tb.Text = "Rp 150.0009";
            var typed = tb.Text;
            tb.Text = "Rp ";
            return (first, typed, tb.Text);
        });
        Assert.Equal(("Rp 150", "Rp 1.500.009", ""), texts);
    }

    [Fact]
    public void LocalCatalog_AddUpdateDelete_LainnyaManualFilter()
    {
        var jenis = "uji-" + Guid.NewGuid().ToString("N")[..6];
        LocalMerkTypeCatalog.UpsertLocal(jenis, "Samsung", "A12");
        LocalMerkTypeCatalog.UpsertLocal(jenis, "Samsung", "A99", "lainnya-manual");
        LocalMerkTypeCatalog.UpsertLocal(jenis, "Vivo", "", "lainnya-manual");
        LocalMerkTypeCatalog.UpsertLocal(jenis, "Xiaomi", "Note 10");

        Assert.Contains(jenis.ToUpperInvariant(), LocalMerkTypeCatalog.DaftarJenis());
        Assert.Equal(new[] { "Samsung", "Vivo", "Xiaomi" }, LocalMerkTypeCatalog.ListDistinctMerks(jenis));
        Assert.Equal(new[] { "Samsung", "Vivo" }, LocalMerkTypeCatalog.ListDistinctMerks(jenis, onlyLainnyaManual: true));
        Assert.Equal(new[] { "A12", "A99" }, LocalMerkTypeCatalog.ListTypesForMerk("samsung", jenis));
        Assert.Equal(new[] { "A99" }, LocalMerkTypeCatalog.ListTypesForMerk("Samsung", jenis, onlyLainnyaManual: true));

        LocalMerkTypeCatalog.UpdateLocal(jenis, "Samsung", "A99", jenis, "Samsung", "A100", "lainnya-manual");
        LocalMerkTypeCatalog.DeleteLocal(jenis, "Xiaomi", "Note 10");
        Assert.Equal(new[] { "A100" }, LocalMerkTypeCatalog.ListTypesForMerk("Samsung", jenis, onlyLainnyaManual: true));
        Assert.Equal(new[] { "Samsung", "Vivo" }, LocalMerkTypeCatalog.ListDistinctMerks(jenis));

        // berkas katalog tak terbaca: menambah tidak menimpanya dengan daftar kosong (entri manual tetap ada)
        var berkas = Path.Combine(AppDataPaths.Root, "MANAJEMEN SERVIS", "katalog", "master_merk_type_local.json");
        var isi = File.ReadAllText(berkas);
        File.WriteAllText(berkas, isi + "rusak");
        try
        {
            LocalMerkTypeCatalog.UpsertLocal(jenis, "Oppo", "A5");
            Assert.Equal(isi + "rusak", File.ReadAllText(berkas));
        }
        finally { File.WriteAllText(berkas, isi); }
    }
}

[Collection("Awan")]
public class ServisCloudTests
{
    readonly CloudStub _cloud;
    public ServisCloudTests(CloudStub cloud) => _cloud = cloud;

    static string NewEmail() => "teknisi" + Guid.NewGuid().ToString("N")[..8] + "@toko.id";

    async Task<string> TokenOfNewAccount()
    {
        var res = await _cloud.Http.PostAsync("https://ams-api.example/api/ams/auth/signup",
            new StringContent($$"""{"email":"{{NewEmail()}}","password":"rahasia1"}""", System.Text.Encoding.UTF8, "application/json"));
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("idToken").GetString()!;
    }

    async Task PostAs(string token, string url, string json)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await _cloud.Http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Catalog_PullFromManagementApi_OnlyWhenLoggedOrLinked()
    {
        AmsAccount.Logout();
        AmsAccount.LinkedToStore = false;
        var refused = await AtlasManagementApiClient.ListMasterMerkTypeAsync();
        Assert.False(refused.Ok);
        Assert.StartsWith("Akun AMS belum ditautkan", refused.Error);

        var merk = "Merk" + Guid.NewGuid().ToString("N")[..6];
        await _cloud.Http.PostAsync("https://management-api.example/api/atlas-management/stub/master_merk_type",
            new StringContent($$"""{"items":[{"jenis":"hp","merk":"{{merk}}","type":"T1","ram":"4","rom":"64"}]}""", System.Text.Encoding.UTF8, "application/json"));
        AmsAccount.LinkedToStore = true;  // terikat ke store tapi tanpa login: server menolak
        var noToken = await AtlasManagementApiClient.ListMasterMerkTypeAsync();
        Assert.False(noToken.Ok);
        Assert.Contains("login", noToken.Error);

        await AmsAccount.SignUpAsync(NewEmail(), "rahasia1");
        var updated = 0;
        EventHandler h = (_, _) => updated++;
        KatalogHostinger.Updated += h;
        try
        {
            Assert.True(await KatalogHostinger.TarikAsync(paksa: true));
            Assert.False(await KatalogHostinger.TarikAsync(paksa: false, umurMaksMenit: 10)); // baru saja ditarik
        }
        finally { KatalogHostinger.Updated -= h; AmsAccount.LinkedToStore = false; }
        Assert.Equal(1, updated);
        var e = Assert.Single(LocalMerkTypeCatalog.LoadAllWithSource(), x => x.Merk == merk);
        Assert.Equal(("HP", "T1", "4", "64", "hostinger"), (e.Jenis, e.Type, e.Ram, e.Rom, e.Source));
        var laptop = (await AtlasManagementApiClient.ListMasterMerkTypeAsync(jenis: "Laptop")).Items;
        Assert.NotEmpty(laptop);
        Assert.All(laptop, i => Assert.Equal("Laptop", i.Jenis));
    }

    [Fact]
    public async Task AiAssistant_AnswersWithLocalData_ClearChat_NeedsLogin()
    {
        _ = MsDb.FilePath;
        await AmsAccount.SignUpAsync(NewEmail(), "rahasia1");
        var net = "VBAT_" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        BoardNormalDb.Add(new BoardNormalRecord { Model = "A12", Net = net, Mode = "Dioda", NilaiBase = 0.452, NilaiTampil = "0.452 V", Teknisi = "Budi" });
        var boardCount = BoardNormalDb.Load().Count;
        AmsNota.Select("MS-0001", LocalServisDb.FindForCase(null, "MS-0001"));
        AiAssistantService.SetBindings(new AmsAccount.BindingInfo { KodeKonter = "KONTER-7" }, null); // oleh jendela utama
        var form = Ui.Show(() => { var f = new Form { Width = 900, Height = 600 }; f.Controls.Add(new AiAssistantTab()); return f; });
        try
        {
            var tab = Ui.Run(() => form.Controls.OfType<AiAssistantTab>().Single());
            var (chat, question) = ((RichTextBox)Ui.Field(tab, "_rtbChat")!, (TextBox)Ui.Field(tab, "_txtQuestion")!);
            string Chat() => Ui.Run(() => chat.Text);

            Ui.Run(() => question.Text = $"berapa nilai {net} di Samsung?");
            Ui.Click(tab, "Kirim (Ctrl+Enter)");
            Ui.WaitFor(() => Chat().Contains("[AI] "), "jawaban AI");
            var answer = Chat().Substring(Chat().IndexOf("[AI] "));
            Assert.Matches($@"Data diterima: \d+ hasil ukur, {boardCount} board normal \(0 terverifikasi\), 3 nota servis\.", answer);
            Assert.Contains("Konteks: konter KONTER-7, nota MS-0001, device HP Samsung Galaxy A12.", answer);
            Assert.Contains($"- Board normal: A12 · {net} · Dioda · 0.452 V · Belum diverifikasi", answer);
            Assert.Contains("- Nota: N-0001 · MS-0001 · HP · Samsung · Galaxy A12 · MATI TOTAL · PROSES", answer);
            Assert.Contains($"[Anda] berapa nilai {net} di Samsung?", Chat());
            // Ringkasan data setelah cache terisi (status board normal dibaca dari nama propertinya sendiri).
            var summary = Ui.Run(() => ((AiAssistantService)Ui.Field(tab, "_aiService")!).GetDataSummary());
            Assert.Matches($@"^Hasil Ukur: \d+ rekaman, Board Normal: {boardCount} rekaman \(0 terverifikasi, {boardCount} pending\), Servis Lokal: 3 nota$", summary);

            Ui.Click(tab, "Hapus Chat");
            Ui.WaitFor(() => Chat() == "[Sistem] Chat dihapus.\n\n", "chat dihapus");
            Assert.Equal(50, Ui.Run(() => chat.Top));   // kotak chat mulai di bawah header 50 px, baris pertamanya terlihat

            AmsAccount.Logout();
            Ui.Run(() => question.Text = "halo");
            Ui.Click(tab, "Kirim (Ctrl+Enter)");
            Ui.WaitFor(() => Chat().Contains("[AI] Silakan login ke AMS terlebih dahulu untuk menggunakan AI Assistant."), "butuh login");
        }
        finally
        {
            Ui.Run(() => { form.Close(); return 0; });
            AiAssistantService.SetBindings(null, null);
            AmsNota.Select("");
        }
    }

    [Fact]
    public async Task TeamChat_SendAndPoll_NoDuplicates_RefusedWithoutLogin()
    {
        await AmsAccount.SignUpAsync(NewEmail(), "rahasia1");
        var store = "K-" + Guid.NewGuid().ToString("N")[..6];
        var form = Ui.Show(() => new AmsChatForm(store));
        try
        {
            var lst = (ListBox)Ui.Field(form, "_lst")!;
            var txt = (TextBox)Ui.Field(form, "_txt")!;
            var status = (Label)Ui.Field(form, "_lblStatus")!;
            string[] Items() => Ui.Run(() => lst.Items.Cast<string>().ToArray());

            Ui.Run(() => { txt.Text = "unit A12 sudah selesai diukur"; return 0; });
            Ui.Click(form, "KIRIM");
            Ui.WaitFor(() => Items().Any(i => i.Contains("unit A12 sudah selesai diukur")), "pesan sendiri tampil");
            Assert.Contains("→ SEMUA", Items().Single());
            Assert.True(Ui.Run(() => lst.GetItemHeight(0) >= 2 * lst.Font.Height), "teks pesan (baris kedua) terlihat");
            Assert.Equal("", Ui.Run(() => txt.Text));

            Ui.Run(() => { txt.Text = "Kak, unit sudah bisa diambil"; ((CheckBox)Ui.Field(form, "_chkWa")!).Checked = true; return 0; });
            Ui.Click(form, "KIRIM");
            Ui.WaitFor(() => Items().Length == 2, "draft WA tampil");
            Assert.Contains("→ DRAFT WA → ADMIN [DRAFT WA]", Items()[1]);

            // Admin membalas; dua poll sekaligus (timer + sesudah kirim) tidak menggandakan pesan.
            var admin = await TokenOfNewAccount();
            await PostAs(admin, "https://team-chat.example/api/internal-chat/send",
                $$"""{"store":"{{store}}","name":"Admin Rina","role":"admin","to":"all","toLabel":"SEMUA TIM","text":"oke, saya kabari"}""");
            var poll = form.GetType().GetMethod("PollAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await Ui.Run(() => Task.WhenAll((Task)poll.Invoke(form, null)!, (Task)poll.Invoke(form, null)!));
            Assert.Single(Items(), i => i.Contains("Admin Rina (admin)") && i.Contains("oke, saya kabari"));
            Assert.Equal(3, Items().Length);

            AmsAccount.Logout();
            Ui.Run(() => { txt.Text = "tanpa login"; return 0; });
            Ui.Click(form, "KIRIM");
            Ui.WaitFor(() => status.Text == "Kirim gagal: HTTP 401", "ditolak tanpa login");
        }
        finally { Ui.Run(() => { form.Close(); return 0; }); }
    }
}

[Collection("MsServis")]
public class NotaContextTests
{
    public NotaContextTests() { _ = MsDb.FilePath; Ui.LepasPendengarNotaMati(); AmsNota.Select(""); AmsNota.SelectDevice("", "", ""); }

    [Fact]
    public void Kondisi_NormalisedOrDeducedFromKerusakan()
    {
        Assert.Equal(new[] { "MATI TOTAL", "MATI TOTAL", "MENYALA", "MENYALA", "MENYALA", "", "", "" },
            new[] { "mati total", "OFF", "hidup", "on", "Menyala normal", "KONDISI NORMAL", "CASING BONYOK", null }.Select(AmsNota.NormalKondisi));

        string Efektif(string kondisi, string kerusakan) =>
            AmsNota.KondisiEfektif(new AmsNota.DeviceContext { Kondisi = kondisi, Kerusakan = kerusakan });
        Assert.Equal("MATI TOTAL", Efektif("", "1. LCD PECAH; 2. HARDWARE - MATI TOTAL"));
        Assert.Equal("MENYALA", Efektif("", "SOFTWARE - BOOTLOOP\nLCD"));
        Assert.Equal("MENYALA", Efektif("hidup", "MATI TOTAL"));   // field kondisi menang
        Assert.Equal("", Efektif("", "LCD PECAH"));
    }

    [Fact]
    public void NotaAndDevice_ChangedReachesListeners_EffectiveDeviceFollowsRecordOrManual()
    {
        var changes = 0;
        EventHandler h = (_, _) => changes++;
        AmsNota.Changed += h;
        try
        {
            AmsNota.SelectDevice("HP", " Samsung ", "A12", "off");
            AmsNota.SelectDevice("HP", "Samsung", "A12", "mati");  // sama setelah normalisasi: tidak ada event
            Assert.Equal(1, changes);
            Assert.Equal(("HP", "Samsung", "A12", "MATI TOTAL"), Dev(AmsNota.EffectiveDevice()));

            var rec = LocalServisDb.FindForCase(null, "MS-0002")!;
            AmsNota.Select(" MS-0002 ", rec);
            Assert.Equal(2, changes);
            Assert.Equal(("MS-0002", "LAPTOP", "Asus", "X441MA", "MENYALA"),
                (AmsNota.Current, AmsNota.EffectiveDevice().Jenis, AmsNota.EffectiveDevice().Merk, AmsNota.EffectiveDevice().Type, AmsNota.EffectiveDevice().Kondisi));
            Assert.Equal("NO DISPLAY", AmsNota.EffectiveDevice().Kerusakan);

            AmsNota.Select("");
            Assert.Null(AmsNota.CurrentRecord);
            Assert.Equal(("HP", "Samsung", "A12", "MATI TOTAL"), Dev(AmsNota.EffectiveDevice()));
            Assert.Equal(3, changes);
        }
        finally { AmsNota.Changed -= h; AmsNota.SelectDevice("", "", ""); }
    }

    static (string, string, string, string) Dev(AmsNota.DeviceContext d) => (d.Jenis, d.Merk, d.Type, d.Kondisi);

    [Fact]
    public void NotaBar_ListsActiveQueue_PicksNota_DevicePickerPushesAndClears()
    {
        var jenis = "UJIBAR" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();
        LocalMerkTypeCatalog.UpsertLocal(jenis, "Samsung", "Galaxy A12");
        LocalMerkTypeCatalog.UpsertLocal(jenis + "2", "Asus", "X441MA");
        var form = Ui.Show(() =>
        {
            var f = new Form { Width = 1300, Height = 200 };
            f.Controls.Add(new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar());
            f.Controls.Add(new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar(jenisOnly: new[] { "LAPTOP" }));
            return f;
        });
        try
        {
            var bars = Ui.Run(() => form.Controls.OfType<ZENTATIA_MANAGEMENT.Forms.AmsNotaBar>().ToArray());
            T F<T>(int bar, string name) => (T)Ui.Field(bars[bar], name)!;
            var cmb = F<ComboBox>(0, "_cmb");
            var info = F<Label>(0, "_lblInfo");
            Assert.Equal("terhubung MS", Ui.Run(() => F<Label>(0, "_lblState").Text));
            var items = Ui.Run(() => cmb.Items.Cast<object>().Select(o => o.ToString()).ToArray());
            Assert.Equal(3, items.Length); // MS-0003 SELESAI tidak ikut antrian
            Assert.StartsWith("MS-0002 · Sari · LAPTOP Asus X441MA", items[1]);

            Ui.Run(() => cmb.SelectedIndex = 2);
            Assert.Equal(("MS-0001", "Galaxy A12"), (AmsNota.Current, AmsNota.CurrentRecord?.Type));
            Assert.Equal("HP · Samsung Galaxy A12 · MATI TOTAL", Ui.Run(() => info.Text));
            Assert.False(Ui.Run(() => F<Panel>(0, "_devRow").Visible));   // ada nota: baris DEVICE tersembunyi
            var cmb2 = F<ComboBox>(1, "_cmb");
            Ui.WaitFor(() => cmb2.SelectedIndex == 2, "bar lain ikut nota aktif");

            Ui.Run(() => cmb.SelectedIndex = 0);
            Assert.Equal("", AmsNota.Current);
            Ui.WaitFor(() => F<Panel>(0, "_devRow").Visible, "baris DEVICE tampil");

            var (cJenis, cKondisi, cMerk, cType) = (F<ComboBox>(0, "_cmbJenis"), F<ComboBox>(0, "_cmbKondisi"), F<ComboBox>(0, "_cmbMerk"), F<ComboBox>(0, "_cmbType"));
            Ui.Run(() =>
            {
                cJenis.SelectedItem = jenis;
                cMerk.Text = "Samsung";
                cType.Text = "Galaxy A12";
                cKondisi.SelectedIndex = 1;
                return 0;
            });
            Ui.WaitFor(() => F<Label>(1, "_lblInfo").Text == $"KONTEKS {jenis} TIDAK DIPAKAI DI TAB INI — pilih LAPTOP", "tab LAPTOP menolak konteks lain");
            Assert.Equal("Samsung", Ui.Run(() => F<ComboBox>(1, "_cmbMerk").Text));   // bar lain ikut, tanpa mendorong balik
            Assert.Equal((jenis, "Samsung", "Galaxy A12", "MENYALA"), Dev(AmsNota.ManualDevice));
            Ui.WaitFor(() => cType.Items.Cast<string>().SequenceEqual(new[] { "Galaxy A12" }), "daftar TYPE");

            Ui.Run(() => cJenis.SelectedItem = jenis + "2");   // ganti jenis: MERK/TYPE jenis lama dikosongkan
            Assert.Equal((jenis + "2", "", "", "MENYALA"), Dev(AmsNota.ManualDevice));
            Ui.WaitFor(() => cMerk.Items.Cast<string>().SequenceEqual(new[] { "Asus" }), "daftar MERK");
        }
        finally { Ui.Run(() => { form.Close(); return 0; }); AmsNota.SelectDevice("", "", ""); }
    }

    [Fact]
    public void NotaBarUsbAnalyzer_JenisHpKatalog_DitawarkanDanKonteksHpDipakai()
    {
        LocalMerkTypeCatalog.UpsertLocal("HP", "Samsung", "Galaxy A12");   // katalog menamai ponsel "HP"
        // Seperti tab USB ANALYZER jendela utama (HardwareTab, jenisOnly SMARTPHONE + LAPTOP).
        var form = Ui.Show(() => { var f = new Form { Width = 1300 }; f.Controls.Add(new ZENTATIA_MANAGEMENT.Forms.AmsNotaBar(() => { }, new[] { "SMARTPHONE", "LAPTOP" })); return f; });
        try
        {
            var bar = Ui.Run(() => form.Controls.OfType<ZENTATIA_MANAGEMENT.Forms.AmsNotaBar>().Single());
            Assert.Contains("HP", Ui.Run(() => ((ComboBox)Ui.Field(bar, "_cmbJenis")!).Items.Cast<object>().ToList()));
            AmsNota.SelectDevice("HP", "Samsung", "Galaxy A12");   // konteks yang didorong USB ANALYZER sendiri
            Ui.WaitFor(() => ((Label)Ui.Field(bar, "_lblInfo")!).Text == "DEVICE: HP · Samsung Galaxy A12", "konteks HP dipakai");
        }
        finally { Ui.Run(() => { form.Close(); return 0; }); AmsNota.SelectDevice("", "", ""); }
    }
}

[Collection("MsServis")]
public class DokumentasiTests
{
    public DokumentasiTests() { _ = MsDb.FilePath; AmsNota.Select(""); }

    /// <summary>Jawab dialog "Pilih foto/video" (OpenFileDialog Mono) dengan path lengkap, lalu tekan Open.</summary>
    static void AnswerOpenFile(string path)
    {
        Form? dlg = null;
        Ui.WaitFor(() => (dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Pilih foto/video dokumentasi" && f.Visible)) != null, "dialog pilih media");
        var name = Ui.Run(() => dlg!.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown));
        // Pindah dulu ke folder data (folder terakhir dialog Mono bisa saja sudah tidak ada), lalu ketik path berkasnya.
        // Folder data tidak berisi gambar: pembuat thumbnail dialog Mono bisa macet saat dialog ditutup.
        Ui.Run(() => name.Text = AppDataPaths.Root);
        Ui.Click(dlg!, "Open");
        Ui.WaitFor(() => name.Text == "", "folder berkas terbuka");
        Ui.Run(() => name.Text = path);
        Ui.Click(dlg!, "Open");
    }

    [Fact]
    public async Task Dokumentasi_NewNota_PhotoFromPc_SavedInNotaFoldersAndSentToHub()
    {
        using var hub = new IxdaTo.Broker.MeasurementHub(new IxdaTo.Broker.HubOptions { Port = 19195, StoreToken = "tok-dok", InstallId = "inst-dok" });
        hub.Start();
        var photo = Path.Combine(AppDataPaths.Root, "uji-foto", "pcb-" + Guid.NewGuid().ToString("N")[..6] + ".jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(photo)!);
        using (var bmp = new System.Drawing.Bitmap(4, 4)) bmp.Save(photo, System.Drawing.Imaging.ImageFormat.Jpeg);

        var form = Ui.Show(() => { var f = new Form { Width = 1200, Height = 800 }; f.Controls.Add(new DokumentasiTab(hub)); return f; });
        try
        {
            var tab = Ui.Run(() => form.Controls.OfType<DokumentasiTab>().Single());
            T F<T>(string name) => (T)Ui.Field(tab, name)!;
            var (nota, status) = (F<TextBox>("_txtNota"), F<Label>("_lblStatus"));

            Ui.Click(tab, "BARU");
            Ui.WaitFor(() => nota.Text.StartsWith("X-"), "nota baru");
            var a = Ui.Run(() => nota.Text);
            Ui.Run(() =>
            {
                F<ComboBox>("_cmbJenis").Text = "HP"; F<ComboBox>("_cmbMerk").Text = "Samsung"; F<ComboBox>("_cmbTipe").Text = "A12";
                F<TextBox>("_txtNama").Text = "Budi"; F<TextBox>("_txtKerusakan").Text = "LCD PECAH";
                F<ComboBox>("_cmbStage").SelectedItem = "PENGERJAAN"; F<TextBox>("_txtCaption").Text = "ganti lcd";
                return 0;
            });
            Ui.Click(tab, "Dari PC…");
            AnswerOpenFile(photo);
            Ui.WaitFor(() => F<Label>("_lblPhoto").Text == Path.GetFileName(photo), "foto terpilih");
            Ui.Click(tab, "SIMPAN");
            Ui.WaitFor(() => status.Text == $"Dokumentasi PENGERJAAN untuk nota {a} tersimpan + terkirim ke Hub.", "simpan + hub");

            var media = Assert.Single(Directory.GetFiles(ServisDokStore.PhaseDir(a, ServisDokStore.PhasePengerjaan)));
            Assert.Matches(@"^\d{8}-\d{6}_PENGERJAAN_ganti_lcd_[0-9a-f]{6}\.jpg$", Path.GetFileName(media));
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(media));
            var notaJson = Path.Combine(AppDataPaths.Root, "dokumentasi", "servis", a, "nota.json");
            using (var rec = JsonDocument.Parse(File.ReadAllText(notaJson)))
                Assert.Equal(("Budi", "HP", "Samsung", "A12", "LCD PECAH"), (rec.RootElement.GetProperty("Nama").GetString(), rec.RootElement.GetProperty("Jenis").GetString(),
                    rec.RootElement.GetProperty("Merk").GetString(), rec.RootElement.GetProperty("Tipe").GetString(), rec.RootElement.GetProperty("Kerusakan").GetString()));
            Assert.Contains(Ui.Run(() => F<ListView>("_lvKerja").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + "|" + i.SubItems[2].Text).ToArray()), x => x == a + "|Budi / Samsung A12");

            using var client = new IxdaTo.Broker.HubClient(storeToken: "tok-dok");
            var doc = Assert.Single(await client.GetDocsAsync($"http://127.0.0.1:{hub.ActualPort}", a));
            Assert.Equal(("PENGERJAAN", "ganti lcd", Convert.ToBase64String(File.ReadAllBytes(photo))), (doc.Stage, doc.Caption, doc.PhotoBase64));

            // Nota lain lalu kembali ke nota pertama: rekaman nota pertama tidak tertimpa isi nota lain saat dimuat.
            var before = File.ReadAllText(notaJson);
            Ui.Run(() =>
            {
                nota.Text = "L-UJI-" + Guid.NewGuid().ToString("N")[..6];
                F<ComboBox>("_cmbJenis").Text = "LAPTOP"; F<ComboBox>("_cmbMerk").Text = "Asus"; F<ComboBox>("_cmbTipe").Text = "X441MA";
                F<TextBox>("_txtKerusakan").Text = "NO DISPLAY";
                nota.Text = a;
                return 0;
            });
            Assert.Equal(before, File.ReadAllText(notaJson));
            Assert.Equal("LCD PECAH", Ui.Run(() => F<TextBox>("_txtKerusakan").Text));

            // BARU: nota baru mulai kosong, tanpa data pelanggan nota sebelumnya.
            Ui.Click(tab, "BARU");
            Ui.WaitFor(() => nota.Text != a, "nota baru");
            Assert.Equal(("", "", ""), Ui.Run(() => (F<TextBox>("_txtNama").Text, F<ComboBox>("_cmbMerk").Text, F<TextBox>("_txtKerusakan").Text)));
            Assert.Equal(before, File.ReadAllText(notaJson));

            // Nota aktif bersama (AmsNota) ikut ke tab ini.
            AmsNota.Select("MS-0001", LocalServisDb.FindForCase(null, "MS-0001"));
            Ui.WaitFor(() => nota.Text == "MS-0001", "nota aktif ikut");
        }
        finally
        {
            Ui.Run(() => { form.Close(); return 0; });
            AmsNota.Select("");
            File.Delete(photo);
        }
    }
}

[Collection("MsServis")]
public class ServisLauncherTests
{
    [Fact]
    public void LauncherNotaSaja_JenisMerkTypeDariRecordDbServis()
    {
        _ = MsDb.FilePath;
        LocalMerkTypeCatalog.UpsertLocal("LAPTOP", "Asus", "X441MA");
        Program.BacaArgumen(new[] { "nota=MS-0002" });   // usb-analyzer nota=MS-0002, lisensi sudah lolos
        var host = Ui.Show(() => Program.BukaAlat("usb-analyzer"));
        try
        {
            var form = Ui.Run(() => Application.OpenForms.OfType<ZALDELIA.ProgramServis.UsbAnalyzerForm>().First(x => x.TopLevelControl == host));
            ComboBox Cmb(string nama) => (ComboBox)Ui.Field(form, nama)!;
            Ui.WaitFor(() => (string?)Cmb("_cmbTypeHp").SelectedItem == "X441MA", "type dari record nota");
            Assert.Equal(("LAPTOP", "Asus"), Ui.Run(() => ((string)Cmb("_cmbJenisDevice").SelectedItem!, (string)Cmb("_cmbMerkHp").SelectedItem!)));
        }
        finally
        {
            Ui.Run(() => { host.Close(); return 0; });
            AmsNota.Select("");
            AmsToolContext.ArgNota = null!;
        }
    }

    [Fact]
    public void Sbr_WritesNotaContextThenSaysNotInstalled_WhatsAppIsManajemenServisFeature()
    {
        bool? opened = null;
        Ui.Post(() => opened = SbrLauncher.OpenNota(null, new SbrLauncher.NotaKonteks("MS-0001", "Samsung", "A12", "HP")));
        Assert.Contains("SCHEMATIC BOARDVIEW READER belum terinstal", Ui.AnswerNotify());
        Ui.WaitFor(() => opened == false, "OpenNota selesai");
        Assert.Equal("""{"nota":"MS-0001","merk":"Samsung","type":"A12","jenis":"HP"}""", File.ReadAllText(SbrLauncher.NotaFile));
        SbrLauncher.SetNotaContext(new SbrLauncher.NotaKonteks(" ", null, "", "HP"));
        Assert.Equal("-", File.ReadAllText(SbrLauncher.NotaFile));

        var owner = Ui.Show(() => new Form());
        bool? sent = null;
        Ui.Post(() => sent = ProgramServisWhatsApp.OpenAnalisaFromRecord(owner, new LocalServisRecord { NomerKasus = "MS-0001" }, "IC power"));
        Assert.StartsWith("Kirim konfirmasi via WhatsApp adalah fitur MANAJEMEN SERVIS.", Ui.AnswerNotify());
        Ui.WaitFor(() => sent == false, "AMS tidak mengirim WA");
        Ui.Run(() => { owner.Close(); return 0; });
    }
}
