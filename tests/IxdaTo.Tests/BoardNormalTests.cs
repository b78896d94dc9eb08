using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using IxdaTo.Core;
using IxdaTo.WinForms;

namespace IxdaTo.Tests;

/// <summary>Nilai board normal: simpan dari bacaan, jendela Data Board Normal, kunci Admin AMS, sinkron Firestore, FindForNet.
/// Semua memakai berkas tetap di folder program (data_ukur_board_normal.json, ams_admin_key.json), jadi satu kelas berurutan.</summary>
[Collection("Awan")]
public class BoardNormalTests : IDisposable
{
    const string FirestoreDocs = "https://firestore.googleapis.com/v1/projects/your-firebase-project-id/databases/(default)/documents";
    // Kunci admin yang ditulis .NET 10: ExportEncryptedPkcs8PrivateKey("1234", PbeParameters(Aes256Cbc, SHA256, 1000)).
    const string DotnetEncryptedKey = "MIH0MF8GCSqGSIb3DQEFDTBSMDEGCSqGSIb3DQEFDDAkBBDWgjYe7It5+pfU7VSB+46oAgID6DAMBggqhkiG9w0CCQUAMB0GCWCGSAFlAwQBKgQQafnKetCMiI0GY9JXx96uagSBkB5+d7pTUCnBbar88950OHnC0wLc3UgAam483FWNiL93N5zescftCTeVMYuFbbBO+tksrcXrRpJKJa28rWr1r9Z7t4JefCJ0xUvGBRgyeg2C+mea34tx6+cq6xL4LZKUaPphpyfN7p8d2y4kMjxA1kBRVsQroDeAqPNEt0c049LPI33ZiMYow+aeFEDca4i3xw==";
    const string DotnetPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEE3K0ww5J7weKbC29ki1lgl+G9Z9K9agGSmb37bTLATn+JTTPWMzlKL91aM75n3wJyxytnUWJob74fSBSIDtZuA==";

    readonly CloudStub _cloud;
    public BoardNormalTests(CloudStub cloud) { _cloud = cloud; Reset(); }
    public void Dispose() => Reset();

    static void Reset()
    {
        foreach (var f in new[] { BoardNormalDb.DataPath, BoardNormalDb.DataPath + ".bak", BoardNormalDb.AdminKeyPath }) File.Delete(f);
        Ui.Run(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is DataBoardNormalForm or SimpanBoardNormalForm).ToList()) f.Close(); return 0; });
    }

    static BoardNormalRecord Rec(string model, string net, string teknisi = "Budi", string status = BoardNormalDb.Pending, int hariLalu = 0) => new()
    {
        Model = model, Net = net, Mode = "Dioda", NilaiBase = 0.452, NilaiTampil = "0.452 V", Teknisi = teknisi,
        Status = status, Tanggal = DateTime.Now.AddDays(-hariLalu),
    };

    /// <summary>Entri "disetujui" dengan kunci yang BUKAN kunci Admin AMS resmi (tanda tangannya sah untuk kunci itu saja).</summary>
    static BoardNormalRecord SignedByOtherKey(BoardNormalRecord r)
    {
        using var other = IxdaTo.ECDsa.Create(ECCurve.NamedCurves.nistP256);
        r.TanggalIso = r.Tanggal.ToString("o");
        BoardNormalDb.Approve(r, other, "palsu");
        return r;
    }

    static Form WaitForm(Func<Form, bool> match, string what, int ms = 15000)
    {
        Form? f = null;
        Ui.WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x))) != null, what, ms);
        return f!;
    }

    static DataBoardNormalForm OpenDataForm()
    {
        Ui.Post(() => new DataBoardNormalForm().Show());
        return (DataBoardNormalForm)WaitForm(f => f is DataBoardNormalForm, "Data Board Normal");
    }

    /// <summary>Isi dialog Prompt (PIN/nama) milik DataBoardNormalForm lalu OK.</summary>
    static void AnswerPrompt(string label, string text)
    {
        var f = WaitForm(x => x.GetType() == typeof(Form) && x.Controls.OfType<Label>().Any(l => l.Text == label), label);
        Ui.Run(() => f.Controls.OfType<TextBox>().First().Text = text);
        Ui.Click(f, "OK");
        Ui.WaitFor(() => f.IsDisposed || !f.Visible, label + " tertutup");
    }

    /// <summary>Dialog berkas Mono (SaveFileDialog/OpenFileDialog): ketik path lalu tekan Save/Open.</summary>
    static void AnswerFileDialog(string path, string button)
    {
        var f = WaitForm(x => x.GetType().Name == "DialogForm", "dialog berkas");
        Ui.Run(() => f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path);
        Ui.Click(f, button);
    }

    static string[] Statuses(DataBoardNormalForm form) =>
        Ui.Run(() => ((ListView)Ui.Field(form, "_list")!).Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[3].Text).ToArray());

    [Fact]
    public void SimpanBoardNormal_ReadingAndTypedValues_StoredUnverifiedInBaseUnits()
    {
        // 12.50 kΩ OHM dari meter (FS9721) -> Ohm, 12500 Ω
        Assert.True(Fs9721Decoder.TryDecode(Fs9721Decoder.FromHex("122035455B6B7E879DA2B0C4D0E0")!, out var reading));
        var form = Ui.Show(() => new SimpanBoardNormalForm(reading, "pp1v8_s2"));
        Ui.Run(() => ((TextBox)Ui.Field(form, "_model")!).Text = "SM-A075F");
        Ui.Run(() => ((TextBox)Ui.Field(form, "_tek")!).Text = "Budi");
        Ui.Click(form, "Simpan");
        Assert.StartsWith("Tersimpan sebagai 'Belum diverifikasi'", Ui.AnswerNotify());
        var r = Assert.Single(BoardNormalDb.Load());
        Assert.Equal(("Ohm", 12500d, "12.50 kΩ", "PP1V8_S2", BoardNormalDb.Pending), (r.Mode, r.NilaiBase!.Value, r.NilaiTampil, r.Net, r.Status));
        Assert.Equal(32, r.Id.Length);
        Assert.Equal(r.Tanggal.ToString("o"), r.TanggalIso);

        // tanpa bacaan sah: nilai diketik, satuan m/k dikonversi ke V/Ω
        foreach (var (typed, mode, expected) in new[] { ("0.452 V", "Dioda", 0.452), ("452 mV", "Dioda", 0.452), ("12 k", "Ohm", 12000d), ("abc", "Volt", double.NaN) })
        {
            form = Ui.Show(() => new SimpanBoardNormalForm(null, "VBAT"));
            Ui.Run(() => { ((ComboBox)Ui.Field(form, "_mode")!).SelectedItem = mode; return ((TextBox)Ui.Field(form, "_nilai")!).Text = typed; });
            Assert.Equal("SM-A075F", Ui.Run(() => ((TextBox)Ui.Field(form, "_model")!).Text)); // model terakhir diingat
            Ui.Click(form, "Simpan");
            var msg = Ui.AnswerNotify();
            if (double.IsNaN(expected)) { Assert.Equal("Nilai tidak valid.", msg); continue; }
            var last = BoardNormalDb.Load().Last();
            Assert.Equal((mode, expected, typed), (last.Mode, last.NilaiBase!.Value, last.NilaiTampil));
        }
        Assert.Equal(4, BoardNormalDb.Load().Count);

        // berkas tak terbaca tidak ditimpa oleh simpanan berikutnya
        File.WriteAllText(BoardNormalDb.DataPath, "{rusak");
        Assert.ThrowsAny<JsonException>(() => BoardNormalDb.Add(Rec("SM-A075F", "VBAT")));
        Assert.Equal("{rusak", File.ReadAllText(BoardNormalDb.DataPath));
    }

    [Fact]
    public void DataBoardNormal_ListSearchFilter_ExportImport_Delete()
    {
        var a = Rec("SM-A075F", "PP1V8_S2", hariLalu: 2);
        var b = Rec("SM-A075F", "VBAT", "Sari", BoardNormalDb.Rejected, 1);
        var c = SignedByOtherKey(Rec("SM-A155F", "CSI0_RDP"));
        BoardNormalDb.Save([a, b, c]);

        var form = OpenDataForm();
        Assert.Empty(Ui.Run(() => Application.OpenForms.OfType<AmsNotify>().ToList())); // uji format tanda tangan lolos di Mono
        // lencana "Terverifikasi" tanpa tanda tangan Admin AMS resmi tidak dipercaya
        Assert.Equal(new[] { "Belum diverifikasi|CSI0_RDP", "Ditolak|VBAT", "Belum diverifikasi|PP1V8_S2" }, Statuses(form));
        Ui.Run(() => ((TextBox)Ui.Field(form, "_cari")!).Text = "sari");
        Assert.Equal(new[] { "Ditolak|VBAT" }, Statuses(form));
        Ui.Run(() => { ((TextBox)Ui.Field(form, "_cari")!).Text = ""; return ((ComboBox)Ui.Field(form, "_status")!).SelectedIndex = 2; });
        Assert.Equal(new[] { "Belum diverifikasi|CSI0_RDP", "Belum diverifikasi|PP1V8_S2" }, Statuses(form));
        Ui.Run(() => ((ComboBox)Ui.Field(form, "_status")!).SelectedIndex = 0);

        var dir = Path.Combine(AppContext.BaseDirectory, "data", "bn_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        string json = Path.Combine(dir, "ekspor.json"), csv = Path.Combine(dir, "ekspor.csv");
        Ui.Click(form, "Ekspor JSON");
        AnswerFileDialog(json, "Save");
        Assert.Equal("3 data diekspor.", Ui.AnswerNotify());
        Assert.Equal(new[] { c.Id, b.Id, a.Id }, BoardNormalDb.ImportJson(json).Select(r => r.Id));
        Ui.Click(form, "Ekspor CSV");
        AnswerFileDialog(csv, "Save");
        Assert.Equal("3 data diekspor.", Ui.AnswerNotify());
        Assert.Contains("\"Belum diverifikasi\"", File.ReadAllLines(csv).Single(l => l.Contains("CSI0_RDP")));

        // hapus a
        Ui.Run(() => { foreach (ListViewItem i in ((ListView)Ui.Field(form, "_list")!).Items) i.Selected = ((BoardNormalRecord)i.Tag!).Id == a.Id; return 0; });
        Ui.Click(form, "Hapus");
        Assert.Equal("Hapus 1 data dari komputer ini?", Ui.AnswerNotify("Ya"));
        Ui.WaitFor(() => BoardNormalDb.Load().Count == 2, "terhapus");
        Assert.True(File.Exists(BoardNormalDb.DataPath + ".bak"));

        // impor CSV: a kembali dengan nilai dan tanggal yang sama; yang sudah ada tidak diganda
        Ui.Click(form, "Impor JSON/CSV");
        AnswerFileDialog(csv, "Open");
        Assert.StartsWith("Impor selesai: 1 data baru, 0 diperbarui.", Ui.AnswerNotify());
        var back = BoardNormalDb.Load().Single(r => r.Id == a.Id);
        Assert.Equal((a.NilaiBase, a.Canonical()), (back.NilaiBase, back.Canonical()));

        // impor JSON dengan entri baru yang mengaku Terverifikasi: masuk sebagai Belum diverifikasi, tanda tangan dibuang
        var forged = SignedByOtherKey(Rec("SM-A075F", "PP_VDD_MAIN"));
        File.WriteAllText(json, JsonSerializer.Serialize(new[] { forged }));
        Ui.Click(form, "Impor JSON/CSV");
        AnswerFileDialog(json, "Open");
        Assert.StartsWith("Impor selesai: 1 data baru, 0 diperbarui.", Ui.AnswerNotify());
        var stored = BoardNormalDb.Load().Single(r => r.Id == forged.Id);
        Assert.Equal((BoardNormalDb.Pending, "", ""), (stored.Status, stored.TandaTangan, stored.DisetujuiOleh));
        Assert.Equal(4, Statuses(form).Length);

        // berkas data tak terbaca: impor tidak menimpanya dengan daftar kosong
        Ui.Run(() => { form.Close(); File.WriteAllText(BoardNormalDb.DataPath, "{rusak"); return 0; });
        form = OpenDataForm();
        Ui.Click(form, "Impor JSON/CSV");
        AnswerFileDialog(json, "Open");
        Ui.AnswerNotify();
        Assert.Equal("{rusak", File.ReadAllText(BoardNormalDb.DataPath));
    }

    [Fact]
    public void AdminKey_CreatedWithPin_OpensOnlyWithPin_ApproveSigns_RejectMarks()
    {
        var form = OpenDataForm();
        Ui.Click(form, "Admin AMS");
        Assert.StartsWith("Belum ada kunci Admin AMS", Ui.AnswerNotify("Ya"));
        AnswerPrompt("Nama Admin AMS:", "Rina");
        AnswerPrompt("Buat PIN/sandi admin (min. 6 karakter):", "rahasia1");
        AnswerPrompt("Ulangi PIN:", "rahasia1");
        var pubForm = WaitForm(f => f.Text == "Public key Admin AMS", "public key", 30000);
        var pub = Ui.Run(() => pubForm.Controls.OfType<TextBox>().First().Text);
        Ui.Run(() => { pubForm.Close(); return 0; });
        Assert.Equal(pub, BoardNormalDb.AdminPublicKeyLocal());

        Ui.Click(form, "Admin AMS");
        AnswerPrompt("PIN Admin AMS:", "salah99");
        Assert.Equal("PIN salah.", Ui.AnswerNotify());
        // PIN benar, tetapi kunci ini bukan kunci resmi yang tertanam: mode admin tidak dibuka
        Ui.Click(form, "Admin AMS");
        AnswerPrompt("PIN Admin AMS:", "rahasia1");
        Assert.Contains("BUKAN kunci Admin AMS resmi", Ui.AnswerNotify("Tidak"));
        Assert.Equal("Mode teknisi", Ui.Run(() => ((Label)Ui.Field(form, "_lblAdmin")!).Text));
        Assert.False(Ui.Run(() => ((Button)Ui.Field(form, "_btnApprove")!).Enabled));

        // yang ditandatangani: tepat format kanonik BN1 beku di Core
        var r = new BoardNormalRecord
        {
            Id = "0123456789abcdef0123456789abcdef", Model = " SM-A075F ", BoardRev = "REV1.0", Net = " csi0_rdp ", TitikUkur = "AL1",
            Mode = "Dioda", NilaiBase = 0.452, NilaiTampil = "0.452 V", Probe = "Merah ke GND, Hitam ke jalur", Catatan = "uji",
            Teknisi = "Teknisi Uji", TanggalIso = "2026-10-15T07:00:00.0000000+09:00",
            DisetujuiOleh = "Admin AMS - admin@contoh", DisetujuiPada = "2026-10-15 07:05",
        };
        Assert.Equal(BoardNormalCanonical.TestVectorCanonical(), r.Canonical());

        var open = BoardNormalDb.OpenAdmin("rahasia1")!.Value;
        BoardNormalDb.Approve(r, open.Key, open.Nama);
        Assert.Equal("Admin AMS - Rina", r.DisetujuiOleh);
        Assert.True(BoardNormalCanonical.Verify(pub, r.Canonical(), r.TandaTangan));
        Assert.Equal(BoardNormalDb.Pending, BoardNormalDb.StatusOf(r)); // bukan kunci resmi program
        r.Catatan = "diubah";
        Assert.False(BoardNormalCanonical.Verify(pub, r.Canonical(), r.TandaTangan));
        BoardNormalDb.Reject(r, open.Nama);
        Assert.Equal((BoardNormalDb.Rejected, ""), (BoardNormalDb.StatusOf(r), r.TandaTangan));

        // berkas kunci yang ditulis .NET 10 (PKCS#8 terenkripsi PBES2/AES-256) terbuka dengan PIN-nya saja
        File.WriteAllText(BoardNormalDb.AdminKeyPath, JsonSerializer.Serialize(new { Nama = "Dewi", PublicKey = DotnetPublicKey, EncryptedPrivateKey = DotnetEncryptedKey }));
        Assert.Null(BoardNormalDb.OpenAdmin("4321"));
        var net = BoardNormalDb.OpenAdmin("1234")!.Value;
        BoardNormalDb.Approve(r, net.Key, net.Nama);
        Assert.True(BoardNormalCanonical.Verify(DotnetPublicKey, r.Canonical(), r.TandaTangan));
    }

    [Fact]
    public async Task Sync_NeedsLogin_UploadsPendingOnce_FetchKeepsOnlyOfficiallySigned()
    {
        AmsAccount.Logout();
        BoardNormalDb.Save([Rec("SM-A075F", "pp1v8_s2"), Rec("SM-A075F", "VBAT", hariLalu: 1), Rec("SM-A075F", "VDD", status: BoardNormalDb.Rejected)]);
        var form = OpenDataForm();
        Ui.Click(form, "Kirim ke Admin");
        Assert.Equal("Kirim 2 data ke Admin AMS untuk diverifikasi?", Ui.AnswerNotify("Ya"));
        Assert.Equal("Login akun AMS terlebih dahulu.", Ui.AnswerNotify());
        Ui.Click(form, "Ambil data terverifikasi");
        Assert.Equal("Login akun AMS terlebih dahulu.", Ui.AnswerNotify());

        var email = "teknisi" + Guid.NewGuid().ToString("N")[..8] + "@toko.id";
        await AmsAccount.SignUpAsync(email, "rahasia1");
        Ui.Click(form, "Kirim ke Admin");
        Ui.AnswerNotify("Ya");
        Assert.Equal("Terkirim: 2\nSudah pernah dikirim: 0\nGagal: 0", Ui.AnswerNotify());
        Ui.Click(form, "Kirim ke Admin");
        Ui.AnswerNotify("Ya");
        Assert.Equal("Terkirim: 0\nSudah pernah dikirim: 2\nGagal: 0", Ui.AnswerNotify());

        async Task<JsonElement> Firestore(string path, object body)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, FirestoreDocs + path)
            { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
            req.Headers.Authorization = new("Bearer", AmsAccount.IdToken);
            using var res = await _cloud.Http.SendAsync(req);
            return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        object Where(string status) => new { structuredQuery = new { from = new[] { new { collectionId = "ams_board_normal" } },
            where = new { fieldFilter = new { field = new { fieldPath = "status" }, op = "EQUAL", value = new { stringValue = status } } } } };

        var pending = (await Firestore(":runQuery", Where("pending"))).EnumerateArray().Select(e => e.GetProperty("document").GetProperty("fields")).ToList();
        Assert.Equal(2, pending.Count);
        var f = pending.Single(x => x.GetProperty("net").GetProperty("stringValue").GetString() == "PP1V8_S2");
        Assert.Equal(("0.452", "BN1", email), (f.GetProperty("nilaiBase").GetProperty("stringValue").GetString(),
            f.GetProperty("canonicalVersion").GetProperty("stringValue").GetString(), f.GetProperty("submittedByEmail").GetProperty("stringValue").GetString()));

        // dokumen "verified" yang ditandatangani kunci lain: tidak diterima sebagai referensi
        var v = SignedByOtherKey(Rec("SM-A075F", "PP3V3"));
        await Firestore("/ams_board_normal?documentId=" + v.Id, new { fields = new Dictionary<string, object>
        {
            ["id"] = new { stringValue = v.Id }, ["model"] = new { stringValue = v.Model }, ["net"] = new { stringValue = v.Net },
            ["mode"] = new { stringValue = v.Mode }, ["nilaiBase"] = new { stringValue = "0.452" }, ["nilaiTampil"] = new { stringValue = v.NilaiTampil },
            ["teknisi"] = new { stringValue = v.Teknisi }, ["tanggal"] = new { stringValue = v.TanggalIso }, ["status"] = new { stringValue = "verified" },
            ["approvedBy"] = new { stringValue = v.DisetujuiOleh }, ["approvedAt"] = new { stringValue = v.DisetujuiPada }, ["signature"] = new { stringValue = v.TandaTangan },
        } });
        Ui.Click(form, "Ambil data terverifikasi");
        Assert.Equal("Data terverifikasi diterima: 0 (baru 0, diperbarui 0).\n1 data ditolak karena tanda tangan tidak sah.", Ui.AnswerNotify());
        Assert.Equal(3, BoardNormalDb.Load().Count);
        AmsAccount.Logout();
    }

    [Fact]
    public void FindForNet_WildcardsAndModel_VerifiedPendingRejectedOrder()
    {
        var older = Rec("SM-A075F", "PP1V8_S2", hariLalu: 3);
        var newer = Rec("SM-A075F", "PP1V8_S2", hariLalu: 1);
        var rejected = Rec("SM-A075F", "PP1V8_AON", status: BoardNormalDb.Rejected);
        var otherModel = Rec("SM-A155F", "PP1V8_S3");
        BoardNormalDb.Save([older, rejected, Rec("SM-A075F", "PP3V3"), newer, otherModel]);

        string[] Ids(IEnumerable<BoardNormalRecord> rows) => rows.Select(r => r.Id).ToArray();
        Assert.Equal(Ids([newer, older, rejected]), Ids(BoardNormalDb.FindForNet("pp1v8*", "SM-A075F")));
        Assert.Equal(Ids([otherModel, newer, older]), Ids(BoardNormalDb.FindForNet("PP1V8_S?", "")));
        Assert.Equal(Ids([newer, older]), Ids(BoardNormalDb.FindForNet(" pp1v8_s2 ", "Samsung SM-A075F")));
        Assert.Empty(BoardNormalDb.FindForNet("  ", "SM-A075F"));
    }
}
