/*
 * Processor architecture; anything other than X64 or Arm64 is Other.
 */
namespace GarteVia.Core.SystemModel;

public enum Architecture
{
    X64,
    Arm64,
    Other,
}
