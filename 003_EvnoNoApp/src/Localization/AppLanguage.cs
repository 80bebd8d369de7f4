namespace EvnoNo.App.Localization;

/// <summary>An interface language: its code (the key of its string table) and its own name.</summary>
public sealed record AppLanguage(string Code, string Name)
{
    public override string ToString() => Name;
}
