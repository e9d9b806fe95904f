/*
 * Decides which files can be imported and turns each into a project document record, converting
 * any file that is not already a PDF through Microsoft Word automation first. SubmitDocument calls
 * ConvertToPdf into a private temporary folder, imports the resulting PDF with the source's name
 * and hash, and then deletes the folder. ConvertToPdf runs Word on its own STA thread, blocks
 * until that thread ends, and turns what happened there into an exception or a checked PDF on
 * disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using App.Strings;

namespace App.Dialogs
{
    internal static class DocumentRecordResolver
    {
        /// <summary>
        /// The match ignores case because the extension is lowercased first, so "Report.TXT" is
        /// compared as ".txt" against the two table entries; a null path throws when
        /// ToLowerInvariant is called.
        /// </summary>
        public static bool IsSupportedExtension(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            string[] supportedExtensions = new[]
            {
                StringTable.LookupString691(),
                StringTable.LookupString692()
            };

            return supportedExtensions.Contains(extension);
        }

        public static bool IsSupportedFile(string filePath)
        {
            // Short-circuits, so DocumentFormatDetector.IsPdf is only called when the extension
            // check fails.
            return IsSupportedExtension(filePath) || DocumentFormatDetector.IsPdf(filePath);
        }

        /// <summary>
        /// Imports one file into the tracker's project. A file that is not a PDF is converted
        /// through Word first; the record then names the PDF and keeps the source's name and hash.
        /// </summary>
        public static Zendabex.Core.Models.DocumentRecord SubmitDocument(ZendaBex.Excel.WorkbookTracker session, string filePath, string category, bool save, CancellationToken cancellationToken)
        {
            // Checked before the importer is built, so a request that is already cancelled does no
            // work.
            cancellationToken.ThrowIfCancellationRequested();
            var importer = new Licensing.DocumentFileImporter(session.Archive());
            if (DocumentFormatDetector.IsPdf(filePath))
            {
                return importer.ImportDocument(session.State(), filePath, Environment.UserName, category, save);
            }

            // A fresh GUID folder per call keeps concurrent conversions of files with the same
            // name from overwriting each other's PDF.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(StringTable.LookupString485()));
            // The PDF keeps the source's base name, so "C:\in\Plan.docx" becomes "Plan" plus the
            // table suffix inside the temporary folder.
            string pdfPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(filePath) + StringTable.GetString21());
            Directory.CreateDirectory(folder);
            try
            {
                ConvertToPdf(filePath, pdfPath, cancellationToken);
                // The hash and file name come from the original source, not the converted PDF, so
                // the record identifies what the user submitted.
                return importer.ImportDocument(session.State(), pdfPath, Environment.UserName, category, save, Path.GetFileName(filePath), Licensing.DocumentFileImporter.ComputeSha256(filePath));
            }
            finally
            {
                // The recursive delete removes the converted PDF as well, so ImportDocument must
                // have finished reading pdfPath before it returns.
                Directory.Delete(folder, true);
            }
        }

        public static void ConvertToPdf(string sourceFilePath, string destinationPdfPath, CancellationToken cancellationToken)
        {
            // Written by the worker thread and read only after Join, which carries a failure back
            // to the caller's thread.
            Exception conversionException = null;
            Thread staThread = new Thread(() =>
            {
                object application = null;
                object documents = null;
                object workingDocument = null;
                object options = null;

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Resolves Word through its registered ProgID at run time, so no interop
                    // assembly is referenced and a machine without Word fails here.
                    Type wordType = Type.GetTypeFromProgID("Word.Application");
                    if (wordType == null)
                    {
                        throw new InvalidOperationException("Microsoft Word is required to convert legacy .doc files.");
                    }

                    application = Activator.CreateInstance(wordType);
                    // The dynamic alias is used for simple property sets, while the calls below go
                    // through InvokeMember so they can pass named arguments.
                    dynamic wordApplication = application;
                    wordApplication.Visible = false;
                    wordApplication.DisplayAlerts = 0;
                    wordType.InvokeMember(StringTable.LookupString1070(), BindingFlags.SetProperty, null, application, new object[] { 3 });

                    options = wordType.InvokeMember(StringTable.LookupString1071(), BindingFlags.GetProperty, null, application, null);
                    options.GetType().InvokeMember(StringTable.LookupString1072(), BindingFlags.SetProperty, null, options, new object[] { false });
                    options.GetType().InvokeMember(StringTable.LookupString1073(), BindingFlags.SetProperty, null, options, new object[] { false });

                    documents = wordApplication.Documents;

                    // The eight values pair by position with the eight names in the last array, so
                    // the fifth value, false, goes to "Visible" and the document opens hidden; two
                    // random GUID strings fill the last two named arguments.
                    workingDocument = documents.GetType().InvokeMember(
                        "Open",
                        BindingFlags.InvokeMethod,
                        null,
                        documents,
                        new object[]
                        {
                            Path.GetFullPath(sourceFilePath),
                            false,
                            true,
                            false,
                            false,
                            true,
                            Guid.NewGuid().ToString(StringTable.LookupString485()),
                            Guid.NewGuid().ToString(StringTable.LookupString485())
                        },
                        null,
                        null,
                        new[]
                        {
                            StringTable.LookupString1074(),
                            StringTable.LookupString1075(),
                            StringTable.LookupString1076(),
                            StringTable.LookupString1077(),
                            "Visible",
                            StringTable.LookupString1078(),
                            StringTable.LookupString1079(),
                            StringTable.LookupString1080()
                        });

                    // Cancellation is only seen between steps; a running Open or export cannot be
                    // interrupted, because the caller is blocked in Join.
                    cancellationToken.ThrowIfCancellationRequested();
                    workingDocument.GetType().InvokeMember(
                        "ExportAsFixedFormat",
                        BindingFlags.InvokeMethod,
                        null,
                        workingDocument,
                        new object[] { destinationPdfPath, 17, false, true },
                        null,
                        null,
                        new[]
                        {
                            StringTable.LookupString1082(),
                            StringTable.LookupString1083(),
                            StringTable.LookupString1084(),
                            StringTable.LookupString1085()
                        });
                    // A cancel arriving after the export still fails the call even though the PDF
                    // already exists.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    conversionException = ex;
                }
                finally
                {
                    // Each cleanup step has its own guard, so a failing Close cannot skip Quit or
                    // the release loop below.
                    try
                    {
                        if (workingDocument != null)
                        {
                            workingDocument.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, workingDocument, new object[] { 0 }, null, null, new[] { StringTable.LookupString1086() });
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (application != null)
                        {
                            application.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, application, new object[] { 0 }, null, null, new[] { StringTable.LookupString1086() });
                        }
                    }
                    catch
                    {
                    }

                    // Releases the document before its collection, the options and the
                    // application; any entry may be null if an earlier step threw before assigning
                    // it.
                    object[] comObjects = new[] { workingDocument, documents, options, application };

                    foreach (object comObject in comObjects)
                    {
                        if (comObject != null && Marshal.IsComObject(comObject))
                        {
                            try
                            {
                                // Drops the runtime wrapper's reference count to zero so the Word
                                // process is not held open; an already detached wrapper is
                                // ignored.
                                Marshal.FinalReleaseComObject(comObject);
                            }
                            catch (InvalidComObjectException)
                            {
                            }
                        }
                    }
                }
            })
            {
                // A background thread does not keep the process alive if the application exits
                // during a conversion.
                IsBackground = true,
                Name = "ZENDABEX_WORD_CONVERT"
            };

            // The apartment state must be set before Start, and Word's COM objects are created on
            // this STA thread.
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            staThread.Join();

            // Cancellation is rethrown unwrapped, so callers can tell it apart from a conversion
            // failure.
            if (conversionException is OperationCanceledException)
            {
                throw conversionException;
            }

            if (conversionException != null)
            {
                // Keeps the original error as the inner exception and adds its message to the new
                // one.
                throw new InvalidOperationException("Failed to convert the office document to PDF. " + conversionException.Message, conversionException);
            }

            // A run that raised no exception can still leave no output file, and that case is
            // reported as an error too.
            if (!File.Exists(destinationPdfPath))
            {
                throw new IOException("The document conversion completed without creating a PDF file.");
            }
        }
    }
}
