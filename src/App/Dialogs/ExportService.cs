/*
 * Formats one OCR operation's figures into a single log line and passes it to ErrorLogger; nothing
 * else is stored.
 */
using System.Globalization;
using Zendabex.AddIn.Infrastructure;

namespace App.Dialogs
{
    /// <summary>Records what each OCR operation cost, as a line in the add-in's log.</summary>
    internal static class ExportService
    {
        public static void RecordOcrUsage(OcrWorkRequest request, object result, long elapsedMs, double peakMb, double reportedPeakMb,
            long cpuMs, long reportedCpuMs, string outcome)
        {
            // Invariant culture keeps the decimal point a period in any locale; the peaks get one
            // decimal, so 12.34 is written 12.3.
            ErrorLogger.Log(string.Format(CultureInfo.InvariantCulture,
                "OCR usage: source={0} page={1} pages={2} elapsedMs={3} peakMB={4:F1} reportedPeakMB={5:F1} cpuMs={6} reportedCpuMs={7} outcome={8}",
                request.Source, request.PageNumber, request.Pages.Count, elapsedMs, peakMb, reportedPeakMb, cpuMs, reportedCpuMs, outcome), null);
        }
    }
}
