using System;
using System.Diagnostics;
using Licensing;

namespace App.Dialogs
{
    /// <summary>
    /// The number of threads for indexing and OCR: the user's setting, or a default computed by
    /// ThreadLimits from the processors and the free memory.
    /// </summary>
    internal static class AppLimits
    {
        /// <summary>Free physical memory in GiB, or 0 when it cannot be read.</summary>
        public static double AvailableMemory()
        {
            try
            {
                using (var counter = new PerformanceCounter("Memory", "Available MBytes"))
                    return counter.NextValue() / 1024d;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static int DefaultThreadCount() => ThreadLimits.ComputeThreads(Environment.ProcessorCount, AvailableMemory());

        public static int MaxThreadCount() => ThreadLimits.ClampThreads(int.MaxValue);

        public static int ThreadCount()
        {
            int configured = AppSettings.Load().Thread_Count;
            return configured > 0 ? ThreadLimits.ClampThreads(configured) : DefaultThreadCount();
        }

        public static void SetThreadCount(int count)
        {
            AppSettings settings = AppSettings.Load();
            settings.Thread_Count = ThreadLimits.ClampThreads(count);
            settings.Save();
        }

        public static int DefaultOcrThreads() => ThreadCount();
    }
}
