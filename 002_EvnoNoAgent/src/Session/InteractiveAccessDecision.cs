namespace EvnoNo.Agent.Session;

/// <summary>What the saved interactive-access choice makes of an incoming connection.</summary>
public enum InteractiveAccessDecision { Ask, Allow, Reject }
