using Avalonia.Controls;
using EvnoNo.App.Controls;
using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class AnnouncementView : UserControl
{
    public AnnouncementView()
    {
        this.InitializeComponent();
        // Wire the rich-text renderer's link activation to the VM command once
        // the DataContext is available.
        this.DataContextChanged += (_, _) =>
        {
            // "Body" must match the x:Name in AnnouncementView.axaml; if the lookup returns null,
            // no link handler is set.
            var body = this.FindControl<RichTextBlock>("Body");
            if (body != null && DataContext is AnnouncementViewModel vm)
                body.LinkHandler = url => vm.OpenLinkCommand.Execute(url);
        };
    }
}
