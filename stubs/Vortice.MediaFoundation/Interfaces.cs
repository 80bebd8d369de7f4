// Stands in for the Windows Media Foundation binding (Vortice.MediaFoundation), which NuGet does not serve.
// The COM wrappers the agent uses. None can be obtained here (MediaFactory fails first), and each call
// fails the same way.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Vortice forwards each of these members to the matching Media Foundation method through the COM
/// pointer; here every member throws instead.
/// </summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public uint GetUInt32(Guid guidKey) => throw MediaFactory.Missing();
    public ulong GetUInt64(Guid guidKey) => throw MediaFactory.Missing();
    public Guid GetGUID(Guid guidKey) => throw MediaFactory.Missing();
    public string GetString(Guid guidKey) => throw MediaFactory.Missing();
    public byte[] GetBlob(Guid guidKey) => throw MediaFactory.Missing();
    public void Set<T>(Guid guidKey, T value) => throw MediaFactory.Missing();
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.Missing();
    public void ShutdownObject() => throw MediaFactory.Missing();
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw MediaFactory.Missing();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw MediaFactory.Missing();
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw MediaFactory.Missing();
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw MediaFactory.Missing();
    public void SetInputType(int inputStreamID, IMFMediaType? type, int flags) => throw MediaFactory.Missing();
    public void SetOutputType(int outputStreamID, IMFMediaType? type, int flags) => throw MediaFactory.Missing();
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Missing();
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw MediaFactory.Missing();
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount,
        ref OutputDataBuffer outputSamples, out int status) => throw MediaFactory.Missing();
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public class IMFMediaEventGenerator(nint nativePtr) : ComObject(nativePtr)
{
    public IMFMediaEvent GetEvent(int flags) => throw MediaFactory.Missing();
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public class IMFMediaEvent(nint nativePtr) : IMFAttributes(nativePtr)
{
    public MediaEventTypes EventType => throw MediaFactory.Missing();
    public Result Status => throw MediaFactory.Missing();
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public long SampleDuration { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Missing();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Missing();
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { get => throw MediaFactory.Missing(); set => throw MediaFactory.Missing(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Missing();
    public void Unlock() => throw MediaFactory.Missing();
}

/// <summary>
/// This declares no members, while Vortice's IMFCollection exposes the native collection's element
/// count and element access.
/// </summary>
[Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe")]
public class IMFCollection(nint nativePtr) : ComObject(nativePtr);
