using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// A single input event with a compact binary encoding. Unset fields are
/// ignored for the event <see cref="Type"/> they aren't used by.
/// </summary>
public readonly record struct InputEvent
{
    public InputEventType Type { get; init; }

    /// <summary>X for <see cref="InputEventType.MouseMove"/> / <see cref="InputEventType.MouseButton"/> / <see cref="InputEventType.MouseWheel"/>.</summary>
    public float X { get; init; }

    /// <summary>Y for the pointer events above.</summary>
    public float Y { get; init; }

    /// <summary>For <see cref="InputEventType.MouseButton"/>.</summary>
    public MouseButton Button { get; init; }

    /// <summary>For <see cref="InputEventType.MouseButton"/> (down?) and <see cref="InputEventType.Key"/> (pressed?). Ignored for other event types.</summary>
    public bool IsPressed { get; init; }

    /// <summary>For <see cref="InputEventType.MouseWheel"/>.</summary>
    public short WheelDeltaX { get; init; }

    /// <summary>
    /// Written as a signed 16-bit little-endian value right after WheelDeltaX.
    /// </summary>
    public short WheelDeltaY { get; init; }

    /// <summary>For <see cref="InputEventType.Key"/>.</summary>
    public uint KeyCode { get; init; }

    /// <summary>For <see cref="InputEventType.Key"/>.</summary>
    public KeyModifiers Modifiers { get; init; }

    /// <summary>For <see cref="InputEventType.Text"/>.</summary>
    public string Text { get; init; }

    /// <summary>
    /// Each factory sets only the fields its event type encodes; the rest keep default values.
    /// </summary>
    public static InputEvent Move(float x, float y)
        => new InputEvent { Type = InputEventType.MouseMove, X = x, Y = y };

    public static InputEvent MouseDown(MouseButton button, float x, float y)
        => new InputEvent { Type = InputEventType.MouseButton, Button = button, IsPressed = true, X = x, Y = y };

    public static InputEvent MouseUp(MouseButton button, float x, float y)
        => new InputEvent { Type = InputEventType.MouseButton, Button = button, IsPressed = false, X = x, Y = y };

    public static InputEvent Wheel(short deltaX, short deltaY, float x, float y)
        => new InputEvent { Type = InputEventType.MouseWheel, WheelDeltaX = deltaX, WheelDeltaY = deltaY, X = x, Y = y };

    public static InputEvent Key(uint keyCode, bool down, KeyModifiers modifiers)
        => new InputEvent { Type = InputEventType.Key, KeyCode = keyCode, IsPressed = down, Modifiers = modifiers };

    public static InputEvent TypeText(string text)
        => new InputEvent { Type = InputEventType.Text, Text = text };

    /// <summary>
    /// Upper bound on the encoded size of this event: 20 bytes for every
    /// fixed-shape event; for <see cref="InputEventType.Text"/>, the 3-byte
    /// header plus the worst-case UTF-8 size of <see cref="Text"/>.
    /// </summary>
    public int MaxEncodedSize => Type == InputEventType.Text
        ? 3 + Encoding.UTF8.GetMaxByteCount(Text?.Length ?? 0)
        : 20;

    /// <summary>Writes this event at the start of <paramref name="destination"/>; returns the number of bytes written. The caller must guarantee <c>destination.Length &gt;= <see cref="MaxEncodedSize"/></c>.</summary>
    public int WriteTo(Span<byte> destination)
    {
        // The type byte is always first; Parse switches on it, so every layout here must match the
        // offsets Parse reads.
        destination[0] = (byte)Type;
        switch (Type)
        {
            case InputEventType.MouseMove:
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(1), X);
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(5), Y);
                // 1 type + 4 X + 4 Y = 9 bytes.
                return 9;
            case InputEventType.MouseButton:
                destination[1] = (byte)Button;
                destination[2] = IsPressed ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(3), X);
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(7), Y);
                // 1 type + 1 button + 1 pressed flag + 4 X + 4 Y = 11 bytes.
                return 11;
            case InputEventType.MouseWheel:
                BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(1), WheelDeltaX);
                BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(3), WheelDeltaY);
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(5), X);
                BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(9), Y);
                // 1 type + 2 delta X + 2 delta Y + 4 X + 4 Y = 13 bytes.
                return 13;
            case InputEventType.Key:
                BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1), KeyCode);
                destination[5] = IsPressed ? (byte)1 : (byte)0;
                destination[6] = (byte)Modifiers;
                // 1 type + 4 key code + 1 pressed flag + 1 modifiers = 7 bytes; only the low 8
                // bits of Modifiers are kept.
                return 7;
            case InputEventType.Text:
                // Text goes straight after the 3-byte header so its byte count is known before the
                // prefix is written; a null Text encodes as zero bytes. Only whole characters up to
                // the 65535 bytes the prefix can hold are written; the rest of a longer text is cut.
                Encoding.UTF8.GetEncoder().Convert((Text ?? string.Empty).AsSpan(),
                    destination.Slice(3, Math.Min(destination.Length - 3, ushort.MaxValue)), true, out _, out var utf8Length, out _);
                // The UTF-8 byte count, not the character count, is the prefix; "héllo" is 6
                // bytes, so 9 are returned.
                BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1), (ushort)utf8Length);
                return 3 + utf8Length;
            default:
                throw new InvalidOperationException($"Unknown input event type {Type}.");
        }
    }

    /// <summary>
    /// Decodes one event from the start of <paramref name="source"/>.
    /// <paramref name="consumed"/> is the number of bytes the event occupied.
    /// </summary>
    /// <exception cref="InvalidDataException">The event is truncated, or carries an unknown <see cref="InputEventType"/>.</exception>
    public static InputEvent Parse(ReadOnlySpan<byte> source, out int consumed)
    {
        // Checks length before each read so short input raises InvalidDataException rather than
        // the range exception BinaryPrimitives would throw.
        void Require(ReadOnlySpan<byte> y, int needed)
        {
            if (y.Length < needed)
            {
                throw new InvalidDataException($"Truncated input event: needed {needed} bytes, had {y.Length}.");
            }
        }

        // Guards the read of the type byte, which every case needs.
        if (source.Length < 1)
        {
            throw new InvalidDataException("Empty input event.");
        }

        // The cast does not validate; unrecognised values fall through to the default case.
        var type = (InputEventType)source[0];
        switch (type)
        {
            case InputEventType.MouseMove:
                consumed = 9;
                Require(source, consumed);
                return new InputEvent
                {
                    Type = type,
                    X = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(1)),
                    Y = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(5)),
                };

            case InputEventType.MouseButton:
                consumed = 11;
                Require(source, consumed);
                return new InputEvent
                {
                    Type = type,
                    Button = (MouseButton)source[1],
                    IsPressed = source[2] != 0,
                    X = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(3)),
                    Y = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(7)),
                };

            case InputEventType.MouseWheel:
                consumed = 13;
                Require(source, consumed);
                return new InputEvent
                {
                    Type = type,
                    WheelDeltaX = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(1)),
                    WheelDeltaY = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(3)),
                    X = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(5)),
                    Y = BinaryPrimitives.ReadSingleLittleEndian(source.Slice(9)),
                };

            case InputEventType.Key:
                consumed = 7;
                Require(source, consumed);
                return new InputEvent
                {
                    Type = type,
                    KeyCode = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1)),
                    IsPressed = source[5] != 0,
                    Modifiers = (KeyModifiers)source[6],
                };

            case InputEventType.Text:
                // The 3-byte header must be present before the length can be read; the full length
                // is checked next.
                Require(source, 3);
                var textLength = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(1));
                // Computed as int, so the largest prefix, 65535, gives 65538 without overflow; a
                // prefix of 5 gives 8.
                consumed = 3 + textLength;
                Require(source, consumed);
                return new InputEvent
                {
                    Type = type,
                    Text = Encoding.UTF8.GetString(source.Slice(3, textLength)),
                };

            default:
                // Reports the raw byte, since the enum value may have no name.
                throw new InvalidDataException($"Unknown input event type {source[0]}.");
        }
    }
}
