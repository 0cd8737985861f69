/*
 * Order statistics over finite values only, ignoring NaN and infinities; empty or all-nonfinite
 * input yields 0.
 */
namespace GalmeRex.Engine;

public static class Robust
{
    public static double Median(IEnumerable<double> values)
        => Quantile(values, .5);

    public static double Quantile(IEnumerable<double> values, double q)
    {
        var sorted = values.Where(double.IsFinite).Order().ToArray();
        if (sorted.Length == 0) return 0;
        // Interpolates linearly between neighbours: q .5 over four values gives position 1.5,
        // halfway between the second and third.
        var position = Math.Clamp(q, 0, 1) * (sorted.Length - 1);
        var lower = (int)position;
        return sorted[lower] + (sorted[Math.Min(lower + 1, sorted.Length - 1)] - sorted[lower]) * (position - lower);
    }

    public static double Mad(IEnumerable<double> values)
    {
        var finite = values.Where(double.IsFinite).ToArray();
        var center = Median(finite);
        return 1.4826 * Median(finite.Select(x => Math.Abs(x - center)));
    }
}
