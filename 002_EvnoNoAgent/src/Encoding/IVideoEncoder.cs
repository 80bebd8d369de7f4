/*
 * Declares the contract for a video encoder: adjustable settings, last-frame statistics, key-frame
 * and refresh requests, and per-frame encoding.
 */
namespace EvnoNo.Agent.Encoding;

public interface IVideoEncoder : IDisposable
{
    EncoderSettings Settings { get; set; }
    int LastFrameBytes { get; }
    int LastRegionCount { get; }
    string Description { get; }

    void RequestKeyFrame();

    void RequestRefresh();

    /// <summary>
    /// Passes the frame by read-only reference (in).
    /// </summary>
    ReadOnlyMemory<byte> Encode(in Capture.CapturedFrame frame, byte monitorIndex, bool privacyMode);
}
