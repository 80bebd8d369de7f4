using System.Text;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Messages;
using Xunit;

namespace EvnoNo.Tests.Protocol;

/// <summary>
/// Checks that JSON messages come back as the right subtype and that a batch of binary input events
/// decodes to equal events.
/// </summary>
public sealed class MessageTests
{
    [Fact]
    public void Control_file_and_clipboard_messages_round_trip_by_kind()
    {
        // Serialised through the base message type, so the payload carries the "kind" tag that
        // deserialising as that base type dispatches on.
        var control = EvnoNoJson.SerializeToUtf8<ControlMessage>(new SetQuality { Preset = QualityPreset.Bandwidth });
        var file = EvnoNoJson.SerializeToUtf8<FileMessage>(new ListDirectoryRequest { RequestId = 7, Path = "/tmp", IncludeHidden = true });
        var clipboard = EvnoNoJson.SerializeToUtf8<ClipboardMessage>(new ClipboardFilesReady { Paths = ["/a", "/b"] });

        Assert.Contains("\"kind\":\"set-quality\"", Encoding.UTF8.GetString(control));
        Assert.Equal(QualityPreset.Bandwidth,
            Assert.IsType<SetQuality>(EvnoNoJson.DeserializeRequired<ControlMessage>(control)).Preset);
        // Compared by value, so every field, IncludeHidden included, has to survive the round
        // trip.
        Assert.Equal(new ListDirectoryRequest { RequestId = 7, Path = "/tmp", IncludeHidden = true },
            EvnoNoJson.DeserializeRequired<FileMessage>(file));
        Assert.Equal(["/a", "/b"],
            Assert.IsType<ClipboardFilesReady>(EvnoNoJson.DeserializeRequired<ClipboardMessage>(clipboard)).Paths);
    }

    [Fact]
    public void An_input_event_batch_round_trips()
    {
        // The batch covers one event of each shape, with a fractional coordinate, a negative wheel
        // delta, combined modifiers and non-ASCII text.
        InputEvent[] batch =
        [
            InputEvent.Move(10.5f, 20),
            InputEvent.MouseDown(MouseButton.Right, 1, 2),
            InputEvent.Wheel(0, -120, 3, 4),
            InputEvent.Key(0x41, down: true, KeyModifiers.Shift | KeyModifiers.Control),
            InputEvent.TypeText("héllo"),
        ];
        Assert.Equal(batch, RoundTrip(batch));
    }

    [Fact]
    public void A_text_past_its_length_prefix_is_cut_at_a_character_and_the_batch_stays_whole()
    {
        // 20,000 four-byte characters are 80,000 bytes; 65,535 holds 16,383 of them and 3 bytes more.
        var text = string.Concat(Enumerable.Repeat("😀", 20_000));
        // The key event after the long text shows that parsing resumes right after the cut text
        // instead of reading into its dropped tail.
        var decoded = RoundTrip([InputEvent.TypeText(text), InputEvent.Key(0x41, down: true, KeyModifiers.None)]);

        Assert.Equal(2, decoded.Count);
        // Each emoji is two UTF-16 units, so 16,383 characters are 32,766 units. The 3 spare bytes
        // cannot hold a fourth-byte character, so no half character survives.
        Assert.Equal(text[..(16_383 * 2)], decoded[0].Text);
        Assert.Equal(InputEvent.Key(0x41, down: true, KeyModifiers.None), decoded[1]);
    }

    private static List<InputEvent> RoundTrip(InputEvent[] batch)
    {
        // Encoded back to back into one buffer, as the viewer's input pump sends a batch.
        var buffer = new byte[batch.Sum(e => e.MaxEncodedSize)];
        var length = 0;
        foreach (var inputEvent in batch)
            length += inputEvent.WriteTo(buffer.AsSpan(length));

        var decoded = new List<InputEvent>();
        // Parse must report a positive consumed count, or this loop never ends.
        for (var offset = 0; offset < length;)
        {
            // The span stops at the written length, so the unused tail of the buffer is never
            // parsed as events.
            decoded.Add(InputEvent.Parse(buffer.AsSpan(offset, length - offset), out var consumed));
            offset += consumed;
        }
        return decoded;
    }
}
