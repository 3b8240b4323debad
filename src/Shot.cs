using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PdfMnS
{
    /// <summary>
    /// 스크린샷 모드(--shot): 창 크기 고정, 진행 늦춤, 첫 실행 안내 없음.
    /// </summary>
    internal static class Shot
    {
        public static readonly bool On = Environment.GetCommandLineArgs().Contains("--shot");

        public static void Attach(Form form, Size client)
        {
            if (!On) return;
            form.WindowState = FormWindowState.Normal;
            form.ClientSize = client;
        }
    }
}
