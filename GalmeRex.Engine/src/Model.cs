/*
 * Holds the saved state of an analysis run: a Project has a name, a source, a completion flag and
 * a list of Frame objects. Each Frame gathers one file's header values, measured quality metrics,
 * evidence, and an automatic verdict that a manual override can replace. Properties marked
 * JsonIgnore, such as sky maps, stars and forced-flux arrays, are skipped by System.Text.Json, so
 * after a project is reloaded they hold only their empty defaults.
 */
using System.Text.Json.Serialization;

namespace GalmeRex.Engine;

public sealed record Evidence(string Metric, double Value, double Baseline, double Severity, string Message);

public sealed class Frame
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public long Length { get; set; }
    /// <summary>
    /// Length and Modified are written into the preview cache header and compared when it is read,
    /// so a cache is refused once either value differs from the frame's.
    /// </summary>
    public long Modified { get; set; }
    public DateTime? Timestamp { get; set; }
    public string Target { get; set; } = "";
    public string Instrument { get; set; } = "";
    public string Filter { get; set; } = "";
    public double Exposure { get; set; }
    public string Gain { get; set; } = "";
    public string Bayer { get; set; } = "";
    public string Session { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public double Ra { get; set; }
    public double Dec { get; set; }
    public byte[] CloudMask { get; set; } = [];
    public byte[] ExcessSkyMask { get; set; } = [];
    [JsonIgnore] public float[] SkyMap { get; set; } = [];
    [JsonIgnore] public float[] SkyNoise { get; set; } = [];
    public double Background { get; set; }
    public double Noise { get; set; }
    public int StarCount { get; set; }
    public double Fwhm { get; set; }
    public double Ellipticity { get; set; }
    public double Transparency { get; set; }
    public double MatchFraction { get; set; }
    public double SpatialLoss { get; set; }
    public double BackgroundVariation { get; set; }
    public double CloudCoverage { get; set; }
    public double CloudSignificance { get; set; }
    [JsonIgnore] public bool CacheDirty { get; set; }
    [JsonIgnore] public double[] ForcedFlux { get; set; } = [];
    [JsonIgnore] public double[] MatchedShape { get; set; } = [];
    [JsonIgnore] public string ForcedReferenceId { get; set; } = "";
    /// <summary>
    /// The region arrays start with twelve entries each; deserialization replaces each array with
    /// one of whatever length the stored JSON holds.
    /// </summary>
    public double[] RegionFlux { get; set; } = new double[12];
    public double[] RegionLoss { get; set; } = new double[12];
    public int[] RegionMatches { get; set; } = new int[12];
    public double[] Alignment { get; set; } = [];
    public string ReferenceId { get; set; } = "";
    public double ReferenceConfidence { get; set; }
    [JsonIgnore] public List<Star> Stars { get; set; } = [];
    public List<Region> Regions { get; set; } = [];
    public double Score { get; set; }
    public List<Evidence> Evidence { get; set; } = [];
    /// <summary>
    /// Automatic starts at Review; a non-null Override takes precedence in Effective, and Status
    /// upper-cases whichever verdict wins.
    /// </summary>
    public Verdict Automatic { get; set; } = Verdict.Review;
    public Verdict? Override { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string Note { get; set; } = "";
    public string Error { get; set; } = "";
    public string Warning { get; set; } = "";
    public bool Measured { get; set; }
    public string Cause { get; set; } = "Awaiting analysis";
    public Dictionary<string, double> Baselines { get; set; } = [];
    public Dictionary<string, double> AdditionalMeasurements { get; set; } = [];
    [JsonIgnore]
    public Verdict Effective => Override ?? Automatic;
    [JsonIgnore]
    public string Name => System.IO.Path.GetFileName(Path);
    [JsonIgnore]
    public string Status => Effective.ToString().ToUpperInvariant();
    /// <summary>
    /// Shows month, day and time only, with no year; a null Timestamp shows as Unknown time.
    /// </summary>
    [JsonIgnore]
    public string Time => Timestamp?.ToString("MM-dd HH:mm:ss") ?? "Unknown time";
    [JsonIgnore]
    public string Summary => Override is null ? Cause : $"Manual decision · {Cause}";
}

public sealed class Project
{
    /// <summary>
    /// Version is initialised from EngineVersion, so a new project records the current engine
    /// string, while a loaded one keeps whatever string was stored.
    /// </summary>
    public const string EngineVersion = "0.2.3-spatial-reference-4";
    public string Version { get; set; } = EngineVersion;
    public string Name { get; set; } = "Untitled";
    public string Source { get; set; } = "";
    /// <summary>
    /// Set in UTC at construction; a stored value, when present, replaces it on load.
    /// </summary>
    public DateTime Updated { get; set; } = DateTime.UtcNow;
    public bool Complete { get; set; }
    public List<Frame> Frames { get; set; } = [];
}

public sealed record ProgressInfo(int Done, int Total, string Stage, string File);
