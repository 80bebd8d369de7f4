using System.Diagnostics;

namespace EvnoNo.Agent.Clipboard;

/// <summary>
/// The CLIPBOARD selection of an X display, read and written through the xclip tool (Debian
/// package xclip). Text goes as UTF-8; files as a text/uri-list of file: URIs, the way file
/// managers copy them.
/// </summary>
/// <remarks>
/// X keeps no clipboard of its own: the program that copied serves the data. xclip -i therefore
/// stays in the background as the owner until something else is copied.
/// </remarks>
public sealed class X11Clipboard : IClipboardAccess
{
    private const string UriList = "text/uri-list";

    // An owner that does not answer would otherwise hold up the poll for good.
    private const int ReadTimeoutMs = 2000;

    private readonly string? _displayName;

    /// <param name="displayName">The display whose clipboard to use, e.g. ":0"; null uses $DISPLAY.</param>
    public X11Clipboard(string? displayName = null)
    {
        _displayName = displayName ?? Environment.GetEnvironmentVariable("DISPLAY");
    }

    public string? GetText() => Read(null);

    public void SetText(string text) => Write(null, text);

    public IReadOnlyList<string>? GetFiles()
    {
        var list = Read(UriList);
        if (list is null)
        {
            return null;
        }

        // Comment lines start with '#'; anything that is not a local file is left out.
        return list.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.StartsWith('#') && Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.IsFile)
            .Select(line => new Uri(line).LocalPath)
            .ToList();
    }

    public void SetFiles(IReadOnlyList<string> paths)
    {
        Write(UriList, string.Join("\r\n", paths.Select(path => new Uri(Path.GetFullPath(path)).AbsoluteUri)));
    }

    private string? Read(string? target)
    {
        string[] arguments = target is null ? ["-o"] : ["-o", "-t", target];
        // xclip fails when the clipboard is empty or holds no data of that kind.
        return Run(arguments, null, out var output) ? output : null;
    }

    private void Write(string? target, string data)
    {
        string[] arguments = target is null ? ["-i"] : ["-i", "-t", target];
        if (!Run(arguments, data, out _))
        {
            throw new InvalidOperationException("xclip could not take the clipboard.");
        }
    }

    private bool Run(string[] arguments, string? input, out string output)
    {
        output = string.Empty;
        var start = new ProcessStartInfo("xclip")
        {
            UseShellExecute = false,
            RedirectStandardInput = input is not null,
            // The background owner that -i leaves keeps whatever it inherited open, so its output
            // is not redirected: waiting for that would wait for the next copy.
            RedirectStandardOutput = input is null,
            RedirectStandardError = input is null,
        };
        start.ArgumentList.Add("-selection");
        start.ArgumentList.Add("clipboard");
        if (!string.IsNullOrEmpty(_displayName))
        {
            start.ArgumentList.Add("-display");
            start.ArgumentList.Add(_displayName);
        }
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // xclip is not installed.
            return false;
        }

        using (process)
        {
            Task<string>? read = null;
            if (input is not null)
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
            }
            else
            {
                read = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
            }

            // xclip -i returns once it owns the selection and has gone to the background.
            if (!process.WaitForExit(ReadTimeoutMs))
            {
                process.Kill();
                return false;
            }

            if (read is not null)
            {
                output = read.GetAwaiter().GetResult();
            }
            return process.ExitCode == 0;
        }
    }

    public void Dispose()
    {
    }
}
