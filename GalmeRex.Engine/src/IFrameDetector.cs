/*
 * Declares named, cancellable detectors that measure a frame from its image, plus preview modes.
 */
namespace GalmeRex.Engine;

public interface IFrameDetector
{
    string Name { get; }
    void Measure(Frame frame, ImagePlane image, CancellationToken cancellationToken);
}

public enum PreviewMode { Frame, Denoised }
