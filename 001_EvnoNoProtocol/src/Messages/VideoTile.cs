namespace EvnoNo.Protocol.Messages;

/// <summary>
/// One video tile: <c>[2:x][2:y][2:w][2:h][4:len][payload]</c>.
/// </summary>
/// <param name="X">tile X</param>
/// <param name="Y">tile Y</param>
/// <param name="Width">tile width in pixels</param>
/// <param name="Height">tile height in pixels</param>
/// <param name="Data">tile image bytes</param>
public readonly record struct VideoTile(
    ushort X,
    ushort Y,
    ushort Width,
    ushort Height,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>Fixed header size: four u16 + u32 length.</summary>
    public const int HeaderSize = 2 + 2 + 2 + 2 + 4;
}
