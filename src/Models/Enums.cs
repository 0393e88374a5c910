namespace ValvaRen.Core.Models;

// Wire enums for the ValvaRen protocol.
// These numeric values are stable and must not change.
// Adding new values is safe; removing/changing values breaks compatibility.

public enum MouseEventType : byte
{
    Move = 0,
    Down = 1,
    Up = 2,
    Wheel = 3
}

public enum MouseButtonCode : byte
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3,
    X1 = 4,
    X2 = 5
}

public enum ControlMode : byte
{
    ViewOnly = 0,
    Control = 1
}

public enum AudioSource : byte
{
    System = 0,     // What the peer is playing (loopback)
    Microphone = 1  // Peer's microphone
}

public enum AudioCodec : byte
{
    /// <summary>16-bit little-endian PCM.</summary>
    Pcm = 0,
    /// <summary>Opus.</summary>
    Opus = 1,
    /// <summary>µ-law PCM.</summary>
    Ulaw = 2
}

/// <summary>
/// Wire values for <see cref="ScreenFrame.Codec"/>. 0 = JPEG.
/// </summary>
public enum VideoCodec : byte
{
    Jpeg = 0,
    H264 = 1,
    H265 = 2,
    VP9 = 3,
    /// <summary>Hardware H.264 encode.</summary>
    H264Gpu = 4,
    AV1 = 5,
}

public enum TransferDirection : byte
{
    PasteCtrlV = 0,
    SaveOnly = 1,
    /// <summary>A file copied down to the controlling peer.</summary>
    DownloadFile = 2,
    /// <summary>A file-clipboard copy the receiver feeds into its own file clipboard.</summary>
    ClipboardFile = 3,
}
