/*
 * Carries one backup's init-only details for display, plus a selection flag whose generated
 * property raises change notifications for binding.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One backup row.
/// </summary>
public sealed partial class BackupRow : ObservableObject
{
    public required string Name { get; init; }
    public required System.DateTimeOffset CreatedUtc { get; init; }
    public required string TypeText { get; init; }
    public required string Details { get; init; }

    public bool CanDelete { get; init; } = true;
    public System.Nullable<long> Sequence { get; init; }
    public string? SessionId { get; init; }

    /// <summary>
    /// Converts the stored instant to local time, then formats it with the current culture's short
    /// date and short time pattern.
    /// </summary>
    public string When => this.CreatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    [ObservableProperty]
    private bool _isSelected;
}
