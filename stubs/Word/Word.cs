/*
 * Stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word), not Word itself:
 * only the names TGPDFConvert uses. Word is a host program that is not here, so opening a document
 * keeps its path and exporting it as PDF hands the conversion to LibreOffice
 * (soffice --headless --convert-to pdf).
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0, wdExportSelection = 1, wdExportCurrentPage = 2, wdExportFromTo = 3 }
    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }

    public class ApplicationClass
    {
        public Documents Documents { get; } = new Documents();

        /// <summary>
        /// Quit does nothing in this stub, while Word's Quit ends the Word process; Close on a
        /// document is likewise empty here.
        /// </summary>
        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }
    }

    public class Documents
    {
        public Document Open(ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
            ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument,
            ref object writePasswordTemplate, ref object format, ref object encoding, ref object visible,
            ref object openAndRepair, ref object documentDirection, ref object noEncodingDialog, ref object xmlTransform)
        {
            string path = LocalPath((string)fileName);
            if (!File.Exists(path)) throw new FileNotFoundException("Word cannot open the document", path);
            return new Document(path);
        }

        internal static string LocalPath(string path) { return Path.GetFullPath(path.Replace('\\', '/')); }
    }

    public class Document
    {
        private readonly string path;

        internal Document(string path) { this.path = path; }

        /// <summary>
        /// Every argument except the output name and the format is ignored here, while Word honours
        /// range, from/to, item, bookmarks and PDF/A; LibreOffice does the conversion in a
        /// temporary folder, and XPS throws NotSupportedException.
        /// </summary>
        public void ExportAsFixedFormat(string outputFileName, WdExportFormat exportFormat, bool openAfterExport,
            WdExportOptimizeFor optimizeFor, WdExportRange range, int from, int to, WdExportItem item, bool includeDocProps,
            bool keepIRM, WdExportCreateBookmarks createBookmarks, bool docStructureTags, bool bitmapMissingFonts,
            bool useISO19005_1, ref object fixedFormatExtClassPtr)
        {
            if (exportFormat != WdExportFormat.wdExportFormatPDF) throw new NotSupportedException("Only PDF export is available.");
            string outDir = Path.Combine(Path.GetTempPath(), "wordexport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("soffice",
                    "--headless -env:UserInstallation=file://" + outDir + "/profile --convert-to pdf --outdir \"" + outDir + "\" \"" + path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
                string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + ".pdf");
                if (!File.Exists(produced)) throw new IOException("The document could not be exported as PDF.");
                string target = Documents.LocalPath(outputFileName);
                File.Copy(produced, target, true);
            }
            finally
            {
                try { Directory.Delete(outDir, true); } catch (Exception) { }
            }
        }

        public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument) { }
    }
}
