/*
 * Produces a noise-reduced copy of a preview image plane by nonlocal means. Prepare returns a copy
 * of the display with the new plane and the Denoised flag set. Denoise estimates one noise level
 * for the whole plane. It then visits each of 168 shifts in the search window, building per-pixel
 * patch distances through Reflect and Mean5 and adding weighted neighbour values.
 */
namespace GalmeRex.Engine;

public static class DenoisedPreview
{
    public static PreviewDisplay Prepare(
        PreviewDisplay original, CancellationToken ct = default) =>
        original with
        {
            Plane = Denoise(original.Plane, ct),
            Denoised = true,
        };

    // Nonlocal means denoising with a 13x13 search window and a 5x5
    // comparison patch.  The noise level is estimated once from the median
    // absolute difference of horizontally adjacent pixels.
    public static PreviewPlane Denoise(
        PreviewPlane plane, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        int width = plane.Width, height = plane.Height, count = plane.Pixels.Length;
        float[] input = plane.Pixels;
        List<double> differences = [];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width - 1; x++)
                differences.Add(Math.Abs((double)input[y * width + x] -
                                   input[y * width + x + 1]));
        // Only horizontal neighbours feed the estimate; dividing their median difference by the
        // constant gives sigma, which sets both filter strengths below.
        float sigma = (float)(Robust.Median(differences) / 0.953872);
        float h2 = sigma * sigma, h2Scaled = 0.64f * h2;
        // A constant plane gives zero and a NaN input gives a nonfinite value; either way an
        // unfiltered copy is returned, not the input array itself.
        if (!float.IsFinite(h2Scaled) || h2Scaled <= 0)
            return new PreviewPlane(width, height, (float[])input.Clone());

        // The initial patch has weight one; 5x5 separable means give the
        // mean squared patch distance of each candidate shift in place.
        float[] output = (float[])input.Clone(), weight = [.. Enumerable.Repeat(1f, count)];
        float[] squaredDiff = new float[count],
                horizontal = new float[count],
                local = new float[count];
        // The loops cover dx and dy from -6 to 6, the 13x13 window; local is overwritten for each
        // shift, so its values are only valid inside one iteration.
        for (int dy = -6; dy <= 6; dy++)
            for (int dx = -6; dx <= 6; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                for (int y = 0; y < height; y++)
                {
                    ct.ThrowIfCancellationRequested();
                    int row = y * width, other = Reflect(y + dy, height) * width;
                    for (int x = 0; x < width; x++)
                    {
                        float diff = input[row + x] - input[other + Reflect(x + dx, width)];
                        squaredDiff[row + x] = diff * diff;
                    }
                }
                Mean5(squaredDiff, horizontal, local, width, height, ct);
                for (int y = 0; y < height; y++)
                {
                    ct.ThrowIfCancellationRequested();
                    int row = y * width, other = Reflect(y + dy, height) * width;
                    for (int x = 0; x < width; x++)
                    {
                        int i = row + x;
                        // Mean squared distances up to 2*h2 give full weight one; beyond that the
                        // weight falls exponentially, e.g. a distance of 2*h2 + h2Scaled gives
                        // exp(-1), about 0.37.
                        float similarity = MathF.Exp(
                            -MathF.Max(0, local[i] - 2f * h2) / h2Scaled);
                        weight[i] += similarity;
                        output[i] += similarity *
                            input[other + Reflect(x + dx, width)];
                    }
                }
            }
        // Every weight starts at one, so this division never divides by zero.
        for (int i = 0; i < count; i++) output[i] /= weight[i];
        return new PreviewPlane(width, height, output);
    }

    private static int Reflect(int position, int length)
    {
        // Without this case a one-pixel axis would bounce between -1 and 1 forever.
        if (length == 1) return 0;
        while (position < 0 || position >= length)
            position = position < 0 ? -position : 2 * length - 2 - position;
        return position;
    }

    /// <summary>
    /// Box mean of 5x5 neighbours done as two 5-tap passes, rows into horizontal and then columns
    /// into output; horizontal is scratch space supplied by the caller and is overwritten.
    /// </summary>
    private static void Mean5(
        float[] input, float[] horizontal, float[] output,
        int width, int height, CancellationToken ct)
    {
        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                float sum = 0;
                for (int dx = -2; dx <= 2; dx++)
                    sum += input[row + Reflect(x + dx, width)];
                horizontal[row + x] = sum / 5;
            }
        }
        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                float sum = 0;
                for (int dy = -2; dy <= 2; dy++)
                    sum += horizontal[Reflect(y + dy, height) * width + x];
                output[y * width + x] = sum / 5;
            }
        }
    }
}
