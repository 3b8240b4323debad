/*
 * Merges many PDFs into one, or splits one PDF into several, by copying pages into new documents
 * that are saved only once they are filled. Progress is reported per page and cancellation is
 * checked before each page. Errors are turned into short messages with a file name and a technical
 * detail line, all returned in an OpResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfMnS
{
    /// <summary>
    /// PDFsharp로 합치기·나누기. 결과 파일은 다 만든 뒤에 저장하므로 멈추면 반쪽 파일이 없다.
    /// </summary>
    internal static class PdfOps
    {
        public static string OutputDir(string file, SaveMode save, string dir)
        {
            if (save == SaveMode.Fixed) return dir;
            string here = Path.GetDirectoryName(file);
            // SubFolder gives a folder named after the file, next to it. For C:\a\doc.pdf it gives
            // C:\a\doc, and SameFolder gives C:\a.
            return save == SaveMode.SubFolder ? Path.Combine(here, Path.GetFileNameWithoutExtension(file)) : here;
        }

        public static string MergeName(string file)
        {
            return Path.GetFileNameWithoutExtension(file) + "_합침.pdf";
        }

        public static int CountPages(string path)
        {
            using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return d.PageCount;
        }

        public static OpResult Merge(IList<string> files, SaveMode save, string dir, IProgress<OpProgress> progress, CancellationToken token)
        {
            var r = new OpResult();
            var docs = new List<PdfDocument>();
            try
            {
                // 못 여는 파일이 있으면 아무것도 만들기 전에 멈춘다.
                foreach (string f in files)
                {
                    // BadFile always names the file being worked on, so the catch can say which
                    // file failed; every source is opened before any page is copied.
                    r.BadFile = f;
                    docs.Add(PdfReader.Open(f, PdfDocumentOpenMode.Import));
                }
                // Total is the sum over all sources, so Done in progress keeps counting across
                // file boundaries.
                int total = docs.Sum(d => d.PageCount);
                using (var outDoc = new PdfDocument())
                {
                    for (int i = 0; i < docs.Count; i++)
                    {
                        r.BadFile = files[i];
                        foreach (PdfPage p in docs[i].Pages)
                        {
                            // Returning here skips the save, so a cancelled merge writes no file.
                            if (token.IsCancellationRequested) { r.BadFile = null; r.Canceled = true; return r; }
                            outDoc.AddPage(p);
                            r.Pages++;
                            progress?.Report(new OpProgress { File = files[i], Done = r.Pages, Total = total });
                        }
                    }
                    // Cleared before saving, so a save error is reported as a save failure and not
                    // blamed on the last source.
                    r.BadFile = null;
                    // Output folder and name both follow the first file in the list.
                    r.OutDir = OutputDir(files[0], save, dir);
                    r.Outputs.Add(SaveTo(outDoc, r.OutDir, MergeName(files[0])));
                }
                r.Ok = true;
            }
            catch (Exception ex)
            {
                // With BadFile set, the message starts with that file's name; otherwise it starts
                // with the save-failure text.
                r.Error = (r.BadFile != null ? Path.GetFileName(r.BadFile) + ": " : "저장하지 못함: ") + ErrorText(ex);
                r.Detail = Detail(ex);
            }
            finally
            {
                // Sources stay open until the end because their pages are imported into the
                // output, then they are released on every path.
                foreach (PdfDocument d in docs) d.Dispose();
            }
            return r;
        }

        public static OpResult Split(string file, Settings settings, IProgress<OpProgress> progress, CancellationToken token)
        {
            var r = new OpResult();
            try
            {
                using (PdfDocument doc = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                {
                    // Page numbers in the groups are 1-based and already clipped to the page
                    // count, hence Pages[p - 1] below.
                    List<PageGroup> groups = PageSelector.Groups(settings, doc.PageCount);
                    int total = groups.Sum(g => g.Pages.Count);
                    r.OutDir = OutputDir(file, settings.SplitSave, settings.SplitDir);
                    foreach (PageGroup g in groups)
                    {
                        using (var part = new PdfDocument())
                        {
                            foreach (int p in g.Pages)
                            {
                                // Files saved for earlier groups stay on disk and in Outputs; only
                                // the group in progress is dropped.
                                if (token.IsCancellationRequested) { r.Canceled = true; return r; }
                                part.AddPage(doc.Pages[p - 1]);
                                r.Pages++;
                                progress?.Report(new OpProgress { File = file, Done = r.Pages, Total = total });
                            }
                            // Each file is named source name + "_" + suffix, so doc.pdf with the
                            // group "1-3" gives doc_1-3.pdf.
                            r.Outputs.Add(SaveTo(part, r.OutDir, Path.GetFileNameWithoutExtension(file) + "_" + g.Suffix + ".pdf"));
                        }
                    }
                }
                r.Ok = true;
            }
            catch (Exception ex)
            {
                r.Error = ErrorText(ex);
                r.Detail = Detail(ex);
                r.BadFile = file;
            }
            return r;
        }

        // 같은 이름이 있으면 덮어쓴다.
        static string SaveTo(PdfDocument doc, string dir, string name)
        {
            // A file given without a folder has an empty directory here, and creating an empty
            // path would throw, so that step is skipped and the file is saved relative to the
            // current folder.
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// Preview.ErrorText와 같은 까닭 글. PDFsharp는 암호를 예외 글로만 알린다.
        /// </summary>
        public static string ErrorText(Exception ex)
        {
            // An encrypted file is recognised only by the word "password" in the reader
            // exception's message.
            if (ex is PdfReaderException && ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) return "암호 PDF";
            return Preview.ErrorText(ex);
        }

        public static string Detail(Exception ex)
        {
            Exception b = ex.GetBaseException();
            // Uses the innermost exception and flattens line breaks so the detail fits on one line
            // of a report.
            return b.GetType().Name + ": " + b.Message.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
