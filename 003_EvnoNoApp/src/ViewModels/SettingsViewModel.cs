using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Encoding;
using EvnoNo.Agent.Helper;
using EvnoNo.Agent.Session;
using EvnoNo.App.Localization;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.App.ViewModels;

/// <summary>Ayarlar penceresinin görünüm modeli.</summary>
public sealed partial class SettingsViewModel(ShellViewModel shell) : ViewModelBase
{
    private readonly ShellViewModel _shell = shell;

    /// <summary>
    /// Shared with the shell, so every save here changes the shell's settings too.
    /// </summary>
    public AgentSettings Settings => _shell.Settings;

    /// <summary>Sağ panelin hangi bölümü gösterildiği.</summary>
    [ObservableProperty]
    private SettingsSection _section = SettingsSection.Install;
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>Parola kutusu her zaman boş başlar.</summary>
    [ObservableProperty]
    private string _newUnattendedPassword = string.Empty;

    /// <summary>Parola asgari uzunluğu.</summary>
    public int MinimumPasswordLength =>
        Math.Max(8, Policy.MinimumPasswordLength ?? 0);

    /// <summary>Desteklenen diller.</summary>
    public IReadOnlyList<AppLanguage> Languages => Localizer.Languages;

    private AppLanguage _selectedLanguage = Localizer.Instance.Current;

    /// <summary>Seçili arayüz dili.</summary>
    public AppLanguage SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // SetProperty returns false for the same language, so nothing is switched or saved.
            if (!SetProperty(ref _selectedLanguage, value)) return;
            // The UI language switches first, then its code is persisted.
            Localizer.Instance.Current = value;
            Settings.Language = value.Code;
            Settings.Save();
        }
    }

    // ---------- Hakkında ----------

    /// <summary>Yükseltme yeteneğinin yerelleştirilmiş açıklaması.</summary>
    public string ElevationCapability => Localizer.Get(ElevationService.DescribeCapability());

    /// <summary>Bu cihazın kimlik parmak izi.</summary>
    public string DeviceFingerprint => _shell.Agent.Identity.Fingerprint;

    /// <summary>Bu cihazın sayısal bağlantı kimliği.</summary>
    public string DeviceNumericId => _shell.NumericId;

    /// <summary>Uygulama sürümü.</summary>
    public string AppVersion => Protocol.AppVersion.Current;

    /// <summary>Ürün adı.</summary>
    public static string ProductName => "EvnoNo";

    /// <summary>Güncelleme kanalı.</summary>
    public string UpdateChannelLabel
        => Localizer.Format("SetUpdateChannel", Settings.UpdateChannel);

    /// <summary>Uygulama veri klasörü.</summary>
    public static string DataDirectory => AgentSettings.DataDirectory;

    /// <summary>Veri klasörünü dosya yöneticisinde açar.</summary>
    [RelayCommand]
    private void OpenDataFolder()
    {
        // The folder is created first so the shell has something to open. Only the listed
        // exceptions become a status message; others propagate.
        try
        {
            Directory.CreateDirectory(AgentSettings.DataDirectory);
            // Shell execute opens the folder in the system file manager instead of running it.
            Process.Start(new ProcessStartInfo
            {
                FileName = AgentSettings.DataDirectory,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void CheckForUpdates()
        => _shell.CheckForUpdatesNowCommand.Execute(null);

    /// <summary>Ürün satıcısı.</summary>
    public string Vendor
        => typeof(SettingsViewModel).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company
           ?? "Zalbeno Yazılım";
           
    /// <summary>Telif hakkı notu.</summary>
    public string Copyright
        => typeof(SettingsViewModel).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
           ?? "© 2026 Zalbeno Yazılım";
    /// <summary>Ürün iletişim adresi.</summary>
    public string VendorEmail
        => "info@zalbeno.example";

    // ---------- Görünüm ----------

    /// <summary>Koyu tema seçimi; değişince ThemeChanged bildirilir.</summary>
    public bool DarkTheme
    {
        get => Settings.DarkTheme;
        // ThemeChanged fires only for a real change, after the save.
        set => Write(v => Settings.DarkTheme = v, value, Settings.DarkTheme, () => ThemeChanged?.Invoke(value));
    }

    /// <summary>Karşı tarafa gösterilen cihaz adı.</summary>
    public string DisplayName
    {
        get => Settings.ResolveDisplayName();
        // The comparison uses the raw stored name, where null counts as empty, not the resolved
        // name. Writing back the resolved fallback when nothing is stored therefore saves it
        // explicitly.
        set => Write(v => Settings.DisplayName = v, value, Settings.DisplayName ?? string.Empty);
    }

    /// <summary>Cihaz için isteğe bağlı takma ad; boş bırakılırsa silinir.</summary>
    public string Alias
    {
        get => Settings.Alias ?? string.Empty;
        // Blank or whitespace input clears the alias to null. Any other input is stored trimmed.
        set => Write(v => Settings.Alias = string.IsNullOrWhiteSpace(v) ? null : v.Trim(), value, Settings.Alias ?? string.Empty);
    }

    /// <summary>Tema değiştiğinde yeni değerle tetiklenir.</summary>
    public event Action<bool>? ThemeChanged;

    /// <summary>Bu değer ilkeyle kilitli mi.</summary>
    public bool IsLocked(string key) => Policy.IsLocked(key);

    /// <summary>Gözetimsiz erişim ayarı ilkeyle düzenlenebilir mi.</summary>
    public bool CanEditUnattendedAccess =>
        Policy.AllowUnattendedAccess != false
        && !IsLocked(nameof(ClientPolicy.AllowUnattendedAccess));

    /// <summary>Oturum parolası seçimi ilkeyle düzenlenebilir mi.</summary>
    public bool CanEditSessionPassword =>
        Policy.AllowSessionPassword != false
        && !IsLocked(nameof(ClientPolicy.AllowSessionPassword));

    /// <summary>Yükselme yalnızca ilke izin veriyorsa seçilebilir.</summary>
    public bool CanEditElevation =>
        Policy.AllowElevation != false
        && !IsLocked(nameof(ClientPolicy.AllowElevation));

    // ---------- Gizli masaüstü ----------

    /// <summary>Bu çalışma zamanı gizli masaüstünü destekliyor mu.</summary>
    public bool ShowSecureDesktopSetting => SecureDesktopPolicy.IsSupported;

    /// <summary>Gizli masaüstü ayarı değiştirilebilir mi.</summary>
    public bool CanEditSecureDesktop => SecureDesktopPolicy.CanChange;

    /// <summary>Yükseltme istemleri gizli masaüstünde gösterilsin mi.</summary>
    public bool PromptsOnSecureDesktop
    {
        get => SecureDesktopPolicy.PromptsOnSecureDesktop;
        set
        {
            // This compares with the live system setting; nothing is kept in Settings.
            if (value == SecureDesktopPolicy.PromptsOnSecureDesktop) return;
            // On failure the status holds a localized message. On success it is cleared to null.
            SecureDesktopStatus = SecureDesktopPolicy.TrySet(value)
                ? null
                : Localizer.Get("SecureDesktopNeedsAdmin");
            // This is raised even when TrySet fails, so the bound control re-reads the real state
            // and springs back.
            OnPropertyChanged(nameof(PromptsOnSecureDesktop));
            OnPropertyChanged(nameof(SecureDesktopStatus));
        }
    }

    /// <summary>Son değişikliğin sonucu; başarılıysa boş.</summary>
    public string? SecureDesktopStatus { get; private set; }

    /// <summary>Dosya aktarımı ayarı ilkeyle düzenlenebilir mi.</summary>
    public bool CanEditFileTransfer =>
        Policy.AllowFileTransfer != false
        && !IsLocked(nameof(ClientPolicy.AllowFileTransfer));

    /// <summary>Kayıt ayarı ilkeyle düzenlenebilir mi.</summary>
    public bool CanEditRecording =>
        Policy.AllowSessionRecording != false
        && !IsLocked(nameof(ClientPolicy.AllowSessionRecording));

    /// <summary>Kapatınca süreç çıkmaz; uygulama tepsi alanına iner.</summary>
    public bool MinimiseToTray
    {
        get => Settings.MinimiseToTray;
        set => Write(v => Settings.MinimiseToTray = v, value, Settings.MinimiseToTray);
    }

    // ---------- Bağlantı ----------

    /// <summary>Uygulama açılınca gelen bağlantılar için dinlemeye başlasın mı.</summary>
    public bool StartHostOnLaunch
    {
        get => Settings.StartHostOnLaunch;
        set => Write(v => Settings.StartHostOnLaunch = v, value, Settings.StartHostOnLaunch);
    }
    /// <summary>Doğrudan bağlantılara izin veriliyor mu.</summary>
    public bool AllowDirectConnections => Settings.AllowDirectConnections;

    /// <summary>Doğrudan bağlantıların dinlendiği bağlantı noktası.</summary>
    public int DirectPort => Settings.DirectPort;


    /// <summary>Açılışta başlatma ayarı ilkeyle kilitli değil mi.</summary>
    public bool CanEditStartOnLaunch => !IsLocked(nameof(ClientPolicy.StartHostOnLaunch));

    /// <summary>Yerel ağ keşfi ayarı ilkeyle kilitli değil mi.</summary>
    public bool CanEditLanDiscovery => !IsLocked(nameof(ClientPolicy.AllowLanDiscovery));

    /// <summary>Bağlantı denetimlerinden en az biri ilke tarafından kilitli mi.</summary>
    public bool HasLockedConnectionSettings => !CanEditStartOnLaunch || !CanEditLanDiscovery;
    /// <summary>Yerel ağdaki cihazları aramaya izin verir.</summary>
    public bool LanDiscoveryEnabled
    {
        get => Settings.LanDiscoveryEnabled;
        set => Write(v => Settings.LanDiscoveryEnabled = v, value, Settings.LanDiscoveryEnabled);
    }
    

    /// <summary>Alınan dosyaların gideceği klasör.</summary>
    public string DownloadDirectory
    {
        get => Settings.ResolveDownloadDirectory();
        // As with DisplayName, the comparison uses the stored value, not the resolved folder.
        set => Write(v => Settings.DownloadDirectory = v, value, Settings.DownloadDirectory ?? string.Empty);
    }

    /// <summary>Pano eşitlemesi açık mı.</summary>
    public bool ClipboardSyncEnabled
    {
        get => Settings.ClipboardSyncEnabled;
        set => Write(v => Settings.ClipboardSyncEnabled = v, value, Settings.ClipboardSyncEnabled);
    }

    /// <summary>Panodaki dosyalar da taşınsın mı. Kapalıyken yalnızca metin akar.</summary>
    public bool ClipboardFilesEnabled
    {
        get => Settings.ClipboardFilesEnabled;
        set => Write(v => Settings.ClipboardFilesEnabled = v, value, Settings.ClipboardFilesEnabled);
    }
    /// <summary>Uzak yazdırma açık mı.</summary>
    public bool RemotePrintingEnabled
    {
        get => Settings.RemotePrintingEnabled;
        set => Write(v => Settings.RemotePrintingEnabled = v, value, Settings.RemotePrintingEnabled);
    }

    /// <summary>Gelen belgeler sorulmadan varsayılan yazıcıya gönderilsin mi.</summary>
    public bool PrintOnArrival
    {
        get => Settings.PrintOnArrival;
        set => Write(v => Settings.PrintOnArrival = v, value, Settings.PrintOnArrival);
    }
    /// <summary>Her oturum kendiliğinden kaydedilsin mi.</summary>
    public bool AutoRecordSessions
    {
        get => Settings.AutoRecordSessions;
        set => Write(v => Settings.AutoRecordSessions = v, value, Settings.AutoRecordSessions);
    }

    /// <summary>Gelen oturumlar da kaydedilsin mi.</summary>
    public bool RecordIncomingSessions
    {
        get => Settings.RecordIncomingSessions;
        set => Write(v => Settings.RecordIncomingSessions = v, value, Settings.RecordIncomingSessions);
    }

    /// <summary>Klasör seçtiren iletişim kutusu; yoksa seçim yapılmaz.</summary>
    public static Func<Task<string?>>? FolderPicker { get; set; }

    /// <summary>Kaydetme klasörünü seçtiren eylem.</summary>
    [RelayCommand]
    private async Task PickRecordingFolderAsync()
    {
        // With no picker set, the command does nothing.
        if (FolderPicker is null) return;
        // Resuming on the captured context keeps the bound property set on the UI thread.
        var folder = await FolderPicker().ConfigureAwait(true);
        // A null or empty result means the dialog was cancelled; the folder stays unchanged.
        if (!string.IsNullOrEmpty(folder)) RecordingDirectory = folder;
    }

    /// <summary>Oturum kayıtlarının yazıldığı klasör.</summary>
    public string RecordingDirectory
    {
        // With nothing stored, the recorder's default folder is shown, but the setter compares
        // with empty.
        get => Settings.RecordingDirectory ?? SessionRecorder.DefaultDirectory;
        set => Write(v => Settings.RecordingDirectory = v, value,
            Settings.RecordingDirectory ?? string.Empty);
    }

    /// <summary>Uyuyan bilgisayara bağlanırken uyanma paketi gönderilsin mi.</summary>
    public bool WakeBeforeConnecting
    {
        get => Settings.WakeBeforeConnecting;
        set => Write(v => Settings.WakeBeforeConnecting = v, value, Settings.WakeBeforeConnecting);
    }

    /// <summary>Bölüm listesindeki seçimi uygular.</summary>
    [RelayCommand]
    private void SelectSection(SettingsSection section) => Section = section;

    // ---------- Uzaktan erişim ----------

    /// <summary>O anlık oturum parolasını yeniden üretir.</summary>
    [RelayCommand]
    private void RegenerateSessionPassword()
    {
        _shell.RegenerateSessionPassword();
    }

    // ---------- Otomatik başlatma ----------

    /// <summary>Oturum açıldığında arka planda başlaması isteniyor mu.</summary>
    public bool StartWithWindows
    {
        // This is always false off Windows and reflects the system registration, not Settings.
        get => OperatingSystem.IsWindows() && InstallationService.StartsWithSystem();
        set
        {
            // Setting the current state again, or any value off Windows, is ignored.
            if (!OperatingSystem.IsWindows() || value == StartWithWindows) return;

            // A failed registration only sets a status message and does not throw.
            if (!InstallationService.SetStartWithSystem(value))
                StatusMessage = Localizer.Get("AutoStartNeedsInstall");

            // This is raised on success and on failure, so the toggle reflects the real
            // registration afterwards.
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    /// <summary>Yalnızca kurulmuş bir sürüm otomatik başlatmayı kendisine bağlayabilir.</summary>
    public bool CanStartWithWindows =>
        OperatingSystem.IsWindows() && InstallationService.Describe().IsInstalled;

    // ---------- Kalite ve görüntü ----------

    /// <summary>Kalite hazır ayarları.</summary>
    public IReadOnlyList<QualityPreset> QualityPresets { get; } =
        Enum.GetValues<QualityPreset>();

    /// <summary>Varsayılan kalite tercihi.</summary>
    public QualityPreset DefaultQuality
    {
        get => Settings.DefaultQuality;
        set => Write(v => Settings.DefaultQuality = v, value, Settings.DefaultQuality);
    }

    /// <summary>Görüntü pencereye sığdırılsın mı.</summary>
    public bool ScaleToFit
    {
        get => Settings.ScaleToFit;
        set => Write(v => Settings.ScaleToFit = v, value, Settings.ScaleToFit);
    }

    /// <summary>Görüntü kiplerinin yerelleştirilmiş adları.</summary>
    public IReadOnlyList<string> ViewModes =>
        [Localizer.Get("ViewFit"), Localizer.Get("ViewActualSize")];

    /// <summary>Pencereye sığdırma tercihi.</summary>
    public string DefaultViewMode
    {
        get => ViewModes[ScaleToFit ? 0 : 1];
        set
        {
            // Only the exact index-0 label means fit. Any other string means actual size.
            var fit = value == ViewModes[0];
            if (fit == ScaleToFit) return;
            ScaleToFit = fit;
            // Write raises only ScaleToFit, so this label has to be raised separately.
            OnPropertyChanged(nameof(DefaultViewMode));
        }
    }

    /// <summary>Kare hızı seçenekleri.</summary>
    public IReadOnlyList<string> FrameRates =>
        [Localizer.Get("FrameRateAuto"), "15", "20", "30", "45", "60"];

    /// <summary>Yakalanan ekranın en yüksek kare hızı; 0 ise otomatik.</summary>
    public string CaptureFrameRate
    {
        // Any stored value of 0 or less is shown as the auto label, not as a number.
        get => Settings.CaptureFrameRate > 0
            ? Settings.CaptureFrameRate.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : FrameRates[0];
        set
        {
            var fps = int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
            // Text that is not an integer parses as 0, which means automatic. The localized "auto"
            // label from FrameRates[0] lands here. Examples: "30" becomes 30, and the auto label
            // becomes 0.
            Write(x => Settings.CaptureFrameRate = x, fps, Settings.CaptureFrameRate);
        }
    }

    /// <summary>Video kodeği seçeneklerinin etiketleri.</summary>
    public IReadOnlyList<string> VideoCodecs =>
        [Localizer.Format("CodecAutomatic", H264Available ? "H.264" : "JPEG"), "H.264", Localizer.Get("CodecJpeg")];

    /// <summary>Video kodeği tercihi; değişince kod çözücüye bildirilir.</summary>
    public string VideoCodec
    {
        // The match ignores case. A null or unknown stored value shows as automatic.
        get => Settings.VideoCodec?.ToLowerInvariant() switch
        {
            "h264" => VideoCodecs[1],
            "jpeg" => VideoCodecs[2],
            _ => VideoCodecs[0],
        };
        set
        {
            // Labels are compared with the list as it is now, in the current language. Anything
            // that is not the H.264 or JPEG label becomes "auto".
            var codec = value == VideoCodecs[1] ? "h264"
                : value == VideoCodecs[2] ? "jpeg" : "auto";
            // A null stored codec counts as "auto", so picking automatic when nothing is stored
            // writes nothing. The decoder preference is updated only after a real change has been
            // saved.
            Write(v => Settings.VideoCodec = v, codec, Settings.VideoCodec ?? "auto",
                afterSave: () => FrameDecoder.PreferredCodec = codec);
        }
    }

    /// <summary>H.264 kod çözme destekleniyor mu.</summary>
    public static bool H264Available => FrameDecoder.SupportedCodecs.Length > 0;

    /// <summary>Ses aktarımı açık mı.</summary>
    public bool AudioEnabled
    {
        get => Settings.AudioEnabled;
        set => Write(v => Settings.AudioEnabled = v, value, Settings.AudioEnabled);
    }

    /// <summary>Ses gönderiminin düzeyi.</summary>
    public int AudioVolume
    {
        get => Settings.AudioVolume;
        set => Write(v => Settings.AudioVolume = v, value, Settings.AudioVolume);
    }
    /// <summary>Sunucu adresi.</summary>
    public string ServerUrl => Settings.ServerUrl;

    /// <summary>Sunucu adresi değiştirilebilir mi.</summary>
    public bool CanChangeServer => _shell.Deployment.AllowServerChange;

    /// <summary>Sunucu adresi ilkeyle kilitliyken kullanıcıya gösterilen not.</summary>
    public string ServerLockNote => CanChangeServer ? string.Empty : "Sunucu adresi kurulum tarafından belirlenir ve buradan değiştirilemez.";
    // ---------- İlke ----------

    /// <summary>Yürürlükteki ilke.</summary>
    public ClientPolicy Policy { get; private set; } = new();

    /// <summary>Yeni ilkeyi uygular ve tüm bağlamaları yeniler.</summary>
    public void OnPolicyApplied(ClientPolicy policy)
    {
        Policy = policy;
        // An empty property name tells bindings that every property changed, so all CanEdit and
        // lock bindings refresh.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Oturum bitince hesap kilitlensin mi.</summary>
    public bool LockAccountOnSessionEnd
    {
        get => Settings.LockAccountOnSessionEnd;
        set => Write(v => Settings.LockAccountOnSessionEnd = v, value, Settings.LockAccountOnSessionEnd);
    }

    /// <summary>Giriş engellendiğinde bildirim gösterilsin mi.</summary>
    public bool ShowNoticeWhenInputBlocked
    {
        get => Settings.ShowNoticeWhenInputBlocked;
        set => Write(v => Settings.ShowNoticeWhenInputBlocked = v, value, Settings.ShowNoticeWhenInputBlocked);
    }

    /// <summary>Dosya yöneticisine izin verilsin mi.</summary>
    public bool AllowFileManager
    {
        get => Settings.AllowFileManager;
        set => Write(v => Settings.AllowFileManager = v, value, Settings.AllowFileManager);
    }

    /// <summary>Sistem bilgisi isteklerine izin verilsin mi.</summary>
    public bool AllowSystemInfoRequests
    {
        get => Settings.AllowSystemInfoRequests;
        set => Write(v => Settings.AllowSystemInfoRequests = v, value, Settings.AllowSystemInfoRequests);
    }

    /// <summary>Ekran üzerine çizime izin verilsin mi.</summary>
    public bool AllowDrawing
    {
        get => Settings.AllowDrawing;
        set => Write(v => Settings.AllowDrawing = v, value, Settings.AllowDrawing);
    }

    /// <summary>TCP tünellerine izin verilsin mi.</summary>
    public bool AllowTcpTunnels
    {
        get => Settings.AllowTcpTunnels;
        set => Write(v => Settings.AllowTcpTunnels = v, value, Settings.AllowTcpTunnels);
    }

    /// <summary>Karşı tarafın oturumu kaydetmesine izin verilsin mi.</summary>
    public bool AllowRemoteRecording
    {
        get => Settings.AllowRemoteRecording;
        set => Write(v => Settings.AllowRemoteRecording = v, value, Settings.AllowRemoteRecording);
    }
    /// <summary>Etkileşimli erişimde her seferinde sorulsun.</summary>
    public bool InteractiveAsk
    {
        get => Settings.InteractiveAccess == InteractiveAccess.Ask;
        // Assigning false is ignored. A radio button is cleared when another one sets its own mode
        // to true.
        set { if (value) SetInteractive(InteractiveAccess.Ask); }
    }

    /// <summary>Etkileşimli erişime her zaman izin verilsin.</summary>
    public bool InteractiveAlwaysAllow
    {
        get => Settings.InteractiveAccess == InteractiveAccess.AlwaysAllow;
        set { if (value) SetInteractive(InteractiveAccess.AlwaysAllow); }
    }

    /// <summary>Etkileşimli erişime yalnızca pencere görünürken izin verilsin.</summary>
    public bool InteractiveOnlyWhenVisible
    {
        get => Settings.InteractiveAccess == InteractiveAccess.OnlyWhenVisible;
        set { if (value) SetInteractive(InteractiveAccess.OnlyWhenVisible); }
    }

    /// <summary>Etkileşimli erişim her zaman reddedilsin.</summary>
    public bool InteractiveAlwaysReject
    {
        get => Settings.InteractiveAccess == InteractiveAccess.AlwaysReject;
        set { if (value) SetInteractive(InteractiveAccess.AlwaysReject); }
    }

    private void SetInteractive(InteractiveAccess mode)
    {
        // An unchanged mode returns before saving. All four flags are raised, because one change
        // flips two of them.
        if (Settings.InteractiveAccess == mode) return;
        Settings.InteractiveAccess = mode;
        Settings.Save();
        OnPropertyChanged(nameof(InteractiveAsk));
        OnPropertyChanged(nameof(InteractiveAlwaysAllow));
        OnPropertyChanged(nameof(InteractiveOnlyWhenVisible));
        OnPropertyChanged(nameof(InteractiveAlwaysReject));
    }

    // ---------- Kilit ekranı yardımcısı ----------

    /// <summary>Yardımcı ayarı yalnızca Windows'ta gösterilir.</summary>
    public bool ShowHelperSetting => OperatingSystem.IsWindows();

    /// <summary>
    /// Read once at construction. It is refreshed only after a helper install or remove.
    /// </summary>
    private HelperStatus _helperStatus = ReadHelperStatus();

    /// <summary>
    /// Off Windows, the helper is always reported as not installed.
    /// </summary>
    private static HelperStatus ReadHelperStatus() => OperatingSystem.IsWindows()
        ? HelperInstall.Status()
        : HelperStatus.NotInstalled;

    /// <summary>Yardımcı yüklü mü.</summary>
    public bool HelperInstalled => _helperStatus != HelperStatus.NotInstalled;

    /// <summary>Yardımcının yerelleştirilmiş durumu.</summary>
    public string HelperStatusText => _helperStatus switch
    {
        HelperStatus.Running => Localizer.Get("LockScreenRunning"),
        HelperStatus.Stopped => Localizer.Get("LockScreenStopped"),
        _ => Localizer.Get("LockScreenMissing"),
    };

    /// <summary>Yardımcıyı yönetici yetkisiyle kurar.</summary>
    [RelayCommand]
    private Task InstallHelperAsync() => RunHelperSetupAsync("--install-helper");

    /// <summary>Yardımcıyı yönetici yetkisiyle kaldırır.</summary>
    [RelayCommand]
    private Task RemoveHelperAsync() => RunHelperSetupAsync("--remove-helper");

    private async Task RunHelperSetupAsync(string argument)
    {
        // Without Windows or a known executable path, this returns with no status message.
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { Length: > 0 } self)
            return;

        try
        {
            // The runas verb with shell execute asks for elevation. Declining that prompt surfaces
            // as Win32Exception, caught below.
            var startInfo = new ProcessStartInfo(self, argument) { UseShellExecute = true, Verb = "runas" };
            using var elevated = Process.Start(startInfo);
            // Process.Start may return null. The exit-code check then fails and the failure text
            // is shown.
            if (elevated is not null)
                await elevated.WaitForExitAsync();

            // Only exit code 0 counts as success.
            StatusMessage = elevated?.ExitCode == 0
                ? Localizer.Get("Saved")
                : Localizer.Get("LockScreenFailed");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            StatusMessage = Localizer.Get("LockScreenFailed");
        }

        // Status is re-read after both success and failure, so the panel shows the real state.
        _helperStatus = ReadHelperStatus();
        OnPropertyChanged(nameof(HelperInstalled));
        OnPropertyChanged(nameof(HelperStatusText));
    }


    // ---------- Gözetimsiz erişim ----------

    /// <summary>Yeni kalıcı parolayı özetleyip kaydeder.</summary>
    [RelayCommand]
    private void SetUnattendedPassword()
    {
        // Length counts UTF-16 chars. An empty box is always too short.
        if (NewUnattendedPassword.Length < MinimumPasswordLength)
        {
            StatusMessage = Localizer.Format("SetPasswordTooShort", MinimumPasswordLength);
            return;
        }

        // Only the hash is kept. Setting a password also turns unattended access on.
        Settings.UnattendedPasswordHash = PasswordHasher.Hash(NewUnattendedPassword);
        Settings.UnattendedAccessEnabled = true;
        Settings.Save();

        // The box is cleared only after a successful save. On a too-short entry the text stays.
        NewUnattendedPassword = string.Empty;
        OnPropertyChanged(nameof(UnattendedAccessEnabled));
        // Any change to the permanent password also renews the session password.
        _shell.RegenerateSessionPassword();
        StatusMessage = Localizer.Get("Saved");
    }

    /// <summary>Kalıcı uzak masaüstü parolasını siler.</summary>
    [RelayCommand]
    private void ClearUnattendedPassword()
    {
        // Clearing the hash also turns unattended access off, so the two are saved together.
        Settings.UnattendedPasswordHash = null;
        Settings.UnattendedAccessEnabled = false;
        Settings.Save();

        OnPropertyChanged(nameof(UnattendedAccessEnabled));
        _shell.RegenerateSessionPassword();
        StatusMessage = Localizer.Get("Saved");
    }

    /// <summary>Gözetimsiz erişim açık mı.</summary>
    public bool UnattendedAccessEnabled
    {
        get => Settings.UnattendedAccessEnabled;
        set => Write(v => Settings.UnattendedAccessEnabled = v,
            value, Settings.UnattendedAccessEnabled);
    }

    /// <summary>Oturum parolası kullanılsın mı; değişince parola yenilenir.</summary>
    public bool SessionPasswordEnabled
    {
        get => Settings.SessionPasswordEnabled;
        // The session password is renewed inside apply, before the save, and only when the flag
        // actually changes.
        set => Write(v =>
            {
                Settings.SessionPasswordEnabled = v;
                _shell.RegenerateSessionPassword();
            },
            value, Settings.SessionPasswordEnabled);
    }

    /// <summary>Gözetimsiz oturumda yükseltmeye izin verilsin mi.</summary>
    public bool AllowElevation
    {
        get => Settings.UnattendedPermissions.AllowElevation;
        // The permissions value is replaced by a copy with one flag changed. The other flags carry
        // over from the current value.
        set => Write(v => Settings.UnattendedPermissions = Settings.UnattendedPermissions with { AllowElevation = v },
            value, Settings.UnattendedPermissions.AllowElevation);
    }

    /// <summary>Gözetimsiz oturumda giriş denetimine izin verilsin mi.</summary>
    public bool AllowControl
    {
        get => Settings.UnattendedPermissions.ControlInput;
        set => Write(v => Settings.UnattendedPermissions = Settings.UnattendedPermissions with { ControlInput = v },
            value, Settings.UnattendedPermissions.ControlInput);
    }

    /// <summary>Gözetimsiz oturumda dosya aktarımına izin verilsin mi.</summary>
    public bool AllowFileTransfer
    {
        get => Settings.UnattendedPermissions.TransferFiles;
        set => Write(v => Settings.UnattendedPermissions = Settings.UnattendedPermissions with { TransferFiles = v },
            value, Settings.UnattendedPermissions.TransferFiles);
    }

    /// <summary>Gözetimsiz oturumda ses yakalamaya izin verilsin mi.</summary>
    public bool AllowAudioCapture
    {
        get => Settings.UnattendedPermissions.CaptureAudio;
        set => Write(v => Settings.UnattendedPermissions = Settings.UnattendedPermissions with { CaptureAudio = v },
            value, Settings.UnattendedPermissions.CaptureAudio);
    }

    /// <summary>Gözetimsiz oturumda pano paylaşımına izin verilsin mi.</summary>
    public bool AllowClipboard
    {
        get => Settings.UnattendedPermissions.ShareClipboard;
        set => Write(v => Settings.UnattendedPermissions = Settings.UnattendedPermissions with { ShareClipboard = v },
            value, Settings.UnattendedPermissions.ShareClipboard);
    }

    /// <summary>Uzaktan yeniden başlatmaya izin verilsin mi.</summary>
    public bool AllowRemoteRestart
    {
        get => Settings.AllowRemoteRestart;
        set => Write(v => Settings.AllowRemoteRestart = v, value, Settings.AllowRemoteRestart);
    }

    /// <summary>Gizlilik kipine izin verilsin mi.</summary>
    public bool AllowPrivacyMode
    {
        get => Settings.AllowPrivacyMode;
        set => Write(v => Settings.AllowPrivacyMode = v, value, Settings.AllowPrivacyMode);
    }

    /// <summary>Güvenli dikkat dizisi gönderilmesine izin verilsin mi.</summary>
    public bool AllowSecureAttention
    {
        get => Settings.AllowSecureAttention;
        set => Write(v => Settings.AllowSecureAttention = v, value, Settings.AllowSecureAttention);
    }

    /// <summary>Yerel girişin kilitlenmesine izin verilsin mi.</summary>
    public bool AllowLockLocalInput
    {
        get => Settings.AllowLockLocalInput;
        set => Write(v => Settings.AllowLockLocalInput = v, value, Settings.AllowLockLocalInput);
    }

    /// <summary>Gizlilik kipinde ekran karartılsın mı.</summary>
    public bool PrivacyBlankScreen
    {
        get => Settings.PrivacyBlankScreen;
        set => Write(v => Settings.PrivacyBlankScreen = v, value, Settings.PrivacyBlankScreen);
    }

    /// <summary>Gizlilik kipinde yerel giriş engellensin mi.</summary>
    public bool PrivacyBlockLocalInput
    {
        get => Settings.PrivacyBlockLocalInput;
        set => Write(v => Settings.PrivacyBlockLocalInput = v, value, Settings.PrivacyBlockLocalInput);
    }

    /// <summary>Bağlantı kesilince bilgisayar kilitlensin mi.</summary>
    public bool LockOnDisconnect
    {
        get => Settings.LockOnDisconnect;
        set => Write(v => Settings.LockOnDisconnect = v, value, Settings.LockOnDisconnect);
    }

    /// <summary>Oturum sırasında bilgi şeridi gösterilsin mi.</summary>
    public bool ShowSessionBanner
    {
        get => Settings.ShowSessionBanner;
        set => Write(v => Settings.ShowSessionBanner = v, value, Settings.ShowSessionBanner);
    }


    /// <summary>Oturumlar tam ekran başlasın mı.</summary>
    public bool StartSessionsFullScreen
    {
        get => Settings.StartSessionsFullScreen;
        set => Write(v => Settings.StartSessionsFullScreen = v, value, Settings.StartSessionsFullScreen);
    }

    /// <summary>Uzak imleç gösterilsin mi.</summary>
    public bool ShowRemoteCursor
    {
        get => Settings.ShowRemoteCursor;
        set => Write(v => Settings.ShowRemoteCursor = v, value, Settings.ShowRemoteCursor);
    }

    /// <summary>Değer değiştiyse uygular, ayarları kaydeder ve bildirir.</summary>
    private void Write<T>(Action<T> apply, T value, T current, Action? afterSave = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        // Equal values return before anything runs, so an unchanged value is never saved or
        // announced. Order on a change: apply, save, raise, then afterSave. Because of
        // CallerMemberName, the raised name is the calling property, so call this straight from
        // that property's setter.
        if (EqualityComparer<T>.Default.Equals(value, current)) return;
        apply(value);
        Settings.Save();
        OnPropertyChanged(property);
        afterSave?.Invoke();
    }
}
