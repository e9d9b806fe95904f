/*
 * Installs and reinstalls the OCR runtime by running a PowerShell installer script found beside
 * the add-in, and reports where the installed engine and its configuration live. All paths derive
 * from one folder under the user's local application data. The runtime counts as installed only
 * when both the engine executable and the config file exist. EnsureInstalled and Reinstall share
 * one static lock, so only one installer runs at a time in the process, and both poll the
 * installer so that cancellation can kill it. A failed run throws with the last lines of the
 * install log appended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using App.Strings;

namespace App.Dialogs
{
    /// <summary>
    /// Owns the OCR runtime that the add-in installs into its per-user local data
    /// directory by running the installer script shipped next to the add-in.
    /// </summary>
    internal static class OcrRuntime
    {
        // Pinned component.
        public const string PackageVersion = "paddle-3.3.1-ocr-3.7.0";
        /// <summary>Folders under an add-in base folder that hold the OCR language data.</summary>
        public const string TessdataFolderName = "tessdata";
        public const string VerticalTessdataFolderName = "tessdata_vertical";

        /// <summary>
        /// Interval at which the installer process is polled for exit and cancellation.
        /// </summary>
        private const int ProcessPollMs = 250;
        /// <summary>
        /// How long CloseKnownWorkerProcesses waits for each killed engine process to exit.
        /// </summary>
        private const int ProcessExitMs = 3000;
        /// <summary>
        /// Number of non-blank log lines that LastStatus appends to a failure message.
        /// </summary>
        private const int StatusTailLines = 8;

        private static readonly object gate = new object();

        public static string GetAppDataDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            StringTable.AppFolderName(), StringTable.OcrFolderName());

        public static string GetPackageDirectory()
            => Path.Combine(GetAppDataDirectory(), StringTable.PackageFolderName());

        public static string GetEnginePath()
            => Path.Combine(GetPackageDirectory(), StringTable.EngineFolderName(), StringTable.EngineBinFolderName(),
                            StringTable.EngineExecutableName());

        public static string GetConfigPath()
            => Path.Combine(GetPackageDirectory(), StringTable.ConfigFileName());

        public static string GetLogFilePath()
            => Path.Combine(GetAppDataDirectory(), StringTable.InstallLogFileName());

        /// <summary>
        /// Both files must be present; an engine without its config counts as not installed.
        /// </summary>
        public static bool IsInstalled()
            => File.Exists(GetEnginePath()) && File.Exists(GetConfigPath());

        /// <summary>
        /// The first check skips the lock when already installed; the second, inside the lock,
        /// returns at once if another thread finished installing while this one waited.
        /// </summary>
        public static void EnsureInstalled(CancellationToken cancellationToken)
        {
            if (IsInstalled()) return;
            lock (gate)
            {
                if (IsInstalled()) return;
                cancellationToken.ThrowIfCancellationRequested();
                var acquisitionScript = ResolveInstallerScriptPath();
                Directory.CreateDirectory(GetAppDataDirectory());
                ErrorLogger.Log(StringTable.InstallStartedMessage(), null);

                var startInfo = new ProcessStartInfo();
                startInfo.FileName = StringTable.PowerShellExecutable();
                // The script path is quoted with embedded quote characters escaped, and the
                // working directory is the script's folder.
                startInfo.Arguments = StringTable.PowerShellInstallArguments() + Quote(acquisitionScript);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = Path.GetDirectoryName(acquisitionScript);

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                        throw new InvalidOperationException(StringTable.InstallLaunchFailedMessage());
                    // Waits in short slices so the token is observed; cancelling stops the
                    // installer before it throws, so the lock is never released while it runs.
                    while (!process.WaitForExit(ProcessPollMs))
                    {
                        if (cancellationToken.IsCancellationRequested && !process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    // The final wait makes the exit code readable, and success also requires the
                    // files afterwards, so an exit code of zero that left them missing still
                    // fails.
                    process.WaitForExit();
                    if (process.ExitCode != 0 || !IsInstalled())
                        throw new InvalidOperationException(StringTable.InstallFailedMessage() + LastStatus());
                }
                ErrorLogger.Log(StringTable.InstallCompletedMessage(), null);
            }
        }

        /// <summary>
        /// Unlike EnsureInstalled, this always runs the installer, adds the reinstall switch, and
        /// first stops engine processes started from the runtime's files.
        /// </summary>
        public static void Reinstall(CancellationToken cancellationToken)
        {
            lock (gate)
            {
                CloseKnownWorkerProcesses();
                var acquisitionScript = ResolveInstallerScriptPath();
                Directory.CreateDirectory(GetAppDataDirectory());

                var startInfo = new ProcessStartInfo();
                startInfo.FileName = StringTable.PowerShellExecutable();
                startInfo.Arguments = StringTable.PowerShellInstallArguments() + Quote(acquisitionScript) + StringTable.ReinstallSwitch();
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = Path.GetDirectoryName(acquisitionScript);

                using (var process = Process.Start(startInfo))
                {
                    if (process == null) throw new InvalidOperationException(StringTable.ReinstallLaunchFailedMessage());
                    while (!process.WaitForExit(ProcessPollMs))
                    {
                        if (cancellationToken.IsCancellationRequested && !process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0 || !IsInstalled())
                        throw new InvalidOperationException(StringTable.ReinstallFailedMessage() + LastStatus());
                }
            }
        }

        /// <summary>
        /// Stops engine processes whose executable is one of the runtime's own engine
        /// files, so the installer can replace them. Processes with the same name that
        /// run from elsewhere are left alone, because this matches on path rather than
        /// image name.
        /// </summary>
        private static void CloseKnownWorkerProcesses()
        {
            // Two locations are matched: the engine inside the package folder and the same
            // relative engine path directly under the app data folder.
            var runtimeFiles = new[]
            {
                GetEnginePath(),
                Path.Combine(GetAppDataDirectory(), StringTable.EngineFolderName(), StringTable.EngineBinFolderName(),
                             StringTable.EngineExecutableName())
            };

            foreach (var process in Process.GetProcessesByName(StringTable.EngineProcessName()))
            {
                try
                {
                    // Reading MainModule can fail for processes of another user or bitness; the
                    // empty catch skips such a process, and the finally still disposes every
                    // process object.
                    var processPath = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(processPath)) continue;
                    if (!runtimeFiles.Any(path => string.Equals(Path.GetFullPath(path), Path.GetFullPath(processPath),
                                                                StringComparison.OrdinalIgnoreCase))) continue;
                    process.Kill();
                    process.WaitForExit(ProcessExitMs);
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        private static string LastStatus()
        {
            try
            {
                if (!File.Exists(GetLogFilePath()))
                    return StringTable.InstallLogMissingMessage();
                // Example: a log with 20 non-blank lines skips 12 and returns the last 8, followed
                // by a label and the log path.
                var lines = File.ReadAllLines(GetLogFilePath()).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
                var tail = lines.Skip(Math.Max(0, lines.Length - StatusTailLines)).ToArray();
                return string.Join(Environment.NewLine, tail) + Environment.NewLine + StringTable.InstallLogLabel() + GetLogFilePath();
            }
            catch
            {
                // If the log cannot be read, only the label and path are returned, so the failure
                // message is still produced.
                return StringTable.InstallLogLabel() + GetLogFilePath();
            }
        }

        /// <summary>
        /// Search directories are tried in order, then the application base directory, and the
        /// first existing script is used.
        /// </summary>
        private static string ResolveInstallerScriptPath()
        {
            foreach (var root in PdfRuntime.GetSearchDirectories())
            {
                var candidate = Path.Combine(root, StringTable.OcrFolderName(), StringTable.InstallScriptName());
                if (File.Exists(candidate)) return candidate;
            }

            var fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.OcrFolderName(),
                                        StringTable.InstallScriptName());
            if (File.Exists(fallback)) return fallback;

            throw new FileNotFoundException(StringTable.InstallScriptNotFoundMessage());
        }

        /// <summary>
        /// A null value becomes an empty quoted string, and embedded quote characters are replaced
        /// by their escaped form.
        /// </summary>
        private static string Quote(string value)
            => StringTable.QuoteCharacter()
               + (value ?? string.Empty).Replace(StringTable.QuoteCharacter(), StringTable.EscapedQuote())
               + StringTable.QuoteCharacter();
    }
}
