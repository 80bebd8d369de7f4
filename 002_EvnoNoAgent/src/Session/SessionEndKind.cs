/*
 * Enumerates how a session can end; Unknown is the default value.
 */
namespace EvnoNo.Agent.Session;

public enum SessionEndKind { Unknown, LocalHungUp, PeerHungUp, Revoked, ConnectionLost }
