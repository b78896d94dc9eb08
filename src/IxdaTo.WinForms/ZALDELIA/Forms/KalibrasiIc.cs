/*
 * IcPapan derives a centre point from its Box, and PindaiIc gathers a list of them with an origin
 * point and integer counts.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZALDELIA.Forms;

internal sealed class IcPapan
{
    public Rectangle Box { get; set; }
    /// <summary>
    /// Integer division rounds down, so X 10 with width 5 gives Cx 12.
    /// </summary>
    public int Cx => Box.X + Box.Width / 2;
    public int Cy => Box.Y + Box.Height / 2;
    public string Nama { get; set; } = "";
}

internal sealed class PindaiIc
{
    public List<IcPapan> Daftar { get; } = new();
    public Point Asal;
    public string Info = "";
    public int Terbaca;
    public int JumlahKecil;
    public int Lebar;
}
