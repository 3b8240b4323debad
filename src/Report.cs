/*
 * Builds and posts error reports: Info flattens version, OS, runtime, settings and failed files
 * into key=value lines, and SendAsync posts them with the user's text and attached files as one
 * multipart form. Both return text for the user instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PdfMnS
{
    /// <summary>
    /// 오류 신고: 본문, 답장 주소, 환경 정보, 첨부 파일을 홈페이지로 보낸다.
    /// </summary>
    internal static class Report
    {
        /// <summary>
        /// 잘 보냈으면 null, 아니면 까닭.
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info,
            IEnumerable<string> attach, CancellationToken token)
        {
            using (var form = new MultipartFormDataContent())
            {
                // Null text goes out as an empty field, so the server always gets body, mail and
                // info.
                form.Add(new StringContent(body ?? "", Encoding.UTF8), "body");
                form.Add(new StringContent(mail ?? "", Encoding.UTF8), "mail");
                form.Add(new StringContent(info ?? "", Encoding.UTF8), "info");
                foreach (string f in attach)
                {
                    // Each file becomes another "attach" part under its own name; if one file
                    // cannot be read, nothing is sent.
                    try { form.Add(new ByteArrayContent(File.ReadAllBytes(f)), "attach", Path.GetFileName(f)); }
                    catch (Exception ex) { return "첨부 파일을 읽지 못했습니다: " + Path.GetFileName(f) + " (" + Preview.ErrorText(ex) + ")"; }
                }
                try
                {
                    // A timeout or a cancelled token ends up in the catch below and comes back as
                    // a message, not an exception.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                    using (HttpResponseMessage res = await http.PostAsync(url, form, token))
                        return res.IsSuccessStatusCode ? null : "서버가 받지 않았습니다 (HTTP " + (int)res.StatusCode + ")";
                }
                catch (Exception ex)
                {
                    return "서버에 보내지 못했습니다: " + ex.GetBaseException().Message;
                }
            }
        }

        /// <summary>
        /// One line per entry; each failed file adds its own "error=" line.
        /// </summary>
        public static string Info(Settings s, IEnumerable<string> errors)
        {
            var sb = new StringBuilder();
            sb.AppendLine("version=" + AppInfo.VersionText);
            sb.AppendLine("os=" + Environment.OSVersion);
            sb.AppendLine("runtime=" + Environment.Version);
            sb.AppendLine("settings=" + s.Describe());
            foreach (string e in errors) sb.AppendLine("error=" + e);
            return sb.ToString();
        }
    }
}
