/*
 * Scans a folder for FITS light frames, reads each one's metadata in sorted order, and copies
 * manual decisions from an existing project onto matching frames. A frame is reused whole when its
 * length, modification time and cache version still match and its catalog loads. Frames that still
 * need work are measured and previewed in parallel, each holding a memory lease from
 * ResourcePolicy sized to that frame. Spatial references and classification then run over the
 * whole list. The project is saved in a finally block, so work finished before a cancellation or
 * memory-pressure stop is kept, with Complete left false.
 */
using System.Collections.Concurrent;

namespace GalmeRex.Engine;

public sealed class Analyzer
{
    /// <summary>
    /// Each detector runs in list order on every frame not yet measured; by default the list holds
    /// one StellarDetector.
    /// </summary>
    public IReadOnlyList<IFrameDetector> Detectors { get; init; } = [new StellarDetector()];

    public async Task<Project> AnalyzeAsync(string source, string directory, Project? existing,
        IProgress<ProgressInfo>? progress, CancellationToken ct, int workers = 0)
    {
        // Paths are matched case-insensitively, so a frame whose path differs only in case still
        // inherits its earlier decisions; an exact match is taken first, so two paths that differ
        // only in case each keep their own.
        var exact = existing?.Frames.ToDictionary(f => f.Path) ?? new Dictionary<string, Frame>();
        // DistinctBy keeps the first frame for each case-insensitive path, so ToDictionary does
        // not throw when two stored paths differ only in case.
        var previous = existing?.Frames.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase)
                       ?? new Dictionary<string, Frame>();
        var frames = new List<Frame>();
        // The extension is lowercased before the check, so ".FITS" also matches; sorting fixes the
        // order in which frames are listed.
        var paths = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Where(p => new[] { ".fit", ".fits", ".fts" }.Contains(Path.GetExtension(p).ToLowerInvariant())).Order().ToArray();
        if (paths.Length == 0) throw new InvalidDataException("No .fit, .fits or .fts light frames found in this folder");
        var done = 0; foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            Frame frame;
            try
            {
                frame = Fits.Inspect(path);
                if (exact.TryGetValue(frame.Path, out var old) || previous.TryGetValue(frame.Path, out old))
                {
                    // Manual decisions are scientific annotations, not presentation state.
                    frame.Override = old.Override; frame.Note = old.Note; frame.ReviewedAt = old.ReviewedAt;
                    // The old frame replaces the new one only when it was measured, its file is
                    // unchanged and LoadCatalog fills in its catalog data; otherwise the fresh
                    // frame, carrying the copied decisions, is measured again.
                    if (old.Length == frame.Length && old.Modified == frame.Modified && old.Measured &&
                        existing?.Version == ProjectStore.CacheVersion && ProjectStore.LoadCatalog(directory, old))
                        frame = old;
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or OverflowException)
            {
                // An unreadable file still gets a frame, with its error text; the non-empty Error
                // keeps it out of measurement later.
                frame = new Frame { Path = Path.GetFullPath(path), Error = e.Message };
            }
            frames.Add(frame);
            progress?.Report(new(++done, paths.Length, "Reading FITS metadata", Path.GetFileName(path)));
        }
        var project = new Project { Source = Path.GetFullPath(source), Name = new DirectoryInfo(source).Name, Frames = frames };
        Directory.CreateDirectory(Path.Combine(directory, "previews")); done = 0;
        try
        {
            // Zero or a negative value means the default; larger requests are capped at it, so
            // with 12 processors (default 10) a request for 32 runs 10.
            var parallelism = workers <= 0 ? ResourcePolicy.DefaultWorkers : Math.Clamp(workers, 1, ResourcePolicy.DefaultWorkers);
            await Parallel.ForEachAsync(frames, new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct }, async (frame, token) =>
            {
                // A measured frame whose preview file is missing re-reads its pixels to rebuild
                // the preview, but the check on the next lines skips the detectors.
                if (frame.Error == "" && !(frame.Measured && File.Exists(ProjectStore.PreviewPath(directory, frame))))
                {
                    // Bayer frames are estimated at half scale in each axis.
                    using (await ResourcePolicy.Acquire(
                        ResourcePolicy.EstimateFrameBytes(frame.Width, frame.Height, frame.Bayer != "" ? 2 : 1),
                        token,
                        message => progress?.Report(new(done, frames.Count, message, frame.Name))))
                    {
                        try
                        {
                            // Scientific measurement is independent of the preview. It uses the opaque
                            // FITS pixel pipeline, never the stretched 8-bit display surface.
                            var plane = Fits.Read(frame.Path, token);
                            if (!frame.Measured) foreach (var detector in Detectors) detector.Measure(frame, plane, token);
                            Fits.Preview(plane, ProjectStore.PreviewPath(directory, frame), frame);
                        }
                        // One unsupported camera frame will not discard completed measurements.
                        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException and not ResourcePressureException)
                        { frame.Error = e.Message; frame.Measured = false; }
                    }
                }
                // The counter advances for skipped frames too, so progress always reaches
                // frames.Count.
                progress?.Report(new(Interlocked.Increment(ref done), frames.Count, "Measuring stars and sky", frame.Name));
            });
            progress?.Report(new(0, frames.Count, "Building aligned clean references", ""));
            await SpatialReference.RunAsync(frames, progress, ct);
            await Task.Run(() => Classification.Run(frames, ct), ct);
            // Set only after every stage finishes; any exception leaves it false while the finally
            // block still saves.
            project.Complete = true;
        }
        finally { ProjectStore.Save(project, directory); }
        progress?.Report(new(frames.Count, frames.Count, "Analysis complete", ""));
        return project;
    }

}
