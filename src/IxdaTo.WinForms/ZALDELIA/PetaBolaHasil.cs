/*
 * Holds one IC's finished ball map as init-only data: row labels, the ball in each cell, and the
 * tallies, with nothing computed here.
 */
namespace ZALDELIA;

/// <summary>Hasil penyusunan peta bola sebuah IC beserta hitungannya.</summary>
internal sealed class PetaBolaHasil
{
    public int Kolom { get; init; }
    public int JumlahBola { get; init; }
    public int JumlahGnd { get; init; }
    public int JumlahNc { get; init; }
    public int JumlahNet { get; init; }
    public int JumlahNilai { get; init; }
    public int JumlahOl { get; init; }
    public int JumlahKosong { get; init; }
    public bool Lengkap { get; init; }
    public string Ic { get; init; } = "";
    public string[] Baris { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Lookups ignore letter case, so keys that differ only in case reach the same ball.
    /// </summary>
    public Dictionary<string, BolaPeta> Sel { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
