using EvnoNo.App.ViewModels;

namespace EvnoNo.App.Views;

public partial class SessionWindow
{
    /// <summary>
    /// Before a session reconnects (elevation, a dropped link), its tab leaves full screen, so the
    /// window can be arranged around the connection that replaces it.
    /// </summary>
    public static void ArrangeUnlock(SessionWindowViewModel model)
    {
        model.IsFullScreen = false;
    }
}
