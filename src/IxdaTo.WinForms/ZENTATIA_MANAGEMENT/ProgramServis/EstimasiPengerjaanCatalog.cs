namespace ZENTATIA_MANAGEMENT.ProgramServis
{
    /// <summary>
    /// Katalog estimasi pengerjaan servis.
    /// </summary>
    public static class EstimasiPengerjaanCatalog
    {
        /// <summary>Nama field opsional untuk alasan estimasi.</summary>
        public const string AlasanField = "estimasiAlasan";
    }
}
