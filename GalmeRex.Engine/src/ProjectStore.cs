/*
 * Stores a project as project.json plus one binary catalog per measured frame, holding stars, sky
 * maps and forced fluxes. Each file is first written beside its target as .tmp and then moved over
 * it. A catalog header records the cache version, file length and modification time. Save skips a
 * catalog whose header still matches unless the frame is marked dirty, and LoadCatalog rejects one
 * that no longer matches its frame. Load flags every frame for reanalysis when the stored version
 * differs from the current one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalmeRex.Engine;

public static class ProjectStore
{
    internal const string CacheVersion = Project.EngineVersion;
    static readonly JsonSerializerOptions Options = new()
    { WriteIndented = false, Converters = { new JsonStringEnumConverter() } };

    public static Project Load(string directory)
    {
        var file = Path.Combine(directory, "project.json");
        // The size is checked before any deserialization, so an oversized file is rejected without
        // being read.
        if (new FileInfo(file).Length > 64L * 1024 * 1024)
            throw new InvalidDataException("Project metadata exceeds the 64 MB safety limit. Create a new project with catalog caching.");
        using var stream = File.OpenRead(file);
        var project = JsonSerializer.Deserialize<Project>(stream, Options)
            ?? throw new InvalidDataException("Empty project");
        // On a version change, measurements and automatic verdicts are reset, but Override, Note
        // and ReviewedAt are left as stored.
        if (project.Version != CacheVersion)
        {
            project.Complete = false;
            foreach (var frame in project.Frames)
            {
                frame.Measured = false;
                frame.Automatic = Verdict.Review;
                frame.Cause = "Analysis version changed; reanalyze";
            }
        }
        return project;
    }

    public static void Save(Project p, string directory)
    {
        Directory.CreateDirectory(directory);
        p.Updated = DateTime.UtcNow; p.Version = CacheVersion;
        Directory.CreateDirectory(Path.Combine(directory, "catalogs"));
        // Only measured frames with at least one star get a catalog; others keep whatever file is
        // already there.
        foreach (var frame in p.Frames.Where(f => f.Measured && f.Stars.Count > 0))
        {
            var catalog = CatalogPath(directory, frame);
            var current = false;
            // Only the header is read here: version string, then length and modified time,
            // compared in that order.
            if (File.Exists(catalog)) using (var cached = new BinaryReader(File.OpenRead(catalog)))
                current = cached.ReadString() == CacheVersion && cached.ReadInt64() == frame.Length && cached.ReadInt64() == frame.Modified;
            if (current && !frame.CacheDirty) continue;
            var temporaryCatalog = catalog + ".tmp";
            using (var writer = new BinaryWriter(File.Create(temporaryCatalog)))
            {
                // The field order written here is the order LoadCatalog reads, and the two must
                // change together.
                writer.Write(CacheVersion); writer.Write(frame.Length); writer.Write(frame.Modified); writer.Write(frame.Stars.Count);
                foreach (var star in frame.Stars)
                { writer.Write(star.X); writer.Write(star.Y); writer.Write(star.Flux); writer.Write(star.Fwhm); writer.Write(star.Ellipticity); }
                // SkyNoise gets no count of its own; LoadCatalog reads as many noise values as map
                // values, so both arrays must have the same length.
                writer.Write(frame.SkyMap.Length); foreach (var value in frame.SkyMap) writer.Write(value); foreach (var value in frame.SkyNoise) writer.Write(value);
                writer.Write(frame.ForcedReferenceId); writer.Write(frame.ForcedFlux.Length); foreach (var value in frame.ForcedFlux) writer.Write(value);
            }
            File.Move(temporaryCatalog, catalog, true);
            frame.CacheDirty = false;
        }
        // Atomic replacement prevents a crash/power loss from corrupting the project file.
        var path = Path.Combine(directory, "project.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(p, Options));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Catalog files are keyed by frame Id, and the "-v2" suffix is part of the name that both Save
    /// and LoadCatalog use.
    /// </summary>
    static string CatalogPath(string directory, Frame f) => Path.Combine(directory, "catalogs", f.Id + "-v2.bin");

    public static bool LoadCatalog(string directory, Frame f)
    {
        var path = CatalogPath(directory, f);
        if (!File.Exists(path)) return false;
        try
        {
        using var reader = new BinaryReader(File.OpenRead(path));
        // A header mismatch returns false before the frame is touched.
        if (reader.ReadString() != CacheVersion || reader.ReadInt64() != f.Length || reader.ReadInt64() != f.Modified) return false;
        var count = reader.ReadInt32();
        // From here the frame's Stars are replaced, so a false return at a later check leaves the
        // frame partly overwritten.
        if (count is < 0 or > 1600) return false;
        f.Stars = [];
        for (var i = 0; i < count; i++) f.Stars.Add(new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
        // The map must hold exactly SkyModel.Count cells, or be empty.
        var mapCount = reader.ReadInt32(); if (mapCount is not (SkyModel.Count or 0)) return false;
        f.SkyMap = new float[mapCount]; f.SkyNoise = new float[mapCount];
        for (var i = 0; i < mapCount; i++) f.SkyMap[i] = reader.ReadSingle();
        for (var i = 0; i < mapCount; i++) f.SkyNoise[i] = reader.ReadSingle();
        f.ForcedReferenceId = reader.ReadString(); var forcedCount = reader.ReadInt32();
        // Forced fluxes are limited to 0 to 600 values, as stars are to 0 to 1600.
        if (forcedCount is < 0 or > 600) return false;
        f.ForcedFlux = new double[forcedCount];
        for (var i = 0; i < forcedCount; i++) f.ForcedFlux[i] = reader.ReadDouble();
        return true;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Previews are keyed by frame Id; Analyzer treats a measured frame as done only when this file
    /// exists.
    /// </summary>
    public static string PreviewPath(string directory, Frame f) =>
        Path.Combine(directory, "previews", f.Id + "-display3.bin");
}
