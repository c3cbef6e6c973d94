/*
 * Read returns one SystemFacts snapshot; where the facts come from is up to the implementation.
 */
namespace GarteVia.Core.SystemModel;

public interface ISystemFactsSource
{
    SystemFacts Read();
}
