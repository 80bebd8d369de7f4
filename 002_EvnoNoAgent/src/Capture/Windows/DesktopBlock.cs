/*
 * Enumerates the desktop block states; None is the zero value and therefore the default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using EvnoNo.Agent.Transport;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EvnoNo.Agent.Capture.Windows;

public enum DesktopBlock { None, Locked, SecureDesktop }
