using MessagePack;

namespace ValvaRen.Core.Models;

/// <summary>
/// A machine the account owner has added to their own account (via a signed-in "Your devices"
/// link). The server merges these server-vetted ids into the account, so an authenticated
/// viewer can skip the approval prompt for any of their own machines.
/// </summary>
[MessagePackObject]
public class OwnDevice
{
    [Key(0)] public string PeerId { get; set; } = string.Empty;
    [Key(1)] public string DeviceName { get; set; } = string.Empty;
    /// <summary>Let the owner's other devices connect without the approval prompt.</summary>
    [Key(2)] public bool AutoAccept { get; set; }
    /// <summary>Currently in a session (shown as "busy" on the site).</summary>
    [Key(3)] public bool Busy { get; set; }
}
