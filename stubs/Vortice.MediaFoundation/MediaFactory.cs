// Stands in for the Windows Media Foundation binding (Vortice.MediaFoundation), which NuGet does not serve.
// It carries no Media Foundation: every entry point fails as on a Windows machine without the Media
// Foundation platform and its H.264 transforms (mfplat.dll cannot be loaded), so callers take their
// own JPEG fallbacks.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    internal static DllNotFoundException Missing() =>
        new("Unable to load DLL 'mfplat.dll': this build carries no Media Foundation.");

    public static Result MFStartup(bool fastStartup = false) => throw Missing();

    public static Result MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType, out nint activateArray, out uint activateCount) => throw Missing();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Missing();

    public static IMFSample MFCreateSample() => throw Missing();

    public static IMFMediaType MFCreateMediaType() => throw Missing();

    public static Result MFShutdownObject(ComObject unknown) => throw Missing();
}
