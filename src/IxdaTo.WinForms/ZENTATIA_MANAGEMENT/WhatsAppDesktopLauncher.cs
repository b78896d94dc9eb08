/*
 * Builds a wa.me chat link from the number and optional message and opens it through the shell,
 * reporting success as a bool.
 */
using System.Diagnostics;

namespace ZENTATIA_MANAGEMENT;

/// <summary>Launches WhatsApp chat via wa.me in default browser.</summary>
public static class WhatsAppDesktopLauncher
{
    public static bool TryChooseAndOpenChat(IWin32Window owner, string number, string body, bool forcePrompt = false)
    {
        // owner and forcePrompt are discarded.
        _ = owner;
        _ = forcePrompt;
        try
        {
            // Only the body is percent-encoded; the number is appended exactly as given.
            var chatUrl = "https://wa.me/" + number;
            if (!string.IsNullOrWhiteSpace(body))
            {
                chatUrl += "?text=" + Uri.EscapeDataString(body);
            }
            Process.Start(new ProcessStartInfo(chatUrl) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
