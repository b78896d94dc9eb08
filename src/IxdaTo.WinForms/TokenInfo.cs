namespace IxdaTo.WinForms;

/// <summary>
/// Informasi satu token.
/// </summary>
/// <param name="Token">Nilai token.</param>
/// <param name="Pasti">Jika true, arti token sudah pasti.</param>
/// <param name="Arti">Penjelasan singkat token.</param>
/// <param name="Fungsi">Penjelasan fungsi token.</param>
public sealed record TokenInfo(string Token, bool Pasti, string Arti, string Fungsi);
