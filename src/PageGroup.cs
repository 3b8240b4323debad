using System.Collections.Generic;

namespace PdfMnS
{
    /// <summary>
    /// 나누기 결과 파일 하나에 들어갈 쪽(1부터)과 파일 이름 꼬리.
    /// </summary>
    internal class PageGroup
    {
        public List<int> Pages = new List<int>();
        public string Suffix;
    }
}
