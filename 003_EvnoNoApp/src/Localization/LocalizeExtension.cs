using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace EvnoNo.App.Localization;

/// <summary>
/// <c>{loc:Localize Key}</c>: a one-way binding to the key's string in the current language, so
/// the text follows a language switch. Needs nothing from the service provider, which may be null.
/// </summary>
public sealed class LocalizeExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = Localizer.Instance, Mode = BindingMode.OneWay };
}
