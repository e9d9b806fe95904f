/*
 * Chooses a worker thread count from processors and free memory, taking the smallest of the
 * clamped processor count, half the processors and a memory tier.
 */
using System;

namespace Licensing;
public static class ThreadLimits
{
    public static int ClampThreads(int requested) => Math.Max(1, Math.Min(16, requested));

    public static int ComputeThreads(int processorCount, double availableGiB)
    {
        int cpuFair = Math.Max(1, processorCount / 2);
        // For example, 8 processors and 8 GiB give min(8, 4, 2) = 2.
        int ramSafe = availableGiB <= 0 ? 2 : availableGiB < 6 ? 1 : availableGiB < 12 ? 2 : 4;
        return Math.Min(ClampThreads(processorCount), Math.Min(cpuFair, ramSafe));
    }

    public static int ClampToCount(int maxIndices, int desired)
        => Math.Max(1, Math.Min(ClampThreads(desired), maxIndices));
    // clip, then cap by remaining work items
}
