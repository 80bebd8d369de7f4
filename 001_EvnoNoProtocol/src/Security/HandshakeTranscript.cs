using System.Buffers.Binary;
using System.Text;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// Builds the exact byte strings that get signed and password-proofed during the handshake.
/// </summary>
/// <remarks>
/// This is the single most load-bearing piece of client/host compatibility in the protocol: the
/// two peers sign and verify over <em>different</em> byte sequences if these disagree by even a
/// missing length prefix, and every signature silently fails. Every variable-length field is
/// therefore length-prefixed, and the transcript both sides verify over must be reconstructed
/// from the received fields — never re-serialized from a different code path.
/// </remarks>
public static class HandshakeTranscript
{
    private static ReadOnlySpan<byte> ViewerContext => "EvnoNo/v1/viewer-hello"u8;
    private static ReadOnlySpan<byte> HostContext => "EvnoNo/v1/host-hello"u8;
    private static ReadOnlySpan<byte> PasswordContext => "EvnoNo/v1/password-proof"u8;

    /// <summary>
    /// The viewer transcript covers only its own fields, since the host's values do not exist yet
    /// when the viewer signs.
    /// </summary>
    public static byte[] ForViewerHello(ushort protocolVersion, ReadOnlySpan<byte> identityKey,
        ReadOnlySpan<byte> ephemeralKey, ReadOnlySpan<byte> nonce, string displayName)
    {
        var writer = new TranscriptWriter(ViewerContext);
        writer.WriteUInt16(protocolVersion);
        writer.Write(identityKey);
        writer.Write(ephemeralKey);
        writer.Write(nonce);
        writer.WriteString(displayName);
        return writer.ToArray();
    }

    /// <summary>
    /// Including the viewer's ephemeral key binds the host's signature to this one handshake, so a
    /// host hello cannot be replayed against another viewer.
    /// </summary>
    public static byte[] ForHostHello(ushort protocolVersion, ReadOnlySpan<byte> identityKey,
        ReadOnlySpan<byte> ephemeralKey, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> viewerEphemeralKey,
        string displayName, string platform)
    {
        var writer = new TranscriptWriter(HostContext);
        writer.WriteUInt16(protocolVersion);
        writer.Write(identityKey);
        writer.Write(ephemeralKey);
        writer.Write(nonce);
        writer.Write(viewerEphemeralKey);
        writer.WriteString(displayName);
        writer.WriteString(platform);
        return writer.ToArray();
    }

    public static byte[] ForPasswordProof(ReadOnlySpan<byte> challenge, ReadOnlySpan<byte> viewerEphemeralKey,
        ReadOnlySpan<byte> hostEphemeralKey)
    {
        // Each transcript opens with its own context label, so a signature or proof over one kind
        // can never be reused as another kind.
        var writer = new TranscriptWriter(PasswordContext);
        writer.Write(challenge);
        writer.Write(viewerEphemeralKey);
        writer.Write(hostEphemeralKey);
        return writer.ToArray();
    }

    /// <summary>
    /// Assembles the byte sequence field by field, writing each one little-endian with a 4-byte
    /// length prefix.
    /// </summary>
    private sealed class TranscriptWriter
    {
        private readonly MemoryStream _buffer = new(256);

        public TranscriptWriter(ReadOnlySpan<byte> context)
        {
            // The context label gets a length prefix like every other field, so the same prefix
            // rule covers every byte of the stream.
            Write(context);
        }

        public void Write(ReadOnlySpan<byte> value)
        {
            Span<byte> length = stackalloc byte[4];
            // The length prefix stops two neighbouring fields from sharing bytes: "ab"+"c" and
            // "a"+"bc" give different streams.
            BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)value.Length);
            _buffer.Write(length);
            _buffer.Write(value);
        }

        public void WriteString(string value) => Write(Encoding.UTF8.GetBytes(value));

        public void WriteUInt16(ushort value)
        {
            Span<byte> bytes = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
            // Even fixed-size values go through Write and get a prefix, so the stream parses the
            // same way whatever the field type.
            Write(bytes);
        }

        public byte[] ToArray() => _buffer.ToArray();
    }
}
