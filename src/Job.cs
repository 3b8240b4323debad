using System.Drawing;
using System.Windows.Forms;

namespace PdfMnS
{
    internal enum JobState { Wait, Running, Done, Failed, Stopped }

    /// <summary>
    /// MainForm 목록의 한 줄(PDF 하나).
    /// </summary>
    internal class Job
    {
        public string Path;
        public int AddIndex;
        public ListViewItem Item;
        public int Pages = -1;      // 읽는 중이면 -1, 못 읽으면 0
        public JobState State = JobState.Wait;
        public string Note = "";
        public bool Removed;
        public Bitmap Thumb;
    }
}
