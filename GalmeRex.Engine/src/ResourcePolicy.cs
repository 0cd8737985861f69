/*
 * Sets how many frames run at once from the processor count and the machine's physical RAM. The
 * memory budget is physical RAM minus a reserve, rounded down to 64 KiB. A shared MemoryAdmission
 * gives out leases per frame: on each attempt it samples free memory and checks it against the sum
 * of leases still held. Physical RAM comes from GlobalMemoryStatusEx on Windows, /proc/meminfo on
 * Linux and the GC elsewhere. On Windows a job object can also cap the whole process at the budget
 * and then read the cap back to confirm it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalmeRex.Engine;

public static class ResourcePolicy
{
    public const long GiB = 1024L * 1024 * 1024;
    /// <summary>
    /// Free memory is the lower of what the OS reports and the budget left after this process's
    /// private bytes, plus the reserve, which CanAnalyze takes off again. With 32 GiB total
    /// (reserve 8, budget 24) and 4 GiB private, this gives 20 + 8 = 28 GiB before the minimum.
    /// </summary>
    static readonly MemoryAdmission admission = new(() =>
    {
        var (total, available) = PhysicalMemory();
        using var process = Process.GetCurrentProcess();
        return (total, Math.Min(available, Math.Max(0, MemoryBudget(total) - process.PrivateMemorySize64) + Reserve(total)));
    });
    public static long ProcessLimit => MemoryBudget(PhysicalMemory().Total);
    public static int DefaultWorkers => WorkerLimit(Environment.ProcessorCount);
    /// <summary>
    /// Two processors are left free: 8 gives 6, 2 gives 1 (the floor), 40 gives 16 (the cap).
    /// </summary>
    public static int WorkerLimit(int processors) => Math.Clamp(processors - 2, 1, 16);
    /// <summary>
    /// An unknown total gives 1 GiB; 16 GiB total minus a 4 GiB reserve gives 12 GiB, rounded down
    /// to a multiple of 65536.
    /// </summary>
    public static long MemoryBudget(long total) => total <= 0 ? GiB : Math.Max(0, total - Reserve(total)) / 65536 * 65536;
    /// <summary>
    /// A single frame may use at most half the budget, as checked in CheckFrame.
    /// </summary>
    public static long FrameBudget => MemoryBudget(PhysicalMemory().Total) / 2;
    // Reserve left for the rest of the system: the smaller of a quarter of physical RAM and 8 GB.
    public static long Reserve(long total) => Math.Min(8L * GiB, total / 4);

    public static (long Total, long Available) PhysicalMemory()
    {
        if (OperatingSystem.IsWindows())
        {
            MemoryStatus status = new() { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref status))
                return ((long)status.TotalPhysical, (long)status.AvailablePhysical);
        }
        if (OperatingSystem.IsLinux())
        {
            // Only the first 20 lines are read; values are in kB and scaled to bytes, and a
            // missing key gives 0.
            var values = File.ReadLines("/proc/meminfo").Take(20).Select(x => x.Split(':'))
                .Where(x => x.Length == 2).ToDictionary(x => x[0], x => long.Parse(x[1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]) * 1024);
            return (values.GetValueOrDefault("MemTotal"), values.GetValueOrDefault("MemAvailable"));
        }
        // On other systems, the GC's available-memory limit stands in for total, and the working
        // set is subtracted for available.
        var info = GC.GetGCMemoryInfo();
        var workingSet = Process.GetCurrentProcess().WorkingSet64;
        return (info.TotalAvailableMemoryBytes, Math.Max(0, info.TotalAvailableMemoryBytes - workingSet));
    }

    /// <summary>
    /// With 32 GiB total (reserve 8) and 12 GiB available, 3 GiB passes (9 left), while 5 GiB fails
    /// (7 left, under the reserve).
    /// </summary>
    public static bool CanAnalyze(long total, long available, long estimatedBytes) =>
        total > 0 && estimatedBytes > 0 && available >= estimatedBytes && available - estimatedBytes >= Reserve(total);

    /// <summary>
    /// Sixteen bytes per (scaled) pixel plus a fixed 64 MiB; 6000×4000 at scale 2 gives
    /// 3000×2000×16 + 67,108,864 = 163,108,864 bytes. The checked block throws OverflowException on
    /// overflow.
    /// </summary>
    public static long EstimateFrameBytes(int width, int height, int scale) =>
        checked((long)(width / scale) * (height / scale) * 16 + 64L * 1024 * 1024);

    public static void CheckFrame(int width, int height, int scale)
    {
        // Rejects empty dimensions, any frame above 100 million pixels, and any estimate above
        // FrameBudget.
        if (width < 1 || height < 1 || scale < 1 || (long)width * height > 100_000_000L ||
            EstimateFrameBytes(width, height, scale) > FrameBudget)
            throw new InvalidDataException("Image exceeds the safe per-frame budget for this computer's physical RAM");
    }

    public static Task<IDisposable> Acquire(long estimate, CancellationToken ct, Action<string>? report = null) =>
        admission.Acquire(estimate, ct, report);

    public static bool WindowsLimitEnforced { get; private set; }
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    /// <summary>
    /// Returns false on non-Windows systems and throws on every failure. After assigning the
    /// process to the job, it reads the limit back and accepts only an exact match with
    /// ProcessLimit.
    /// </summary>
    public static bool InstallWindowsLimit()
    {
        if (!OperatingSystem.IsWindows()) return false;
        job = CreateJobObject(0, null);
        if (job == 0) throw new InvalidOperationException("Cannot create the memory-limit job: " + Marshal.GetLastWin32Error());
        ExtendedLimits limits = new()
        {
            Basic = new() { Flags = 0x100 /* JOB_OBJECT_LIMIT_PROCESS_MEMORY */ },
            ProcessMemory = (nuint)ProcessLimit
        };
        var length = (uint)Marshal.SizeOf<ExtendedLimits>();
        if (!SetInformationJobObject(job, 9 /* ExtendedLimitInformation */, ref limits, length) ||
            !AssignProcessToJobObject(job, Process.GetCurrentProcess().Handle))
            throw new InvalidOperationException("Cannot enforce the physical RAM process limit: " + Marshal.GetLastWin32Error());
        WindowsLimitEnforced = QueryInformationJobObject(job, 9, out var queried, length, out _) &&
            (long)queried.ProcessMemory == ProcessLimit;
        if (!WindowsLimitEnforced)
            throw new InvalidOperationException("Cannot verify the physical RAM process memory limit");
        return true;
    }
    /// <summary>
    /// The handle stays in this static field and is never closed here, so the job remains for the
    /// life of the process.
    /// </summary>
    static IntPtr job;

    /// <summary>
    /// These structs are laid out in order to match the native structures; the sizes passed to the
    /// job calls come from Marshal.SizeOf, so fields must not be added, removed or reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct BasicLimits
    {
        public long ProcessTime, JobTime; public uint Flags; public nuint MinWorkingSet, MaxWorkingSet;
        public uint ActiveProcessLimit; public nuint Affinity; public uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)] struct IoCounters
    { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits
    {
        public BasicLimits Basic; public IoCounters Io; public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
    [StructLayout(LayoutKind.Sequential)] struct MemoryStatus
    {
        public uint Length, Load; public ulong TotalPhysical, AvailablePhysical, TotalPage, AvailablePage,
            TotalVirtual, AvailableVirtual, AvailableExtended;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out ExtendedLimits info, uint length, out uint returned);
}

/// <summary>
/// Keeps a running total of bytes held by leases that have not been disposed, guarded by gate, and
/// admits a request only if the sampled free memory covers that total plus the request.
/// </summary>
public sealed class MemoryAdmission(Func<(long Total, long Available)> memory)
{
    long reserved;
    readonly object gate = new();
    public long ReservedBytes { get { lock (gate) return reserved; } }

    public async Task<IDisposable> Acquire(long estimate, CancellationToken ct, Action<string>? report = null)
    {
        if (estimate <= 0) throw new ArgumentOutOfRangeException(nameof(estimate));
        var idleWaits = 0;
        // Re-sampled rather than reserved once, so memory released or taken by other
        // applications is seen on every attempt.
        for (var waits = 0; ; waits++)
        {
            ct.ThrowIfCancellationRequested();
            var (total, available) = memory();
            var budget = ResourcePolicy.MemoryBudget(total);
            // An estimate above the entire budget can never fit, so it fails at once instead of
            // waiting.
            if (estimate > budget)
                throw new ResourcePressureException("This frame exceeds the safe physical RAM budget; completed measurements will be saved.");
            lock (gate)
            {
                // The check and the increment share one lock, so two callers cannot both pass on
                // the same headroom.
                if (ResourcePolicy.CanAnalyze(total, available, checked(estimate + reserved)))
                {
                    reserved += estimate;
                    return new Lease(this, estimate);
                }
                // Counts failed attempts in a row while no lease is held; any held lease resets
                // it, since that memory will come back when the lease is disposed.
                idleWaits = reserved == 0 ? idleWaits + 1 : 0;
            }
            // With 100 ms delays, this reports on the first attempt and then about once a second.
            if (waits % 10 == 0)
                report?.Invoke($"Paused for RAM headroom · {available / (double)ResourcePolicy.GiB:0.0} GB available · reserving {ResourcePolicy.Reserve(total) / (double)ResourcePolicy.GiB:0.0} GB");
            // 200 idle attempts at 100 ms each give up after about 20 seconds with nothing
            // reserved.
            if (idleWaits >= 200)
                throw new ResourcePressureException("Physical RAM is busy. Analysis stopped safely after waiting for headroom; completed measurements were saved. Resume when other applications have released memory.");
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// Returns its bytes only once; the Interlocked exchange makes a second Dispose do nothing.
    /// </summary>
    sealed class Lease(MemoryAdmission owner, long bytes) : IDisposable
    {
        int disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (owner.gate) owner.reserved -= bytes;
        }
    }
}

/// <summary>
/// Because it derives from IOException, filters that catch IOException also catch it, so the
/// measurement catch in Analyzer names it to let it propagate.
/// </summary>
public sealed class ResourcePressureException(string message) : IOException(message);
