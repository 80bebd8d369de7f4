/*
 * Defines the three helper states: not installed, stopped or running.
 */
using System.Net.NetworkInformation;
using System.ServiceProcess;
using EvnoNo.Agent.Install;
using AgentVersion = EvnoNo.Agent.Update.Version;

namespace EvnoNo.Agent.Helper;

public enum HelperStatus { NotInstalled, Stopped, Running }
