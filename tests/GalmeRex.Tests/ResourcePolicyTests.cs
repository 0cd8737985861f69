/*
 * Checks the memory rules applied before analysis: the budget and reserve derived from total
 * memory, and MemoryAdmission leases that track reserved bytes.
 */
namespace GalmeRex.Tests;

public class ResourcePolicyTests
{
    const long GiB = ResourcePolicy.GiB;

    [Fact]
    public void AnalysisLeavesTheReserveFree()
    {
        // One byte over 6 GiB flips CanAnalyze to false, so a request that exactly fits is
        // allowed.
        Assert.Equal(12 * GiB, ResourcePolicy.MemoryBudget(16 * GiB));
        Assert.True(ResourcePolicy.CanAnalyze(16 * GiB, 10 * GiB, 6 * GiB));
        Assert.False(ResourcePolicy.CanAnalyze(16 * GiB, 10 * GiB, 6 * GiB + 1));
        Assert.Equal(8 * GiB, ResourcePolicy.Reserve(64 * GiB));
    }

    [Fact]
    public async Task AFrameLargerThanTheBudgetFailsAtOnce()
    {
        var admission = new MemoryAdmission(() => (16 * GiB, 16 * GiB));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // 13 GiB exceeds the 12 GiB budget of 16 GiB, so Acquire must throw at once instead of
        // waiting; the stopwatch checks this.
        await Assert.ThrowsAsync<ResourcePressureException>(() => admission.Acquire(13 * GiB, CancellationToken.None));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task LeasesReleaseTheirBytesOnceOnDispose()
    {
        var admission = new MemoryAdmission(() => (16 * GiB, 16 * GiB));
        var first = await admission.Acquire(2 * GiB, CancellationToken.None);
        using var second = await admission.Acquire(3 * GiB, CancellationToken.None);
        Assert.Equal(5 * GiB, admission.ReservedBytes);
        // The second Dispose must not release the 2 GiB again, leaving only the 3 GiB of the held
        // lease.
        first.Dispose(); first.Dispose();
        Assert.Equal(3 * GiB, admission.ReservedBytes);
    }
}
