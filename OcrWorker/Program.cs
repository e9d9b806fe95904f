using Zendabex.AddIn.Infrastructure;

namespace Zendabex.OcrWorker
{
    /// <summary>
    /// The OCR worker process that OcrClient starts: arguments are the request file, the result
    /// file and the host's process id; the exit code is OcrWorkerEntry's.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args) => OcrWorkerEntry.Run(args[0], args[1]);
    }
}
