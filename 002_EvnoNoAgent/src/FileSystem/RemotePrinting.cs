using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace EvnoNo.Agent.FileSystem;

/// <summary>
/// Uzak yazdırma, sürücü olmadan: belge uzak makinede bir PDF'e dönüştürülüyor, aktarılıyor
/// ve gerekirse kendi makinenizde yazdırılıyor.
/// PDF dependency'si yok — dönüşüm Windows'un kendi "Microsoft Print to PDF" sürücüsüyle yapılıyor.
/// </summary>
public sealed record PrintRenderResult(bool Success, string? PdfPath, string? Error);

public static class RemotePrinting
{
    /// <summary>
    /// Extensions are matched case-insensitively, so "Rapor.PDF" qualifies; a path with no
    /// extension gives an empty extension and is refused.
    /// </summary>
    static readonly string[] Printable = [".pdf", ".txt", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];

    public static bool CanRender(string path) =>
        Printable.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Belgeyi "PDF'e yazdır" ile PDF'e döker; PDF ise doğrudan kopyalar.</summary>
    public static PrintRenderResult Render(string sourcePath)
    {
        if (!File.Exists(sourcePath)) return new PrintRenderResult(false, null, "Belge bulunamadı.");
        if (!CanRender(sourcePath))
            return new PrintRenderResult(false, null,
                $"'{Path.GetExtension(sourcePath)}' uzantılı belgeler uzaktan yazdırılamıyor. Dosyayı aktarıp kendi makinenizde açın.");

        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "EvnoNo", "print");
            Directory.CreateDirectory(directory);

            // PDF zaten PDF — PDF'e yazdırmaya gerek yok
            if (Path.GetExtension(sourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // The copy keeps the source file name, and overwrite replaces an earlier PDF of
                // the same name in the print folder.
                var direct = Path.Combine(directory, Path.GetFileName(sourcePath));
                File.Copy(sourcePath, direct, overwrite: true);
                return new PrintRenderResult(true, direct, null);
            }

            // This check comes after the PDF branch, so PDFs work on every OS and only conversion
            // needs Windows.
            if (!OperatingSystem.IsWindows())
                return new PrintRenderResult(false, null, "PDF dönüştürme şu an yalnızca Windows'ta destekleniyor.");

            return RenderWithMicrosoftPrintToPdf(sourcePath, directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PrintRenderResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// "Yazdır" fiilini, Microsoft'un PDF'e yazdırma sürücüsüne yayınlar
    /// ve beklenen adla oluşan PDF'i arar.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static PrintRenderResult RenderWithMicrosoftPrintToPdf(string sourcePath, string directory)
    {
        // Success is judged only by this name existing after the process exits: "rapor.txt" is
        // expected as "print/rapor.pdf", so a PDF of that name left by an earlier print goes first.
        var expected = Path.Combine(directory, Path.GetFileNameWithoutExtension(sourcePath) + ".pdf");
        File.Delete(expected);

        // The "printto" verb needs shell execute, and the printer name is quoted because it
        // contains spaces.
        var info = new ProcessStartInfo(sourcePath)
        {
            Verb = "printto",
            UseShellExecute = true,
            CreateNoWindow = true,
            Arguments = $"\"Microsoft Print to PDF\""
        };

        try
        {
            using var process = Process.Start(info);
            if (process is null) return new PrintRenderResult(false, null, "Yazdırma işlemi başlatılamadı.");
            // After 20 seconds this returns failure but leaves the process running.
            if (!process.WaitForExit(20_000))
                return new PrintRenderResult(false, null,
                    "Uzak makinede yazdırma penceresi açık kaldı. Oradaki kişinin kaydetmesi gerekiyor.");

            return File.Exists(expected)
                ? new PrintRenderResult(true, expected, null)
                : new PrintRenderResult(false, null,
                    "PDF oluşturulamadı. Belgeyi dosya olarak aktarıp kendi makinenizde yazdırın.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Shell execute throws this when no "printto" verb is registered for the file type.
            return new PrintRenderResult(false, null,
                $"Bu belge türü için yazdırma kayıtlı değil ({ex.Message}). Dosyayı aktarıp açın.");
        }
    }

    /// <summary>
    /// PDF'i bu makinede açar ya da doğrudan yazdırır.
    /// </summary>
    public static bool PrintLocally(string pdfPath, bool printDirectly)
    {
        if (!File.Exists(pdfPath)) return false;
        // Off Windows the shell verbs mean nothing: lp prints where it is installed, and what
        // fails to print is opened instead, as the "print" verb falls back below.
        if (!OperatingSystem.IsWindows())
            return printDirectly && TryRun("lp", pdfPath) || TryRun("xdg-open", pdfPath);
        try
        {
            // The process is not awaited, so true only means the shell started it.
            Process.Start(new ProcessStartInfo(pdfPath)
            {
                UseShellExecute = true,
                Verb = printDirectly ? "print" : "open"
            });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // If the "print" verb fails, it falls back to the default verb and opens the file
            // instead; a failed "open" is not retried.
            if (!printDirectly) return false;
            try
            {
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
                return true;
            }
            catch (Exception inner) when (inner is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Runs a tool on the file. One that fails says so at once; one still running after a few
    /// seconds (a viewer that stays open) is taken to have the file.
    /// </summary>
    static bool TryRun(string tool, string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(tool, [path]));
            return process is not null && (!process.WaitForExit(5_000) || process.ExitCode == 0);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
