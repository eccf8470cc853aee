namespace BellaLor.App.ViewModels;

/// <summary>What a device row reads as; <see cref="DeviceItemViewModel.State"/> decides it.</summary>
public enum DriverState
{
    Current,
    UpdateAvailable,
    MissingDriver,
    Unsigned,
    Installed,
    NoChangeNeeded,
    Problem,
    NoDriverFound,
    Disabled,
}
