using EvnoNo.Agent.Capture;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// Finds what changed between two captures: keeps a copy of the last frame, compares it tile by
/// tile and returns the changed tiles merged into rectangles, row by row.
/// </summary>
public sealed class TileDiffer
{
    /// <summary>Tile edge in pixels; a changed pixel costs at most one tile of re-encoding.</summary>
    public const int TileSize = 64;

    private byte[] _previous = [];
    private int _width;
    private int _height;
    private bool _full = true;

    /// <summary>The next call reports the whole frame, once.</summary>
    public void RequestKeyFrame() => _full = true;

    /// <summary>
    /// The regions of <paramref name="frame"/> that differ from the frame seen last, and remembers
    /// this one. <paramref name="changedTiles"/> counts the tiles inside them.
    /// </summary>
    public IReadOnlyList<CaptureRect> ComputeDirtyRegions(in CapturedFrame frame, out int changedTiles)
    {
        var regions = new List<CaptureRect>();
        changedTiles = 0;
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return regions;
        }

        int rowBytes = frame.Width * 4;
        // A new size makes the copy meaningless, so the whole frame goes out.
        if (frame.Width != _width || frame.Height != _height)
        {
            _width = frame.Width;
            _height = frame.Height;
            _previous = new byte[rowBytes * frame.Height];
            _full = true;
        }

        // A stale buffer says nothing new; a key frame waits for a frame that has content.
        if (!frame.HasContent || frame.Pixels.Length < (frame.Height - 1) * frame.Stride + rowBytes)
        {
            return regions;
        }

        int columns = (frame.Width + TileSize - 1) / TileSize;
        int rows = (frame.Height + TileSize - 1) / TileSize;
        var dirty = new bool[columns];
        var hints = frame.DirtyRects;

        for (int row = 0; row < rows; row++)
        {
            int y = row * TileSize;
            int height = Math.Min(TileSize, frame.Height - y);

            for (int column = 0; column < columns; column++)
            {
                int x = column * TileSize;
                int width = Math.Min(TileSize, frame.Width - x);
                dirty[column] = _full || (Touches(hints, x, y, width, height) && Differs(frame, x, y, width, height));
                if (dirty[column])
                {
                    changedTiles++;
                    Remember(frame, x, y, width, height);
                }
            }

            // Neighbouring changed tiles of one row go out as one rectangle.
            for (int column = 0; column < columns; column++)
            {
                if (!dirty[column])
                {
                    continue;
                }

                int first = column;
                while (column + 1 < columns && dirty[column + 1])
                {
                    column++;
                }

                int x = first * TileSize;
                int right = Math.Min((column + 1) * TileSize, frame.Width);
                regions.Add(new CaptureRect(x, y, right - x, height));
            }
        }

        _full = false;
        return regions;
    }

    /// <summary>With no dirty rectangles from the desktop, every tile has to be compared.</summary>
    private static bool Touches(ReadOnlySpan<CaptureRect> hints, int x, int y, int width, int height)
    {
        if (hints.IsEmpty)
        {
            return true;
        }

        foreach (var hint in hints)
        {
            if (hint.X < x + width && x < hint.X + hint.Width && hint.Y < y + height && y < hint.Y + hint.Height)
            {
                return true;
            }
        }

        return false;
    }

    private bool Differs(in CapturedFrame frame, int x, int y, int width, int height)
    {
        int bytes = width * 4;
        for (int line = y; line < y + height; line++)
        {
            var current = frame.Pixels.Slice(line * frame.Stride + x * 4, bytes);
            var previous = _previous.AsSpan(line * _width * 4 + x * 4, bytes);
            if (!current.SequenceEqual(previous))
            {
                return true;
            }
        }

        return false;
    }

    private void Remember(in CapturedFrame frame, int x, int y, int width, int height)
    {
        int bytes = width * 4;
        for (int line = y; line < y + height; line++)
        {
            frame.Pixels.Slice(line * frame.Stride + x * 4, bytes)
                .CopyTo(_previous.AsSpan(line * _width * 4 + x * 4, bytes));
        }
    }
}
