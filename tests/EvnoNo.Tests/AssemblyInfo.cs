// Tests point process-wide settings (DISPLAY, XDG_DATA_HOME, EVNONO_AUDIO_SOURCE) at their own
// folders and displays, so no two of them run at once.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
