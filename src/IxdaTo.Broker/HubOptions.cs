using System.Security.Cryptography;
using System.Text;

namespace IxdaTo.Broker;

/// <summary>
/// Configuration options for measurement hub.
/// </summary>
public sealed class HubOptions
{
    public string HubId { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string DisplayName { get; set; } = Environment.MachineName;
    public int Port { get; set; } = 9180;
    public string? StoreToken { get; set; }
    public string InstallId { get; set; } = "";
    public int MaxSnapshotsPerDevice { get; set; } = 500;
}

public static class HubSecurity
{
    /// <summary>
    /// Computes SHA-256 hash of the store token (first 16 hex characters).
    /// </summary>
    public static string ComputeTokenHash(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return "";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim()))).Substring(0, 16);
    }
}
