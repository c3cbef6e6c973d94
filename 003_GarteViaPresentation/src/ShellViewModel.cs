using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation;

/// <summary>The main window's shell: its mode, navigation, panels and banners.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
}
