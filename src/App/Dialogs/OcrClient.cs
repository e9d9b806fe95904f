/*
 * Sends each OCR job to a separate worker executable and reads its answer back from files. A
 * public entry point creates a unique work directory, builds an OcrWorkRequest and calls Submit.
 * Submit writes the request as XML, starts the worker with the request path, result path and this
 * process id, and watches its standard output for progress, failure and resource lines. Once the
 * worker exits with code zero, Submit deserializes the result file. operationGate lets only one
 * Submit run at a time per instance, while processGate guards currentProcess and disposed so
 * Dispose can kill the running worker; each entry point deletes its work directory in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using App.Strings;
using ZendaBex.Excel;
using Zendabex.AddIn.Infrastructure;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    /// <summary>
    /// Runs OCR inside a separate worker process and exchanges requests and results
    /// through XML files in a per-operation work directory. Work is serialized so only
    /// one operation runs at a time.
    /// </summary>
    internal sealed class OcrClient : OcrEngineBase, IDisposable
    {
        /// <summary>
        /// Inactivity limits in milliseconds: 90000 is 90 seconds for the built-in engine, and any
        /// other engine gets at least 900000, which is 15 minutes.
        /// </summary>
        private const int DefaultTimeoutMs = 90000;
        private const int MinimumInstalledEngineTimeoutMs = 900000;
        /// <summary>
        /// Upper bound on the pages RunOcrOnPages accepts for one worker run.
        /// </summary>
        private const int MaxBatchPages = 16;
        private const int ProcessPollMs = 100;
        private const int ProcessExitMs = 5000;
        private const int WorkerTreeCloseWaitSeconds = 2;
        private const int RetryPollDelayMs = 250;
        private const int PollStepMs = 25;

        /// <summary>
        /// Guards currentProcess and disposed together, so Dispose either sees the worker that
        /// Submit has just started or makes Submit refuse to start one.
        /// </summary>
        private readonly object processGate = new object();
        /// <summary>
        /// With a count of one, at most one Submit runs at a time on this instance, and later
        /// callers block in Wait until the previous run releases it.
        /// </summary>
        private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
        private readonly string runtimePath;
        private readonly int processTimeoutMs;
        private Process currentProcess;
        private bool disposed;
        private bool useEnvOverride;
        /// <summary>
        /// Read only by RunOcrOnBitmap; the region and page methods take their own token instead.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>Creates a client whose worker is started with the override environment variable.</summary>
        internal OcrClient WithEnvOverride()
            => new OcrClient(runtimePath, processTimeoutMs) { useEnvOverride = true };

        /// <summary>Cancellation supplied by the caller for the operation in progress.</summary>
        public CancellationToken GetCancelToken() => cancellationToken;

        public void SetCancelToken(CancellationToken value) => cancellationToken = value;

        /// <summary>
        /// A null runtime path makes Submit search the PDF runtime directories for the worker
        /// executable.
        /// </summary>
        public OcrClient() : this(null, DefaultTimeoutMs) { }

        /// <summary>
        /// processTimeoutMs is the allowed silence between progress markers, not the total run
        /// time; a value of zero makes a built-in-engine run time out at its first 100 ms poll.
        /// </summary>
        internal OcrClient(string runtimePath, int processTimeoutMs)
        {
            this.runtimePath = runtimePath;
            this.processTimeoutMs = processTimeoutMs;
        }

        /// <summary>Recognizes an already-acquired page image.</summary>
        /// <param name="image">The page image (owned by the caller).</param>
        /// <param name="table">True to request table recognition.</param>
        public override PageTextRecord RunOcrOnBitmap(Bitmap image, bool table = false)
        {
            // Argument validation comes before the work directory is created, so a null image
            // leaves nothing on disk.
            if (image == null) throw new ArgumentNullException(StringTable.LookupString991());
            string directory = CreateWorkDirectory();
            try
            {
                // Checked before the image is written, so a cancelled run skips the PNG encode.
                GetCancelToken().ThrowIfCancellationRequested();
                // The worker opens its source by path, so the image is written to a PNG file first.
                string source = Path.Combine(directory, StringTable.LookupString1027());
                image.Save(source, ImageFormat.Png);
                var request = new OcrWorkRequest { Source = source, Table = table };
                // The caller keeps ownership of image; only the saved copy in the work directory
                // is removed afterwards.
                return Submit<PageTextRecord>(request, directory, GetCancelToken());
            }
            finally
            {
                ReleaseWorkDirectory(directory);
            }
        }

        /// <summary>Recognizes one region of a page.</summary>
        public PageTextRecord RunOcrOnRegion(string sourcePath, int pageNumber,
            RectangleF region, bool table, CancellationToken cancellationToken)
        {
            // Each call gets a fresh directory named by a new GUID, so the request and result
            // files of different calls never share a path.
            string directory = CreateWorkDirectory();
            try
            {
                // A region request sends one page number and the rectangle's four values as given;
                // Pages stays empty, so no progress marker from the worker resets the inactivity
                // clock for this run.
                return Submit<PageTextRecord>(new OcrWorkRequest
                {
                    Source = sourcePath,
                    PageNumber = pageNumber,
                    X = region.X,
                    Y = region.Y,
                    Width = region.Width,
                    Height = region.Height,
                    Table = table
                }, directory, cancellationToken);
            }
            finally
            {
                ReleaseWorkDirectory(directory);
            }
        }

        /// <summary>
        /// Recognizes an ordered set of pages from one source in a single worker run,
        /// reporting each page to <paramref name="onPage"/> as it completes. The returned
        /// records must match the requested page numbers in order.
        /// </summary>
        public List<PageTextRecord> RunOcrOnPages(string sourcePath,
            IEnumerable<int> pageNumbers, Action<int> onPage, CancellationToken cancellationToken)
        {
            // Materialized once because the list is validated, serialized and then compared with
            // the reply.
            var requested = pageNumbers.ToList();
            // An empty page set returns an empty list without starting a worker.
            if (requested.Count == 0)
                return new List<PageTextRecord>();
            // Page numbers are positive and unique, and one batch holds a bounded number of pages.
            if (requested.Count > MaxBatchPages
                || requested.Any(page => page < 1)
                || requested.Distinct().Count() != requested.Count)
                throw new ArgumentException(StringTable.LookupString1028());
            string directory = CreateWorkDirectory();
            try
            {
                var result = Submit<OcrBatchResult>(new OcrWorkRequest
                {
                    Source = sourcePath,
                    Pages = requested
                }, directory, cancellationToken, onPage);
                // The reply must list exactly the requested pages in the same order: for a request
                // of [2, 5], a reply of [5, 2] or [2] throws InvalidDataException.
                if (result.Pages == null || !result.Pages.Select(page => page.PageNumber).SequenceEqual(requested))
                    throw new InvalidDataException(StringTable.LookupString1029());
                return result.Pages;
            }
            finally
            {
                ReleaseWorkDirectory(directory);
            }
        }

        /// <summary>
        /// Serializes OCR work to the worker process, supervises it with an inactivity
        /// timeout and records the operation's resource usage.
        /// </summary>
        private T Submit<T>(OcrWorkRequest request, string directory,
            CancellationToken cancellationToken, Action<int> onPage = null)
            where T : class
        {
            // Throws OperationCanceledException if the token is cancelled while waiting; the try
            // that releases the semaphore starts only after it is acquired, so a cancelled wait
            // never releases it.
            operationGate.Wait(cancellationToken);
            try
            {
                // The engine setting defaults to the built-in name and is compared
                // case-insensitively after trimming; any other engine needs the installed runtime,
                // which EnsureInstalled sets up first if its files are missing.
                string engine = (AppSettings.Load().GetOcrEngine() ?? StringTable.BuiltInOcrEngineName()).Trim();
                if (!engine.Equals(StringTable.BuiltInOcrEngineName(), StringComparison.OrdinalIgnoreCase))
                    OcrRuntime.EnsureInstalled(cancellationToken);
                // Without an explicit runtimePath, the worker is the first existing file across
                // the search directories whose name carries the suffix for this process's bitness.
                string executable = runtimePath ?? PdfRuntime.GetSearchDirectories()
                    .Select(root => Path.Combine(root, StringTable.LookupString1099()
                        + (Environment.Is64BitProcess ? StringTable.X64Suffix() : StringTable.X86Suffix())
                        + StringTable.LookupString1100()))
                    .FirstOrDefault(File.Exists);
                if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
                    throw new FileNotFoundException(StringTable.LookupString1030());

                // Both files live in the per-call work directory, and the worker receives their
                // full paths as arguments.
                string requestPath = Path.Combine(directory, StringTable.LookupString1031());
                string resultPath = Path.Combine(directory, StringTable.LookupString1032());
                using (var writer = XmlWriter.Create(requestPath))
                    new XmlSerializer(typeof(OcrWorkRequest)).Serialize(writer, request);

                // Page progress markers reset the inactivity clock.
                long markerTimestamp = Stopwatch.GetTimestamp();
                // Set by the output handler from a failure line and used as the exception text if
                // the worker fails.
                string failureMessage = null;
                // Footprint reported by the worker itself on its output.
                double reportedPeakMb = 0;
                // Summed across all resource lines, while the reported peak keeps the largest
                // value seen.
                long reportedCpuMs = 0;
                // Footprint sampled from the worker process after it exits.
                double peakMemoryMb = 0;
                long workerCpuMs = 0;
                // Started before the worker launches, so the recorded elapsed time includes
                // process start-up and reading the result.
                var measured = Stopwatch.StartNew();
                using (var process = new Process())
                {
                    var startInfo = new ProcessStartInfo(executable);
                    // Worker arguments are the quoted request path, the quoted result path and
                    // this process's id.
                    startInfo.Arguments = Quote(requestPath) + StringTable.ArgumentSeparator() + Quote(resultPath)
                        + StringTable.ArgumentSeparator() + Process.GetCurrentProcess().Id.ToString();
                    startInfo.WorkingDirectory = Path.GetDirectoryName(executable);
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    // Both streams are redirected; standard output is parsed by the handler below,
                    // and standard error is read by an empty handler that discards its contents.
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    process.StartInfo = startInfo;
                    // Only clients made by WithEnvOverride set this variable for the worker.
                    if (useEnvOverride)
                        process.StartInfo.EnvironmentVariables[StringTable.LookupString1033()] = StringTable.LookupString999();

                    // Runs on a thread-pool thread for each output line, concurrently with the
                    // polling loop, which is why the timestamp is written and read through
                    // Interlocked.
                    process.OutputDataReceived += (sender, arguments) =>
                    {
                        // The number follows the marker prefix, and only pages in the request
                        // count; a marker for a page that was not requested does not reset the
                        // inactivity clock.
                        if (arguments.Data != null && arguments.Data.StartsWith(StringTable.PageDonePrefix())
                            && int.TryParse(arguments.Data.Substring(StringTable.PageDonePrefix().Length), out int completedPage)
                            && request.Pages.Contains(completedPage))
                        {
                            // Moving the timestamp forward restarts the inactivity window, so a
                            // batch of 16 pages may run far longer than the timeout as long as
                            // each page finishes within it.
                            Interlocked.Exchange(ref markerTimestamp, Stopwatch.GetTimestamp());
                            ErrorLogger.Log(StringTable.LookupString1101() + completedPage.ToString(), null);
                            // Callback exceptions are swallowed so a failing progress handler
                            // cannot stop output processing.
                            try { onPage?.Invoke(completedPage); } catch { }
                        }
                        if (arguments.Data != null &&
                            (arguments.Data.StartsWith(StringTable.ChildProcessMarkerPrefix()) ||
                             arguments.Data.StartsWith(StringTable.ShellExecuteMarkerPrefix())))
                        {
                            // Such a line is logged only when the text after its first space
                            // parses as a whole number.
                            if (long.TryParse(arguments.Data.Substring(arguments.Data.IndexOf(' ') + 1), out _))
                                ErrorLogger.Log(arguments.Data, null);
                        }
                        if (arguments.Data != null && arguments.Data.StartsWith(StringTable.LookupString1102(), StringComparison.Ordinal))
                        {
                            // The text after the prefix is a space-separated list of key=value
                            // pairs; splitting at the first '=' keeps any further '=' inside the
                            // value.
                            foreach (string pair in arguments.Data.Substring(StringTable.LookupString1102().Length).Split(' '))
                            {
                                string[] parts = pair.Split(new[] { '=' }, 2);
                                if (parts.Length != 2) continue;
                                // Example: lines reporting peaks 120.5 and 98 give reportedPeakMb
                                // 120.5, and CPU values 300 and -5 add up to 300 because negatives
                                // count as zero; the invariant culture makes a decimal point read
                                // the same under any locale.
                                if (parts[0] == StringTable.LookupString1103()
                                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double peak))
                                    reportedPeakMb = Math.Max(reportedPeakMb, peak);
                                else if (parts[0] == StringTable.LookupString1104()
                                    && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long cpu))
                                    reportedCpuMs += Math.Max(0L, cpu);
                            }
                        }
                        // A later failure line overwrites an earlier one, and a bare prefix with
                        // no detail stores the generic no-detail message.
                        if (arguments.Data != null && arguments.Data.StartsWith(StringTable.FailurePrefix(), StringComparison.Ordinal))
                            failureMessage = arguments.Data.Length > StringTable.FailurePrefix().Length
                                ? arguments.Data.Substring(StringTable.FailurePrefix().Length).Trim()
                                : StringTable.FailureWithoutDetailMessage();
                        // Only the fixed lifecycle markers and failure lines are written to the
                        // log; other output is not logged here.
                        if (new[]
                            {
                                StringTable.PipelineCreatedMarker(), StringTable.PredictCompletedMarker(),
                                StringTable.EngineLoadStartedMarker(), StringTable.EngineLoadCompletedMarker(),
                                StringTable.ChildProcessStartedMarker()
                            }.Contains(arguments.Data) ||
                            arguments.Data != null && arguments.Data.StartsWith(StringTable.FailurePrefix(), StringComparison.Ordinal))
                            ErrorLogger.Log(arguments.Data, null);
                    };
                    process.ErrorDataReceived += (sender, arguments) =>
                    {
                    };

                    try
                    {
                        // Checked before start so a cancelled token launches no worker.
                        cancellationToken.ThrowIfCancellationRequested();
                        lock (processGate)
                        {
                            // Because disposed is checked and currentProcess published under the
                            // same lock that Dispose takes, a worker is never started after
                            // Dispose and is visible to it once started.
                            if (disposed) throw new ObjectDisposedException(StringTable.LookupString1034());
                            if (!process.Start()) throw new InvalidOperationException(StringTable.LookupString1035());
                            currentProcess = process;
                        }

                        ErrorLogger.Log(StringTable.LookupString1036() + process.Id.ToString(), null);
                        // Asynchronous reading begins only after Start, and the marker timestamp
                        // is reset afterwards so the inactivity window is measured from the
                        // launch.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        Interlocked.Exchange(ref markerTimestamp, Stopwatch.GetTimestamp());

                        // Polls every 100 ms so cancellation and inactivity are noticed between
                        // waits; leaving through either exception reaches the finally block, which
                        // kills the worker.
                        while (!process.WaitForExit(ProcessPollMs))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Example: with processTimeoutMs 90000, the built-in engine fails
                            // after 90 s without a marker for a requested page, and any other
                            // engine after 900 s.
                            int timeoutMs = engine.Equals(StringTable.BuiltInOcrEngineName(), StringComparison.OrdinalIgnoreCase)
                                ? processTimeoutMs
                                : Math.Max(processTimeoutMs, MinimumInstalledEngineTimeoutMs);
                            // Timestamp ticks become milliseconds by multiplying by 1000 and
                            // dividing by Stopwatch.Frequency.
                            if ((Stopwatch.GetTimestamp() - Interlocked.Read(ref markerTimestamp)) * 1000.0 / Stopwatch.Frequency > timeoutMs)
                            {
                                throw new TimeoutException(StringTable.LookupString1037());
                            }
                        }

                        // The parameterless wait also waits for the redirected output to reach its
                        // end, so every output line, including any failure message, has been
                        // handled before the checks below.
                        process.WaitForExit();
                        measured.Stop();
                        try
                        {
                            // Refresh updates cached process data before the peak working set and
                            // total CPU time are read; bytes are divided by 1048576, so 314572800
                            // bytes gives 300.
                            process.Refresh();
                            peakMemoryMb = process.PeakWorkingSet64 / 1048576.0;
                            workerCpuMs = Math.Max(0, (long)process.TotalProcessorTime.TotalMilliseconds);
                        }
                        catch
                        {
                            // A sample that the OS refuses must not fail the OCR result itself.
                        }

                        // A cancellation that arrives while the worker finishes still takes
                        // precedence over its result.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A nonzero exit code or a missing result file counts as failure, and the
                        // worker's own failure message is preferred over the generic one.
                        if (process.ExitCode != 0 || !File.Exists(resultPath))
                        {
                            ErrorLogger.Log(StringTable.LookupString1038() + process.ExitCode.ToString(StringTable.ExitCodeFormat()), null);
                            throw new InvalidOperationException(string.IsNullOrWhiteSpace(failureMessage) ? StringTable.LookupString1039() : failureMessage);
                        }

                        // The reader settings come from OcrWorkerEntry, and T is PageTextRecord or
                        // OcrBatchResult depending on the caller.
                        using (var reader = XmlReader.Create(resultPath, OcrWorkerEntry.CreateSafeXmlReaderSettings()))
                        {
                            var deserialized = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                            if (deserialized == null) throw new InvalidDataException(StringTable.LookupString1040());
                            // Usage is recorded once per successful run, with both the sampled and
                            // the self-reported footprint.
                            ExportService.RecordOcrUsage(request, deserialized, measured.ElapsedMilliseconds,
                                peakMemoryMb, reportedPeakMb, workerCpuMs, reportedCpuMs, StringTable.OcrSucceededOutcome());
                            return deserialized;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure inside this block, including timeout and cancellation,
                        // records usage with an outcome text built from the innermost exception
                        // message, then rethrows the original exception.
                        measured.Stop();
                        ExportService.RecordOcrUsage(request, null, measured.ElapsedMilliseconds,
                            peakMemoryMb, reportedPeakMb, workerCpuMs, reportedCpuMs,
                            StringTable.LookupString1041() + (exception.GetBaseException().Message ?? exception.GetType().Name));
                        throw;
                    }
                    finally
                    {
                        // currentProcess is cleared only if it still refers to this run's process,
                        // and the worker is then killed whether it finished or not.
                        lock (processGate)
                        {
                            if (currentProcess == process) currentProcess = null;
                        }
                        CloseWorkerTree(process);
                    }
                }
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Wraps the value in quote characters without escaping any inside it.
        /// </summary>
        private static string Quote(string value)
            => StringTable.QuoteCharacter() + value + StringTable.QuoteCharacter();

        /// <summary>
        /// The directory sits under the user's local application data, and
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static string CreateWorkDirectory()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       StringTable.AppFolderName(), StringTable.LookupString1042(),
                                       Guid.NewGuid().ToString(StringTable.GuidFormat()));
            Directory.CreateDirectory(path);
            return path;
        }

        private static void ReleaseWorkDirectory(string path)
        {
            // Errors from files still in use or from denied access are ignored, so cleanup never
            // replaces the result or the exception of the OCR call.
            try { Directory.Delete(path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Kills the worker process and, for a short bounded time, keeps killing whatever
        /// still runs under the same process id.
        /// </summary>
        private static void CloseWorkerTree(Process process)
        {
            if (process == null) return;
            // The id is read before Kill, since Id can throw for a process that never started; an
            // id of zero then skips the retry loop.
            int id = 0;
            try { id = process.Id; } catch (InvalidOperationException) { }
            // Kill is attempted only while the process is running, and errors from a process that
            // exits in between are ignored.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(ProcessExitMs); } }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }

            if (id <= 0) return;
            // For up to two seconds the loop looks up the id every 25 ms, after any kill wait of
            // up to 250 ms, and stops as soon as no process has that id, because GetProcessById
            // then throws ArgumentException.
            DateTime deadline = DateTime.UtcNow.AddSeconds(WorkerTreeCloseWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using (var live = Process.GetProcessById(id))
                    {
                        if (!live.HasExited)
                        {
                            try { live.Kill(); } catch (System.ComponentModel.Win32Exception) { }
                            live.WaitForExit(RetryPollDelayMs);
                        }
                    }
                }
                catch (ArgumentException) { break; }
                catch (InvalidOperationException) { break; }
                Thread.Sleep(PollStepMs);
            }
        }

        /// <summary>
        /// Marks the client disposed and kills a running worker; the Submit that owns it then
        /// leaves its wait loop and does its own cleanup.
        /// </summary>
        public override void Dispose()
        {
            lock (processGate)
            {
                disposed = true;
                if (currentProcess != null)
                {
                    try
                    {
                        if (!currentProcess.HasExited) currentProcess.Kill();
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }
        }
    }
}
