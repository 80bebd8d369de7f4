namespace EvnoNo.Agent.Client;

/// <summary>
/// What to do with an incoming attended connection. The names are also the values an
/// administrator's policy uses.
/// </summary>
public enum InteractiveAccess { Ask, AlwaysAllow, OnlyWhenVisible, AlwaysReject }
