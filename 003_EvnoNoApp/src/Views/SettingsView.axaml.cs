using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using EvnoNo.App.Converters;

namespace EvnoNo.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The "Name" path is resolved on each item at runtime, so renaming that property breaks this
    /// binding.
    /// </summary>
    public static readonly FuncDataTemplate<object?> NameItemTemplate =
        new FuncDataTemplate<object?>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        });

    /// <summary>
    /// With no path, the binding passes the whole item to the converter, which produces the label.
    /// </summary>
    public static readonly FuncDataTemplate<object?> QualityItemTemplate =
        new FuncDataTemplate<object?>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = AppConverters.QualityName }
        });
}
