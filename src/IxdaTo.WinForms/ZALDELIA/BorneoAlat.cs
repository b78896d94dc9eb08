using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALDELIA;

/// <summary>
/// Otomasi jendela Borneo Schematics (user32, seperti BoardViewerLauncher): peta bola BGA dari tabel PARTS
/// di panel PCB Mapping, dan penunjukan satu pin lewat pencarian Borneo. Callback dipanggil dari thread latar.
/// </summary>
internal static class BorneoAlat
{
    /// <summary>Huruf baris BGA (JEDEC: tanpa I, O, Q, S, X, Z) — A sampai AP, 34 baris.</summary>
    static readonly string[] HurufBaris =
    {
        "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "R", "T", "U", "V", "W", "Y",
        "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AJ", "AK", "AL", "AM", "AN", "AP",
    };
    const int KolomMaks = 39;
    const string JudulJendela = "Borneo Schematics";

    static readonly Regex KodeIcRx = new(@"^[A-Z][A-Z0-9_\-]{1,15}$", RegexOptions.CultureInvariant);
    static readonly Regex KakiRx = new(@"^([A-Z]{1,2})(\d{1,2})$", RegexOptions.CultureInvariant);
    static readonly Regex NetInfoRx = new(@"\bNET\s*[:=]\s*(\S+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    const int WmSetText = 0x000C, WmKeyDown = 0x0100, WmKeyUp = 0x0101, VkReturn = 0x0D, BmClick = 0x00F5;
    const int SwRestore = 9;
    const int LvmGetItemCount = 0x1004, LvmGetHeader = 0x101F, LvmGetItemTextW = 0x1073;
    const int HdmGetItemCount = 0x1200, HdmGetItemW = 0x120B, HdiText = 0x0002;
    const uint ProsesAkses = 0x0008 | 0x0010 | 0x0020 | 0x0400; // VM_OPERATION | VM_READ | VM_WRITE | QUERY_INFORMATION
    const uint MemCommit = 0x1000, MemReserve = 0x2000, MemRelease = 0x8000, PageReadWrite = 0x04;
    const int PanjangTeks = 260;

    #region Win32

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr SendMessagePtr(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessageStr(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] static extern IntPtr VirtualAllocEx(IntPtr proc, IntPtr addr, UIntPtr size, uint type, uint protect);
    [DllImport("kernel32.dll")] static extern bool VirtualFreeEx(IntPtr proc, IntPtr addr, UIntPtr size, uint type);
    [DllImport("kernel32.dll")] static extern bool WriteProcessMemory(IntPtr proc, IntPtr addr, byte[] buf, UIntPtr size, out UIntPtr written);
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr proc, IntPtr addr, byte[] buf, UIntPtr size, out UIntPtr read);

    [StructLayout(LayoutKind.Sequential)]
    struct LvItem
    {
        public uint Mask;
        public int Item;
        public int SubItem;
        public uint State;
        public uint StateMask;
        public IntPtr Text;
        public int TextMax;
        public int Image;
        public IntPtr Param;
        public int Indent;
        public int GroupId;
        public uint Columns;
        public IntPtr PuColumns;
        public IntPtr PiColFmt;
        public int Group;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct HdItem
    {
        public uint Mask;
        public int Cxy;
        public IntPtr Text;
        public IntPtr Bitmap;
        public int TextMax;
        public int Format;
        public IntPtr Param;
        public int Image;
        public int Order;
        public uint Type;
        public IntPtr Filter;
        public uint State;
    }

    #endregion

    #region Lattice

    /// <summary>Kerangka penuh 34 × 39 (A1–AP39), semua sel kosong — tampil selagi data dibaca.</summary>
    public static PetaBolaHasil PetaKosong(string ic)
    {
        var sel = new Dictionary<string, BolaPeta>(StringComparer.OrdinalIgnoreCase);
        foreach (var huruf in HurufBaris)
        {
            for (var kolom = 1; kolom <= KolomMaks; kolom++)
            {
                var kaki = huruf + kolom.ToString(CultureInfo.InvariantCulture);
                sel[kaki] = new BolaPeta { Kaki = kaki, AdaBola = false };
            }
        }
        return new PetaBolaHasil
        {
            Ic = (ic ?? "").Trim().ToUpperInvariant(),
            Kolom = KolomMaks,
            Baris = HurufBaris.ToArray(),
            Sel = sel,
            JumlahKosong = sel.Count,
        };
    }

    /// <summary>
    /// Susun peta dari pin yang terbaca: Footprint = posisi bola (A1, AA12). Lattice memakai baris A sampai baris
    /// tertinggi dan kolom 1 sampai kolom tertinggi yang ada bolanya; posisi tanpa bola menjadi sel KOSONG.
    /// Pin yang posisinya bukan koordinat BGA tidak bisa ditempatkan, jadi peta tidak lengkap.
    /// </summary>
    internal static PetaBolaHasil SusunPeta(string ic, IEnumerable<PinBorneo> pins, bool terbacaSemua)
    {
        var bola = new Dictionary<string, BolaPeta>(StringComparer.OrdinalIgnoreCase);
        int barisMaks = -1, kolomMaks = 0;
        var tersisa = 0;
        foreach (var p in pins)
        {
            var m = KakiRx.Match((p.Footprint ?? "").Trim().ToUpperInvariant());
            var indeks = m.Success ? Array.IndexOf(HurufBaris, m.Groups[1].Value) : -1;
            var kolom = m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            if (indeks < 0 || kolom < 1 || kolom > KolomMaks)
            {
                tersisa++;
                continue;
            }
            var kaki = HurufBaris[indeks] + kolom.ToString(CultureInfo.InvariantCulture);
            var nilai = (p.Nilai ?? "").Trim();
            if (nilai.Equals("OL", StringComparison.OrdinalIgnoreCase)) nilai = "OL";
            bola[kaki] = new BolaPeta { Kaki = kaki, Pin = (p.Pin ?? "").Trim(), Net = (p.Net ?? "").Trim(), Nilai = nilai };
            barisMaks = Math.Max(barisMaks, indeks);
            kolomMaks = Math.Max(kolomMaks, kolom);
        }

        var baris = HurufBaris.Take(barisMaks + 1).ToArray();
        var sel = new Dictionary<string, BolaPeta>(StringComparer.OrdinalIgnoreCase);
        foreach (var huruf in baris)
        {
            for (var kolom = 1; kolom <= kolomMaks; kolom++)
            {
                var kaki = huruf + kolom.ToString(CultureInfo.InvariantCulture);
                sel[kaki] = bola.TryGetValue(kaki, out var b) ? b : new BolaPeta { Kaki = kaki, AdaBola = false };
            }
        }
        var ada = bola.Values.ToList();
        return new PetaBolaHasil
        {
            Ic = (ic ?? "").Trim().ToUpperInvariant(),
            Kolom = kolomMaks,
            Baris = baris,
            Sel = sel,
            JumlahBola = ada.Count,
            JumlahNilai = ada.Count(b => b.Nilai.Length > 0),
            JumlahOl = ada.Count(b => b.Nilai == "OL"),
            JumlahGnd = ada.Count(b => b.Jenis == "GND"),
            JumlahNc = ada.Count(b => b.Jenis == "NC"),
            JumlahNet = ada.Count(b => b.Jenis == "NET"),
            JumlahKosong = sel.Count - ada.Count,
            Lengkap = terbacaSemua && tersisa == 0 && ada.Count > 0 && ada.All(b => b.Nilai.Length > 0),
        };
    }

    #endregion

    #region Baca peta / tunjuk pin

    /// <summary>
    /// Baca peta bola <paramref name="ic"/> dari Borneo di latar: panel PCB Mapping dibuka, tabel PARTS disaring
    /// ke IC ini, kolom PIN/KAKI/NET dibaca (→ <paramref name="latticeAwal"/>), lalu kolom NILAI (→ <paramref name="selesai"/>).
    /// False hanya bila kode IC tidak valid.
    /// </summary>
    public static bool BacaPetaBola(string ic, Action<string> progres, Action<bool, PetaBolaHasil?> selesai,
        Action<PetaBolaHasil> latticeAwal)
    {
        var kode = (ic ?? "").Trim().ToUpperInvariant();
        if (!KodeIcRx.IsMatch(kode)) return false;
        Task.Run(() =>
        {
            try
            {
                progres("Mencari jendela " + JudulJendela + "…");
                var utama = JendelaUtama();
                if (utama == IntPtr.Zero)
                {
                    progres(JudulJendela + " tidak terbuka.");
                    selesai(false, null);
                    return;
                }
                progres("Membuka panel PCB Mapping…");
                var tabel = TabelParts(utama);
                if (tabel == IntPtr.Zero)
                {
                    progres("Tabel PARTS di panel PCB Mapping tidak ditemukan.");
                    selesai(false, null);
                    return;
                }
                progres("Menyaring tabel PARTS ke " + kode + "…");
                var saring = CariKontrol(utama, (h, kelas, _) => kelas.IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0
                    && IsWindowVisible(h) && DekatTeks(utama, h, "PARTS"));
                if (saring != IntPtr.Zero)
                {
                    SendMessageStr(saring, WmSetText, IntPtr.Zero, kode);
                    TekanEnter(saring);
                    Thread.Sleep(400);
                }

                var kolom = KolomTabel(tabel);
                int kPart = Kolom(kolom, "PART", "REFDES", "KOMPONEN"), kPin = Kolom(kolom, "PIN", "NUMBER", "NO"),
                    kKaki = Kolom(kolom, "NAME", "BALL", "KAKI", "FOOTPRINT", "PAD"), kNet = Kolom(kolom, "NET"),
                    kNilai = Kolom(kolom, "NILAI", "VALUE", "DIODE", "DIODA");
                if (kPin < 0 || kNet < 0)
                {
                    progres("Kolom PIN/NET tabel PARTS tidak dikenali.");
                    selesai(false, null);
                    return;
                }

                var pins = new List<PinBorneo>();
                var baris = new List<int>();
                var jumlah = SendMessagePtr(tabel, LvmGetItemCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
                BacaSel(tabel, (teks) =>
                {
                    for (var i = 0; i < jumlah; i++)
                    {
                        if (kPart >= 0 && !teks(i, kPart).Equals(kode, StringComparison.OrdinalIgnoreCase)) continue;
                        var pin = teks(i, kPin);
                        pins.Add(new PinBorneo { Pin = pin, Net = teks(i, kNet), Footprint = kKaki >= 0 ? teks(i, kKaki) : pin });
                        baris.Add(i);
                        if (i % 100 == 0) progres(kode + " · membaca baris " + i + "/" + jumlah + "…");
                    }
                    latticeAwal(SusunPeta(kode, pins, false));
                    for (var j = 0; kNilai >= 0 && j < pins.Count; j++)
                    {
                        pins[j].Nilai = teks(baris[j], kNilai);
                        if (j % 100 == 0) progres(kode + " · nilai dioda " + j + "/" + pins.Count + "…");
                    }
                });
                var hasil = SusunPeta(kode, pins, jumlah > 0 && kNilai >= 0);
                selesai(hasil.JumlahBola > 0, hasil);
            }
            catch (Exception ex)
            {
                progres("Otomasi " + JudulJendela + " gagal: " + ex.Message);
                selesai(false, null);
            }
        });
        return true;
    }

    /// <summary>Cari pin <paramref name="pin"/> milik <paramref name="ic"/> lewat kotak pencarian Borneo (Borneo memusatkan
    /// bantalannya), lalu baca NET dari keterangan pad yang tampil.</summary>
    public static void TunjukPin(string ic, string pin, Action<bool, PadInfoBorneo?> selesai)
    {
        Task.Run(() =>
        {
            try
            {
                var utama = JendelaUtama();
                if (utama == IntPtr.Zero)
                {
                    selesai(false, null);
                    return;
                }
                var cari = CariKontrol(utama, (h, kelas, _) => kelas.IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0
                    && IsWindowVisible(h) && !DekatTeks(utama, h, "PARTS"));
                if (cari == IntPtr.Zero)
                {
                    selesai(false, null);
                    return;
                }
                Depankan(utama);
                SendMessageStr(cari, WmSetText, IntPtr.Zero, ic + "." + pin);
                TekanEnter(cari);
                Thread.Sleep(600);

                string net = "";
                EnumChildWindows(utama, (h, _) =>
                {
                    var m = NetInfoRx.Match(TeksJendela(h));
                    if (!m.Success) return true;
                    net = m.Groups[1].Value;
                    return false;
                }, IntPtr.Zero);
                selesai(true, new PadInfoBorneo { Ic = ic, Pin = pin, Net = net });
            }
            catch
            {
                selesai(false, null);
            }
        });
    }

    #endregion

    #region Jendela Borneo

    /// <summary>Apakah jendela Borneo Schematics terbuka (false bila jendela tak bisa dicari, mis. di luar Windows).</summary>
    public static bool Terbuka()
    {
        try { return JendelaUtama() != IntPtr.Zero; }
        catch { return false; }
    }

    /// <summary>Jendela utama Borneo Schematics (judulnya memuat "Borneo Schematics"); Zero bila tidak ada.</summary>
    internal static IntPtr JendelaUtama()
    {
        var hasil = IntPtr.Zero;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || TeksJendela(h).IndexOf(JudulJendela, StringComparison.OrdinalIgnoreCase) < 0) return true;
            hasil = h;
            return false;
        }, IntPtr.Zero);
        return hasil;
    }

    /// <summary>Pulihkan dan bawa jendela ke depan.</summary>
    internal static void Depankan(IntPtr hwnd)
    {
        ShowWindow(hwnd, SwRestore);
        SetForegroundWindow(hwnd);
    }

    /// <summary>Klik kontrol (tombol/tab) bertuliskan <paramref name="teks"/> di jendela Borneo.</summary>
    internal static bool KlikTeks(IntPtr utama, string teks)
    {
        var h = CariKontrol(utama, (c, kelas, t) => IsWindowVisible(c) && t.Equals(teks, StringComparison.OrdinalIgnoreCase)
            && kelas.IndexOf("Static", StringComparison.OrdinalIgnoreCase) < 0);
        if (h == IntPtr.Zero) return false;
        SendMessagePtr(h, BmClick, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    /// <summary>Tabel PARTS (ListView) panel PCB Mapping; panel dibuka dulu bila tabelnya belum tampil.</summary>
    static IntPtr TabelParts(IntPtr utama)
    {
        IntPtr Cari() => CariKontrol(utama, (h, kelas, _) => kelas.IndexOf("ListView", StringComparison.OrdinalIgnoreCase) >= 0
            && IsWindowVisible(h) && DekatTeks(utama, h, "PARTS"));
        var tabel = Cari();
        if (tabel != IntPtr.Zero || !KlikTeks(utama, "PCB Mapping")) return tabel;
        for (var i = 0; i < 20 && tabel == IntPtr.Zero; i++)
        {
            Thread.Sleep(150);
            tabel = Cari();
        }
        return tabel;
    }

    static IntPtr CariKontrol(IntPtr utama, Func<IntPtr, string, string, bool> cocok)
    {
        var hasil = IntPtr.Zero;
        EnumChildWindows(utama, (h, _) =>
        {
            if (!cocok(h, NamaKelas(h), TeksJendela(h))) return true;
            hasil = h;
            return false;
        }, IntPtr.Zero);
        return hasil;
    }

    /// <summary>Kontrol <paramref name="h"/> berada di bawah induk yang juga memuat tulisan <paramref name="teks"/> (mis. grup "PARTS").</summary>
    static bool DekatTeks(IntPtr utama, IntPtr h, string teks)
    {
        var induk = GetParent(h);
        var ada = false;
        if (induk == IntPtr.Zero || induk == utama) return false;
        if (TeksJendela(induk).IndexOf(teks, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        EnumChildWindows(induk, (c, _) =>
        {
            ada = TeksJendela(c).Equals(teks, StringComparison.OrdinalIgnoreCase);
            return !ada;
        }, IntPtr.Zero);
        return ada;
    }

    static void TekanEnter(IntPtr h)
    {
        PostMessage(h, WmKeyDown, (IntPtr)VkReturn, IntPtr.Zero);
        PostMessage(h, WmKeyUp, (IntPtr)VkReturn, IntPtr.Zero);
    }

    static string NamaKelas(IntPtr h)
    {
        var sb = new StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    static string TeksJendela(IntPtr h)
    {
        var sb = new StringBuilder(512);
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString().Trim();
    }

    static int Kolom(List<string> kepala, params string[] nama)
    {
        foreach (var n in nama)
        {
            var i = kepala.FindIndex(k => k.Equals(n, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
        }
        return -1;
    }

    #endregion

    #region Baca ListView proses lain

    /// <summary>Judul kolom ListView (lewat kontrol header-nya).</summary>
    static List<string> KolomTabel(IntPtr tabel)
    {
        var kepala = new List<string>();
        var header = SendMessagePtr(tabel, LvmGetHeader, IntPtr.Zero, IntPtr.Zero);
        if (header == IntPtr.Zero) return kepala;
        var n = SendMessagePtr(header, HdmGetItemCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
        DenganMemoriProses(tabel, Marshal.SizeOf<HdItem>(), (proses, mem, teksMem) =>
        {
            for (var i = 0; i < n; i++)
            {
                var item = new HdItem { Mask = HdiText, Text = teksMem, TextMax = PanjangTeks };
                Tulis(proses, mem, item);
                SendMessagePtr(header, HdmGetItemW, (IntPtr)i, mem);
                kepala.Add(BacaTeks(proses, teksMem));
            }
        });
        return kepala;
    }

    /// <summary>Jalankan <paramref name="kerja"/> dengan pembaca sel (baris, kolom) → teks ListView.</summary>
    static void BacaSel(IntPtr tabel, Action<Func<int, int, string>> kerja)
    {
        DenganMemoriProses(tabel, Marshal.SizeOf<LvItem>(), (proses, mem, teksMem) =>
            kerja((baris, kolom) =>
            {
                var item = new LvItem { SubItem = kolom, Text = teksMem, TextMax = PanjangTeks };
                Tulis(proses, mem, item);
                SendMessagePtr(tabel, LvmGetItemTextW, (IntPtr)baris, mem);
                return BacaTeks(proses, teksMem);
            }));
    }

    /// <summary>Pesan ListView/Header antarproses butuh struktur di memori proses pemilik jendela.</summary>
    static void DenganMemoriProses(IntPtr jendela, int ukuranStruktur, Action<IntPtr, IntPtr, IntPtr> kerja)
    {
        GetWindowThreadProcessId(jendela, out var pid);
        var proses = OpenProcess(ProsesAkses, false, pid);
        if (proses == IntPtr.Zero) throw new InvalidOperationException("Proses Borneo tidak bisa dibuka.");
        var ukuran = (UIntPtr)(uint)(ukuranStruktur + PanjangTeks * 2);
        var mem = VirtualAllocEx(proses, IntPtr.Zero, ukuran, MemCommit | MemReserve, PageReadWrite);
        try
        {
            if (mem == IntPtr.Zero) throw new InvalidOperationException("Memori proses Borneo tidak bisa dipakai.");
            kerja(proses, mem, mem + ukuranStruktur);
        }
        finally
        {
            if (mem != IntPtr.Zero) VirtualFreeEx(proses, mem, UIntPtr.Zero, MemRelease);
            CloseHandle(proses);
        }
    }

    static void Tulis<T>(IntPtr proses, IntPtr alamat, T struktur) where T : struct
    {
        var ukuran = Marshal.SizeOf<T>();
        var buf = new byte[ukuran];
        var p = Marshal.AllocHGlobal(ukuran);
        try
        {
            Marshal.StructureToPtr(struktur, p, false);
            Marshal.Copy(p, buf, 0, ukuran);
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
        WriteProcessMemory(proses, alamat, buf, (UIntPtr)(uint)ukuran, out _);
    }

    static string BacaTeks(IntPtr proses, IntPtr alamat)
    {
        var buf = new byte[PanjangTeks * 2];
        ReadProcessMemory(proses, alamat, buf, (UIntPtr)(uint)buf.Length, out _);
        var teks = Encoding.Unicode.GetString(buf);
        var akhir = teks.IndexOf('\0');
        return (akhir >= 0 ? teks.Substring(0, akhir) : teks).Trim();
    }

    #endregion
}
