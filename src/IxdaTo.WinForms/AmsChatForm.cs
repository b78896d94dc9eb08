/*
 * A team chat window for a store's technicians that talks to an HTTP chat API. The constructor
 * builds a message list, an input panel and a status line, then starts a 10-second timer and fires
 * one poll at once. SendAsync posts a JSON message with a bearer token and then polls right away.
 * PollAsync fetches only messages newer than _lastSeq, renders and appends them, and raises
 * _lastSeq. That counter is the state shared by timer polls and post-send polls. Closing the form
 * stops the timer and disposes the HTTP client.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Chat tim untuk teknisi; draft WA ke pelanggan dikirim ke admin.
/// </summary>
public sealed class AmsChatForm : Form
{
    /// <summary>
    /// Base of both endpoints: "/send" is appended for posting and "/messages" for polling.
    /// </summary>
    private const string ApiBase = "https://team-chat.example/api/internal-chat";
    private readonly string _store;
    private readonly HttpClient _http = new();
    private readonly ListBox _lst = new();
    private readonly TextBox _txt = new();
    private readonly ComboBox _cmbTo = new();
    private readonly CheckBox _chkWa = new();
    private readonly TextBox _txtCustPhone = new();
    private readonly Button _btnSend = new();
    private readonly Label _lblStatus = new();
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so the poll it starts can update controls
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 10_000 };
    /// <summary>
    /// Highest message sequence shown so far, sent as "after" so the server returns only newer
    /// messages; it starts at 0.
    /// </summary>
    private int _lastSeq;

    public AmsChatForm(string store)
    {
        _store = store;
        Text = "CHAT TIM — " + store;
        Size = new Size(720, 540);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);

        _lst.Dock = DockStyle.Fill;
        _lst.Font = new Font("Consolas", 9f);
        // Item pesan dua baris (Render): tinggi item mengikuti teks, kalau tidak baris pesan terpotong.
        _lst.DrawMode = DrawMode.OwnerDrawVariable;
        // Each item is measured from its full multi-line text plus 4 px, so two- and three-line
        // messages get matching heights.
        _lst.MeasureItem += (_, e) => e.ItemHeight = TextRenderer.MeasureText(_lst.Items[e.Index].ToString(), _lst.Font).Height + 4;
        _lst.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // Index can be -1 while the list is painting with no item, so text is drawn only for
            // real items.
            if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, _lst.Items[e.Index].ToString(), _lst.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left);
        };

        // Panel input di bawah.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 105, Padding = new Padding(8) };
        var row1 = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
        row1.Controls.Add(new Label { Text = "Kepada:", Width = 60, TextAlign = ContentAlignment.MiddleLeft });
        _cmbTo.Width = 170;
        _cmbTo.DropDownStyle = ComboBoxStyle.DropDownList;
        // These labels are mapped to "all", "admin" and "owner" by the switch in SendAsync, so
        // renaming one here also requires changing that switch; an unknown label falls back to
        // "all".
        _cmbTo.Items.AddRange(new object[] { "SEMUA TIM", "ADMIN", "OWNER" });
        _cmbTo.SelectedIndex = 0;
        row1.Controls.Add(_cmbTo);
        _chkWa.Text = "Draft WA ke pelanggan →";
        _chkWa.AutoSize = true;
        _chkWa.CheckedChanged += (_, _) => _txtCustPhone.Enabled = _chkWa.Checked;
        row1.Controls.Add(_chkWa);
        _txtCustPhone.Width = 150;
        _txtCustPhone.Enabled = false;
        _txtCustPhone.PlaceholderText = "no. HP pelanggan";
        row1.Controls.Add(_txtCustPhone);
        _btnSend.Text = "KIRIM";
        _btnSend.Width = 90;
        _btnSend.Click += async (_, _) => await SendAsync();
        row1.Controls.Add(_btnSend);
        _txt.Dock = DockStyle.Fill;
        _txt.Multiline = true;
        _txt.PlaceholderText = "Tulis pesan… (balas konsumen: centang Draft WA — admin meneruskan via nomor konter)";
        // Ctrl+Enter sends, and SuppressKeyPress keeps the newline out of the box; plain Enter
        // still inserts a line. The task is discarded because SendAsync catches its own errors.
        _txt.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; _ = SendAsync(); } };
        bottom.Controls.Add(_txt);
        bottom.Controls.Add(row1);

        _lblStatus.Dock = DockStyle.Bottom;
        _lblStatus.Height = 22;
        _lblStatus.Text = "teknisi • " + (AmsAccount.Email ?? "-");

        Controls.Add(_lst);
        Controls.Add(bottom);
        Controls.Add(_lblStatus);

        _poll.Tick += async (_, _) => await PollAsync();
        _poll.Start();
        // First poll runs immediately, so history shows without waiting for the first tick.
        _ = PollAsync();
    }

    /// <summary>
    /// Empty when no account email is known; used in both the payload and the poll query.
    /// </summary>
    private string Email => AmsAccount.Email ?? "";

    private async Task SendAsync()
    {
        var text = _txt.Text.Trim();
        // Whitespace-only input sends nothing and leaves the button as it is.
        if (text.Length == 0) return;
        // Disabled against double sends; the finally block re-enables it on every path, including
        // the HTTP-error return.
        _btnSend.Enabled = false;
        try
        {
            var toLabel = (string)_cmbTo.SelectedItem!;
            var to = toLabel switch { "SEMUA TIM" => "all", "ADMIN" => "admin", "OWNER" => "owner", _ => "all" };
            var waDraft = _chkWa.Checked;
            // The draft flag overrides the chosen recipient: with OWNER selected and the box
            // ticked, "to" becomes "admin" and toLabel becomes "DRAFT WA → ADMIN".
            if (waDraft) to = "admin"; // draft WA selalu masuk ke admin
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/send");
            // A null token becomes an empty bearer value, so the request is still sent.
            req.Headers.Authorization = new("Bearer", await AmsAccount.EnsureFreshTokenAsync() ?? "");
            req.Content = JsonContent.Create(new
            {
                store = _store,
                email = Email,
                name = Environment.UserName,
                role = "technician",
                to,
                toLabel = waDraft ? "DRAFT WA → ADMIN" : toLabel,
                text,
                waDraft,
                custPhone = waDraft ? _txtCustPhone.Text.Trim() : "",
            });
            using var res = await _http.SendAsync(req);
            // On failure, the text, checkbox and phone are kept so the user can retry.
            if (!res.IsSuccessStatusCode) { _lblStatus.Text = $"Kirim gagal: HTTP {(int)res.StatusCode}"; return; }
            _txt.Clear();
            _chkWa.Checked = false;
            _txtCustPhone.Clear();
            await PollAsync();
        }
        catch (Exception ex) { _lblStatus.Text = "Kirim gagal: " + ex.Message; }
        finally { _btnSend.Enabled = true; }
    }

    private async Task PollAsync()
    {
        try
        {
            // With _lastSeq 42 the query ends in after=42; store and email are URL-escaped.
            var url = $"{ApiBase}/messages?store={Uri.EscapeDataString(_store)}&email={Uri.EscapeDataString(Email)}&role=technician&after={_lastSeq}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new("Bearer", await AmsAccount.EnsureFreshTokenAsync() ?? "");
            using var res = await _http.SendAsync(req);
            // Failed polls are silent and the status line keeps its previous text.
            if (!res.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var arr = doc.RootElement.GetProperty("messages");
            var added = false;
            foreach (var item in arr.EnumerateArray())
            {
                var m = new ChatMsg
                {
                    Seq = item.GetProperty("seq").GetInt32(),
                    FromName = item.TryGetProperty("from_name", out var fn) ? fn.GetString() ?? "" : "",
                    FromRole = item.TryGetProperty("from_role", out var fr) ? fr.GetString() ?? "" : "",
                    To = item.TryGetProperty("to", out var to) ? to.GetString() ?? "" : "",
                    ToLabel = item.TryGetProperty("to_label", out var tl) ? tl.GetString() ?? "" : "",
                    Text = item.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "",
                    WaDraft = item.TryGetProperty("wa_draft", out var wd) && wd.GetBoolean(),
                    WaSent = item.TryGetProperty("wa_sent", out var ws) && ws.GetBoolean(),
                    WaSentBy = item.TryGetProperty("wa_sent_by", out var wb) ? wb.GetString() ?? "" : "",
                    Ts = item.TryGetProperty("ts", out var tsEl) && DateTime.TryParse(tsEl.GetString(), out var ts) ? ts.ToLocalTime() : DateTime.Now,
                };
                // Timer and send polls can overlap across awaits and receive the same items. If
                // both ask for after=42, the first appends 43 and raises _lastSeq, and the second
                // skips 43.
                if (m.Seq <= _lastSeq) continue; // poll lain (timer/kirim) sudah menambahkannya
                _lst.Items.Add(Render(m));
                if (m.Seq > _lastSeq) _lastSeq = m.Seq;
                added = true;
            }
            if (added)
            {
                // Scrolls to the newest item only when something was appended.
                _lst.TopIndex = _lst.Items.Count - 1;
            }
            _lblStatus.Text = $"teknisi • {Email} • {_lst.Items.Count} pesan";
        }
        catch { /* polling best-effort */ }
    }

    private static string Render(ChatMsg m)
    {
        // Only drafts get a tag: "[WA TERKIRIM]" once forwarded, otherwise "[DRAFT WA]".
        var wa = m.WaDraft ? (m.WaSent ? "[WA TERKIRIM]" : "[DRAFT WA]") : "";
        // Broadcasts show "SEMUA"; anything else shows the server's label upper-cased.
        var to = m.To == "all" ? "SEMUA" : m.ToLabel.ToUpperInvariant();
        // A third line is added only when a forwarded draft also names who forwarded it.
        var extra = m.WaSent && m.WaSentBy.Length > 0 ? "\n    ↳ diteruskan oleh " + m.WaSentBy : "";
        return $"[{m.Ts:dd/MM HH:mm}] {m.FromName} ({m.FromRole}) → {to} {wa}\n    {m.Text}{extra}";
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the timer before disposing the client so no new tick starts a poll on it.
        _poll.Stop();
        _http.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// One parsed message; string fields default to "" so Render never meets null.
    /// </summary>
    private sealed class ChatMsg
    {
        public int Seq;
        public string FromName = "";
        public string FromRole = "";
        public string To = "";
        public string ToLabel = "";
        public string Text = "";
        public bool WaDraft;
        public bool WaSent;
        public string WaSentBy = "";
        public DateTime Ts;
    }
}
