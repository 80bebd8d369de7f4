namespace EvnoNo.Agent.Encoding.MediaFoundation;

/// <summary>
/// Minimal Annex-B NAL scanning — just enough to tell the encoder's output
/// apart: which access units are keyframes and which carry SPS/PPS.
/// </summary>
public static class H264Nal
{
    public static IEnumerable<int> Types(byte[] annexB)
    {
        // Stops three bytes short so the byte after a start code can always be read.
        for (int i = 0; i + 3 < annexB.Length; i++)
        {
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
            {
                yield return annexB[i + 3] & 0x1F;
                // Skips past the start code; the loop increment moves to the NAL header byte.
                i += 2;
            }
        }
    }

    /// <summary>
    /// NAL type 5 is an IDR slice; type 7 is an SPS.
    /// </summary>
    public static bool IsKeyFrame(byte[] annexB) => Types(annexB).Contains(5);
    public static bool HasParameterSets(byte[] annexB) => Types(annexB).Contains(7);
}
