/*
 * Wraps a single FastColor in an immutable struct compared by value.
 */
namespace Fast.Grid.Viewers;

/// <summary>
/// Generated equality compares only Color, so cells with equal colors are equal.
/// </summary>
public readonly record struct ColorSwatchCell(FastColor Color);
