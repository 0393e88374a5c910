namespace ValvaRen.Core.Models;

/// <summary>
/// Emailbox identity config (SignIn:* in appsettings.json) — may differ per build channel.
/// The app fetches its validation rules from the server after sign-in, so it always matches
/// the service; this local copy is used before that / during offline sign-in.
/// </summary>
public class AuthConfig
{
    public bool Enabled { get; set; }
    public string WebClientId { get; set; } = string.Empty;
    public string DesktopClientId { get; set; } = string.Empty;
    public string DesktopClientSecret { get; set; } = string.Empty;

    /// <summary>Web + desktop both belong to Emailbox, so both are accepted.</summary>
    public IReadOnlyCollection<string> Audiences =>
        new[] { WebClientId, DesktopClientId }
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .ToArray();
}
