// A host and a viewer in one process: peer ids, the end-to-end handshake over envelopes,
// then one chat message sealed on the host and opened on the viewer.
using System.Security.Cryptography;
using MessagePack;
using ValvaRen.Core;
using ValvaRen.Core.Models;
using ValvaRen.Core.Protocol;
using ValvaRen.Core.Security;

// Two peer ids and two P-256 device keys are created, and then two E2eSession objects are wired so
// that each outgoing hello crosses a MessagePack round trip inside an Envelope and reaches the
// other side's HandleHello. After both Ready tasks complete, the program prints each side's state,
// its safety code and the fingerprint of the device key it learned. It then seals one chat payload
// on the host and opens it on the viewer. The two sessions refer to each other through closures,
// so both variables exist before either constructor runs.
var hostId = PeerId.Generate();
var viewerId = PeerId.Generate();
const string sessionId = "example-session";
Console.WriteLine($"Host id:   {PeerId.FormatForDisplay(hostId)}");
Console.WriteLine($"Viewer id: {PeerId.FormatForDisplay(viewerId)}");

using var hostDevice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
using var viewerDevice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
// Both start null because each Send closure reads the other variable through the receiver delegate
// only when a hello is sent, which happens after both assignments.
E2eSession host = null, viewer = null;

// What the relay does: carry the hello's envelope as bytes to the other side.
Func<E2eHello, Task> Send(string from, string to, Func<E2eSession> receiver) => hello =>
{
    // Serializing the envelope to bytes and reading it back gives the same path a hello takes
    // through the relay.
    var bytes = MessagePackSerializer.Serialize(Envelope.Create(MessageType.E2eHello, from, to, sessionId, hello));
    var envelope = MessagePackSerializer.Deserialize<Envelope>(bytes);
    // Task.Run runs the receiver's HandleHello on the thread pool, not inside the sender's own
    // call.
    return Task.Run(() => receiver().HandleHello(envelope.DeserializePayload<E2eHello>()));
};
// The session passes in the bytes to sign and gets back the device's SubjectPublicKeyInfo with a
// signature over them. The result type is nullable, but this signer always returns a value.
Func<byte[], (byte[] key, byte[] proof)?> SignWith(ECDsa device) =>
    data => (device.ExportSubjectPublicKeyInfo(), DeviceSignature.SignBytes(device, data));

host = new E2eSession(true, sessionId, Send(hostId, viewerId, () => viewer), SignWith(hostDevice));
viewer = new E2eSession(false, sessionId, Send(viewerId, hostId, () => host), SignWith(viewerDevice));
using (host)
using (viewer)
{
    host.Start();
    viewer.Start();
    // Ready also completes when the peer never answers, with State Plain, so the printed state
    // shows which outcome happened.
    await Task.WhenAll(host.Ready, viewer.Ready);

    Console.WriteLine($"Host:   {host.State}, safety code {host.SafetyCode}, viewer device {Fingerprint(host.PeerDeviceKey)}");
    Console.WriteLine($"Viewer: {viewer.State}, safety code {viewer.SafetyCode}, host device {Fingerprint(viewer.PeerDeviceKey)}");

    var chat = new ChatMessage { FromPeerId = hostId, FromName = "Host", Text = args.Length > 0 ? string.Join(' ', args) : "Ciao dal PC host!" };
    var outgoing = Envelope.Create(MessageType.ChatMessage, hostId, viewerId, sessionId, chat);
    // Only the envelope's type and serialized payload bytes are sealed. Seal throws
    // InvalidOperationException if the session ended Plain.
    var packet = host.Seal(outgoing.Type, outgoing.Payload);
    // TryOpen returns false for tampered, truncated, replayed or self-sealed packets, so the else
    // branch covers all of them.
    if (viewer.TryOpen(packet, out var type, out var payload))
        Console.WriteLine($"Viewer opened {type}: {MessagePackSerializer.Deserialize<ChatMessage>(payload).Text}");
    else
        Console.WriteLine("Viewer refused the packet");
}

// PeerDeviceKey is null when the peer's device proof was not accepted. Otherwise the short
// fingerprint is the first eight hex digits of its SHA-256, split by a middle dot.
static string Fingerprint(byte[] key) => key == null ? "(not proven)" : DeviceSignature.Fingerprint(key);
