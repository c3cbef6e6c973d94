using GarteVia.Core.Localization;
using GarteVia.Core.Monitoring;

using CommunityToolkit.Mvvm.Input;

using System.Globalization;

namespace GarteVia.Presentation.Pages;

/// <summary>One row of the busiest-programs panel: name, processor, memory and disk use, and what can be done about it.</summary>
/// <remarks>
/// Closing the program and opening the start-up page are supplied by the page that owns the row.
/// </remarks>
public sealed partial class BusyProgramRow
{
    public BusyProgramRow(BusyProgram program, bool canClose, bool startsWithWindows,
        Func<BusyProgramRow, Task> close, Action openStartup)
    {
        Program = program;
        CanClose = canClose;
        StartsWithWindows = startsWithWindows;
        _close = close;
        _openStartup = openStartup;
    }

    private readonly Func<BusyProgramRow, Task> _close;
    private readonly Action _openStartup;

    public BusyProgram Program { get; }
    public string Name => Program.DisplayName;

    /// <summary>Whole percent, with one decimal place only below 1 %.</summary>
    public string CpuText => Program.CpuPercent.ToString(Program.CpuPercent > 0 && Program.CpuPercent < 1 ? "0.0" : "0", CultureInfo.CurrentCulture) + " %";

    /// <summary>Memory the program is holding.</summary>
    public string MemoryText => BusyPrograms.MemoryText(Program.MemoryBytes);

    /// <summary>Input and output the program is doing now.</summary>
    public string IoText => BusyPrograms.RateText(Program.IoBytesPerSecond);

    /// <summary>Whether the row offers to close the program.</summary>
    public bool CanClose { get; }

    /// <summary>Whether the program starts with Windows.</summary>
    public bool StartsWithWindows { get; }

    [RelayCommand]
    private Task CloseAsync() => _close(this);

    [RelayCommand]
    private void OpenStartup() => _openStartup();
}
