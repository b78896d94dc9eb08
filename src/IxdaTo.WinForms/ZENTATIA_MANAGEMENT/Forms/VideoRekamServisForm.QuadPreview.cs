using System.Drawing.Imaging;
using Microsoft.Win32;

namespace ZENTATIA_MANAGEMENT.Forms
{
    /// <summary>Kontrol rekam dari luar form (Mulai/Stop) dan preview kolase
    /// view yang sedang direkam, diperkecil untuk pemantauan.</summary>
    public sealed partial class VideoRekamServisForm
    {
        public void SetQuadPreview(bool aktif)
        {
            _quadPrevWanted = aktif;
            // Turning preview off also drops the stored frame, so the snapshot returns null.
            if (!aktif) HapusQuadPrev();
        }

        public bool SedangMerekam => _recording;

        public void MulaiRekam()
        {
            if (!_recording && !IsDisposed) StartRecord();
        }

        public void HentikanRekam()
        {
            if (_recording && !IsDisposed) StopRecord();
        }

        /// <summary>Salinan preview kolase terkini — null kalau belum ada.</summary>
        public System.Drawing.Bitmap? SnapshotQuadPreview()
        {
            try { return _quadPrevBmp == null ? null : new System.Drawing.Bitmap(_quadPrevBmp); }
            catch { return null; }
        }

        /// <summary>Penanda kemunculan frame preview baru berikutnya — pemirsa
        /// cukup cek kenaikan nilai, tanpa membandingkan gambar.</summary>
        public long StampQuadPreview() => _quadPrevStamp;

        private void HapusQuadPrev()
        {
            // The field is cleared before disposing, so it never points at a disposed bitmap.
            var lama = _quadPrevBmp;
            _quadPrevBmp = null;
            try { lama?.Dispose(); } catch { }
        }

        private void IngatQuadPreview(OpenCvSharp.Mat quad)
        {
            if (!_quadPrevWanted || quad.Empty()) return;
            long now = Environment.TickCount64;
            if (now - _lastQuadPrevMs < 200) return; // 5 fps cukup untuk pemantauan
            _lastQuadPrevMs = now;
            try
            {
                // Preview diperkecil sampai lebar maksimal 640.
                double shrink = Math.Min(1d, 640d / quad.Width);
                // Example: 1920x1080 gives shrink 1/3 and a 640x360 preview. Widths of 640 or less
                // are cloned unchanged. Each side is kept at least 2 px.
                using var scaled = shrink < 1d
                    ? quad.Resize(new OpenCvSharp.Size(Math.Max(2, (int)Math.Round(quad.Width * shrink)),
                        Math.Max(2, (int)Math.Round(quad.Height * shrink))), 0, 0,
                        OpenCvSharp.InterpolationFlags.Linear)
                    : quad.Clone();
                var bmp = MatToBitmap(scaled);
                // The new bitmap is built before the old one is released, so a failed conversion
                // leaves the previous preview in place.
                HapusQuadPrev();
                _quadPrevBmp = bmp;
                // The stamp rises only after a successful replace.
                _quadPrevStamp++;
            }
            catch { }
        }
    }
}
