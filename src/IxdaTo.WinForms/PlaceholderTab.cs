/*
 * Fills its parent with a dark panel showing a large title line above a smaller subtitle that
 * takes the remaining space.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

public sealed class PlaceholderTab : UserControl
{
    public PlaceholderTab(string title, string subtitle)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(18, 24, 38);
        ForeColor = Color.White;

        // The title has a fixed 60 px height with a 20 px left indent.
        var lblTitle = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 20, FontStyle.Bold),
            ForeColor = Color.FromArgb(200, 220, 255),
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 60,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(20, 0, 0, 0)
        };
        var lblSub = new Label
        {
            Text = subtitle,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(140, 150, 170),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(20, 10, 20, 20)
        };
        // The subtitle is added before the title, so the top-docked title is laid out first and
        // the fill-docked subtitle takes the space below it.
        Controls.Add(lblSub);
        Controls.Add(lblTitle);
    }
}
