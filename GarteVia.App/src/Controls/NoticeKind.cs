/*
 * Four notice kinds with fixed integer values zero through three.
 */
namespace GarteVia.App.Controls;

public enum NoticeKind
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
