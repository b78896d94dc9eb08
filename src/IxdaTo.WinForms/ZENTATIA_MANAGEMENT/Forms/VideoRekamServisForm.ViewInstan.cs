namespace ZENTATIA_MANAGEMENT.Forms
{
    /// <summary>Bumbung view instan: pasang 1/2 view tanpa kamera fisik.</summary>
    public sealed partial class VideoRekamServisForm
    {
        /// <summary>Hitung tinggi pita supaya kolom-kolom view terisi penuh
        /// selebar grid, dibatasi tinggi grid.</summary>
        private static int TinggiPita(TableLayoutPanel grid, int n)
        {
            int wAvail = grid.ClientSize.Width - grid.Padding.Horizontal;
            int hAvail = grid.ClientSize.Height - grid.Padding.Vertical;
            if (wAvail < 80 || hAvail < 80) return 120;
            const int capW = 8, hdrH = 28;
            int perCol = (int)Math.Round((wAvail / n - capW) * CamH / 640d) + hdrH;
            return Math.Max(90, Math.Min(perCol + 8, hAvail));
        }

        /// <summary>Pilih sumber di tab SEL yang Screen atau Index-nya sama
        /// dengan sentinel. Sumber yang tidak terdaftar → false.</summary>
        private bool PilihSumberSel(int slot, int sentinel)
        {
            if (slot < 0 || slot >= 4 || _recording) return false;
            NyalakanSelTanpaKamera(slot);
            foreach (var it in _cmbCam[slot].Items)
                if (it is CamItem ci && (ci.Screen == sentinel || ci.Index == sentinel))
                { _cmbCam[slot].SelectedItem = ci; return true; }
            return false;
        }

        /// <summary>Nyalakan sel yang masih non-aktif (tombol ON, pilihan sumber
        /// aktif) supaya sumbernya bisa dipilih.</summary>
        private void NyalakanSelTanpaKamera(int slot)
        {
            if (slot < 0 || slot >= 4 || _camEnabled[slot]) return;
            _camEnabled[slot] = true;
            if (_btnToggle[slot] is { } bt)
            {
                bt.Text = "ON"; bt.ForeColor = Color.DarkGreen; bt.BackColor = Color.FromArgb(220, 255, 220);
            }
            _cmbCam[slot].Enabled = true;
        }

        /// <summary>Bumbung LAPOR KERJA: 1 view = KAMERA THERMAL mengisi layar.
        /// Menunggu daftar sumber siap (maks. 20 detik), kalau belum siap
        /// deteksi ulang.</summary>
        public async Task PasangThermal1View()
        {
            if (_recording) { _lblStatus.Text = "Sumber tidak bisa diganti saat merekam — STOP & SIMPAN dahulu."; return; }
            _tanpaKameraFisik = true;
            for (int t = 0; t < 200 && !_daftarSumberSiap && !IsDisposed; t++) await Task.Delay(100);
            if (!_daftarSumberSiap) await DetectCamerasAsync();
            PilihSel(0);
            bool ok = PilihSumberSel(0, ScreenThermalPane);
            _lblStatus.Text = ok
                ? "1 view terpasang: KAMERA THERMAL mengisi penuh layar rekam."
                : "Tidak bisa dipasang: sumber KAMERA THERMAL (panel AMS) belum ada di daftar — tekan REFRESH lalu ulangi.";
        }

        /// <summary>Bumbung LAPOR KERJA: 2 view = THERMAL (kiri) + INJEKSI
        /// TEGANGAN (kanan) membagi layar.</summary>
        public async Task PasangThermalInjeksi2View()
        {
            if (_recording) { _lblStatus.Text = "Sumber tidak bisa diganti saat merekam — STOP & SIMPAN dahulu."; return; }
            _tanpaKameraFisik = true;
            for (int t = 0; t < 200 && !_daftarSumberSiap && !IsDisposed; t++) await Task.Delay(100);
            if (!_daftarSumberSiap) await DetectCamerasAsync();
            PilihSel(0, 1);
            bool ok0 = PilihSumberSel(0, ScreenThermalPane);
            bool ok1 = PilihSumberSel(1, ScreenInjeksi);
            _lblStatus.Text = ok0 && ok1
                ? "2 view terpasang: KAMERA THERMAL (kiri) + INJEKSI TEGANGAN (kanan)."
                : "Belum lengkap: sumber "
                  + (ok0 ? "" : "KAMERA THERMAL ") + (ok1 ? "" : "INJEKSI TEGANGAN ")
                  + "tidak ada di daftar — tekan REFRESH lalu ulangi.";
        }

        /// <summary>Bumbung SERVICE SCHEMATIC: 2 view = HASIL UKUR (kiri) +
        /// jendela BORNEO SCHEMATICS (kanan). Kisi 2 kolom diatur langsung
        /// setelah PilihSel.</summary>
        public async Task<bool> PasangHasilUkurBorneo2View()
        {
            if (_recording) { _lblStatus.Text = "Sumber tidak bisa diganti saat merekam — STOP & SIMPAN dahulu."; return false; }
            _tanpaKameraFisik = true;
            for (int t = 0; t < 200 && !_daftarSumberSiap && !IsDisposed; t++) await Task.Delay(100);
            if (!_daftarSumberSiap) await DetectCamerasAsync();
            PilihSel(0, 1);
            // Kisi 2 kolom berdampingan, sel 3 & 4 tidak dipakai.
            _quadCols = 2; _quadCellW = CamW; _quadCellH = CamH; _quadW = 1280; _quadH = CamH;
            for (int ci = 0; ci < 4; ci++) { _quadCellCol[ci] = ci < 2 ? ci : -1; _quadCellRow[ci] = ci < 2 ? 0 : -1; }
            bool okHasil = PilihSumberSel(0, ScreenHasilUkur);
            bool okSchematic = PilihJendelaSel(1, "Borneo Schematics");
            var missSch = new System.Collections.Generic.List<string>();
            if (!okHasil) missSch.Add("HASIL UKUR");
            if (!okSchematic) missSch.Add("BORNEO SCHEMATIC");
            _lblStatus.Text = missSch.Count == 0
                ? "2 view terpasang: HASIL UKUR (kiri) + BORNEO SCHEMATIC (kanan)."
                : "Belum lengkap — " + string.Join(", ", missSch) + " tidak tersedia. Buka BORNEO lalu ulangi.";
            return missSch.Count == 0;
        }

        /// <summary>Pilih jendela (dicari lewat judulnya) sebagai sumber sel;
        /// ditambahkan ke daftar sumber kalau belum ada.</summary>
        private bool PilihJendelaSel(int slot, string judulCari)
        {
            if (slot < 0 || slot >= 4 || _recording) return false;
            IntPtr h = FindWindowByTitle(judulCari);
            if (h == IntPtr.Zero) return false;
            var sb = new System.Text.StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            string judul = sb.ToString().Trim();
            if (judul.Length == 0) return false;
            NyalakanSelTanpaKamera(slot);
            CamItem? dapat = null;
            foreach (var it in _cmbCam[slot].Items)
                if (it is CamItem ci && ci.Screen == ScreenWindow && ci.Hwnd == h) { dapat = ci; break; }
            if (dapat == null)
            {
                dapat = new CamItem(ScreenWindow, $"JENDELA: {(judul.Length > 60 ? judul[..57] + "..." : judul)}", ScreenWindow, h, null);
                _cmbCam[slot].Items.Add(dapat);
            }
            _cmbCam[slot].SelectedItem = dapat;
            return true;
        }
    }
}
