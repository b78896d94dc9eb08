/*
 * Provides one shared session whose user has a fixed default name and username and an empty Uid.
 * The id token starts null and holds only what a caller sets.
 */
namespace ZENTATIA_MANAGEMENT;

/// <summary>
/// Stub terisolasi: identitas teknisi.
/// </summary>
public sealed class SessionManager
{
    public static SessionManager Current { get; } = new();

    public CurrentUserInfo CurrentUser { get; } = new();

    public string? FirebaseIdToken { get; set; }

    public sealed class CurrentUserInfo
    {
        public string DisplayName { get; set; } = "ATLAS TEKNISI";
        public string Uid { get; set; } = "";
        public string Username { get; set; } = "atlas-teknisi";
    }
}
