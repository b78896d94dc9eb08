/*
 * Returns settings with every flag false and an empty sender, and answers every send with a
 * failure and a fixed message without any network call; no argument is read.
 */
namespace ZENTATIA_MANAGEMENT.ProgramServis;

public static class WaConfirmGatewayClient
{
    public sealed class GatewaySettings
    {
        public bool Ok => false;
        public bool Enabled => false;
        public bool HasToken => false;
        public string SenderWa => "";
    }

    public static Task<GatewaySettings> GetSettingsAsync(string idToken) =>
        Task.FromResult(new GatewaySettings());

    public static Task<(bool ok, string detail)> SendViaGatewayAsync(
        string idToken, string noWa, string body, string? nomerKasus = null) =>
        Task.FromResult((false, "Gateway WA tidak tersedia di AMS."));
}
