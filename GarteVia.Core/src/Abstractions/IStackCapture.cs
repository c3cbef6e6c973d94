namespace GarteVia.Core.Abstractions;

/// <summary>Reads a managed thread's call stack, for the log when the window freezes.</summary>
public interface IStackCapture
{
    /// <summary>The thread's stack as text, or a line saying why it couldn't be read.</summary>
    string Capture(int managedThreadId);
}
