/*
 * Defines how the app detects an installation, finds and downloads an update, then restarts into
 * it.
 */
using Velopack;

namespace GalmeRex.Desktop;

/// <summary>
/// The update backend boundary.
/// </summary>
public interface IUpdateBackend
{
	bool IsInstalled { get; }
	string? InstalledVersion { get; }
	Task<string?> Check();
	Task Download(Action<int> progress, CancellationToken cancellation);
	void ApplyAndRestart(string[] arguments);
}
