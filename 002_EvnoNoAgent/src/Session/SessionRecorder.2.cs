using System.Buffers.Binary;
using System.Text.Json;
using EvnoNo.Protocol;

namespace EvnoNo.Agent.Session;

public sealed partial class SessionRecorder
{
    /// <summary>Reads a recording's header, with <see cref="RecordingInfo.FilePath"/> set to <paramref name="path"/>.</summary>
    /// <returns><c>null</c> if the file is not a recording of a known version or its header is unreadable.</returns>
    public static RecordingInfo? ReadInfo(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> prefix = stackalloc byte[10];
            file.ReadExactly(prefix);
            if (BinaryPrimitives.ReadUInt32LittleEndian(prefix) != FileMagic
                || BinaryPrimitives.ReadUInt16LittleEndian(prefix[4..]) != FileVersion)
                return null;

            // A length past the end of the file is a damaged header, not a reason to allocate it.
            var headerLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix[6..]);
            if (headerLength == 0 || headerLength > file.Length - prefix.Length)
                return null;

            var header = new byte[headerLength];
            file.ReadExactly(header);
            var info = EvnoNoJson.Deserialize<RecordingInfo>(header);
            if (info is null)
                return null;
            info.FilePath = path;
            return info;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
