namespace ZALDELIA.ProgramServis;

/// <summary>⚙ Setting AI USB Analyzer: API key + model GLM dan Gemini (data/config/usb_ai_settings.json).</summary>
public sealed class UsbAiSettingsForm : Form
{
    readonly TextBox _txtGlmKey = new(), _txtGlmModel = new(), _txtGeminiKey = new(), _txtGeminiModel = new();

    public UsbAiSettingsForm()
    {
        Text = "Setting AI — USB Analyzer";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = Color.FromArgb(24, 30, 42);
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(520, 300);

        var s = UsbAiAnalyzer.Settings.Load();
        int y = 14;
        void Baris(string label, TextBox box, string isi, bool rahasia)
        {
            Controls.Add(new Label { Text = label, Location = new Point(14, y + 3), Size = new Size(150, 20), ForeColor = Color.FromArgb(180, 190, 210) });
            box.Location = new Point(170, y); box.Size = new Size(334, 24); box.Text = isi;
            box.BackColor = Color.FromArgb(40, 48, 64); box.ForeColor = Color.White; box.BorderStyle = BorderStyle.FixedSingle;
            box.UseSystemPasswordChar = rahasia;
            Controls.Add(box);
            y += 34;
        }
        Baris("API key GLM:", _txtGlmKey, s.GlmApiKey, true);
        Baris("Model GLM:", _txtGlmModel, s.GlmModel, false);
        Baris("API key Gemini:", _txtGeminiKey, s.GeminiApiKey, true);
        Baris("Model Gemini:", _txtGeminiModel, s.GeminiModel, false);

        var chkLihat = new CheckBox { Text = "Tampilkan key", Location = new Point(170, y), AutoSize = true, ForeColor = Color.White };
        chkLihat.CheckedChanged += (_, _) =>
        {
            _txtGlmKey.UseSystemPasswordChar = !chkLihat.Checked;
            _txtGeminiKey.UseSystemPasswordChar = !chkLihat.Checked;
        };
        Controls.Add(chkLihat);
        Controls.Add(new Label
        {
            Text = "Gratis: GLM di open.bigmodel.cn · Gemini di ai.google.dev. GLM dipakai dulu, Gemini cadangan.",
            Location = new Point(14, y + 30), Size = new Size(490, 36), ForeColor = Color.FromArgb(140, 150, 170)
        });

        var btnSimpan = new Button { Text = "SIMPAN", Location = new Point(320, 252), Size = new Size(90, 32), BackColor = Color.FromArgb(30, 120, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var btnBatal = new Button { Text = "BATAL", Location = new Point(414, 252), Size = new Size(90, 32), BackColor = Color.FromArgb(60, 60, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        btnSimpan.Click += (_, _) =>
        {
            s.GlmApiKey = _txtGlmKey.Text.Trim();
            s.GeminiApiKey = _txtGeminiKey.Text.Trim();
            if (_txtGlmModel.Text.Trim().Length > 0) s.GlmModel = _txtGlmModel.Text.Trim();
            if (_txtGeminiModel.Text.Trim().Length > 0) s.GeminiModel = _txtGeminiModel.Text.Trim();
            s.Save();
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(btnSimpan);
        Controls.Add(btnBatal);
        AcceptButton = btnSimpan;
        CancelButton = btnBatal;
    }
}

/// <summary>Tampilan besar (baca saja) untuk hasil analisa AI.</summary>
public sealed class UsbAiResultViewForm : Form
{
    UsbAiResultViewForm(string title, string text)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 640);
        MinimumSize = new Size(480, 360);
        BackColor = Color.FromArgb(24, 30, 42);
        ShowInTaskbar = false;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        var txt = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            BackColor = Color.FromArgb(30, 38, 54), ForeColor = Color.White, BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 11f),
            Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
        };
        var bawah = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(24, 30, 42) };
        var btnTutup = new Button { Text = "TUTUP", Size = new Size(90, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(60, 60, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        btnTutup.Location = new Point(bawah.Width - 100, 7);
        bawah.Controls.Add(btnTutup);
        Controls.Add(txt);
        Controls.Add(bawah);
        CancelButton = btnTutup;
    }

    public static void ShowResult(IWin32Window owner, string title, string text)
    {
        using var dlg = new UsbAiResultViewForm(title, text);
        dlg.ShowDialog(owner);
    }
}
