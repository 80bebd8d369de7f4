using System.Runtime.Versioning;
using EvnoNo.Agent.Encoding.MediaFoundation;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// Where the codec choice lives — gateway, service, viewer and tests must never each decide.
/// </summary>
public static class VideoEncoderFactory
{
    /// <summary>The codec id the viewer advertises. Anything else falls back to JPEG.</summary>
    public const string H264 = "h264";

    public static IVideoEncoder Create(IReadOnlyCollection<string>? viewerCodecs, EncoderSettings settings)
    {
        // H.264 is offered only on Windows, only when the viewer lists "h264" (case-insensitive),
        // and only when EVNONO_CODEC is not "jpeg".
        return OperatingSystem.IsWindows()
               && viewerCodecs is not null
               && viewerCodecs.Contains(H264, StringComparer.OrdinalIgnoreCase)
               && Environment.GetEnvironmentVariable("EVNONO_CODEC") != "jpeg"
            ? new H264FrameEncoder { Settings = settings }
            : new FrameEncoder { Settings = settings };
    }
}
