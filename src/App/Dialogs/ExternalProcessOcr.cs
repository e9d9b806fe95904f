/*
 * Runs OCR by passing each bitmap to a long-lived Python worker process over a line-based
 * stdin/stdout exchange. The worker is started lazily with the engine key and lowercased
 * orientation, and requests are sent only after it prints READY. Each request saves the bitmap as
 * a PNG in a temp folder, sends an EXTRACT line, waits for DONE or ERROR, and deserializes the XML
 * the worker wrote into a PageTextRecord; both temp files are then deleted. One lock covers whole
 * requests and Dispose, so two exchanges never share the pipes at once; Dispose asks the worker to
 * QUIT and kills it if it does not exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Zendabex.Core.Models;
using ZendaBex.Excel;

namespace App.Dialogs
{
    internal sealed class ExternalProcessOcr : OcrEngineBase, IDisposable
    {
        /// <summary>
        /// Guards process and closed and is held for the whole request, so the lines of two
        /// requests can never interleave on the worker's pipes.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Passed to the worker as its second argument and used as the prefix of every error
        /// message.
        /// </summary>
        private readonly string engine;
        private readonly string orientation;
        /// <summary>
        /// Null until the first request; replaced by StartIfNeeded once it has exited or been
        /// killed.
        /// </summary>
        private Process process;
        /// <summary>
        /// Set by Dispose and never reset, so a disposed instance cannot start a new worker.
        /// </summary>
        private bool closed;

        public ExternalProcessOcr(string engineName, string orientationValue)
        {
            engine = engineName;
            // A blank or whitespace orientation becomes "Horizontal", which reaches the worker as
            // "horizontal".
            orientation = string.IsNullOrWhiteSpace(orientationValue) ? "Horizontal" : orientationValue;
        }

        public override PageTextRecord RunOcrOnBitmap(Bitmap bitmap, bool vertical = false)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            lock (gate)
            {
                if (closed)
                {
                    throw new ObjectDisposedException(nameof(ExternalProcessOcr));
                }

                // Runs before any file is written, so a worker that fails to load throws without
                // leaving temp files behind.
                StartIfNeeded();
                string directory = Path.Combine(Path.GetTempPath(), "ZendaBex_PaddleOCR");
                Directory.CreateDirectory(directory);
                // A fresh GUID names both files, so instances sharing this folder never collide;
                // "N" gives 32 hex digits with no dashes.
                string id = Guid.NewGuid().ToString("N");
                string imagePath = Path.Combine(directory, id + ".png");
                string resultPath = Path.Combine(directory, id + ".xml");
                try
                {
                    bitmap.Save(imagePath, ImageFormat.Png);
                    // Each path is Base64 of its UTF-8 bytes, so tabs, spaces or non-ASCII
                    // characters in a path cannot break the four tab-separated fields.
                    string request = "EXTRACT\t" + Encode(imagePath) + "\t" + Encode(resultPath) + "\t" +
                        (vertical ? "true" : "false");
                    process.StandardInput.WriteLine(request);
                    process.StandardInput.Flush();
                    // Processor time is captured after the request is sent, so the log line below
                    // reports roughly this request's CPU time only.
                    TimeSpan beforeCpu = process.TotalProcessorTime;
                    Stopwatch waitTimer = Stopwatch.StartNew();
                    bool done = false;
                    // ReadLine blocks, so the five-minute limit is checked only between lines; a
                    // null line means the output stream has ended, and looping lets the HasExited
                    // check report the stopped worker.
                    while (waitTimer.Elapsed < TimeSpan.FromMinutes(5))
                    {
                        if (process.HasExited)
                        {
                            throw new InvalidOperationException(engine + " OCR stopped unexpectedly.");
                        }
                        string line = process.StandardOutput.ReadLine();
                        if (line == null)
                        {
                            continue;
                        }
                        if (line == "DONE")
                        {
                            done = true;
                            break;
                        }
                        // Substring(6) drops the six-character "ERROR\t" prefix, leaving the
                        // worker's message; lines other than DONE and ERROR are ignored.
                        if (line.StartsWith("ERROR\t", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(engine + " OCR failed: " + line.Substring(6));
                        }
                    }
                    // A worker still busy when the wait expired is stopped, so its late DONE cannot
                    // answer the next request; the next call starts a fresh one.
                    if (!done && !process.HasExited)
                    {
                        process.Kill();
                    }
                    // Success is judged by the XML file: if the wait ran out, or DONE came without
                    // a file being written, this throws TimeoutException.
                    if (!File.Exists(resultPath))
                    {
                        throw new TimeoutException(engine + " OCR stopped unexpectedly.");
                    }
                    try
                    {
                        // Refresh updates the cached process figures; the peak working set covers
                        // the worker's whole life, e.g. 524288000 bytes logs as 500.0. Any failure
                        // here, such as reading a killed process, is swallowed because the log
                        // line is optional.
                        process.Refresh();
                        long processorMs = Math.Max(0L, (long)(process.TotalProcessorTime - beforeCpu).TotalMilliseconds);
                        double memoryMb = process.PeakWorkingSet64 / 1024d / 1024d;
                        Console.Out.WriteLine("[Zendabex OCR resource] PeakMemoryMB=" +
                            memoryMb.ToString("F1", CultureInfo.InvariantCulture) +
                            " ProcessorMs=" + processorMs);
                    }
                    catch
                    {
                    }

                    OcrDocument outputDocument;
                    using (FileStream stream = File.OpenRead(resultPath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(OcrDocument));
                        // A null document yields empty text, confidence -1 and an empty word list
                        // in the record below.
                        outputDocument = (OcrDocument)serializer.Deserialize(stream);
                    }
                    return new PageTextRecord
                    {
                        Text = outputDocument?.GetText() ?? string.Empty,
                        Confidence = outputDocument?.GetConfidence() ?? -1f,
                        Words = outputDocument?.Words == null
                            ? new List<WordRecord>()
                            : outputDocument.Words.Select(word => new WordRecord
                            {
                                Text = word.GetText() ?? string.Empty,
                                Line = word.GetLine(),
                                X = word.GetX(),
                                Y = word.GetY(),
                                Width = word.GetWidth(),
                                Height = word.GetHeight(),
                                Confidence = word.GetConfidence()
                            }).ToList()
                    };
                }
                finally
                {
                    // Runs on success and on every throw; Delete swallows its own errors, so
                    // cleanup never replaces the result or the original exception.
                    Delete(imagePath);
                    Delete(resultPath);
                }
            }
        }

        private void StartIfNeeded()
        {
            // A live worker is reused, so the model loads once per worker, not once per page.
            if (process != null && !process.HasExited)
            {
                return;
            }
            string python = GetPythonPath();
            string worker = FindWorker();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = python;
            // The script path, engine key and orientation are each quoted, e.g.
            // "C:\app\PaddleOCR\paddle_ocr_worker.py" "paddle" "vertical".
            startInfo.Arguments = "\"" + EscapeArgument(worker) + "\" \"" + EscapeArgument(engine) + "\" \"" +
                EscapeArgument(orientation.ToLowerInvariant()) + "\"";
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = false;
            startInfo.CreateNoWindow = true;
            // The script's own folder is the working directory, so paths relative to the script
            // resolve there.
            startInfo.WorkingDirectory = Path.GetDirectoryName(worker);
            // The exited worker's handle is released before a new one replaces it.
            process?.Dispose();
            // Forces Python's standard streams to UTF-8, independent of the console code page.
            startInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            process = Process.Start(startInfo);
            Stopwatch watch = Stopwatch.StartNew();
            // Loading may take up to three minutes; output lines other than READY or ERROR are
            // skipped, and ReadLine blocking means the limit is checked only between lines.
            while (watch.Elapsed < TimeSpan.FromMinutes(3))
            {
                if (process == null || process.HasExited)
                {
                    throw new InvalidOperationException(engine + " OCR failed to load.");
                }
                string line = process.StandardOutput.ReadLine();
                if (line == "READY")
                {
                    return;
                }
                if (line != null && line.StartsWith("ERROR\t", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(line.Substring("ERROR\t".Length));
                }
            }
            throw new TimeoutException(engine + " OCR timed out while loading.");
        }

        private static string EscapeArgument(string value)
        {
            // Applies Windows command-line quoting: backslashes before a quote are doubled and the
            // quote escaped, e.g. a"b becomes a\"b. Trailing backslashes are doubled so the
            // closing quote the caller adds stays a delimiter, e.g. C:\dir\ becomes C:\dir\\.
            string escaped = Regex.Replace(value ?? string.Empty, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        private static string GetPythonPath()
        {
            // The environment override is used only when it names an existing file; otherwise the
            // installed runtime path must exist.
            string configured = Environment.GetEnvironmentVariable("ZENDABEX_PADDLE_PYTHON");
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            {
                return configured;
            }
            string required = OcrRuntime.GetEnginePath();
            if (File.Exists(required))
            {
                return required;
            }
            throw new FileNotFoundException("PaddleOCR is not installed.");
        }

        private static string FindWorker()
        {
            // The first search directory holding PaddleOCR\paddle_ocr_worker.py wins; the
            // application base folder is the last place tried.
            foreach (string folder in PdfRuntime.GetSearchDirectories())
            {
                string expected = Path.Combine(folder, "PaddleOCR", "paddle_ocr_worker.py");
                if (File.Exists(expected))
                {
                    return expected;
                }
            }
            string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PaddleOCR", "paddle_ocr_worker.py");
            if (File.Exists(fallback))
            {
                return fallback;
            }
            throw new FileNotFoundException("PaddleOCR worker file is missing.");
        }

        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static void Delete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        public override void Dispose()
        {
            // Idempotent: a second call finds process null and returns. A QUIT that goes
            // unanswered for 1.5 seconds ends in Kill, any failure falls back to Kill, and the
            // handle is always disposed.
            lock (gate)
            {
                closed = true;
                if (process == null)
                {
                    return;
                }
                try
                {
                    if (!process.HasExited)
                    {
                        process.StandardInput.WriteLine("QUIT");
                        process.StandardInput.Flush();
                        if (!process.WaitForExit(1500)) process.Kill();
                    }
                }
                catch
                {
                    try
                    {
                        if (!process.HasExited) process.Kill();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    process.Dispose();
                    process = null;
                }
            }
        }
    }
}
