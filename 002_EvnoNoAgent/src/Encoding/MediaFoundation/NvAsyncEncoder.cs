/*
 * Declares a callback that receives an NV12 buffer with its stride, chroma offset and frame
 * dimensions.
 */
using System.Text.Json;
using EvnoNo.Agent.Capture.Windows;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace EvnoNo.Agent.Encoding.MediaFoundation;

public delegate void NvFrameCallback(ReadOnlySpan<byte> nv12, int stride, int chromaOffset, int width, int height);
