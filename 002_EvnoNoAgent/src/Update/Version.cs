namespace EvnoNo.Agent.Update;

/// <summary>
/// A release version, <c>major.minor.patch</c>. The product's own version string is
/// <see cref="Protocol.AppVersion.Current"/>.
/// </summary>
public sealed record Version(int Major, int Minor, int Patch)
{
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
