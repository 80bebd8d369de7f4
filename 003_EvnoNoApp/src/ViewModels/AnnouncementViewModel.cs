/*
 * Shows one announcement as a modal, exposing its text, action and image fields for binding. When
 * an image URL is present, the constructor starts a background download whose decoded bitmap is
 * set on the UI thread. The three link commands all go through Open, which only launches absolute
 * http or https addresses. Dismissal is gated by the announcement's Dismissible flag.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Protocol.Contracts;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace EvnoNo.App.ViewModels;

/// <summary>
/// Bir duyuruyu operatöre gösteren modal. Görsel arka planda <see cref="Avalonia.Media.Imaging.Bitmap"/> olarak yüklenir; ağ
/// hatası ya da bozuk bir resim diyaloğun geri kalanını engellemez.
/// </summary>
public sealed partial class AnnouncementViewModel : ModalViewModel
{
    private readonly Announcement _announcement;

    [ObservableProperty]
    private Bitmap? _picture;

    public AnnouncementViewModel(Announcement announcement)
    {
        _announcement = announcement;
        if (HasImage)
        {
            // Not awaited, so the constructor returns at once and Picture stays null until the
            // download finishes.
            _ = LoadPictureAsync();
        }
    }

    private async Task LoadPictureAsync()
    {
        try
        {
            // Exceeding the 30-second timeout surfaces as TaskCanceledException, which the filter
            // below swallows.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using HttpResponseMessage response = await client.GetAsync(_announcement.ImageUrl).ConfigureAwait(true);
            response.EnsureSuccessStatusCode();

            await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory).ConfigureAwait(true);
            // Rewinds the buffer after the copy; without this the Bitmap would start reading at
            // the end of the data.
            memory.Position = 0;

            var bitmap = new Bitmap(memory);
            // The property is set through the UI dispatcher so bindings are updated on the UI
            // thread.
            Dispatcher.UIThread.Post(() => Picture = bitmap);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException or NotSupportedException)
        {
            // Görsel gelmedi: başlık, metin ve eylem yine de gösterilir.
        }
    }

    public string Title => _announcement.Title;

    public string Body => _announcement.Body;

    public string ImageUrl => _announcement.ImageUrl;

    public bool HasImage => !string.IsNullOrWhiteSpace(_announcement.ImageUrl);

    /// <summary>
    /// A click target only matters when there is an image to click.
    /// </summary>
    public bool HasImageLink => HasImage && !string.IsNullOrWhiteSpace(_announcement.ImageLinkUrl);

    [RelayCommand]
    private void OpenImageLink() => Open(_announcement.ImageLinkUrl);

    public string ActionLabel => _announcement.ActionLabel;

    /// <summary>
    /// Both parts are required; a label with a blank URL hides the action.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(_announcement.ActionLabel) && !string.IsNullOrWhiteSpace(_announcement.ActionUrl);

    public string PublishedBy => _announcement.PublishedBy;

    public string Severity => _announcement.Severity;

    /// <summary>
    /// Başlığın önüne konan simge. "none" simgeyi kaldırır; bilinmeyen ya da boş bir simge adı önem derecesinin işaretine düşer.
    /// </summary>
    public string Glyph => _announcement.Icon?.ToLowerInvariant() switch
    {
        "none" => string.Empty,
        "megaphone" => "📣",
        "gift" => "🎁",
        "star" => "★",
        "update" => "⬆",
        "calendar" => "🗓",
        "shield" => "⛨",
        "check" => "✓",
        "warning" => "⚠",
        "stop" => "⛔",
        "info" => "ℹ",
        _ => SeverityGlyph(_announcement.Severity)
    };

    /// <summary>
    /// An Icon of "none" yields an empty glyph, so this is false.
    /// </summary>
    public bool HasGlyph => Glyph.Length > 0;

    /// <summary>
    /// Unlike Icon, severity is matched case-sensitively, so "warning" falls through to the flag.
    /// </summary>
    private static string SeverityGlyph(string severity) => severity switch
    {
        "Success" => "✓",
        "Warning" => "⚠",
        "Critical" => "⛔",
        _ => "⚑"
    };

    public override bool CanDismiss => _announcement.Dismissible;

    /// <summary>
    /// Ignores the call on non-dismissible announcements, so a direct call cannot close them.
    /// </summary>
    public override void Dismiss()
    {
        if (CanDismiss)
        {
            base.Dismiss();
        }
    }

    [RelayCommand]
    private void OpenAction() => Open(_announcement.ActionUrl);

    /// <summary>Metindeki bir bağlantıyı açar.</summary>
    [RelayCommand]
    private void OpenLink(string? url) => Open(url);

    private static void Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // Shell execution hands the address to the system's default handler.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Varsayılan tarayıcı yok ya da bağlantı açılamadı: diyalog açık kalır.
        }
    }
}
