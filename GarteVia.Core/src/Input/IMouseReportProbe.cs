namespace GarteVia.Core.Input;

/// <summary>Records when the mouse reports movement, for the polling-rate test.</summary>
public interface IMouseReportProbe
{
    /// <summary>How many <see cref="Reports"/> ticks make a second.</summary>
    long TicksPerSecond { get; }

    /// <summary>The time of each report since <see cref="Start"/>, from the mouse that sent the most.</summary>
    IReadOnlyList<long> Reports { get; }

    /// <summary>Starts recording; false when the mouse can't be listened to.</summary>
    bool Start();
    void Stop();
}
