// The installer's namespace: what installs this program and its helper service on Windows.
namespace EvnoNo.Agent.Install;
