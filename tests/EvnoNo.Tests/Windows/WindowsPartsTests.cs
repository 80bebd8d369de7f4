using EvnoNo.Agent.Capture;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.Session;
using EvnoNo.Protocol.Messages;
using Xunit;

namespace EvnoNo.Tests.Windows;

public sealed class WindowsPartsTests
{
    /// <summary>
    /// Where Media Foundation cannot start, the viewer offers no H.264 and the H.264 encoder hands
    /// over to JPEG tiles on its first frame, which the viewer's decoder draws.
    /// </summary>
    [Fact]
    public void H264FallsBackToJpegTilesWhenMediaFoundationCannotStart()
    {
        Assert.Empty(FrameDecoder.SupportedCodecs);

        const int width = 64, height = 48;
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)(i / 4 % width * 4);
            pixels[i + 3] = 255;
        }

#pragma warning disable CA1416 // the Windows encoder is driven here to reach its own fallback
        using var encoder = new H264FrameEncoder { Settings = new EncoderSettings() };
        var frame = new CapturedFrame
        {
            Pixels = pixels, Width = width, Height = height, Stride = width * 4,
            TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), HasContent = true,
        };
        var payload = encoder.Encode(frame, 0, privacyMode: false).ToArray();
        Assert.Equal("JPEG", encoder.Description);
        Assert.NotNull(encoder.FailureReason);
#pragma warning restore CA1416

        using var decoder = new FrameDecoder();
        Assert.True(decoder.Decode(payload));
        Assert.NotEqual(VideoCodec.H264, decoder.LastCodec);
        Assert.Equal((width, height), (decoder.Width, decoder.Height));
    }

    /// <summary>Off Windows there is nothing to install, no start at sign-in and no elevation to offer.</summary>
    [Fact]
    public void InstallAndElevationAreNotOfferedOffWindows()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "This is about the other systems.");

        var state = InstallationService.Describe();
        Assert.False(state.IsInstalled);
        Assert.False(state.CanInstall);
        Assert.False(InstallationService.SetStartWithSystem(true));
        Assert.Equal("ElevationUnavailable", ElevationService.DescribeCapability());
        Assert.False(SecureDesktopPolicy.IsSupported);
    }
}
