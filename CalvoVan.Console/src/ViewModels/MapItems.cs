/*
 * Describes items drawn on a map: dots with a position, size, fill brush and tooltip, and brushed
 * line segments between two points.
 */
namespace CalvoVan.Console.ViewModels;

public sealed record MapDot(
    string Id,
    string Label,
    double Left,
    double Top,
    double Size,
    Avalonia.Media.IBrush Fill,
    string Tip,
    bool IsNode);

public sealed record MapStroke(
    Avalonia.Point Start,
    Avalonia.Point End,
    double Thickness,
    Avalonia.Media.IBrush Stroke);
