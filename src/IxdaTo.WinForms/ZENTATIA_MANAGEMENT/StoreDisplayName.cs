namespace ZENTATIA_MANAGEMENT
{
    /// <summary>
    /// Helper no-op: kembalikan nama apa adanya.
    /// </summary>
    public static class StoreDisplayName
    {
        /// <summary>
        /// Returns the input unchanged, even null.
        /// </summary>
        public static string WithStore(string baseName) => baseName;
    }
}
