namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>Which USB device or device class a suspend block is named against.</summary>
public enum UsbInputKind
{
    /// <summary>Xbox-style controllers.</summary>
    Controller,
    /// <summary>USB mice and keyboards.</summary>
    KeyboardMouse,
}
