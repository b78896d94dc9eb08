using System.Text.Json;

namespace ZENTATIA_MANAGEMENT.Forms;

/// <summary>Tujuan LIVE RTMP (FB/YT/server sendiri): URL server + stream key, di <c>data/ZENTATIA/video_live_rtmp.json</c>.</summary>
internal sealed class VideoLiveRtmpSettings
{
    public string Url { get; set; } = "";
    public string Key { get; set; } = "";

    public bool Lengkap => Url.Trim().StartsWith("rtmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>URL lengkap untuk ffmpeg: server/key (key kosong → URL apa adanya).</summary>
    public string FullUrl => Key.Trim().Length == 0 ? Url.Trim() : Url.Trim().TrimEnd('/') + "/" + Key.Trim();

    private static string SettingsPath => Path.Combine(AppDataPaths.Root, "ZENTATIA", "video_live_rtmp.json");

    public static VideoLiveRtmpSettings Load()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<VideoLiveRtmpSettings>(File.ReadAllText(SettingsPath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>Editor "RTMP / KEY".</summary>
internal sealed class VideoLiveRtmpSetupForm : Form
{
    private readonly TextBox _txtUrl = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtKey = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

    public VideoLiveRtmpSettings Result { get; private set; }

    public VideoLiveRtmpSetupForm(VideoLiveRtmpSettings awal)
    {
        Result = awal;
        Text = "LIVE RTMP / KEY";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 128);
        Font = new Font("Segoe UI", 9f);
        _txtUrl.Text = awal.Url;
        _txtKey.Text = awal.Key;
        var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(8) };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tbl.Controls.Add(new Label { Text = "SERVER RTMP:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        tbl.Controls.Add(_txtUrl, 1, 0);
        tbl.Controls.Add(new Label { Text = "STREAM KEY:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        tbl.Controls.Add(_txtKey, 1, 1);
        var ok = new Button { Text = "SIMPAN", Width = 90 };
        var batal = new Button { Text = "Batal", Width = 90, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            var s = new VideoLiveRtmpSettings { Url = _txtUrl.Text.Trim(), Key = _txtKey.Text.Trim() };
            if (!s.Lengkap)
            {
                AmsNotify.Show(this, "Server harus berawalan rtmp:// atau rtmps://", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            s.Save();
            Result = s;
            DialogResult = DialogResult.OK;
        };
        var tombol = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        tombol.Controls.Add(batal);
        tombol.Controls.Add(ok);
        tbl.Controls.Add(tombol, 0, 2);
        tbl.SetColumnSpan(tombol, 2);
        Controls.Add(tbl);
        AcceptButton = ok;
        CancelButton = batal;
    }
}
