/*
 * Similarity transform: rotation and uniform scale from A and B, then translation.
 */
namespace GalmeRex.Engine;

public sealed record Transform(
    double A, double B, double Tx, double Ty)
{
    public (double X, double Y) Apply(double x, double y) =>
        (A * x - B * y + Tx, B * x + A * y + Ty);
}
