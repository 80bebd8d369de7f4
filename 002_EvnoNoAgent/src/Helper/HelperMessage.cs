/*
 * Defines the message kinds exchanged with the helper, each stored in one byte.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using EvnoNo.Agent.Capture.Windows;
using EvnoNo.Agent.Encoding.MediaFoundation;

namespace EvnoNo.Agent.Helper;

internal enum HelperMessage : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte or default(HelperMessage) matches no named kind.
    /// </summary>
    Frame = 1,
    Input = 2,
    Keepalive = 3,
    Hello = 4,
    SecureAttention = 5,
}
