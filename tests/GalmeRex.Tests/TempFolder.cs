/*
 * Gives each test its own temporary directory, deleted on dispose.
 */
namespace GalmeRex.Tests;

sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("galmerex-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
