using EvnoNo.Agent.Encoding;
using SkiaSharp;

namespace EvnoNo.App.Models;

/// <summary>
/// One small picture per address-book target: the last frame seen from that machine, kept as a
/// PNG under <see cref="AddressBook.ThumbnailDirectory"/>.
/// </summary>
public static class ThumbnailStore
{
    private const int Width = 320;

    /// <summary>The file name a target's picture is kept under, relative to the thumbnail folder.</summary>
    private static string FileNameFor(string target)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(target.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()) + ".png";
    }

    /// <summary>The full path of the target's picture, or null when none has been saved.</summary>
    public static string? ResolveForTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return null;
        var path = Path.Combine(AddressBook.ThumbnailDirectory, FileNameFor(target));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Saves the decoder's current frame, scaled down, as the target's picture. Returns its file
    /// name relative to the thumbnail folder, or null when there was no frame or it could not be written.
    /// </summary>
    public static string? Capture(FrameDecoder decoder, string target)
    {
        var name = FileNameFor(target);
        try
        {
            Directory.CreateDirectory(AddressBook.ThumbnailDirectory);
            var written = decoder.Read(surface =>
            {
                if (surface is null || surface.Width == 0 || surface.Height == 0) return false;
                var height = Math.Max(1, surface.Height * Width / surface.Width);
                using var small = surface.Resize(new SKImageInfo(Width, height), new SKSamplingOptions(SKFilterMode.Linear));
                using var image = SKImage.FromBitmap(small ?? surface);
                using var data = image?.Encode(SKEncodedImageFormat.Png, 90);
                if (data is null) return false;
                using var file = File.Create(Path.Combine(AddressBook.ThumbnailDirectory, name));
                data.SaveTo(file);
                return true;
            });
            return written ? name : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
