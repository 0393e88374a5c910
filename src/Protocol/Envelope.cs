/*
 * Wraps every exchanged message in a MessagePack record with type, sender and recipient codes,
 * session, send time and an inner payload serialized separately. Create stamps the current UTC
 * time in milliseconds, and DeserializePayload reads the payload back as whatever type the caller
 * names.
 */
using MessagePack;

namespace ValvaRen.Core.Protocol;

/// <summary>
/// Busta principale che incapsula qualunque messaggio scambiato
/// tra PC host, visualizzatore e server relay.
/// </summary>
[MessagePackObject]
public class Envelope
{
    /// <summary>
    /// The Key indexes fix each field's position in the encoded form, so renumbering one breaks
    /// exchange with peers that use the current layout.
    /// </summary>
    [Key(0)]
    public MessageType Type { get; set; }

    [Key(1)]
    public string FromPeerId { get; set; } = string.Empty;

    [Key(2)]
    public string ToPeerId { get; set; } = string.Empty;

    [Key(3)]
    public string SessionId { get; set; } = string.Empty;

    [Key(4)]
    public long Timestamp { get; set; }

    [Key(5)]
    public byte[] Payload { get; set; } = Array.Empty<byte>();

    public static Envelope Create<T>(MessageType type, string from, string to,
                                     string session, T payload)
    {
        return new Envelope
        {
            Type = type,
            FromPeerId = from,
            ToPeerId = to,
            SessionId = session,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Payload = MessagePackSerializer.Serialize(payload)
        };
    }

    public T DeserializePayload<T>() => MessagePackSerializer.Deserialize<T>(Payload);
}
