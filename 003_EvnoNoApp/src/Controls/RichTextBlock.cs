/*
 * Turns a small line-based markup into a vertical stack of text blocks. Each non-blank line
 * becomes a heading, a bullet or a paragraph, and bold spans and http(s) links inside it become
 * styled runs. Setting Markup rebuilds everything and replaces Content. LinkHandler is read only
 * when a link is pressed, so changing it needs no rebuild.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace EvnoNo.App.Controls;

/// <summary>
/// A small Markdown-subset renderer: headings, bullets, bold text and links.
/// </summary>
public sealed partial class RichTextBlock : ContentControl
{
    public static readonly StyledProperty<string?> MarkupProperty =
        AvaloniaProperty.Register<RichTextBlock, string?>(nameof(Markup));

    public static readonly StyledProperty<Action<string>?> LinkHandlerProperty =
        AvaloniaProperty.Register<RichTextBlock, Action<string>?>(nameof(LinkHandler));

    static RichTextBlock()
    {
        // Only Markup changes trigger a rebuild; each rebuild creates a new panel and discards the
        // old blocks along with their press handlers.
        MarkupProperty.Changed.AddClassHandler<RichTextBlock>((control, _) => control.Rebuild());
    }

    public string? Markup { get => GetValue(MarkupProperty); set => SetValue(MarkupProperty, value); }
    public Action<string>? LinkHandler { get => GetValue(LinkHandlerProperty); set => SetValue(LinkHandlerProperty, value); }

    private void Rebuild()
    {
        var panel = new StackPanel { Spacing = 10 };
        var lines = (Markup ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
        {
            // Trailing whitespace is dropped, so whitespace-only lines are skipped. Leading spaces
            // are kept, so "  - x" renders as a paragraph, not a bullet.
            var entry = line.TrimEnd();
            if (entry.Length == 0) continue;
            // A marker only counts when a space follows it: "#x" or "-x" stay plain paragraphs.
            if (entry.StartsWith("# ", StringComparison.Ordinal))
            {
                panel.Children.Add(Heading(entry[2..], 17));
            }
            else if (entry.StartsWith("## ", StringComparison.Ordinal))
            {
                panel.Children.Add(Heading(entry[3..], 15));
            }
            else if (entry.StartsWith("- ", StringComparison.Ordinal))
            {
                panel.Children.Add(Bullet(entry[2..]));
            }
            else
            {
                panel.Children.Add(Paragraph(entry));
            }
        }
        Content = panel;
    }

    private TextBlock Heading(string text, double size)
    {
        // Building on Paragraph lets headings carry bold text and links too.
        var block = Paragraph(text);
        block.FontSize = size;
        block.FontWeight = FontWeight.SemiBold;
        return block;
    }

    private Control Bullet(string text)
    {
        var paragraph = Paragraph(text);
        paragraph.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The paragraph fills what the bullet leaves, so a long item wraps at the control's width.
        return new DockPanel
        {
            HorizontalSpacing = 9,
            Children =
            {
                new TextBlock
                {
                    Text = "•",
                    VerticalAlignment = VerticalAlignment.Top,
                    Opacity = 0.6
                },
                paragraph
            }
        };
    }

    private TextBlock Paragraph(string text)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 21 };
        var matches = InlinePattern().Matches(text);
        if (matches.Count == 0)
        {
            block.Text = text;
            return block;
        }

        block.Inlines = new InlineCollection();
        var cursor = 0;
        foreach (Match match in matches)
        {
            if (match.Index > cursor) block.Inlines?.Add(new Run(text[cursor..match.Index]));
            if (match.Groups["bold"].Success)
            {
                block.Inlines?.Add(new Run(match.Groups["bold"].Value) { FontWeight = FontWeight.SemiBold });
            }
            else
            {
                var label = match.Groups["label"].Value;
                var url = match.Groups["url"].Value;
                var application = Application.Current;
                IBrush? accent = null;
                // The accent brush comes from the app's current theme; with no application, or a
                // resource that is not a brush, links fall back to RoyalBlue.
                if (application is not null && application.TryGetResource("SdAccentBrush",
                    application.ActualThemeVariant, out var value))
                {
                    accent = value as IBrush;
                }
                // The link's characters within the paragraph: a press opens this link only when it
                // lands on one of them.
                var start = block.Inlines?.Text?.Length ?? 0;
                block.Inlines?.Add(new Run(label) { Foreground = accent ?? Brushes.RoyalBlue, TextDecorations = TextDecorations.Underline });
                // The hand cursor covers the whole block, not just the link text.
                block.Cursor = new Cursor(StandardCursorType.Hand);
                // Each link adds its own handler to the same block and checks only its own range,
                // so a paragraph with several links opens just the one pressed.
                block.PointerPressed += (_, e) =>
                {
                    var hit = block.TextLayout.HitTestPoint(e.GetPosition(block));
                    var index = hit.CharacterHit.FirstCharacterIndex;
                    if (hit.IsInside && index >= start && index < start + label.Length) LinkHandler?.Invoke(url);
                };
            }
            cursor = match.Index + match.Length;
        }
        // Text after the last match becomes a final plain run.
        if (cursor < text.Length) block.Inlines?.Add(new Run(text[cursor..]));
        return block;
    }

    /// <summary>
    /// Bold matches "**" around text without asterisks; links need an http(s) URL that ends at
    /// whitespace or ")". Any other brackets or asterisks stay literal.
    /// </summary>
    [GeneratedRegex("\\*\\*(?<bold>[^*]+)\\*\\*|\\[(?<label>[^\\]]+)\\]\\((?<url>https?://[^\\s)]+)\\)")]
    private static partial Regex InlinePattern();
}
