using System.Runtime.InteropServices;
using System.Text;

namespace PdfMnS
{
    /// <summary>
    /// 스토어(패키지)로 설치되어 실행 중인지. 패키지 ID가 없거나 API가 없으면 false.
    /// </summary>
    internal static class Packaged
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder name);

        public static readonly bool IsStore = Check();

        static bool Check()
        {
            try
            {
                int n = 0;
                // 패키지가 있으면 버퍼 부족(122)과 함께 길이를 알려 준다.
                return GetCurrentPackageFamilyName(ref n, null) == 122 && n > 0;
            }
            catch { return false; }
        }
    }
}
