/*
 * Carries one progress step: the source file being copied and the pages done so far out of the
 * whole run's total.
 */
namespace PdfMnS
{
    internal class OpProgress
    {
        public string File;
        public int Done, Total;
    }
}
