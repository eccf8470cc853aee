namespace BellaLor.App.ViewModels;

/// <summary>The group a device row is filed under, from its setup class.</summary>
public enum DeviceCategory
{
    Other,
    Display,
    Audio,
    Network,
    Storage,
    System,
    Input,
    Usb,
    Printer,
    Camera,
    Bluetooth,
    Battery,
}
