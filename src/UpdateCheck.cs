/*
 * Asks the home site for the latest version and returns that text only when it is newer than the
 * running one. Every failure, from network to parse, returns null. The daily wrapper writes the
 * day's date to a stamp file so only one check happens per day.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace PdfMnS
{
    /// <summary>
    /// 홈페이지의 최신 버전 확인. 못 닿으면 조용히 null.
    /// </summary>
    internal static class UpdateCheck
    {
        public static async Task<string> NewerVersionAsync()
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string text = (await http.GetStringAsync(AppInfo.Site + "/apps/pdfmns/version.txt")).Trim();
                    return Version.Parse(text) > Version.Parse(AppInfo.VersionText) ? text : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// 하루에 한 번만 확인한다. 확인한 날은 AppInfo.DataDir에 적어 둔다.
        /// </summary>
        public static async Task<string> DailyAsync()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            try
            {
                string f = Path.Combine(AppInfo.DataDir, "update_checked");
                // The stamp is written before checking, so a failed check still counts for that
                // day. If the folder cannot be written, no check happens at all.
                if (File.Exists(f) && File.ReadAllText(f) == today) return null;
                File.WriteAllText(f, today);
            }
            catch { return null; }
            return await NewerVersionAsync();
        }
    }
}
