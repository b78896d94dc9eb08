using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using IxdaTo.WinForms;
using ZALDELIA;
using ZALDELIA.Forms;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.Tests;

/// <summary>Dialog file Mono (OpenFileDialog/SaveFileDialog) dijawab lewat kotak nama file dan tombolnya.</summary>
static class DialogFile
{
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    public static void Jawab(string path, string tombol)
    {
        Form? dlg = null;
        Ui.WaitFor(() => (dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName!.Contains("DialogForm") && f.Visible)) != null, "dialog file");
        Ui.Run(() =>
        {
            All(dlg!).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(dlg!).OfType<Button>().First(b => b.Text == tombol).PerformClick();
            return 0;
        });
    }
}

/// <summary>Form diklik lewat PerformClick: satu koleksi dengan test lain yang membuka dialog modal (dialog modal menonaktifkan form lain).</summary>
[Collection("Awan")]
public class PetaBolaTests
{
    static PinBorneo Pin(string kaki, string pin, string net, string nilai = "") => new() { Footprint = kaki, Pin = pin, Net = net, Nilai = nilai };

    static readonly PinBorneo[] Contoh =
    {
        Pin("A1", "1", "GND", "0.000"), Pin("a3", "2", "GPIO_50", "0.452"), Pin("C2", "3", "NC"), Pin("C3", "4", "VBUS_IN", "ol"),
    };

    [Fact]
    public void PetaBola_BacaTanpaBorneo_KlikSelArtiNet_TunjukSalinSimpanCsv()
    {
        var ic = "U" + new Random().Next(10000, 99999);
        var form = Ui.Show(() => new BorneoPetaBolaForm(ic));
        var info = (Label)Ui.Field(form, "_lblInfo")!;
        try
        {
            Ui.Click(form, "BACA PETA");
            Ui.WaitFor(() => info.Text.StartsWith("Peta tidak terbaca"), "Borneo tidak ada");
            Assert.Equal(1326, ((PetaBolaHasil)Ui.Field(form, "_peta")!).Sel.Count);

            // Hasil bacaan Borneo masuk lewat callback selesai yang dipanggil BorneoAlat.
            var hasil = BorneoAlat.SusunPeta(ic, Contoh, true);
            Ui.Run(() => form.GetType().GetMethod("Selesai", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object?[] { true, hasil }));
            Ui.WaitFor(() => info.Text.StartsWith(ic + " · 4 bola · nilai 3 (1 OL) · GND 1 · NC 1 · NET 2 · kosong 5 · 3 × 3 = 9 sel · pin 1–4"), "hasil tampil");

            // Klik sel A3 (baris 0, kolom 3) di kanvas.
            var kanvas = (Control)Ui.Field(form, "_kanvas")!;
            Ui.Run(() => kanvas.GetType().GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(kanvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 46 + 2 * 31 + 10, 24 + 10, 0) }));
            Assert.Equal(("A3", "GPIO_50"), Ui.Run(() => (((Label)Ui.Field(form, "_lblKaki")!).Text, ((Label)Ui.Field(form, "_lblNet")!).Text)));
            var arti = NetKamus.Cari("GPIO_50");
            Assert.NotEqual("", arti.Kepanjangan);
            Assert.Equal(arti.Kepanjangan, Ui.Run(() => ((Label)Ui.Field(form, "_lblKepanjangan")!).Text));
            Assert.Contains(arti.Penjelasan, Ui.Run(() => ((TextBox)Ui.Field(form, "_txtPenjelasan")!).Text));

            Ui.Click(form, "TUNJUK DI BORNEO");
            Ui.WaitFor(() => info.Text == "Pin 2 (A3) tidak ditemukan di pencarian Borneo.", "tunjuk gagal tanpa Borneo");

            Ui.Click(form, "SALIN CSV");
            Ui.WaitFor(() => info.Text == "9 sel (4 bola) disalin — tempel di Excel.", "salin");
            var salin = Ui.Run(() => Clipboard.GetText()).Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            Assert.Equal(10, salin.Length);
            Assert.Equal(new[] { "KAKI\tPIN\tNET\tNILAI\tISIAN", "A1\t1\tGND\t0.000\t0.000" }, salin.Take(2));
            Assert.Contains("B2\t\t\t\tKOSONG", salin);

            var csv = Path.Combine(AppDataPaths.Root, "Peta Bola", ic + ".csv");
            Ui.Click(form, "SIMPAN CSV");
            Ui.WaitFor(() => info.Text.StartsWith("Peta 3 × 3 sel tersimpan"), "simpan");
            var pertama = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, pertama.Take(3));
            var baris = Encoding.UTF8.GetString(pertama, 3, pertama.Length - 3).Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            Assert.Equal(new[] { "KAKI;PIN;NET;NILAI;ISIAN", "A1;1;GND;0.000;0.000", "A2;;;;KOSONG", "A3;2;GPIO_50;0.452;0.452" }, baris.Take(4));
            Assert.Contains("C2;3;NC;;NC", baris);
            Ui.Run(() => { info.Text = ""; return 0; });
            Ui.Click(form, "SIMPAN CSV");
            Ui.WaitFor(() => info.Text.StartsWith("Peta 3 × 3 sel tersimpan"), "simpan ulang");
            Assert.Equal(pertama, File.ReadAllBytes(csv + ".bak"));
            File.Delete(csv);
            File.Delete(csv + ".bak");
        }
        finally
        {
            Ui.Run(() => { form.Close(); return 0; });
        }
    }

    [Fact]
    public void FormDepan_DialogDimilikiFormPemanggilDanTampilPalingDepan()
    {
        var caller = Ui.Show(() => new Form { Text = "pemanggil" });
        var isi = Ui.Run(() => { var p = new Panel(); caller.Controls.Add(p); return p; });
        var dlg = Ui.Run(() => new Form { Text = "penanya" });
        DialogResult? hasil = null;
        Ui.Post(() => hasil = FormDepan.ShowDialog(dlg, isi));
        Ui.WaitFor(() => dlg.Visible, "dialog tampil");
        Assert.Same(caller, Ui.Run(() => dlg.Owner));
        Assert.True(Ui.Run(() => dlg.TopMost && dlg.ShowInTaskbar));
        Ui.Run(() => { dlg.DialogResult = DialogResult.OK; return 0; });
        Ui.WaitFor(() => hasil != null, "dialog selesai");
        Assert.Equal(DialogResult.OK, hasil);
        Ui.Run(() => { caller.Close(); return 0; });
    }
}

/// <summary>Penampil boardview: exe Board Viewer di board-viewer.json dan stand-in stubs/boardviewer/BoardViewer.exe.
/// Satu koleksi dengan test tab datasheet (keduanya membuka SchematicBoardviewForm).</summary>
[Collection("Awan")]
public class BoardViewerTests
{
    static readonly string Settings = Path.Combine(AppDataPaths.Root, "ZentaTia", "MANAJEMEN SERVIS", "board-viewer.json");
    static readonly string Bundled = Path.Combine(AppContext.BaseDirectory, "BoardViewer");

    static string SalinStandIn()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bv-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "BoardViewer.exe");
        File.Copy(Path.Combine(Stub.RepoRoot, "stubs", "boardviewer", "BoardViewer.exe"), exe);
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        return exe;
    }

    /// <summary>Proses sudah selesai: tidak ada lagi di /proc, atau tinggal zombie yang belum dipungut.</summary>
    static bool Berakhir(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[stat.LastIndexOf(')') + 2] == 'Z';
        }
        catch (IOException)
        {
            return true;
        }
    }

    static void Bersihkan()
    {
        File.Delete(Settings);
        if (Directory.Exists(Bundled)) Directory.Delete(Bundled, true);
    }

    [Fact]
    public void ExeViewer_TidakAda_DipilihDisimpan_BawaanDiutamakan()
    {
        Bersihkan();
        Assert.Null(BoardViewerLauncher.FindExe());

        var exe = SalinStandIn();
        var owner = Ui.Show(() => new Form());
        string? dipilih = null;
        Ui.Post(() => dipilih = BoardViewerLauncher.PromptPickExe(owner));
        DialogFile.Jawab(exe, "Open");
        Ui.WaitFor(() => dipilih != null, "exe dipilih");
        Assert.Equal(exe, dipilih);
        Assert.Contains("\"ExePath\"", File.ReadAllText(Settings));
        Assert.Equal((exe, exe), (BoardViewerLauncher.SavedExePath(), BoardViewerLauncher.FindExe()));

        // Viewer bawaan program (<folder program>/BoardViewer/BoardViewer.exe) menang dan ikut disimpan.
        Directory.CreateDirectory(Bundled);
        var bawaan = Path.Combine(Bundled, "BoardViewer.exe");
        File.Copy(exe, bawaan);
        try
        {
            Assert.Equal((bawaan, bawaan), (BoardViewerLauncher.FindExe(), BoardViewerLauncher.SavedExePath()));
        }
        finally
        {
            Bersihkan();
        }
        // Exe tersimpan yang sudah dihapus tidak dipakai.
        BoardViewerLauncher.SaveExePath(exe);
        Directory.Delete(Path.GetDirectoryName(exe)!, true);
        Assert.Null(BoardViewerLauncher.SavedExePath());
        Ui.Run(() => { owner.Close(); return 0; });
        Bersihkan();
    }

    [Fact]
    public void FileCad_DibukaDiViewerLuar_AtauDilaporkanBelumTerpasang()
    {
        Bersihkan();
        var cad = Path.Combine(Path.GetTempPath(), "bv-" + Guid.NewGuid().ToString("N")[..8] + ".brd");
        File.WriteAllText(cad, "BRDOUT: 4 100 100\n");
        var form = Ui.Show(() => new SchematicBoardviewForm(null, null, null, null, false, false));
        var status = (Label)Ui.Field(form, "_lblStatus")!;
        try
        {
            Ui.Run(() => { form.LoadSchematicFile(cad); return 0; });
            Assert.StartsWith("Board Viewer belum terpasang", Ui.Run(() => status.Text));

            var exe = SalinStandIn();
            BoardViewerLauncher.SaveExePath(exe);
            Ui.Run(() => { form.LoadSchematicFile(cad); return 0; });
            var log = Path.Combine(Path.GetDirectoryName(exe)!, "BoardViewer.log");
            Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("OPEN"), "viewer membuka file CAD");
            Assert.Equal($"OPEN cwd={Path.GetDirectoryName(exe)} file={cad} bytes={new FileInfo(cad).Length}", File.ReadAllText(log).Trim());
            // Di luar Windows jendela viewer tidak bisa dicari/ditempel (user32): viewer tetap di jendelanya sendiri.
            Ui.WaitFor(() => status.Text.Contains("dibuka di Board Viewer (jendela sendiri"), "viewer tidak ditempel");
            var pid = ((Process)Ui.Field(form, "_viewer")!).Id;
            Ui.Run(() => { form.Close(); return 0; });   // menutup penampil menutup viewer-nya
            Ui.WaitFor(() => Berakhir(pid), "viewer ditutup");
            Directory.Delete(Path.GetDirectoryName(exe)!, true);
        }
        finally
        {
            Ui.Run(() => { if (!form.IsDisposed) form.Close(); return 0; });
            File.Delete(cad);
            Bersihkan();
        }
    }
}

[Collection("Awan")]
public class DatasheetSchematicTests
{
    readonly CloudStub _cloud;
    public DatasheetSchematicTests(CloudStub cloud) => _cloud = cloud;

    static readonly string Berkas = Path.Combine(Stub.RepoRoot, "stubs", "server", "service_files");

    /// <summary>Tab baru seperti saat program baru mulai: katalog statis belum dimuat.</summary>
    static (Form Host, DatasheetSchematicTab Tab) TampilTab(string kind) => Ui.Run(() =>
    {
        typeof(DatasheetSchematicTab).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var host = new Form { Width = 1100, Height = 700 };
        var tab = new DatasheetSchematicTab(kind);
        host.Controls.Add(tab);
        host.Show();
        return (host, tab);
    });

    static string[] Simpul(DatasheetSchematicTab tab) => Ui.Run(() =>
        ((TreeView)Ui.Field(tab, "_tree")!).Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());

    static void Pilih(DatasheetSchematicTab tab, string kategori, string judul) => Ui.Run(() =>
    {
        var tree = (TreeView)Ui.Field(tab, "_tree")!;
        tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(kategori)).Nodes.Cast<TreeNode>().First(n => n.Text == judul);
        return 0;
    });

    [Fact]
    public async Task Datasheet_KatalogLayanan_Pratinjau_Download_MuatUlang()
    {
        await AmsAccount.SignUpAsync("teknisi" + Guid.NewGuid().ToString("N")[..8] + "@toko.id", "rahasia1");
        var (host, tab) = TampilTab("datasheet");
        var hint = (Label)Ui.Field(tab, "_lblHint")!;
        var target = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N")[..8] + ".png");
        try
        {
            Ui.WaitFor(() => hint.Text == "Katalog dimuat (3 item). Pilih item untuk pratinjau, lalu DOWNLOAD.", "katalog layanan");
            Assert.Equal(new[] { "SOC", "EMMC (1)", "UFS", "IC Power (1)", "IC Charging (1)", "IC WiFi/Bluetooth", "IC PD", "IC Light", "Lainnya" }, Simpul(tab));
            // Status tetap terlihat di kepala tab; pohon selebar 280 px, pratinjau mendapat sisanya.
            Assert.True(Ui.Run(() => hint.Visible && hint.Right <= hint.Parent!.ClientSize.Width));
            Assert.InRange(Ui.Run(() => ((TreeView)Ui.Field(tab, "_tree")!).Parent!.Width), 270, 290);

            Pilih(tab, "IC Charging", "BQ25890 (pinout)");
            var pic = (PictureBox)Ui.Field(tab, "_pic")!;
            Ui.WaitFor(() => pic.Visible && pic.Image != null, "pratinjau gambar");
            Assert.Equal("Pratinjau: BQ25890 (pinout)", Ui.Run(() => hint.Text));

            Ui.Click(host, "DOWNLOAD");
            DialogFile.Jawab(target, "Save");
            Assert.StartsWith("File disimpan ke:", Ui.AnswerNotify());
            Assert.Equal(File.ReadAllBytes(Path.Combine(Berkas, "BQ25890_pinout.png")), File.ReadAllBytes(target));

            Pilih(tab, "IC Power", "MT6358 PMIC");
            Ui.WaitFor(() => ((Label)Ui.Field(tab, "_lblPreviewHint")!).Text == "PDF — klik DOWNLOAD untuk menyimpan file.", "PDF");

            // Item baru di SERVICE DATABASE muncul sesudah MUAT ULANG.
            (await _cloud.Http.PostAsync("https://service.example/api/teknisi/media/datasheet/stub", new StringContent(
                "{\"items\":[{\"kind\":\"datasheet\",\"category\":\"IC PD\",\"title\":\"SW3516\",\"url\":\"https://service.example/files/SW3516_pinout.webp\"}]}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            Ui.Click(host, "MUAT ULANG");
            Ui.WaitFor(() => Simpul(tab).Contains("IC PD (1)"), "muat ulang mengambil lagi");
            // WebP (tidak terbaca GDI+) tetap tampil di pratinjau.
            Pilih(tab, "IC PD", "SW3516");
            Ui.WaitFor(() => pic.Visible && hint.Text == "Pratinjau: SW3516", "pratinjau WebP");
        }
        finally
        {
            AmsAccount.Logout();
            Ui.Run(() => { host.Close(); return 0; });
            File.Delete(target);
        }
    }

    [Fact]
    public void JsonLokal_DanDatasheetLokalDiPenampilDalamProgram()
    {
        AmsAccount.Logout();
        var json = Path.Combine(AppContext.BaseDirectory, "config", "datasheet_schematic.json");
        var asli = File.ReadAllText(json);
        File.WriteAllText(json, "{\"items\":[{\"kind\":\"datasheet\",\"category\":\"UFS\",\"title\":\"KLUDG4UHDC\",\"url\":\"\"}," +
            "{\"kind\":\"datasheet\",\"category\":\"Audio\",\"title\":\"CS35L41\",\"url\":\"\"}]}");
        var (host, tab) = TampilTab("datasheet");
        try
        {
            Ui.WaitFor(() => Simpul(tab).Contains("UFS (1)") && Simpul(tab).Contains("Lainnya (1)"), "katalog lokal");
            Pilih(tab, "UFS", "KLUDG4UHDC");
            Ui.WaitFor(() => ((Label)Ui.Field(tab, "_lblPreviewHint")!).Text == "Item ini belum memiliki file.", "tanpa file");

            // SBR tidak terpasang: datasheet lokal langsung terbuka di penampil AMS (tanpa pesan SBR).
            Ui.Click(host, "BUKA DATASHEET LOKAL");
            DialogFile.Jawab(Path.Combine(Berkas, "MT6358_datasheet.pdf"), "Open");
            SchematicBoardviewForm? ds = null;
            Ui.WaitFor(() => (ds = Application.OpenForms.OfType<SchematicBoardviewForm>().FirstOrDefault()) != null, "penampil datasheet");
            var status = (Label)Ui.Field(ds!, "_lblStatus")!;
            Ui.WaitFor(() => status.Text == "PDF halaman 1 dari 2.", "halaman 1");
            Assert.Equal("DATASHEET", Ui.Run(() => ds!.Text));
            Assert.NotNull(Ui.Run(() => ((PictureBox)Ui.Field(ds!, "_pic")!).Image));
            Ui.Click(ds!, "▶");
            Ui.WaitFor(() => status.Text == "PDF halaman 2 dari 2.", "halaman 2");
            Ui.Run(() => { ds!.LoadSchematicFile(Path.Combine(Berkas, "iPhone11_board.png")); return 0; });
            Assert.Equal("Gambar: 320 × 200 px.", Ui.Run(() => status.Text));
            Ui.Run(() => { ds!.LoadSchematicFile(Path.Combine(Berkas, "SW3516_pinout.webp")); return 0; });
            Assert.Equal("Gambar: 320 × 200 px.", Ui.Run(() => status.Text));
            Ui.Run(() => { ds!.Close(); return 0; });
        }
        finally
        {
            File.WriteAllText(json, asli);
            Ui.Run(() => { host.Close(); return 0; });
        }
    }

    [Fact]
    public void Schematic_PilihanBorneoTidakTerpasang_FileLokalSatuPenampil()
    {
        var (host, tab) = TampilTab("schematic");
        try
        {
            Ui.Click(host, "SCHEMATIC BOARDVIEW");
            Form? pilihan = null;
            Ui.WaitFor(() => (pilihan = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "SCHEMATIC & BOARDVIEW" && f is not SchematicBoardviewForm && f.Visible)) != null, "pilihan");
            Ui.Click(pilihan!, "Borneo Schematics");
            Assert.Contains("BORNEO SCHEMATICS belum terbuka dan tidak ditemukan", Ui.AnswerNotify());
            Ui.Click(pilihan!, "File lokal di PC");
            Ui.WaitFor(() => Application.OpenForms.OfType<SchematicBoardviewForm>().Count() == 1, "penampil terbuka");
            Ui.Click(pilihan!, "File lokal di PC");   // dipakai ulang, bukan jendela kedua
            Ui.Click(pilihan!, "Selesai");
            Ui.WaitFor(() => pilihan!.IsDisposed || !pilihan.Visible, "pilihan ditutup");
            Assert.Single(Ui.Run(() => Application.OpenForms.OfType<SchematicBoardviewForm>().ToList()));
        }
        finally
        {
            Ui.Run(() =>
            {
                foreach (var f in Application.OpenForms.OfType<SchematicBoardviewForm>().ToList()) f.Close();
                host.Close();
                return 0;
            });
        }
    }
}
