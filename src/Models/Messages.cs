using MessagePack;
using System.Collections.Generic;

namespace ValvaRen.Core.Models;

// ============================================================================
// Wire records
// All records use MessagePack [Key(n)] integer keys for forward/backward
// schema evolution — new fields may be added, removed fields must remain
// reserved. Adding a new field at the end with a higher key number is safe
// and will not break older peers that predate the field.
// ============================================================================

/// <summary>
/// Account balance/enforcement status, sent once right after authentication.
/// </summary>
[MessagePackObject]
public class AvaBucksStatus
{
    [Key(0)] public bool Active { get; set; }
    [Key(1)] public bool Enforce { get; set; }
    [Key(2)] public bool SignedIn { get; set; }
    [Key(3)] public bool Authorized { get; set; }
    [Key(4)] public int Balance { get; set; }
    [Key(5)] public bool Unlimited { get; set; }
    [Key(6)] public int ConnectionCost { get; set; }
    [Key(7)] public int BlockCost { get; set; }
    [Key(8)] public int BlockMinutes { get; set; }
}

/// <summary>
/// Server → peer announcement.
/// </summary>
[MessagePackObject]
public class ServerNotice
{
    public const string LowCredits = "AVR_LOW_CREDITS";
    public const string NoCredits = "AVR_NO_CREDITS";

    [Key(0)] public string Code { get; set; } = string.Empty;
    [Key(1)] public string Text { get; set; } = string.Empty;
    [Key(2)] public int Balance { get; set; }
    [Key(3)] public int SecondsLeft { get; set; }
}

/// <summary>
/// Chat has two modes. Active-session chat uses ChatMessage and is broadcast to
/// session participants only. Direct chat uses DirectChatMessage and is delivered
/// only to the explicitly selected device.
/// </summary>
[MessagePackObject]
public class ChatMessage
{
    [Key(0)] public string MessageId { get; set; } = System.Guid.NewGuid().ToString("N");
    [Key(1)] public string FromPeerId { get; set; } = string.Empty;
    [Key(2)] public string FromName { get; set; } = string.Empty;
    [Key(3)] public string Text { get; set; } = string.Empty;
    [Key(4)] public System.DateTime SentAt { get; set; } = System.DateTime.UtcNow;
}

/// <summary>Active-session "is typing" notification (no persistence).</summary>
[MessagePackObject]
public class ChatTyping
{
    [Key(0)] public string PeerId { get; set; } = string.Empty;
    [Key(1)] public bool IsTyping { get; set; }
}

/// <summary>Explicit target-device chat envelope.</summary>
[MessagePackObject]
public class DirectChatMessage
{
    [Key(0)] public string MessageId { get; set; } = System.Guid.NewGuid().ToString("N");
    [Key(1)] public string FromPeerId { get; set; } = string.Empty;
    [Key(2)] public string TargetPeerId { get; set; } = string.Empty;
    [Key(3)] public string FromName { get; set; } = string.Empty;
    [Key(4)] public string Text { get; set; } = string.Empty;
    [Key(5)] public System.DateTime SentAt { get; set; } = System.DateTime.UtcNow;
    // Sender identity state.
    [Key(6)] public bool VerifiedId { get; set; }
    [Key(7)] public byte[]? DeviceKey { get; set; }
    [Key(8)] public byte[]? DeviceProof { get; set; }
    [Key(9)] public long ProofTime { get; set; }
}

/// <summary>Delivery/read notice for a direct chat.</summary>
[MessagePackObject]
public class DirectChatAck
{
    [Key(0)] public string MessageId { get; set; } = string.Empty;
    [Key(1)] public string FromPeerId { get; set; } = string.Empty;
    [Key(2)] public int Status { get; set; }
}

/// <summary>Viewer request to enable a capability mid-session.</summary>
[MessagePackObject]
public class PermissionRequest
{
    [Key(0)] public string Capability { get; set; } = string.Empty; // "mouse", "keyboard", "files", "audio", "microphone", "webcam"
}

/// <summary>Host response to a viewer's permission request.</summary>
[MessagePackObject]
public class PermissionResponse
{
    [Key(0)] public string Capability { get; set; } = string.Empty;
    [Key(1)] public bool Granted { get; set; }
}

/// <summary>Request to start a remote-control session with a target peer.</summary>
[MessagePackObject]
public class SessionRequest
{
    [Key(0)] public string TargetPeerId { get; set; } = string.Empty;
    [Key(1)] public string FromName { get; set; } = string.Empty;
    [Key(2)] public string? Password { get; set; }
    /// <summary>Viewer chose to appear anonymously to the host.</summary>
    [Key(3)] public bool Anonymous { get; set; }
    /// <summary>Viewer signed in with its own Emailbox account.</summary>
    [Key(4)] public bool OwnAccount { get; set; }
    [Key(5)] public string? AccountEmail { get; set; }
    /// <summary>Server-issued account proof.</summary>
    [Key(6)] public string? AccountProof { get; set; }
    /// <summary>SessionKinds value — what kind of session to start.</summary>
    [Key(7)] public byte Kind { get; set; } = SessionKinds.Assistance;
    /// <summary>Whether the session's identity claim was verified.</summary>
    [Key(8)] public bool VerifiedId { get; set; }
    /// <summary>Sender's persistent device identity public key and its proof.</summary>
    [Key(9)] public byte[]? DeviceKey { get; set; }
    [Key(10)] public byte[]? DeviceProof { get; set; }
    [Key(11)] public long ProofTime { get; set; }
}

/// <summary>
/// What a session is for.
/// </summary>
public static class SessionKinds
{
    public const byte Assistance = 0;
    public const byte Voice = 1;
    public const byte Video = 2;
    public static bool IsCall(byte kind) => kind is Voice or Video;
}

/// <summary>
/// First message of the encrypted channel: the public key of a fresh session keypair.
/// </summary>
[MessagePackObject]
public class E2eHello
{
    [Key(0)] public int Version { get; set; } = 1;
    [Key(1)] public byte Step { get; set; }
    /// <summary>The sender's ephemeral public key.</summary>
    [Key(2)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
    /// <summary>Sender's persistent device identity public key.</summary>
    [Key(3)] public byte[]? DeviceKey { get; set; }
    /// <summary>The device key's signature over this handshake.</summary>
    [Key(4)] public byte[]? DeviceProof { get; set; }
}

/// <summary>Host response to a session request.</summary>
[MessagePackObject]
public class SessionResponse
{
    [Key(0)] public string SessionId { get; set; } = string.Empty;
    [Key(1)] public bool Accepted { get; set; }
    [Key(2)] public string? Reason { get; set; }
}

/// <summary>Generic server error.</summary>
[MessagePackObject]
public class ErrorMessage
{
    [Key(0)] public int Code { get; set; }
    [Key(1)] public string Message { get; set; } = string.Empty;
}

// ============================================================================
// File browsing
// ============================================================================

[MessagePackObject]
public class FileEntry
{
    [Key(0)] public string Name { get; set; } = string.Empty;
    [Key(1)] public string FullPath { get; set; } = string.Empty;
    [Key(2)] public long Size { get; set; }
    [Key(3)] public bool IsDirectory { get; set; }
    [Key(4)] public System.DateTime LastModified { get; set; }
}

[MessagePackObject]
public class FileListRequest
{
    [Key(0)] public string Path { get; set; } = string.Empty;
}

[MessagePackObject]
public class FileListResponse
{
    [Key(0)] public string Path { get; set; } = string.Empty;
    [Key(1)] public List<FileEntry> Entries { get; set; } = new();
    [Key(2)] public string? Error { get; set; }
}

[MessagePackObject]
public class FileDownloadRequest
{
    [Key(0)] public string Path { get; set; } = string.Empty;
}

[MessagePackObject]
public class FileTransferStart
{
    [Key(0)] public string TransferId { get; set; } = string.Empty;
    [Key(1)] public string FileName { get; set; } = string.Empty;
    [Key(2)] public long TotalSize { get; set; }
    /// <summary>Target save path of the transfer.</summary>
    [Key(3)] public string TargetPath { get; set; } = string.Empty;
    /// <summary>What kind of copy this is.</summary>
    [Key(4)] public TransferDirection Direction { get; set; }
}

[MessagePackObject]
public class FileChunk
{
    [Key(0)] public string TransferId { get; set; } = string.Empty;
    [Key(1)] public long Offset { get; set; }
    [Key(2)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
    [Key(3)] public bool IsLast { get; set; }
}

[MessagePackObject]
public class FileTransferEnd
{
    [Key(0)] public string TransferId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string? Error { get; set; }
}

// ============================================================================
// Printing
// ============================================================================

[MessagePackObject]
public class PrinterEntry
{
    [Key(0)] public string Name { get; set; } = string.Empty;
    [Key(1)] public bool IsDefault { get; set; }
}

[MessagePackObject]
public class PrinterList
{
    [Key(0)] public List<PrinterEntry> Printers { get; set; } = new();
}

[MessagePackObject]
public class PrintJob
{
    [Key(0)] public string PrinterName { get; set; } = string.Empty;
    [Key(1)] public string FileName { get; set; } = string.Empty;
    [Key(2)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
    [Key(3)] public string MimeType { get; set; } = "application/pdf";
}

// ============================================================================
// Host status — what the controlled side can actually do right now
// ============================================================================

/// <summary>
/// Host state relevant to the viewer: secure desktop, blocked admin windows and elevation.
/// </summary>
[MessagePackObject]
public class HostStatusInfo
{
    /// <summary>On the Windows lock/secure desktop.</summary>
    [Key(0)] public bool SecureDesktop { get; set; }
    /// <summary>An elevated window is up that the host cannot control.</summary>
    [Key(1)] public bool AdminWindowBlocked { get; set; }
    [Key(2)] public bool HostElevated { get; set; }
    /// <summary>An elevated copy is starting; the host is being relaunched.</summary>
    [Key(3)] public bool RestartingElevated { get; set; }
    /// <summary>Session to reconnect to after RestartingElevated.</summary>
    [Key(4)] public string? ReconnectId { get; set; }

    public bool SameAs(HostStatusInfo? o) => o != null
        && o.SecureDesktop == SecureDesktop
        && o.AdminWindowBlocked == AdminWindowBlocked
        && o.HostElevated == HostElevated
        && o.RestartingElevated == RestartingElevated;
}

// ============================================================================
// Mouse & Keyboard Input
// ============================================================================

[MessagePackObject]
public class MouseMoveEvent
{
    [Key(0)] public int ScreenIndex { get; set; }
    [Key(1)] public float NormalizedX { get; set; }
    [Key(2)] public float NormalizedY { get; set; }
}

[MessagePackObject]
public class MouseButtonEvent
{
    [Key(0)] public int ScreenIndex { get; set; }
    [Key(1)] public float NormalizedX { get; set; }
    [Key(2)] public float NormalizedY { get; set; }
    [Key(3)] public MouseButtonCode Button { get; set; }
    [Key(4)] public bool IsDown { get; set; }
}

[MessagePackObject]
public class MouseWheelEvent
{
    [Key(0)] public int ScreenIndex { get; set; }
    [Key(1)] public float NormalizedX { get; set; }
    [Key(2)] public float NormalizedY { get; set; }
    [Key(3)] public int Delta { get; set; } // Positive = up, negative = down
    [Key(4)] public bool IsHorizontal { get; set; }
}

[MessagePackObject]
public class KeyboardEvent
{
    /// <summary>Windows virtual key code.</summary>
    [Key(0)] public int VirtualKey { get; set; }
    /// <summary>Hardware scan code (layout-independent).</summary>
    [Key(1)] public int ScanCode { get; set; }
    [Key(2)] public bool IsDown { get; set; }
    [Key(3)] public bool IsExtended { get; set; } // Extended key flags (numpad, arrows, etc.)
    /// <summary>UTF-16 code unit for unicode text input (0 = not unicode).</summary>
    [Key(4)] public int UnicodeChar { get; set; }
}

// ============================================================================
// Clipboard Sync
// ============================================================================

[MessagePackObject]
public class ClipboardData
{
    [Key(0)] public ClipboardKind Kind { get; set; } = ClipboardKind.Text;
    [Key(1)] public string? Text { get; set; }
    [Key(2)] public byte[]? Bytes { get; set; }
    [Key(3)] public string? MimeType { get; set; } // e.g. "image/png", "text/html", "application/octet-stream"
    /// <summary>Shared temp-file batch a ClipboardKind.Files ref belongs to, so the receiver
    /// can delete the batch when the next copy replaces it.</summary>
    [Key(4)] public string? BatchId { get; set; }
    /// <summary>Display names of copied files, in order (no paths — informational).</summary>
    [Key(5)] public List<string>? FileNames { get; set; }
    /// <summary>Total bytes of the copy — for a progress/size display when pasting.</summary>
    [Key(6)] public long TotalSize { get; set; }
    /// <summary>Top-level item names of a ClipboardKind.Files copy (directories included).</summary>
    [Key(7)] public List<string>? TopLevel { get; set; }
    /// <summary>Relative paths of empty directories in the tree — a directory no file lands
    /// in can't be rebuilt by the file transfer, so it's its own metadata.</summary>
    [Key(8)] public List<string>? EmptyDirs { get; set; }
}

// ============================================================================
// Audio & Webcam
// ============================================================================

[MessagePackObject]
public class AudioFrame
{
    [Key(0)] public int SampleRate { get; set; }
    [Key(1)] public int Channels { get; set; }
    [Key(2)] public int BitsPerSample { get; set; }
    [Key(3)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
    [Key(4)] public AudioSource Source { get; set; } = AudioSource.System;
    /// <summary>Capture timestamp (UTC ticks, sender clock) — lets the receiver schedule
    /// playback and drop stale audio instead of letting latency grow. 0 = untimed.</summary>
    [Key(5)] public long Timestamp { get; set; }
    /// <summary>Codec of Data.</summary>
    [Key(6)] public AudioCodec Codec { get; set; } = AudioCodec.Pcm;
    /// <summary>Frame length in samples per channel. 0 = PCM stream (play immediately).</summary>
    [Key(7)] public int FrameSamples { get; set; }
}

[MessagePackObject]
public class WebcamFrame
{
    [Key(0)] public int Width { get; set; }
    [Key(1)] public int Height { get; set; }
    [Key(2)] public byte[] JpegData { get; set; } = System.Array.Empty<byte>();
    /// <summary>Capture timestamp (UTC ticks, sender clock) for the viewer's latency gauge
    /// and freeze detection. 0 = untimed.</summary>
    [Key(3)] public long Timestamp { get; set; }
    /// <summary>Codec of JpegData (see <see cref="VideoCodec"/>).</summary>
    [Key(4)] public VideoCodec Codec { get; set; } = VideoCodec.Jpeg;
    /// <summary>Keyframe = independently decodable (IDR for H.264); the frame stream starts
    /// at one and recovers at the next.</summary>
    [Key(5)] public bool IsKeyFrame { get; set; }
}

// ============================================================================
// Toggle messages
// ============================================================================

[MessagePackObject]
public class ToggleMessage
{
    [Key(0)] public bool Enabled { get; set; }
}

/// <summary>
/// Media acknowledgement. Tells the sender what the receiver has actually processed.
/// </summary>
[MessagePackObject]
public class MediaAck
{
    public const byte Screen = 0;
    public const byte Webcam = 1;
    public const byte File = 2;

    [Key(0)] public byte Kind { get; set; }
    /// <summary>Screen frame id, or timestamp ticks of the last received webcam frame.</summary>
    [Key(1)] public long Id { get; set; }
    /// <summary>File transfer id or print-job id (Kind == File).</summary>
    [Key(2)] public string? Ref { get; set; }
}

// ============================================================================
// Peer Discovery & Registration
// ============================================================================

[MessagePackObject]
public class PeerInfo
{
    [Key(0)] public string PeerId { get; set; } = string.Empty;
    [Key(1)] public string DisplayName { get; set; } = string.Empty;
    [Key(2)] public string MachineName { get; set; } = string.Empty;
    [Key(3)] public string OperatingSystem { get; set; } = string.Empty;
    [Key(4)] public string Version { get; set; } = "1.0.0";
    [Key(5)] public bool IsOnline { get; set; }
    [Key(6)] public System.DateTime LastSeen { get; set; }
}

// ============================================================================
// Screen / Display selection
// ============================================================================

[MessagePackObject]
public class ScreenInfo
{
    [Key(0)] public int Index { get; set; }
    [Key(6)] public string DeviceName { get; set; } = string.Empty;
    [Key(1)] public int Width { get; set; }
    [Key(2)] public int Height { get; set; }
    /// <summary>Left edge in desktop coordinates — the actual layout position.</summary>
    [Key(3)] public int OffsetX { get; set; }
    [Key(4)] public int OffsetY { get; set; }
    [Key(5)] public bool IsPrimary { get; set; }
    [Key(7)] public int Dpi { get; set; } = 96;
}

[MessagePackObject]
public class ScreenInfoList
{
    [Key(0)] public List<ScreenInfo> Screens { get; set; } = new();
}

[MessagePackObject]
public class ScreenSelect
{
    [Key(0)] public int Index { get; set; }
}

// ============================================================================
// Screen capture frame
// ============================================================================

[MessagePackObject]
public class ScreenFrame
{
    [Key(0)] public int ScreenIndex { get; set; }
    [Key(1)] public int Width { get; set; }
    [Key(2)] public int Height { get; set; }
    /// <summary>Encoded frame: image bytes, or a video bitstream when
    /// <see cref="Codec"/> is a video codec.</summary>
    [Key(6)] public byte[] Data { get; set; } = System.Array.Empty<byte>();
    /// <summary>JPEG quality hint 0-100 used for this frame.</summary>
    [Key(8)] public byte Quality { get; set; } = 75;
    [Key(9)] public CursorState? Cursor { get; set; }
    /// <summary>Keyframe = fully self-contained: a joining viewer needs nothing earlier.</summary>
    [Key(5)] public bool IsKeyFrame { get; set; }
    /// <summary>Physical X offset of this monitor within the virtual desktop (for multi-screen).</summary>
    [Key(3)] public int X { get; set; }
    /// <summary>Physical Y offset of this monitor within the virtual desktop.</summary>
    [Key(4)] public int Y { get; set; }
    /// <summary>Monotonic capture id — lets receivers drop frames that arrive out of order.</summary>
    [Key(7)] public long FrameId { get; set; }
    /// <summary>Sender backlog level in force when this frame was captured.</summary>
    [Key(10)] public byte AdaptiveLevel { get; set; }
    /// <summary>Sender-side average of frame send+write time in ms. 0 = unknown.</summary>
    [Key(11)] public int EmaSendMs { get; set; }

    /// <summary>Wire value of <see cref="VideoCodec"/>.</summary>
    [Key(12)] public byte Codec { get; set; } = 0;

    [Key(13)] public int SourceWidth { get; set; }
    /// <summary>See <see cref="SourceWidth"/>.</summary>
    [Key(14)] public int SourceHeight { get; set; }

    [Key(15)] public bool IsRefinement { get; set; }

    [Key(16)] public string? EncoderName { get; set; }
}

public static class VideoCodecExtensions
{
    public static bool IsVideoStream(this VideoCodec c) => c != VideoCodec.Jpeg;

    /// <summary>The software bitstream a hardware encoder and its software twin share.</summary>
    public static VideoCodec Bitstream(this VideoCodec c) => c == VideoCodec.H264Gpu ? VideoCodec.H264 : c;

    /// <summary>Parse a codec id (env knob, picker value) — case-insensitive.</summary>
    public static VideoCodec Parse(string? id) => id?.Trim().ToLowerInvariant() switch
    {
        "h264" => VideoCodec.H264,
        "h264gpu" or "gpu" => VideoCodec.H264Gpu, // env knob / picker value
        "h265" or "hevc" => VideoCodec.H265,
        "vp9" => VideoCodec.VP9,
        "av1" => VideoCodec.AV1,
        "jpeg" => VideoCodec.Jpeg,
        _ => VideoCodec.H264, // best overall; hosts fall back if unavailable
    };

    public static string DisplayName(this VideoCodec c) => c switch
    {
        VideoCodec.H264 => "H.264",
        VideoCodec.H264Gpu => "H.264 GPU",
        VideoCodec.H265 => "H.265",
        VideoCodec.VP9 => "VP9",
        VideoCodec.AV1 => "AV1",
        _ => "JPEG",
    };
}

[MessagePackObject]
public class CursorState
{
    [Key(0)] public int X { get; set; }
    [Key(1)] public int Y { get; set; }
    [Key(2)] public bool Visible { get; set; }
    /// <summary>BGRA pixel data of the cursor image.</summary>
    [Key(3)] public byte[]? Bitmap { get; set; }
    [Key(4)] public int BitmapWidth { get; set; }
    [Key(5)] public int BitmapHeight { get; set; }
}

// ============================================================================
// Quality & Bandwidth
// ============================================================================

[MessagePackObject]
public class QualitySettings
{
    [Key(0)] public byte Quality { get; set; } = 75;
    [Key(1)] public int MaxFps { get; set; } = 30;
    /// <summary>Viewer opt-in colour reduction.</summary>
    [Key(2)] public bool ColorReduction { get; set; } = false;
    [Key(3)] public bool ShowCursor { get; set; } = true;
}

// ============================================================================
// Stream performance mode
// ============================================================================

/// <summary>Viewer → host: switch normal / low-latency / low-bandwidth.</summary>
[MessagePackObject]
public class StreamModeRequest
{
    [Key(0)] public byte Mode { get; set; }
}

// ============================================================================
// Adaptive viewer display resolution
// ============================================================================

[MessagePackObject]
public class ViewerSizeRequest
{
    /// <summary>Pixel budget the host should cap capture resolution to.</summary>
    [Key(0)] public int Width { get; set; }
    [Key(1)] public int Height { get; set; }
}

// ============================================================================
// Session Lifecycle
// ============================================================================

[MessagePackObject]
public class SessionInfo
{
    [Key(0)] public string SessionId { get; set; } = string.Empty;
    [Key(1)] public string HostPeerId { get; set; } = string.Empty;
    [Key(2)] public List<string> ViewerPeerIds { get; set; } = new();
    [Key(3)] public System.DateTime StartedAt { get; set; }
    [Key(4)] public SessionPermissions Permissions { get; set; } = new();
    /// <summary>The viewer that currently holds mouse/keyboard.
    /// Empty = the host holds input.</summary>
    [Key(5)] public string ControllerPeerId { get; set; } = string.Empty;
}

[MessagePackObject]
public class SessionPermissions
{
    /// <summary>Viewer may see the screen.</summary>
    [Key(0)] public bool ViewScreen { get; set; } = true;
    [Key(1)] public bool ControlMouse { get; set; }
    [Key(2)] public bool ControlKeyboard { get; set; }
    /// <summary>File manager: browse the host's files and move files both ways.</summary>
    [Key(3)] public bool TransferFiles { get; set; }
    [Key(4)] public bool UseAudio { get; set; }
    [Key(5)] public bool UseMicrophone { get; set; }
    [Key(6)] public bool UseWebcam { get; set; }
    [Key(7)] public bool UseClipboard { get; set; }
    /// <summary>Remote printing.</summary>
    [Key(8)] public bool UsePrinters { get; set; }
    /// <summary>Session chat between host and viewer(s).</summary>
    [Key(9)] public bool UseChat { get; set; } = true;
}

// ============================================================================
// Remote File Clipboard
// ============================================================================

public enum ClipboardKind : byte
{
    Text = 0,
    Image = 1,
    FileList = 2,
    /// <summary>Native file clipboard copy.</summary>
    Files = 3,
}
