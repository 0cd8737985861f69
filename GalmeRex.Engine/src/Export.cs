/*
 * Writes a project's accepted light frames into a fresh export folder, with a CSV of every frame's
 * decision and a list of exported paths. AcceptedAsync checks its preconditions and the source
 * files before touching the output. It then works on a worker thread, hard-linking each frame when
 * asked and possible and otherwise copying its bytes. Manifest builds the CSV text and Hardlink
 * picks the platform call.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace GalmeRex.Engine;

public static class Export
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(
        string destination, string source, nint reserved);

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string source, string destination);

    /// <summary>
    /// The two native calls take the paths in opposite order; a false result is not an error, since
    /// the caller then copies instead.
    /// </summary>
    public static bool Hardlink(string source, string destination) =>
        OperatingSystem.IsWindows()
            ? CreateHardLink(destination, source, nint.Zero)
            : link(source, destination) == 0;

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b is written as "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public static string Manifest(Project p)
    {
        // G6 with the invariant culture keeps six significant digits and a dot decimal separator
        // whatever the machine locale.
        static string Number(double value) =>
            value.ToString("G6", CultureInfo.InvariantCulture);
        var b = new StringBuilder(
            "source,target,session,timestamp," +
            "exposure_seconds,automatic,manual,effective,cause,note," +
            "cloud_area_fraction,cloud_significance," +
            "forced_flux,reference_overlap,engine_version\n");
        // One row per frame in the project, not only accepted ones; an absent reference overlap is
        // written as 0, and a missing timestamp or override as an empty field.
        foreach (Frame f in p.Frames)
            b.AppendLine(string.Join(',', new[]
            {
                f.Path, f.Target, f.Session,
                f.Timestamp?.ToString("O") ?? "",
                Number(f.Exposure),
                f.Automatic.ToString(), f.Override?.ToString() ?? "",
                f.Effective.ToString(), f.Cause, f.Note,
                Number(f.CloudCoverage), Number(f.CloudSignificance),
                Number(f.Transparency),
                Number(f.AdditionalMeasurements.GetValueOrDefault(
                    "Reference overlap")),
                p.Version,
            }.Select(Csv)));
        return b.ToString();
    }

    public static async Task<(int Hardlinks, int Copies)> AcceptedAsync(
        Project p, string output, bool includeReview, bool hardlinks,
        IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        if (!p.Complete) throw new InvalidOperationException(
            "Complete analysis before exporting accepted lights");
        string full = Path.GetFullPath(output);
        string source = Path.GetFullPath(p.Source);
        // The separator is appended so a sibling such as C:\Lights2 is not taken to be inside
        // C:\Lights; case is ignored.
        if (full.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(source + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Choose an export folder outside the input tree");
        // A missing folder is allowed and created later; an existing one must be empty so exported
        // names cannot collide.
        if (Directory.Exists(full) &&
            Directory.EnumerateFileSystemEntries(full).Any())
            throw new InvalidOperationException(
                "Choose an empty export folder");
        Frame[] accepted = p.Frames.Where(f =>
            f.Error == "" &&
            (f.Effective == Verdict.Keep ||
             (includeReview && f.Effective == Verdict.Review))).ToArray();
        if (accepted.Length == 0)
            throw new InvalidOperationException(
                "No accepted readable frames");
        foreach (Frame f in accepted)
        {
            var info = new FileInfo(f.Path);
            // Length and modification ticks must match what Inspect recorded, so a frame edited or
            // replaced after analysis stops the export before anything is written.
            if (!info.Exists || info.Length != f.Length ||
                info.LastWriteTimeUtc.Ticks != f.Modified)
                throw new IOException("Source changed since analysis: " + f.Name);
        }
        Directory.CreateDirectory(full);
        int linked = 0, copied = 0;
        // Use one subfolder per target only when the export holds several
        // targets; a folder name that clashes gets a hash suffix.
        string[] targets = accepted.Select(f => f.Target).Distinct().ToArray();
        Dictionary<string, string> targetFolders = [];
        if (targets.Length > 1)
            foreach (string target in targets)
            {
                // Characters other than letters, digits, space, underscore, dot and hyphen become
                // underscores, e.g. M/31 becomes M_31.
                string safe = System.Text.RegularExpressions.Regex.Replace(
                    target, @"[^\p{L}\p{N} _.-]", "_").Trim('.', ' ');
                if (safe == "") safe = "Target";
                // Clashes are checked ignoring case; the later target gets the first six hex
                // digits of its name's SHA-256, so the suffix is the same on every run.
                if (targetFolders.Values.Contains(safe,
                        StringComparer.OrdinalIgnoreCase))
                    safe += "_" + Convert.ToHexString(SHA256.HashData(
                            Encoding.UTF8.GetBytes(target)))[..6];
                targetFolders[target] = safe;
            }
        // Names carry the 1-based position, e.g. index 0 gives 000001_, which keeps order and
        // avoids duplicate file names; with one target the folder part is empty.
        string Destination(Frame f, int i) => Path.Combine(
            full,
            targetFolders.GetValueOrDefault(f.Target, ""),
            $"{i + 1:000000}_{f.Name}");
        await Task.Run(() =>
        {
            for (int i = 0; i < accepted.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                Frame f = accepted[i];
                string destination = Destination(f, i);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (hardlinks && Hardlink(f.Path, destination))
                    linked++;
                else
                {
                    // Copies go to a .partial name and are renamed only when complete, so an
                    // interrupted copy never leaves a file under the final name; the finally
                    // removes any leftover.
                    string temp = destination + ".partial";
                    try
                    {
                        using FileStream input = new(
                            f.Path, FileMode.Open, FileAccess.Read,
                            FileShare.Read);
                        using (FileStream output = new(
                            temp, FileMode.CreateNew, FileAccess.Write))
                        {
                            byte[] data = new byte[1 << 20];
                            int n;
                            while ((n = input.Read(data)) > 0)
                            { ct.ThrowIfCancellationRequested(); output.Write(data, 0, n); }
                        }
                        File.Move(temp, destination);
                        copied++;
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                progress?.Report(new ProgressInfo(
                    i + 1, accepted.Length,
                    "Exporting accepted lights", f.Name));
            }
            File.WriteAllText(
                Path.Combine(full, "decisions.csv"), Manifest(p));
            // The indexed Select overload passes Destination the same indexes as the loop, so the
            // listed paths match the written files.
            File.WriteAllLines(
                Path.Combine(full, "accepted.txt"),
                accepted.Select(Destination));
        }, ct);
        return (linked, copied);
    }
}
