/*
 * Supplies the fixed texts used by the PDF text and OCR code. These cover the OCR work folder and
 * the files in it, the pieces of the worker's file name and command line, the lines the worker
 * prints, log and usage texts, messages of the OCR client and the indexer, and the names and
 * messages of the installed OCR runtime. Every member is a static method with no parameters and no
 * shared state, so the order of calls does not matter. Nearly all of them return a string literal,
 * so repeated calls give the same interned instance. A few build their value from another member
 * or from Environment.NewLine on each call.
 */
namespace App.Strings
{
    /// <summary>The texts, file names and markers of the PDF text and OCR code.</summary>
    internal static partial class StringTable
    {
        // Folders and files of the OCR work directory and of the OCR worker.
        public static string AppFolderName() => cis();
        public static string LookupString1042() => "OcrWork";
        /// <summary>
        /// As a Guid format specifier, "N" gives 32 hexadecimal digits with no hyphens or braces,
        /// so a name built from it holds only letters and digits.
        /// </summary>
        public static string GuidFormat() => "N";
        public static string LookupString1027() => "page.png";
        public static string LookupString1031() => "request.xml";
        public static string LookupString1032() => "result.xml";
        public static string LookupString1099() => "Zendabex.OcrWorker";
        /// <summary>
        /// Both suffixes start with a dot. Joined in order, the worker name, one of these suffixes
        /// and LookupString1100 give a name ending in ".x64.exe" or ".x86.exe".
        /// </summary>
        public static string X64Suffix() => ".x64";
        public static string X86Suffix() => ".x86";
        public static string LookupString1100() => ".exe";
        public static string PdfExtension() => GetString21();

        // The worker's command line and environment.
        public static string ArgumentSeparator() => " ";
        public static string QuoteCharacter() => "\"";
        /// <summary>
        /// This is two characters, a backslash and a quote. Under the usual Windows command-line
        /// parsing rules, this pair inside a quoted argument stands for one literal quote instead
        /// of closing the argument.
        /// </summary>
        public static string EscapedQuote() => "\\\"";
        /// <summary>
        /// OMP_THREAD_LIMIT is the OpenMP environment variable that caps how many threads OpenMP
        /// may use. With LookupString999's "1" as its value, a process that honours it runs OpenMP
        /// work on one thread.
        /// </summary>
        public static string LookupString1033() => "OMP_THREAD_LIMIT";
        public static string LookupString999() => "1";
        /// <summary>
        /// As an integer format, "D" writes plain decimal digits, with a leading minus and no group
        /// separators: -1 gives "-1" and 259 gives "259".
        /// </summary>
        public static string ExitCodeFormat() => "D";

        // Lines the worker prints.
        public static string PageDonePrefix() => "PROGRESS|OCR batch page done ";
        public static string FailurePrefix() => "OCR could not read this page:";
        public static string LookupString1102() => "[Zendabex OCR resource] ";
        public static string LookupString1103() => "PeakMemoryMB";
        public static string LookupString1104() => "ProcessorMs";
        /// <summary>
        /// Both markers end with a space, like PageDonePrefix, so a process id written after one of
        /// them stays apart from the label.
        /// </summary>
        public static string ChildProcessMarkerPrefix() => "CHILD_PROCESS_PID ";
        public static string ShellExecuteMarkerPrefix() => "SHELL_EXECUTE_PID ";
        /// <summary>
        /// These markers and PageDonePrefix all begin with "PROGRESS|OCR ", so a test on that
        /// shared start alone matches every one of them; only the full texts tell them apart.
        /// </summary>
        public static string PipelineCreatedMarker() => "PROGRESS|OCR pipeline created";
        public static string PredictCompletedMarker() => "PROGRESS|OCR prediction completed";
        public static string EngineLoadStartedMarker() => "PROGRESS|OCR engine loading";
        public static string EngineLoadCompletedMarker() => "PROGRESS|OCR engine loaded";
        public static string ChildProcessStartedMarker() => "PROGRESS|OCR child process started";

        // Engines and languages.
        public static string BuiltInOcrEngineName() => "Tesseract";
        public static string SingleThreadOcrLanguage() => "ara";
        /// <summary>
        /// As a regular expression, \S+ matches each maximal run of non-whitespace characters.
        /// "Total  12,50 EUR" yields "Total", "12,50" and "EUR", and punctuation stays attached to
        /// its word.
        /// </summary>
        public static string WordPattern() => @"\S+";

        // Log lines and usage outcomes.
        public static string LookupString1036() => "OCR worker started, process id ";
        public static string LookupString1038() => "OCR worker ended with exit code ";
        public static string LookupString1101() => "OCR batch page done: ";
        public static string LookupString1041() => "failed: ";
        public static string OcrSucceededOutcome() => "succeeded";
        /// <summary>
        /// With two numbers placed after each piece, this text and OcrParallelBatchSeparator read
        /// "OCR in parallel: threads 4, batches 7".
        /// </summary>
        public static string OcrParallelStartPrefix() => "OCR in parallel: threads ";
        public static string OcrParallelBatchSeparator() => ", batches ";
        public static string OcrParallelElapsedPrefix() => "OCR in parallel done in ms: ";
        public static string DocumentPreparedElapsedPrefix() => "Document prepared in ms: ";
        public static string IndexSaveElapsedPrefix() => "Index saved in ms: ";

        // Messages and names of the OCR client and the indexer.
        public static string LookupString991() => "image";
        /// <summary>
        /// The text itself states the batch rule: from 1 to 16 page numbers, none repeated and none
        /// below 1. A list such as 1, 2, 2, or one holding 0, falls outside it.
        /// </summary>
        public static string LookupString1028() => "A batch takes 1 to 16 distinct page numbers of at least 1.";
        public static string LookupString1029() => "The OCR worker returned other pages than those requested.";
        public static string LookupString1030() => "The OCR worker program was not found.";
        public static string LookupString1034() => "OcrClient";
        public static string LookupString1035() => "The OCR worker could not be started.";
        public static string LookupString1037() => "The OCR worker stopped responding.";
        public static string LookupString1039() => "The OCR worker ended without a result.";
        public static string LookupString1040() => "The OCR worker's result is empty.";
        public static string FailureWithoutDetailMessage() => "OCR could not read this page.";
        public static string FailureSeparator() => ": ";
        public static string PageOcrFailedMessage() => "OCR of a page failed.";
        /// <summary>
        /// Returns null, not an empty string. A caller may compare the result with ==, but calling
        /// a member such as Length on it throws a NullReferenceException.
        /// </summary>
        public static string NoIndexError() => null;
        public static string AuditActionIndexed() => "IndexDocument";
        public static string AuditActionIndexedPartial() => "IndexDocumentPartial";
        public static string DocumentEntityType() => GetString19();
        public static string PagesIndexedSuffix() => " pages indexed";

        // The installed OCR runtime (Windows: a Python environment set up by a PowerShell script).
        public static string OcrFolderName() => "OCR";
        /// <summary>
        /// Returns the runtime's package constant itself rather than a copy of its text, so this
        /// folder name and that constant cannot differ.
        /// </summary>
        public static string PackageFolderName() => App.Dialogs.OcrRuntime.PackageVersion;
        public static string EngineFolderName() => "venv";
        public static string EngineBinFolderName() => "Scripts";
        public static string EngineExecutableName() => "python.exe";
        /// <summary>
        /// Holds no ".exe", unlike EngineExecutableName, matching the form of a process name as
        /// Process.GetProcessesByName takes it.
        /// </summary>
        public static string EngineProcessName() => "python";
        public static string ConfigFileName() => "config.json";
        public static string InstallLogFileName() => "install.log";
        public static string InstallScriptName() => "install-ocr.ps1";
        public static string PowerShellExecutable() => "powershell.exe";
        /// <summary>
        /// Ends with a space so that the script path can follow directly. In PowerShell, -File must
        /// come last among its own switches, and arguments after the script path are passed to the
        /// script.
        /// </summary>
        public static string PowerShellInstallArguments() => "-NoProfile -ExecutionPolicy Bypass -File ";
        /// <summary>
        /// The leading space separates the switch from the script path before it. Because the
        /// switch follows -File and the path, PowerShell hands it to the script rather than reading
        /// it itself.
        /// </summary>
        public static string ReinstallSwitch() => " -Reinstall";
        public static string InstallStartedMessage() => "Installing the OCR runtime.";
        public static string InstallCompletedMessage() => "The OCR runtime is installed.";
        public static string InstallLaunchFailedMessage() => "The OCR runtime installer could not be started.";
        /// <summary>
        /// Both failure messages end with Environment.NewLine ("\r\n" on Windows), so text appended
        /// after one of them, such as InstallLogLabel and the log, starts on the next line.
        /// </summary>
        public static string InstallFailedMessage() => "The OCR runtime could not be installed." + System.Environment.NewLine;
        public static string ReinstallLaunchFailedMessage() => "The OCR runtime reinstaller could not be started.";
        public static string ReinstallFailedMessage() => "The OCR runtime could not be reinstalled." + System.Environment.NewLine;
        public static string InstallLogMissingMessage() => "The installer wrote no log.";
        public static string InstallLogLabel() => "Install log: ";
        public static string InstallScriptNotFoundMessage() => "The OCR runtime installer script is missing.";
    }
}
