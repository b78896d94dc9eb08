/*
 * Answers every WhatsApp confirmation request with a notice that sending belongs to service
 * management, and always returns false; the record, analysis, estimate and video flag are not
 * read.
 */
namespace ZENTATIA_MANAGEMENT.ProgramServis;

/// <summary>AMS: WhatsApp konfirmasi = fitur Manajemen Servis, bukan pengukuran.</summary>
public static class ProgramServisWhatsApp
{
    public static bool OpenAnalisaFromRecord(
        IWin32Window owner,
        LocalServisRecord rec,
        string analisa,
        string? estimasi = null,
        bool announceVideo = false)
    {
        AmsNotify.Show(owner,
            "Kirim konfirmasi via WhatsApp adalah fitur MANAJEMEN SERVIS.\n" +
            "AMS fokus ke pengukuran + dokumentasi teknis.",
            "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }
}
