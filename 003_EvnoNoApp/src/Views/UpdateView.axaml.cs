using Avalonia.Controls;

namespace EvnoNo.App.Views;

/// <summary>
/// In‑app update card: shows the checking, up‑to‑date, available, installing and failed phases
/// of the update view model.
/// </summary>
public partial class UpdateView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="UpdateView"/> class.</summary>
    public UpdateView()
    {
        // Loads the AXAML tree, whose compiled bindings expect an UpdateViewModel DataContext.
        InitializeComponent();
    }
}
