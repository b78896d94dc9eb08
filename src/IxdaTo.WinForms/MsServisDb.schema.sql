-- Skema tabel yang dibaca MsServisDb dari program-servis-local.db (ditulis program MANAJEMEN SERVIS).
-- Buat DB kosong:  sqlite3 "<folder>/ZentaTia/MANAJEMEN SERVIS/program-servis-local.db" < MsServisDb.schema.sql
-- payload_json: objek JSON berisi string (estimasiPengerjaan, estimasiAlasan, analisaItems, ...).
CREATE TABLE IF NOT EXISTS servis_lokal(
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  cloud_doc_id TEXT, nomer_kasus TEXT, no_nota TEXT,
  jenis TEXT, merk TEXT, type TEXT, kerusakan TEXT, status TEXT,
  nama_pemilik TEXT, store_name TEXT, tanggal_masuk TEXT,
  soc_type TEXT, storage_type TEXT, storage_bga TEXT, usb_type TEXT,
  display_panel TEXT, display_shape TEXT, ramrom TEXT, ram TEXT, rom TEXT,
  kelengkapan TEXT, kondisi TEXT, kondisi_device TEXT, payload_json TEXT
);
