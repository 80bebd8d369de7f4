/*
 * Loads the signed-in account's devices from the server API into an observable collection of rows,
 * and merges in local address-book data (favourite flag, MAC address, notes) matched by numeric
 * id. Commands then act on single rows. Connecting hands off to the Home page's connect command.
 * Rename and remove call the API and update the row in place. Favourite and MAC edits write to the
 * address book and save it, and wake sends a Wake-on-LAN packet. All shared state comes through
 * the shell, and the handled failures are reported through Error and Status instead of being
 * thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvnoNo.App.ViewModels;

/// <summary>Device management: the list of the account's devices with actions to
/// connect, wake, rename, remove and mark as favourite.</summary>
public sealed partial class DevicesViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies sign-in state, the API client, the agent's own device, the address book and the
    /// Home view model that every command relies on.
    /// </summary>
    private readonly ShellViewModel shell;

    [ObservableProperty] private string? _search = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private DeviceRowViewModel? _selected;

    public DevicesViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        this.Devices = new ObservableCollection<DeviceRowViewModel>();
    }

    public ObservableCollection<DeviceRowViewModel> Devices { get; }

    /// <summary>True when the grid has nothing to show.</summary>
    public bool IsEmpty => this.Devices.Count == 0 && !this.IsLoading;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // IsEmpty is computed from Devices and IsLoading, so it is raised by hand here and after
        // every change to the collection.
        if (!this.shell.IsSignedIn)
        {
            this.Devices.Clear();
            this.OnPropertyChanged(nameof(this.IsEmpty));
            return;
        }

        this.IsLoading = true;
        this.Error = null;
        try
        {
            // A blank search is sent as null; otherwise it is trimmed first, so "  pc " is sent as
            // "pc".
            var summaries = await this.shell.Agent.Api.GetDevicesAsync(
                string.IsNullOrWhiteSpace(this.Search) ? null : this.Search.Trim()).ConfigureAwait(true);

            // The rows are cleared only after the call returns, so a failed refresh keeps the
            // previous rows alongside the Error message.
            this.Devices.Clear();
            foreach (var device in summaries)
            {
                // Devices without an address-book entry get IsFavourite false and a null MAC
                // address and notes.
                var bookEntry = this.shell.AddressBook.Find(device.NumericId);
                // IsSelf marks the agent's own device, which ConnectAsync refuses to connect to;
                // DisplayName prefers the server alias over the machine name.
                this.Devices.Add(new DeviceRowViewModel
                {
                    Id = device.Id,
                    IsSelf = device.Id == this.shell.Agent.Device?.Id,
                    DisplayName = device.Alias ?? device.MachineName,
                    MachineName = device.MachineName,
                    NumericId = device.NumericId,
                    Platform = device.Platform,
                    Fingerprint = device.Fingerprint,
                    IsOnline = device.IsOnline,
                    UnattendedEnabled = device.UnattendedAccessEnabled,
                    LastSeenAt = device.LastSeenAt,
                    IsFavourite = bookEntry?.IsFavourite ?? false,
                    MacAddress = bookEntry?.MacAddress,
                    Notes = bookEntry?.Notes,
                });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or Agent.Client.SessionExpiredException or OperationCanceledException)
        {
            // Only network, expired-session and cancellation errors are caught here; any other
            // exception leaves the command.
            this.Error = ex.Message;
        }
        finally
        {
            this.IsLoading = false;
            // Raised in finally because IsLoading has just changed back, whether or not the load
            // succeeded.
            this.OnPropertyChanged(nameof(this.IsEmpty));
        }
    }

    [RelayCommand]
    private async Task ConnectAsync(DeviceRowViewModel device)
    {
        if (device.IsSelf)
        {
            return;
        }

        // Connecting from inventory goes through the Home flow.
        this.shell.Navigate(ShellPage.Home);
        // The Home target is set to the row's numeric id before Home's connect command runs with a
        // machine built from the same row.
        this.shell.Home.TargetId = device.NumericId;
        await this.shell.Home.ConnectToMachineCommand.ExecuteAsync(
                new RemoteMachineViewModel
                {
                    Source = "server",
                    DisplayName = device.DisplayName,
                    Target = device.NumericId,
                    MacAddress = device.MacAddress,
                })
            .ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RenameAsync((DeviceRowViewModel Device, string? Alias) request)
    {
        try
        {
            await this.shell.Agent.Api.UpdateDeviceAsync(
                request.Device.Id,
                new EvnoNo.Protocol.Contracts.UpdateDeviceRequest { Alias = request.Alias }).ConfigureAwait(true);
            // Runs only after the server accepts the update; a blank alias falls back to the
            // machine name for display.
            request.Device.DisplayName = string.IsNullOrWhiteSpace(request.Alias) ? request.Device.MachineName : request.Alias!;
            this.Status = "Kaydedildi.";
        }
        catch (Exception ex) when (ex is HttpRequestException or Agent.Client.SessionExpiredException)
        {
            this.Error = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(DeviceRowViewModel device)
    {
        try
        {
            // When delete returns false, the row and the address-book entry are both left in place
            // and no Error is set.
            if (await this.shell.Agent.Api.DeleteDeviceAsync(device.Id).ConfigureAwait(true))
            {
                this.Devices.Remove(device);
                this.shell.AddressBook.Remove(device.NumericId);
                this.OnPropertyChanged(nameof(this.IsEmpty));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or Agent.Client.SessionExpiredException)
        {
            this.Error = ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleFavourite(DeviceRowViewModel device)
    {
        // Find-or-create: a device with no address-book entry gets a new one that holds its
        // numeric id and machine name.
        var entry = this.shell.AddressBook.Find(device.NumericId)
                    ?? this.shell.AddressBook.Add(new Models.AddressBookEntry
                    {
                        Target = device.NumericId,
                        MachineName = device.MachineName,
                    });
        entry.IsFavourite = !entry.IsFavourite;
        // Saved before the row is updated, so the row only shows a value that has been written.
        this.shell.AddressBook.Save();
        device.IsFavourite = entry.IsFavourite;
        // Keep the home favourites list in step.
        _ = this.shell.Home.RefreshAsync();
    }

    [RelayCommand]
    private void SetMacAddress((DeviceRowViewModel Device, string? MacAddress) request)
    {
        var mac = EvnoNo.Agent.Transport.WakeOnLan.Normalise(request.MacAddress);
        // A null result from non-blank input means the input was invalid; a null result from blank
        // input clears the stored MAC.
        if (mac is null && !string.IsNullOrWhiteSpace(request.MacAddress))
        {
            this.Error = "MAC adresi geçerli değil. Örnek: 00:11:22:33:44:55";
            return;
        }

        var entry = this.shell.AddressBook.Find(request.Device.NumericId)
                    ?? this.shell.AddressBook.Add(new Models.AddressBookEntry
                    {
                        Target = request.Device.NumericId,
                        MachineName = request.Device.MachineName,
                    });
        entry.MacAddress = mac;
        this.shell.AddressBook.Save();
        request.Device.MacAddress = mac;
        this.Status = mac is null ? "MAC adresi kaldırıldı." : "MAC adresi kaydedildi.";
    }

    [RelayCommand]
    private async Task WakeAsync(DeviceRowViewModel device)
    {
        // The row's MAC comes from the address book at refresh time or from SetMacAddress.
        if (device.MacAddress is null)
        {
            this.Error = "Bu cihaz için MAC adresi kayıtlı değil.";
            return;
        }

        var bookEntry = this.shell.AddressBook.Find(device.NumericId);
        // Uses the entry's broadcast address if one is stored, otherwise null.
        var sent = await EvnoNo.Agent.Transport.WakeOnLan.SendAsync(device.MacAddress, bookEntry?.WakeOnLanBroadcast).ConfigureAwait(true);
        this.Status = sent ? "Uyandırma paketi gönderildi. Cihazın açılması biraz sürebilir." : "Uyandırma paketi gönderilemedi.";
    }
}
