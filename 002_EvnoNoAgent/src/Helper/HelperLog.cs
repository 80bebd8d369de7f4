using EvnoNo.Agent.Client;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// The helper's diagnostic log, a text file in the data directory of whoever runs it. Writing never
/// fails the caller; past 1 MB the file starts over, keeping the previous one beside it.
/// </summary>
public static class HelperLog
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly Lock Gate = new();

    public static string FilePath => Path.Combine(AgentSettings.DataDirectory, "helper.log");

    public static void Write(string line)
    {
        try
        {
            using (Gate.EnterScope())
            {
                Directory.CreateDirectory(AgentSettings.DataDirectory);
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length > MaxBytes)
                {
                    File.Move(FilePath, FilePath + ".old", overwrite: true);
                }

                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {line}{Environment.NewLine}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written is not a reason to stop.
        }
    }
}
