/*
 * Supplies static Avalonia value converters that bindings reference to turn view-model values
 * (flags, names, file paths, byte counts, timestamps, pages, settings sections, severity strings)
 * into brushes, text, glyphs, bitmaps, cursors and booleans. Most are lambdas wrapped in
 * FuncValueConverter. Severity brushes are looked up in the running application's resources for
 * its active theme variant, and user-facing words go through Localizer. Two nested classes compare
 * an enum against a name passed as the binding parameter, and convert back to that enum when the
 * bound control reports true.
 */
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using EvnoNo.App.Localization;
using EvnoNo.App.ViewModels;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.App.Converters;

/// <summary>Reusable value converters for templates and bindings.</summary>
public static class AppConverters
{
    /// <summary>
    /// Yields null when no application is running, the key is not found for the active theme
    /// variant, or the resource is not a brush, so the bound property then receives null.
    /// </summary>
    private static IBrush? Resource(string key)
    {
        var application = Application.Current;
        return application is not null && application.TryGetResource(key, application.ActualThemeVariant, out var resource) ? resource as IBrush : null;
    }

    /// <summary>
    /// These create a new brush with a fixed hex colour on every conversion, so unlike the severity
    /// brushes they do not follow the theme.
    /// </summary>
    public static readonly IValueConverter OnlineBrush = new FuncValueConverter<bool, IBrush>(online => online ? new SolidColorBrush(Color.Parse("#2FBF71")) : new SolidColorBrush(Color.Parse("#646D84")));
    public static readonly IValueConverter ActivityBrush = new FuncValueConverter<bool, IBrush>(busy => busy ? new SolidColorBrush(Color.Parse("#31C77E")) : new SolidColorBrush(Color.Parse("#5B6478")));
    public static readonly IValueConverter OnlineText = new FuncValueConverter<bool, string>(online => Localizer.Get(online ? "Online" : "Offline"));
    public static readonly IValueConverter Initials = new FuncValueConverter<string?, string>(InitialsOf);

    /// <summary>The first letters of a name's first two words that start with a letter or digit ("Hank (vm)" gives H); "?" when there are none.</summary>
    public static string InitialsOf(string? name)
    {
        // Splits on spaces and drops empty parts, so "  ada  lovelace byron" gives "AL". Only the
        // first two qualifying words count. Null or blank input leaves nothing and falls through
        // to "?".
        var initials = new string((name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(static part => char.IsLetterOrDigit(part[0])).Take(2).Select(static part => char.ToUpperInvariant(part[0])).ToArray());
        return initials.Length == 0 ? "?" : initials;
    }
    public static readonly IValueConverter FavouriteGlyph = new FuncValueConverter<bool, string>(favourite => favourite ? "★" : "☆");
    public static readonly IValueConverter FavouriteBrush = new FuncValueConverter<bool, IBrush>(favourite => favourite ? new SolidColorBrush(Color.Parse("#E4B33C")) : new SolidColorBrush(Color.Parse("#646D84")));

    /// <summary>Decodes a saved thumbnail, tolerating partial or missing files.</summary>
    public static readonly IValueConverter Thumbnail = new FuncValueConverter<string?, Bitmap?>(path =>
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            // The whole file is copied into memory and the file stream is closed when this block
            // ends, so the bitmap decodes from the copy rather than the file.
            using var stream = File.OpenRead(path);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            // CopyTo leaves the copy positioned at its end. Without rewinding, the bitmap would
            // start reading with no data left.
            copy.Position = 0;
            return new Bitmap(copy);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException) { return null; }
    });

    /// <summary>Localized name of a quality preset, shown instead of its bare identifier.</summary>
    public static readonly IValueConverter QualityName = new FuncValueConverter<QualityPreset, string>(preset => preset switch
    {
        QualityPreset.Best => Localizer.Get("QualityBest"),
        QualityPreset.Speed => Localizer.Get("QualitySpeed"),
        QualityPreset.Bandwidth => Localizer.Get("QualityBandwidth"),
        _ => Localizer.Get("QualityAutomatic"),
    });

    /// <summary>
    /// The ConverterParameter must be the enum member's name as a string, such as a ShellPage or
    /// SettingsSection member.
    /// </summary>
    public static readonly IValueConverter PageIs = new PageMatchConverter();
    public static readonly IValueConverter SectionIs = new SectionMatchConverterTwoWay();

    /// <summary>Transfer sizes, scaled to the unit they are read in.</summary>
    public static readonly IValueConverter ByteSize = new FuncValueConverter<long, string>(value =>
    {
        if (value <= 0) return "0 B";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // The floor of log base 1024 picks the unit, capped at TB. For 1536, the log is about
        // 1.06, giving unit 1 and 1536/1024 = "1.5 KB". For 1023, the unit is 0, giving "1023 B".
        // The format shows at most one decimal.
        var unit = (int)Math.Min(Math.Floor(Math.Log(value, 1024)), units.Length - 1);
        return $"{value / Math.Pow(1024, unit):0.#} {units[unit]}";
    });

    /// <summary>How long ago something happened, in the largest sensible unit.</summary>
    public static readonly IValueConverter RelativeTime = new FuncValueConverter<DateTimeOffset?, string>(value =>
    {
        if (value is not { } time) return Localizer.Get("Never");
        var span = DateTimeOffset.UtcNow - time;
        // Each unit is truncated, so 90 minutes shows "1h". A time in the future gives a negative
        // span and shows "<1m". From seven days on, it shows the local short date in the current
        // culture.
        return span.TotalMinutes < 1 ? "<1m"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes}m"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours}h"
            : span.TotalDays < 7 ? $"{(int)span.TotalDays}d"
            : time.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
    });

    /// <summary>Attention-icon severity resolved to its themed colour, shared by the list and detail views.</summary>
    public static readonly IValueConverter SeverityBrush = new FuncValueConverter<string?, IBrush?>(
        severity => Resource(severity switch { "Success" => "SdSuccessBrush", "Warning" => "SdWarningBrush", "Critical" => "SdDangerBrush", _ => "SdAccentBrush" }));
    /// <summary>
    /// This is the softer companion of SeverityBrush. Null or unrecognised severities fall back to
    /// the accent resource.
    /// </summary>
    public static readonly IValueConverter SeveritySoftBrush = new FuncValueConverter<string?, IBrush?>(
        severity => Resource(severity switch { "Success" => "SdSuccessSoftBrush", "Warning" => "SdWarningSoftBrush", "Critical" => "SdDangerSoftBrush", _ => "SdAccentSoftBrush" }));
    public static readonly IValueConverter SeverityGlyph = new FuncValueConverter<string?, string>(
        severity => severity switch { "Success" => "✓", "Warning" => "⚠", "Critical" => "⛔", _ => "⚑" });

    public static readonly IValueConverter LinkCursor = new FuncValueConverter<bool, Avalonia.Input.Cursor>(
        isLink => new Avalonia.Input.Cursor(isLink ? Avalonia.Input.StandardCursorType.Hand : Avalonia.Input.StandardCursorType.Arrow));
    /// <summary>
    /// Negative counts also give false.
    /// </summary>
    public static readonly IValueConverter NotZero = new FuncValueConverter<int, bool>(value => value > 0);

    public static readonly IValueConverter Remaining = new FuncValueConverter<DateTimeOffset, string>(value =>
    {
        // Zero or negative time left shows as expired. Otherwise the value is rounded up in its
        // unit, so 30.5 minutes left shows 31 through the one-placeholder localized "LeftMinutes"
        // format.
        var left = value - DateTimeOffset.UtcNow;
        return left.Ticks <= 0 ? Localizer.Get("Expired")
            : left.TotalHours < 1 ? string.Format(CultureInfo.CurrentCulture, Localizer.Get("LeftMinutes"), (int)Math.Ceiling(left.TotalMinutes))
            : left.TotalDays < 1 ? string.Format(CultureInfo.CurrentCulture, Localizer.Get("LeftHours"), (int)Math.Ceiling(left.TotalHours))
            : string.Format(CultureInfo.CurrentCulture, Localizer.Get("LeftDays"), (int)Math.Ceiling(left.TotalDays));
    });

    private sealed class PageMatchConverter : IValueConverter
    {
        /// <summary>
        /// Gives false unless the value is a ShellPage, the parameter is a string, and that string
        /// parses to the same member.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is ShellPage page && parameter is string name && Enum.TryParse<ShellPage>(name, out var target) && page == target;
        /// <summary>
        /// Only a true value, such as a checked toggle, selects the page. False returns DoNothing,
        /// so unchecking one control never overwrites the page another control selected.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true && parameter is string name && Enum.TryParse<ShellPage>(name, out var page) ? page : BindingOperations.DoNothing;
    }

    private sealed class SectionMatchConverterTwoWay : IValueConverter
    {
        /// <summary>
        /// This mirrors the page converter for SettingsSection: it is true only when the parsed
        /// parameter equals the bound section, and on convert-back only a true value writes the
        /// section.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is SettingsSection section && parameter is string name && Enum.TryParse<SettingsSection>(name, out var target) && section == target;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true && parameter is string name && Enum.TryParse<SettingsSection>(name, out var target) ? target : BindingOperations.DoNothing;
    }
}
