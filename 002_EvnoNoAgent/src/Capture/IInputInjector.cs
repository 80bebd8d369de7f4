using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Capture;

/// <summary>
/// Plays the viewer's input on this machine. Pointer coordinates arrive as fractions (0..1) of the
/// monitor being shown; key codes are Windows virtual-key codes.
/// </summary>
public interface IInputInjector : IDisposable
{
    /// <summary>Injects one event, with pointer positions mapped onto <paramref name="monitor"/>.</summary>
    void Inject(in InputEvent input, MonitorDescriptor monitor);

    /// <summary>Sends the secure attention sequence (Ctrl+Alt+Del); false where the system does not allow it.</summary>
    bool TrySendSecureAttention();

    /// <summary>Blocks or releases the local keyboard and mouse; false where that is not possible.</summary>
    bool TryBlockLocalInput(bool block);
}
