// Stand-in for the Gitea release server that ReleaseUpdateBackend asks (ReleaseUpdateBackend.Repository).
// It serves the folder that `vpk pack` writes the way the Gitea API serves releases to Velopack's
// GiteaSource: GET /api/v1/repos/{owner}/{repo}/releases answers a JSON array holding one release
// whose assets are the files really in that folder, and each asset's browser_download_url serves
// that file. Start it with stubs/serve-releases.sh, which also points the release host at this
// machine and makes its certificate trusted.
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var folder = Path.GetFullPath(builder.Configuration["releases"] ?? throw new ArgumentException("Pass --releases DIR"));
var app = builder.Build();

app.MapGet("/api/v1/repos/{owner}/{repo}/releases", (string owner, string repo, int? page, HttpRequest request) =>
{
    var files = new DirectoryInfo(folder).GetFiles();
    if ((page ?? 1) != 1 || files.Length == 0) return Results.Json(Array.Empty<object>());
    var version = files.Select(f => Regex.Match(f.Name, @"-(\d+\.\d+\.\d+)-.*-full\.nupkg$"))
        .Where(m => m.Success).Select(m => Version.Parse(m.Groups[1].Value)).DefaultIfEmpty(new Version(0, 0, 0)).Max()!;
    var tag = "v" + version.ToString(3);
    return Results.Json(new[]
    {
        new
        {
            name = $"{repo} {version.ToString(3)}",
            prerelease = false,
            published_at = files.Max(f => f.LastWriteTimeUtc),
            assets = files.Select(f => new
            {
                name = f.Name,
                browser_download_url = $"{request.Scheme}://{request.Host}/{owner}/{repo}/releases/download/{tag}/{Uri.EscapeDataString(f.Name)}",
            }),
        },
    });
});

app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string name) =>
{
    var path = Path.Combine(folder, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
