/*
 * Holds a titled group of plan rows, kept in the given order.
 */
using System.Collections.Generic;

namespace GarteVia.Core.Licensing;

public sealed record PlanSection(string Title, IReadOnlyList<PlanRow> Rows);
