/*
 * Immutable record with value equality, holding cell sizes, orientation and a rectangle.
 */
using System.Drawing;

namespace JumpKeys;

internal sealed record FitInfo(
    int Length,
    int CellW,
    int CellH,
    int FloorW,
    bool Vertical,
    int FKeyLines,
    Rectangle Work);
