/*
 * Bundles a read-only list of one-shot cleaner actions with two single actions into one immutable
 * record.
 */
using System.Collections.Generic;
using GarteVia.Core.Actions;

namespace GarteVia.Presentation;

public sealed record OneWayActions(
    IReadOnlyList<IOneShotAction> Cleaner,
    IOneShotAction NetworkRepair,
    IOneShotAction WinsockReset);
