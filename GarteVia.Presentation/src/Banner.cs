/*
 * Immutable banner data with an optional async command; HasAction reports whether a command is
 * attached.
 */
using CommunityToolkit.Mvvm.Input;

namespace GarteVia.Presentation;

public sealed record Banner(
    string Title,
    string Message,
    BannerKind Kind,
    string? ActionText = null,
    IAsyncRelayCommand? Action = null,
    bool Dismissible = false,
    string? Key = null)
{
    public bool HasAction => Action is not null;
};
