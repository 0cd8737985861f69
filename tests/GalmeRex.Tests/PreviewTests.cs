/*
 * Checks three preview rules. A cached preview file must be refused once its frame's fingerprint
 * differs from the one it was written with. Denoising must cut the spread of a flat noisy plane
 * while keeping its mean. SkyOverlay.ExcessMask must grade residuals above a threshold into bytes.
 */
namespace GalmeRex.Tests;

public class PreviewTests
{
    [Fact]
    public void APreviewCacheIsRefusedOnceItsSourceChanged()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "preview.bin");
        var frame = new Frame { Length = 100, Modified = 7 };
        // Slices the first 64 × 48 values so the pixel count matches the plane's width times
        // height.
        var image = new ImagePlane(64, 48, Lights.Sky(new Random(1), 500, 5)[..(64 * 48)], 1);
        PreviewRenderer.Write(image, path, frame);
        Assert.Equal(image.Pixels, PreviewRenderer.Read(path, frame).Pixels);
        // Only Modified differs (7 becomes 8), so a changed modification stamp alone must
        // invalidate the cache.
        var changed = new Frame { Length = 100, Modified = 8 };
        Assert.Equal("Preview source fingerprint changed", Assert.Throws<InvalidDataException>(() => PreviewRenderer.Read(path, changed)).Message);
    }

    [Fact]
    public void DenoisingLowersTheNoiseOfAFlatNoisyPlane()
    {
        var noisy = new PreviewPlane(80, 60, Lights.Sky(new Random(2), 500, 10)[..(80 * 60)]);
        static double Spread(float[] v) { var mean = v.Average(); return Math.Sqrt(v.Average(x => (x - mean) * (x - mean))); }
        var denoised = DenoisedPreview.Denoise(noisy);
        Assert.True(Spread(denoised.Pixels) < Spread(noisy.Pixels) * .6, $"{Spread(denoised.Pixels)} vs {Spread(noisy.Pixels)}");
        // The mean must stay within 0.5 of 500, the level passed to Lights.Sky.
        Assert.Equal(500, denoised.Pixels.Average(), 0.5);
    }

    [Fact]
    public void TheSkyOverlayGradesExcessUpwardFromTheThreshold()
    {
        // A scatter of one puts the threshold at five; 128 stands for twice the threshold.
        var residual = new double[SkyModel.Count];
        residual[0] = 5.5; residual[1] = 10; residual[2] = 20;
        var mask = SkyOverlay.ExcessMask(residual, Enumerable.Repeat(1.0, SkyModel.Count).ToArray());
        // The expected bytes fit (r − 5) / 5 × 128. A residual of 5.5 gives 12.8, rounded to 13;
        // 10 gives 128; 20 gives 384 and is capped at 255; the untouched zero gives 0.
        Assert.Equal(new byte[] { 13, 128, 255, 0 }, mask[..4]);
    }
}
