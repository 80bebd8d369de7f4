namespace EvnoNo.Agent.Encoding;

/// <summary>
/// Colour conversion for the H.264 path, in both directions.
/// </summary>
/// <remarks>
/// <para>BT.601 limited range. Luma is a dot product with the BGRA vector; chroma is that dot product
/// on the rounded average of each 2×2 block, with an arithmetic shift rather than an integer divide.</para>
/// <para>NV12 is a full-resolution Y plane followed by an interleaved UV plane; <c>U</c> is the first
/// byte of each pair.</para>
/// </remarks>
public static class Nv12
{
    /// <summary>Bytes needed at exactly <c>width × height</c>. Both must be even.</summary>
    public static int Size(int width, int height) => width * height * 3 / 2;

    /// <summary>BGRA (<paramref name="step"/> pixels apart) → NV12, <paramref name="width"/> ×
    /// <paramref name="height"/> per <see cref="EncoderSettings.Downscale"/>.</summary>
    /// <remarks>
    /// Luma is point-sampled at every <paramref name="step"/>-th pixel; chroma averages the four
    /// sampled pixels of each 2×2 block.
    /// </remarks>
    public static unsafe void FromBgra(ReadOnlySpan<byte> source, int sourceStride, int step,
        Span<byte> destination, int width, int height)
    {
        // OR-ing the two values leaves bit 0 set if either is odd, so one test checks both.
        if ((width | height) % 2 != 0) throw new ArgumentException("NV12 needs even dimensions.");
        if (destination.Length < Size(width, height))
            throw new ArgumentException("Destination too small.", nameof(destination));

        fixed (byte* s0 = source)
        fixed (byte* d0 = destination)
        {
            byte* s = s0, d = d0;
            int sourceLength = source.Length;
            // Each task writes two Y rows and one UV row. The pairs never overlap, so the tasks
            // need no locking.
            Parallel.For(0, height / 2,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 8) },
                pair =>
                {
                    int y0 = pair * 2;
                    // Source rows are step lines apart because luma is point-sampled. Offsets are
                    // long so large strides cannot overflow int.
                    byte* row0 = s + ((long)y0 * step * sourceStride);
                    byte* row1 = s + ((long)(y0 + 1) * step * sourceStride);
            // A monitor smaller than the advertised mode leaves the source buffer shorter than
            // the output size; skip the pair rather than read past the end.
            if ((long)(y0 + 1) * step * sourceStride + (long)width * step * 4 > sourceLength) return;
                    // A skipped pair leaves its Y and UV rows holding whatever the destination
                    // already contained.
                    byte* yRow0 = d + (y0 * width);
                    byte* yRow1 = yRow0 + width;
                    byte* uv = d + ((long)width * height) + ((long)pair * width);

                    for (int x = 0; x < width; x += 2)
                    {
                        byte* p00 = row0 + (x * step * 4);
                        byte* p01 = p00 + (step * 4);
                        byte* p10 = row1 + (x * step * 4);
                        byte* p11 = p10 + (step * 4);

                        yRow0[x]     = Y(p00);
                        yRow0[x + 1] = Y(p01);
                        yRow1[x]     = Y(p10);
                        yRow1[x + 1] = Y(p11);

                        // The +2 rounds to nearest before the >>2 divides by four, e.g. a sum of 6
                        // gives 2, not 1.
                        int b = (p00[0] + p01[0] + p10[0] + p11[0] + 2) >> 2;
                        int g = (p00[1] + p01[1] + p10[1] + p11[1] + 2) >> 2;
                        int r = (p00[2] + p01[2] + p10[2] + p11[2] + 2) >> 2;
                        // Fixed-point coefficients scaled by 256, with +128 so the shift rounds;
                        // the +128 after the shift centres chroma on 128.
                        uv[x]     = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        uv[x + 1] = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                });
        }
    }

    /// <summary>NV12 → BGRA. <paramref name="stride"/> is the source stride; it may exceed
    /// <paramref name="width"/>, and <paramref name="chromaOffset"/> is where the UV plane begins.</summary>
    public static unsafe void ToBgra(ReadOnlySpan<byte> source, int stride, int chromaOffset,
        Span<byte> destination, int width, int height)
    {
        if (destination.Length < width * height * 4)
            throw new ArgumentException("Destination too small.", nameof(destination));
        // (height+1)/2 allows an odd height, whose last row shares the chroma row of the row
        // above.
        if (source.Length < chromaOffset + (stride * ((height + 1) / 2)))
            throw new ArgumentException("Source too small for the stated layout.", nameof(source));

        fixed (byte* s0 = source)
        fixed (byte* d0 = destination)
        {
            byte* s = s0, d = d0;
            Parallel.For(0, (height + 1) / 2,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 8) },
                pair =>
                {
                    byte* uv = s + chromaOffset + ((long)pair * stride);
                    for (int line = pair * 2; line < Math.Min(pair * 2 + 2, height); line++)
                    {
                        byte* yRow = s + ((long)line * stride);
                        byte* o = d + ((long)line * width * 4);
                        for (int x = 0; x < width; x++)
                        {
                            // Y is limited range starting at 16; 298/256 stretches luma back out
                            // to full range.
                            int c = 298 * (yRow[x] - 16);
                            // Each UV pair serves two horizontal pixels, so x is rounded down to
                            // even.
                            int cb = uv[x & ~1] - 128;
                            int cr = uv[(x & ~1) + 1] - 128;
                            o[0] = Clamp((c + 516 * cb + 128) >> 8);
                            o[1] = Clamp((c - 100 * cb - 208 * cr + 128) >> 8);
                            o[2] = Clamp((c + 409 * cr + 128) >> 8);
                            o[3] = 255;
                            o += 4;
                        }
                    }
                });
        }
    }

    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

    /// <summary>
    /// BT.601 luma with 8-bit fixed-point weights; the +16 puts the result in limited range, from
    /// 16 upward.
    /// </summary>
    internal static unsafe byte Y(byte* p) => (byte)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
}
