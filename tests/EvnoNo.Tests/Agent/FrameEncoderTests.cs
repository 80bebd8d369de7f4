using EvnoNo.Agent.Capture;
using EvnoNo.Agent.Encoding;
using EvnoNo.Protocol.Messages;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class FrameEncoderTests
{
    /// <summary>A capture of a made-up desktop: smooth colour bands, so JPEG keeps them close.</summary>
    private sealed class PatternCapture(int width, int height) : IScreenCapture
    {
        /// <summary>
        /// TryCapture hands out this same array, so the test's edits show up in the next capture.
        /// </summary>
        public readonly byte[] Pixels = Pattern(width, height);

        public IReadOnlyList<MonitorDescriptor> Monitors { get; } =
            [new MonitorDescriptor { Index = 0, Name = "test", X = 0, Y = 0, Width = width, Height = height, IsPrimary = true }];
        public int ActiveMonitor { get; set; }
        public string BackendName => "pattern";
        public bool IsBlocked => false;
        public string? BlockedReason => null;

        public bool TryCapture(out CapturedFrame frame)
        {
            frame = new CapturedFrame
            {
                Pixels = Pixels, Width = width, Height = height, Stride = width * 4,
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), HasContent = true,
            };
            return true;
        }

        public bool TryRepeatLast(out CapturedFrame frame) => TryCapture(out frame);
        public void RefreshMonitors() { }
        public CursorState? GetCursor() => null;
        public void Dispose() { }

        private static byte[] Pattern(int width, int height)
        {
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // Horizontal ramp: at width 200, x = 100 gives 100 * 255 / 200 = 127.
                pixels[i] = (byte)(x * 255 / width);
                pixels[i + 1] = (byte)(y * 255 / height);
                // The third byte jumps from 200 to 40 at the middle row, which gives one hard
                // edge.
                pixels[i + 2] = (byte)(y < height / 2 ? 200 : 40);
                pixels[i + 3] = 255;
            }
            return pixels;
        }
    }

    /// <summary>Mean difference per colour byte: JPEG loses a little everywhere, a wrong tile a lot.</summary>
    private static double MeanDifference(byte[] expected, byte[] actual)
    {
        long sum = 0;
        for (int i = 0; i < expected.Length; i++)
        {
            // Skips every fourth byte, so the sum is divided by three quarters of the length;
            // 200x120 gives 96,000 bytes and 72,000 summed.
            if (i % 4 != 3) sum += Math.Abs(expected[i] - actual[i]);
        }
        return sum / (expected.Length * 0.75);
    }

    private static ReadOnlyMemory<byte> EncodeOnce(FrameEncoder encoder, IScreenCapture capture)
    {
        Assert.True(capture.TryCapture(out var frame));
        return encoder.Encode(frame, 0, privacyMode: false).ToArray();
    }

    [Fact]
    public void ACapturedFrameDecodesToTheSamePictureAndOnlyChangesFollow()
    {
        const int width = 200, height = 120;
        using var capture = new PatternCapture(width, height);
        // High quality, so the mean difference per byte stays within 3.
        using var encoder = new FrameEncoder { Settings = new EncoderSettings { Quality = 90 } };
        using var decoder = new FrameDecoder();
        var decoded = new byte[width * height * 4];

        var key = EncodeOnce(encoder, capture);
        Assert.True(VideoFrameHeader.Parse(key.Span).IsKeyFrame);
        Assert.True(decoder.Decode(key));
        Assert.True(decoder.CopyTo(decoded));
        Assert.InRange(MeanDifference(capture.Pixels, decoded), 0, 3);

        // An unchanged desktop sends nothing.
        Assert.True(EncodeOnce(encoder, capture).IsEmpty);

        // A change in one corner goes out as that corner only, and lands in place.
        for (int y = 100; y < 110; y++)
        for (int x = 150; x < 160; x++)
        {
            capture.Pixels.AsSpan((y * width + x) * 4, 3).Fill(255);
        }
        var delta = EncodeOnce(encoder, capture);
        var header = VideoFrameHeader.Parse(delta.Span);
        Assert.False(header.IsKeyFrame);
        // A single region means only the changed block was sent.
        Assert.Equal(1, encoder.LastRegionCount);
        Assert.True(decoder.Decode(delta));
        Assert.True(decoder.CopyTo(decoded));
        Assert.InRange(MeanDifference(capture.Pixels, decoded), 0, 3);
        // The block's centre pixel (155, 105) must come back near 255; 220 allows for JPEG loss.
        Assert.All(decoded.AsSpan((105 * width + 155) * 4, 3).ToArray(), value => Assert.InRange(value, 220, 255));
    }

    [Fact]
    public void ADownscaledFrameStillFillsTheWholePicture()
    {
        const int width = 160, height = 96;
        using var capture = new PatternCapture(width, height);
        using var encoder = new FrameEncoder { Settings = new EncoderSettings { Quality = 90, Downscale = 2 } };
        using var decoder = new FrameDecoder();

        Assert.True(decoder.Decode(EncodeOnce(encoder, capture)));
        // The decoder reports the captured size even though the frame was downscaled.
        Assert.Equal((width, height), (decoder.Width, decoder.Height));
        var decoded = new byte[width * height * 4];
        Assert.True(decoder.CopyTo(decoded));
        // A looser bound than at full size, which allows for the loss from scaling.
        Assert.InRange(MeanDifference(capture.Pixels, decoded), 0, 6);
    }
}
