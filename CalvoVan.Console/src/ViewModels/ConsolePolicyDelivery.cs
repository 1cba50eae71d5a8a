/*
 * Holds one policy delivery result for a node and joins its warnings into a single display string.
 */
using System;

namespace CalvoVan.Console.ViewModels;

public sealed record ConsolePolicyDelivery(
    string NodeId,
    string PolicyId,
    string Version,
    bool Applied,
    string Error,
    int RulesApplied,
    string[] Warnings,
    string Backend,
    DateTimeOffset AtUtc)
{
    /// <summary>
    /// A null Warnings array gives an empty string instead of throwing.
    /// </summary>
    public string WarningsText => string.Join("; ", Warnings ?? Array.Empty<string>());
}
