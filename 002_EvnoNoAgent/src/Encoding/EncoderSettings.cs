using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// Encoder knobs. An encoder applies a new instance from the next frame.
/// </summary>
public sealed record EncoderSettings
{
    /// <summary>JPEG quality, 0-100; the H.264 encoder maps it onto a bit-rate tier.</summary>
    public int Quality { get; init; } = 70;

    /// <summary>Frames per second the capture loop aims for.</summary>
    public int TargetFps { get; init; } = 30;

    /// <summary>1 sends full resolution; 2 halves each side, and so on.</summary>
    public int Downscale { get; init; } = 1;

    /// <summary>
    /// The settings a viewer's quality choice stands for, capped by its frame-rate limit.
    /// </summary>
    public static EncoderSettings For(QualityPreset preset, int? maxFps = null)
    {
        var settings = preset switch
        {
            QualityPreset.Best => new EncoderSettings { Quality = 90, TargetFps = 30 },
            QualityPreset.Speed => new EncoderSettings { Quality = 55, TargetFps = 60 },
            QualityPreset.Bandwidth => new EncoderSettings { Quality = 40, TargetFps = 15, Downscale = 2 },
            _ => new EncoderSettings(),
        };

        // A limit of 0 or less is no limit.
        return maxFps is > 0 ? settings with { TargetFps = Math.Min(settings.TargetFps, maxFps.Value) } : settings;
    }
}
