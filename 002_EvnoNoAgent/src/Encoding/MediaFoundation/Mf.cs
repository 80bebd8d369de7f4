using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vortice.MediaFoundation;

namespace EvnoNo.Agent.Encoding.MediaFoundation;

/// <summary>
/// Media Foundation enumeration and sample plumbing shared by encoder and decoder.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Mf
{
    private static readonly Lock StartupGate = new();
    private static bool _started;

    // CoInitializeEx is not re-exported by Vortice; the MFT API needs a COM apartment and a process can
    // legitimately already have one, so this is deliberately tolerant (RPC_E_CHANGED_MODE included).
    private const uint CoinitMultithreaded = 0x0;

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    public static void EnsureStarted()
    {
        // The result is ignored, so a thread already in another apartment (RPC_E_CHANGED_MODE)
        // still carries on.
        CoInitializeEx(0, CoinitMultithreaded);
        // CoInitializeEx runs outside the lock because the apartment belongs to each calling
        // thread. MFStartup runs once per process.
        lock (StartupGate)
        {
            if (_started) return;
            MediaFactory.MFStartup(fastStartup: false).CheckError();
            _started = true;
        }
    }

    /// <summary>Enumerates MFTs for <paramref name="category"/> matching the flags and caps.</summary>
    public static List<IMFActivate> Enumerate(Guid category, EnumFlag flags, Guid? input, Guid? output)
    {
        var inputInfo = input is { } i
            ? new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = i }
            : (RegisterTypeInfo?)null;
        var outputInfo = output is { } o
            ? new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = o }
            : (RegisterTypeInfo?)null;

        // MFTEnumEx returns a CoTaskMem array of activation pointers; the caller owns each one and
        // also the array.
        MediaFactory.MFTEnumEx(category, (uint)flags, inputInfo, outputInfo, out nint array, out uint count);
        var result = new List<IMFActivate>((int)count);
        try
        {
            for (int n = 0; n < count; n++)
            {
                // The wrapper takes over the reference from the array, so only the array itself is
                // freed below.
                result.Add(new IMFActivate(Marshal.ReadIntPtr(array, n * nint.Size)));
            }
        }
        finally
        {
            if (array != 0) Marshal.FreeCoTaskMem(array);
        }
        return result;
    }

    public static string FriendlyName(IMFActivate activate)
    {
        // If the attribute is missing, this returns a generic label rather than failing.
        try { return activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
        catch (SharpGen.Runtime.SharpGenException) { return "H.264"; }
    }

    public static bool IsAsync(IMFTransform transform)
    {
        using IMFAttributes attributes = transform.Attributes;
        // A transform without this attribute is treated as synchronous.
        try { return attributes.GetUInt32(TransformAttributeKeys.TransformAsync) != 0; }
        catch (SharpGen.Runtime.SharpGenException) { return false; }
    }

    /// <summary>Copies <paramref name="data"/> into a fresh <see cref="IMFSample"/>.</summary>
    public static unsafe IMFSample CreateSample(ReadOnlySpan<byte> data, long time, long duration)
    {
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out nint pointer, out _, out _);
        data.CopyTo(new Span<byte>((void*)pointer, data.Length));
        buffer.Unlock();
        // CurrentLength has to be set, or the buffer reports no valid data even after the copy.
        buffer.CurrentLength = data.Length;

        IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        return sample;
    }

    public static IMFSample CreateEmptySample(int size)
    {
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(size, 1));
        IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        return sample;
    }

    public static unsafe byte[] ReadSample(IMFSample sample)
    {
        using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
        // The lock reports the valid data length, which is why the copy takes exactly that many
        // bytes.
        buffer.Lock(out nint pointer, out _, out int length);
        try
        {
            var result = new byte[length];
            new ReadOnlySpan<byte>((void*)pointer, length).CopyTo(result);
            return result;
        }
        finally { buffer.Unlock(); }
    }

    /// <summary>
    /// Sets one ICodecAPI property as VT_UI4. Encoders differ in what they accept, so a refusal is
    /// only thrown when <paramref name="throwOnError"/> asks for it.
    /// </summary>
    public static unsafe void SetCodecValue(IMFTransform transform, Guid key, uint value, bool throwOnError)
    {
        SharpGen.Runtime.Result hr = transform.QueryInterface(CodecApiIid, out nint api);
        if (hr.Success)
        {
            try
            {
                // ICodecAPI::SetValue is the tenth vtable slot (IUnknown, then IsSupported … GetValue).
                var variant = new Variant { Type = VtUi4, Value = value };
                var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(void***)api)[9];
                hr = setValue(api, &key, &variant);
            }
            finally { Marshal.Release(api); }
        }
        if (throwOnError) hr.CheckError();
    }

    private const ushort VtUi4 = 19;

    // VARIANT: the type tag at offset 0, the value union at 8; 24 bytes covers 64-bit processes.
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint Value;
    }

    /// <summary>
    /// Packs two 32-bit values into one 64-bit attribute with the high part first, e.g. width 1920
    /// and height 1080 become 0x0000078000000438.
    /// </summary>
    public static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    // Attribute and codec API keys used by the encoder and decoder.
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");

    public static readonly Guid CodecRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CodecMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    /// <summary>
    /// Same GUID as LowLatency, so both names set the same attribute.
    /// </summary>
    public static readonly Guid CodecLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid CodecGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CodecForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CodecBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid CodecQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    private static readonly Guid CodecApiIid = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
}
