using MessagePack;

namespace ValvaRen.Core.Models;

/// <summary>Outcome of the embedded email sign-in (via Emailbox).</summary>
[MessagePackObject]
public class EmailLoginResult
{
    [Key(0)] public bool Ok { get; set; }
    [Key(1)] public string? Error { get; set; }
    [Key(2)] public string? Token { get; set; }
    /// <summary>The signed-in account's email.</summary>
    [Key(3)] public string Email { get; set; } = string.Empty;
    /// <summary>Optional display name for the signed-in account.</summary>
    [Key(4)] public string Name { get; set; } = string.Empty;
}
