/*
 * Collects the distinct target ids referenced by a catalog's application actions, split by target
 * type, as case-sensitive ordinally sorted arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualeZo.Contracts;

public static class ApplicationCatalogExtensions
{
    /// <summary>
    /// Ordinal comparison means "B" sorts before "a" and both "x" and "X" stay; with no
    /// media-player actions the result is empty.
    /// </summary>
    public static IReadOnlyList<string> ReferencedMediaTargetIds(this ApplicationCatalog catalog)
        => catalog.Applications
            .SelectMany(static application => application.Actions)
            .Where(static action => action.TargetType == ApplicationTargetType.MediaPlayer)
            .Select(static action => action.TargetId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

    public static IReadOnlyList<string> ReferencedComputerTargetIds(this ApplicationCatalog catalog)
        => catalog.Applications
            .SelectMany(static application => application.Actions)
            .Where(static action => action.TargetType == ApplicationTargetType.Computer)
            .Select(static action => action.TargetId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
}
