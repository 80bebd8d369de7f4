using System.Diagnostics;

namespace EvnoNo.Agent.FileSystem;

/// <summary>
/// Live progress of one transfer in either direction, as raised by
/// <see cref="FileTransferService.TransferChanged"/>.
/// </summary>
public sealed class TransferStatus
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _bytesTransferred;
    private long _sampleBytes;
    private long _sampleMs;
    private bool _sampling;

    public uint Id { get; init; }

    public string FileName { get; init; } = string.Empty;

    public bool IsUpload { get; init; }

    /// <summary>Size of the file; 0 while it is not known.</summary>
    public long TotalBytes { get; set; }

    public long BytesTransferred
    {
        get => _bytesTransferred;
        set
        {
            // The rate is measured over windows of at least half a second, and smoothed so one
            // slow window does not make it jump. A resumed transfer counts from where it resumed.
            var now = _clock.ElapsedMilliseconds;
            if (!_sampling)
            {
                _sampling = true;
                _sampleBytes = value;
                _sampleMs = now;
            }
            else if (now - _sampleMs >= 500)
            {
                var rate = Math.Max(0, value - _sampleBytes) * 1000.0 / (now - _sampleMs);
                BytesPerSecond = BytesPerSecond == 0 ? rate : BytesPerSecond * 0.5 + rate * 0.5;
                _sampleBytes = value;
                _sampleMs = now;
            }

            _bytesTransferred = value;
        }
    }

    public string? Error { get; set; }

    public bool IsComplete { get; set; }

    /// <summary>Bytes per second over the last second or so; 0 once the transfer has stopped.</summary>
    public double BytesPerSecond
    {
        get => IsComplete || Error is not null ? 0 : field;
        private set;
    }

    /// <summary>How much is done, 0..1; 0 while the size is unknown.</summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)BytesTransferred / TotalBytes, 0, 1) : (IsComplete ? 1 : 0);
}
