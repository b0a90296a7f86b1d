/*
 * Immutable value record pairing a name with four decimal figures.
 */
namespace WelriLix.Models;

public readonly record struct StockIndexEntry(
    string Name,
    decimal OneQuarterNhra,
    decimal OneQuarterLandavel,
    decimal OneEighthNhra,
    decimal OneEighthLandavel);
