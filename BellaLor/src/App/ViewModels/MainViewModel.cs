using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaLor.App.Views;
using BellaLor.Core;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

/// <summary>
/// The main window's model: the device rows of the Drivers tab, the partner offers of More apps,
/// and the account the Settings tab shows.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>One client for the whole window, so its calls share connections.</summary>
    private static readonly HttpClient Http = new();

    public MainViewModel()
    {
        MemberPrices = new MemberPricesViewModel(Http);
        _isPro = ReadIsPro();
        MemberPrices.IsPro = _isPro;
    }

    /// <summary>Every row of the last scan; <see cref="Devices"/> is what the list shows of them.</summary>
    private readonly List<DeviceItemViewModel> _allDevices = new();

    /// <summary>The rows the Drivers tab lists, most actionable first.</summary>
    public ObservableCollection<DeviceItemViewModel> Devices { get; } = new();

    /// <summary>The partner offers of the More apps tab; the tab shows while it has any.</summary>
    public MemberPricesViewModel MemberPrices { get; }

    /// <summary>True while an install runs (its restore point included) or any row is downloading or installing.</summary>
    public bool IsBusy => IsInstallRunning || Devices.Any(d => d.IsBusy);

    /// <summary>Puts a scan's devices on the list, one row per group.</summary>
    public void ShowDevices(IReadOnlyList<ScannedDevice> devices, IReadOnlyDictionary<string, DriverMatch>? byHash) =>
        DeviceRows.Replace(_allDevices, Devices, DeviceRows.Build(devices, byHash), OnDeviceChanged);

    private void OnDeviceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceItemViewModel.IsBusy)) OnPropertyChanged(nameof(IsBusy));
        // The scan report counts each row the person ticked.
        else if (e.PropertyName == nameof(DeviceItemViewModel.IsSelected) && sender is DeviceItemViewModel { IsSelected: true })
            _selectionMade++;
    }

    /// <summary>Whether this PC has Pro now, from the account and this PC's licence as last stored.</summary>
    [ObservableProperty] private bool _isPro;

    partial void OnIsProChanged(bool value) => MemberPrices.IsPro = value;

    private static bool ReadIsPro() => AccountStore.Standing(AccountStore.LoadEntitlement(), AccountStore.LoadLicence()).IsPro;

    /// <summary>The account or this PC's licence changed: reads them again and tells the views.</summary>
    public void NotifyAccountChanged()
    {
        var pro = ReadIsPro();
        // Raised even when the value stayed, so the Settings tab redraws what it says about the licence.
        if (pro == IsPro) OnPropertyChanged(nameof(IsPro));
        else IsPro = pro;
        // The offers are kept per account, so a new account reads them again.
        _ = MemberPrices.RefreshAsync();
    }

    /// <summary>Opens the account step; a sign-in changes what the views show.</summary>
    public void RequestSignIn()
    {
        var account = new ActivateDialog(AccountStore.Load()?.Email) { Owner = Application.Current.MainWindow };
        if (account.ShowDialog() == true) NotifyAccountChanged();
    }

    /// <summary>Checks the stored sign-in, then asks the server for this PC's licence again and keeps what it says.</summary>
    public async Task RefreshAccountAsync()
    {
        var client = new AccountApiClient(Http);
        if (AccountStore.LoadEntitlement() is { Token.Length: > 0 } stored)
        {
            var session = await client.CheckSessionAsync(stored.Token, MachineIdentity.StableComputerId);
            // Unreachable keeps what is stored: only the server's own no signs the account out.
            if (session.State == SessionState.Valid)
            {
                var account = session.Account;
                AccountStore.SaveEntitlement(account.Token is { Length: > 0 } token ? token : stored.Token,
                    account.TokenExpiresUtc ?? stored.TokenExpiresUtc, account.ProUntil, account.MaxPcs, account.ProForever);
            }
            else if (session.ShouldSignOut)
            {
                AppLog.Info(LogArea.Account, "the server no longer honours the session; the account's reply is forgotten");
                AccountStore.ForgetEntitlement();
            }
        }
        var (licence, none) = await client.LicenceAsync(MachineIdentity.StableComputerId, AccountStore.LoadEntitlement()?.Token);
        // The server's own none forgets the licence stored; no answer keeps it.
        if (licence is not null)
        {
            AccountStore.SaveLicence(licence.LicenceId, licence.ProductCode, licence.ExpiresUtc, licence.Seats, licence.AutoRenews, licence.WindowState);
            AppLog.Info(LogArea.Licence, $"this PC holds licence {licence.LicenceId} ({licence.ProductCode}), {(licence.ExpiresUtc is { } until ? $"until {until:yyyy-MM-dd}" : "no expiry")}");
        }
        else if (none)
        {
            AppLog.Info(LogArea.Licence, "the server named no licence for this PC");
            AccountStore.ForgetLicence();
        }
        else
        {
            AppLog.Info(LogArea.Licence, "the licence could not be read; the one stored stays");
        }
        NotifyAccountChanged();
    }

    /// <summary>How long ago, in the form that stands inside a sentence ("checked 5 minutes ago").</summary>
    public static string DescribeMid(TimeSpan age)
    {
        // A clock set back gives a negative age, which reads as just now.
        if (age < TimeSpan.FromMinutes(1)) return Strings.AgoMid_JustNow;
        if (age < TimeSpan.FromHours(1)) return string.Format(Strings.Ago_Minutes, (int)age.TotalMinutes);
        if (age < TimeSpan.FromHours(2)) return Strings.AgoMid_AnHour;
        if (age < TimeSpan.FromDays(1)) return string.Format(Strings.Ago_Hours, (int)age.TotalHours);
        if (age < TimeSpan.FromDays(2)) return Strings.AgoMid_Yesterday;
        if (age < TimeSpan.FromDays(30)) return string.Format(Strings.Ago_Days, (int)age.TotalDays);
        return Strings.AgoMid_MoreThanAMonth;
    }
}
