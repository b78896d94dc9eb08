/*
 * Builds a chat panel with a role picker, a read-only transcript and a question box, and sends
 * each question through one AiAssistantService that the control owns. SendQuestionAsync trims the
 * input, echoes it, shows a processing line and adds the current nota and device as context. It
 * then appends whatever string the service returns. Three Append methods colour the text and add
 * it to the end of the transcript, and the service is disposed with the control.
 */
namespace IxdaTo.WinForms;
public sealed class AiAssistantTab : UserControl
{
    private AiAssistantService? _aiService;
    private readonly RichTextBox _rtbChat = new();
    private readonly TextBox _txtQuestion = new();
    private readonly Button _btnSend = new();
    private readonly Button _btnClear = new();
    private readonly Label _lblStatus = new();
    private readonly ComboBox _cmbRole = new();
    /// <summary>
    /// Starts as the first combo item and follows the combo selection; it is sent as the role with
    /// each question.
    /// </summary>
    private string _userRole = "technician";

    public AiAssistantTab()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(16, 20, 28);

        // ── Header ────────────────────────────────────
        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8), BackColor = Color.FromArgb(24, 28, 38) };
        _cmbRole.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbRole.Width = 150;
        _cmbRole.Items.AddRange(["technician", "admin", "owner"]);
        _cmbRole.SelectedIndex = 0;
        // The cast holds because only strings are added and DropDownList blocks free typing.
        _cmbRole.SelectedIndexChanged += (_, _) => _userRole = (string)_cmbRole.SelectedItem;
        var lblRole = new Label { Text = "Role:", ForeColor = Color.Gainsboro, Width = 40, TextAlign = ContentAlignment.MiddleLeft };

        _btnClear.Text = "Hapus Chat";
        _btnClear.Width = 100;
        // Clears only the visible transcript; the service's data cache is untouched.
        _btnClear.Click += (_, _) =>
        {
            _rtbChat.Clear();
            AppendSystem("Chat dihapus.");
        };

        _lblStatus.ForeColor = Color.Gainsboro;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblStatus.Text = "Siap";

        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        flow.Controls.Add(lblRole);
        flow.Controls.Add(_cmbRole);
        flow.Controls.Add(_btnClear);
        flow.Controls.Add(_lblStatus);
        pnlHeader.Controls.Add(flow);
        Controls.Add(pnlHeader);

        // ── Chat Area ──────────────────────────────────
        _rtbChat.Dock = DockStyle.Fill;
        _rtbChat.BackColor = Color.Black;
        _rtbChat.ForeColor = Color.Gainsboro;
        _rtbChat.Font = new Font("Segoe UI", 10);
        _rtbChat.ReadOnly = true;
        _rtbChat.BackColor = Color.FromArgb(12, 16, 24);
        Controls.Add(_rtbChat);
        _rtbChat.BringToFront(); // Fill didock terakhir: di bawah header, tidak tertutup

        // ── Input Area ────────────────────────────────
        var pnlInput = new Panel { Dock = DockStyle.Bottom, Height = 80, Padding = new Padding(8), BackColor = Color.FromArgb(24, 28, 38) };
        _txtQuestion.Dock = DockStyle.Fill;
        _txtQuestion.Multiline = true;
        _txtQuestion.PlaceholderText = "Tulis pertanyaan Anda di sini...";
        _txtQuestion.BackColor = Color.FromArgb(32, 36, 46);
        _txtQuestion.ForeColor = Color.Gainsboro;
        _txtQuestion.Font = new Font("Segoe UI", 10);
        _txtQuestion.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Control)
            {
                // Suppressing the key press stops the multiline box from inserting a newline for
                // Ctrl+Enter.
                e.SuppressKeyPress = true;
                // The task is discarded; SendQuestionAsync catches its own errors and re-enables
                // the button itself.
                _ = SendQuestionAsync();
            }
        };

        _btnSend.Text = "Kirim (Ctrl+Enter)";
        _btnSend.Width = 140;
        _btnSend.Dock = DockStyle.Right;
        _btnSend.Click += async (_, _) => await SendQuestionAsync();

        // The text box is added before the button, so it sits in front in z-order, docks last and
        // fills the width left by the right-docked button.
        pnlInput.Controls.Add(_txtQuestion);
        pnlInput.Controls.Add(_btnSend);
        // Added after the chat box was brought to the front, so the chat box still docks last and
        // fills the space between header and input panel.
        Controls.Add(pnlInput);

        // Initialize AI service
        _aiService = new AiAssistantService();

        // Welcome message
        AppendSystem("AI Assistant siap. Role: " + _userRole);
        // The new service has not loaded its cache yet, so at this point the summary is the
        // no-data sentence.
        AppendSystem("Data tersedia: " + _aiService!.GetDataSummary());
    }

    private async Task SendQuestionAsync()
    {
        var question = _txtQuestion.Text.Trim();
        // Blank or whitespace-only input sends nothing and leaves the box unchanged.
        if (question.Length == 0) return;

        // The button stays disabled until the finally block, so a second click cannot start
        // another request while this one runs.
        _btnSend.Enabled = false;
        _txtQuestion.Clear();

        // Add user message to chat
        AppendUser(question);

        // Show typing indicator
        AppendSystem("Memproses...", true);

        try
        {
            // Gives the server the nota number, or "tanpa nota" when there is no current record,
            // plus the device brand and type, e.g. "Saat ini: tanpa nota, Device: <merk> <type>".
            var userContext = $"Saat ini: {ZENTATIA_MANAGEMENT.AmsNota.CurrentRecord?.NoNota ?? "tanpa nota"}, " +
                             $"Device: {ZENTATIA_MANAGEMENT.AmsNota.EffectiveDevice().Merk} {ZENTATIA_MANAGEMENT.AmsNota.EffectiveDevice().Type}";

            // AskAsync already returns its errors as text; the catch here covers exceptions thrown
            // outside it, such as while building the context string.
            var response = await _aiService!.AskAsync(question, _userRole, userContext);
            AppendAi(response);
        }
        catch (Exception ex)
        {
            AppendSystem("Error: " + ex.Message);
        }
        finally
        {
            _btnSend.Enabled = true;
        }
    }

    private void AppendUser(string text)
    {
        // Moving the caret to the end first makes SelectionColor apply to the appended text, and
        // ScrollToCaret keeps the newest message visible.
        _rtbChat.SelectionStart = _rtbChat.TextLength;
        _rtbChat.SelectionColor = Color.FromArgb(100, 200, 255);
        _rtbChat.AppendText("[Anda] " + text + "\n\n");
        _rtbChat.ScrollToCaret();
    }

    private void AppendAi(string text)
    {
        _rtbChat.SelectionStart = _rtbChat.TextLength;
        _rtbChat.SelectionColor = Color.FromArgb(100, 255, 150);
        _rtbChat.AppendText("[AI] " + text + "\n\n");
        _rtbChat.ScrollToCaret();
    }

    private void AppendSystem(string text, bool replaceLast = false)
    {
        // Every earlier append ends in "\n\n", so the last '\n' is the final character and the
        // selection is empty; the text is then inserted at the end without the "[Sistem]" prefix.
        if (replaceLast && _rtbChat.TextLength > 0)
        {
            // Replace last line
            var lastNewLine = _rtbChat.Text.LastIndexOf('\n');
            if (lastNewLine >= 0)
            {
                // Replace from after the line break
                _rtbChat.Select(lastNewLine + 1, _rtbChat.TextLength - lastNewLine - 1);
                _rtbChat.SelectedText = text + "\n";
                return;
            }
        }

        // Ordinary system lines use grey and the same blank-line spacing as user and AI messages.
        _rtbChat.SelectionStart = _rtbChat.TextLength;
        _rtbChat.SelectionColor = Color.FromArgb(200, 200, 200);
        _rtbChat.AppendText("[Sistem] " + text + "\n\n");
        _rtbChat.ScrollToCaret();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the service also disposes its HttpClient.
        if (disposing) _aiService?.Dispose();
        base.Dispose(disposing);
    }
}
