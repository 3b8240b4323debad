/*
 * Holds the outcome of one merge or split: the success and cancel flags, pages copied, saved file
 * paths, and on failure the message, the file at fault and the technical detail.
 */
using System.Collections.Generic;

namespace PdfMnS
{
    internal class OpResult
    {
        public bool Ok, Canceled;
        public int Pages;
        public List<string> Outputs = new List<string>();
        public string OutDir, Error, BadFile, Detail;
    }
}
