/*
 * Sends models through Envelope and MessagePack bytes and checks the header fields, the timestamp
 * and the payload after the trip. Sent and received records are compared by their System.Text.Json
 * output, so any field that MessagePack drops or alters shows up as a JSON difference without
 * equality code for each type.
 */
using System.Text.Json;
using MessagePack;
using ValvaRen.Core.Models;
using ValvaRen.Core.Protocol;

namespace ValvaRen.Core.Tests;

public class ProtocolTests
{
    /// <summary>Wraps the record as a sender does, sends the envelope's bytes and reads both back.</summary>
    private static T Travel<T>(MessageType type, T record)
    {
        // Taking the time before Create lets the assert require the Unix-millisecond Timestamp to
        // lie between then and after deserialization, which proves Create stamps the current time.
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var bytes = MessagePackSerializer.Serialize(Envelope.Create(type, "111222333", "444555666", "session-1", record));
        var envelope = MessagePackSerializer.Deserialize<Envelope>(bytes);

        Assert.Equal(type, envelope.Type);
        Assert.Equal(("111222333", "444555666", "session-1"), (envelope.FromPeerId, envelope.ToPeerId, envelope.SessionId));
        Assert.InRange(envelope.Timestamp, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var back = envelope.DeserializePayload<T>();
        // Comparing JSON text checks every public field, nested lists and records included.
        Assert.Equal(JsonSerializer.Serialize(record), JsonSerializer.Serialize(back));
        return back;
    }

    [Fact]
    public void Chat_message_travels_in_an_envelope_with_all_its_fields()
    {
        var chat = new ChatMessage { FromPeerId = "111222333", FromName = "Anna", Text = "ciao" };
        Assert.Equal("ciao", Travel(MessageType.ChatMessage, chat).Text);
    }

    [Fact]
    public void Records_keep_lists_nested_records_enums_dates_nulls_and_out_of_order_keys()
    {
        // The extra 1234 ticks make the JSON comparison fail if the date loses sub-millisecond
        // precision or its UTC kind in transit.
        var when = new DateTime(2026, 12, 18, 10, 30, 15, DateTimeKind.Utc).AddTicks(1234);
        Travel(MessageType.ScreenInfoList, new ScreenInfoList
        {
            Screens = { new ScreenInfo { Index = 1, DeviceName = @"\\.\DISPLAY2", Width = 2560, Height = 1440, OffsetX = -2560, OffsetY = 12, IsPrimary = true, Dpi = 144 } },
        });
        Travel(MessageType.ScreenFrame, new ScreenFrame
        {
            ScreenIndex = 1, Width = 1920, Height = 1080, X = 3, Y = 4, IsKeyFrame = true, Data = new byte[] { 1, 2, 3 },
            FrameId = 42, Quality = 60, AdaptiveLevel = 2, EmaSendMs = 17, Codec = (byte)VideoCodec.H265, SourceWidth = 3840,
            SourceHeight = 2160, IsRefinement = true, EncoderName = "enc",
            Cursor = new CursorState { X = 5, Y = 6, Visible = true, Bitmap = new byte[] { 9 }, BitmapWidth = 1, BitmapHeight = 1 },
        });
        Travel(MessageType.SessionInfo, new SessionInfo
        {
            SessionId = "s", HostPeerId = "h", ViewerPeerIds = { "v1", "v2" }, StartedAt = when, ControllerPeerId = "v2",
            Permissions = new SessionPermissions { ControlMouse = true, UseChat = false, UsePrinters = true },
        });
        Travel(MessageType.ClipboardData, new ClipboardData
        {
            Kind = ClipboardKind.Files, BatchId = "b", FileNames = new() { "a.txt" }, TotalSize = 10, EmptyDirs = new() { "x/y" },
        });
        Travel(MessageType.OwnDevice, new OwnDevice { PeerId = "p", DeviceName = "d", AutoAccept = true, Busy = true });
        Travel(MessageType.EmailLoginResult, new EmailLoginResult { Ok = false, Error = "denied", Email = "e@x", Name = "n" });
    }
}
