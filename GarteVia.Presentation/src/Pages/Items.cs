using System.Collections.ObjectModel;

namespace GarteVia.Presentation.Pages;

/// <summary>A fixed list handed to a view: it reads the items, never changes them.</summary>
public sealed class Items<T>(IList<T> items) : ReadOnlyCollection<T>(items);
