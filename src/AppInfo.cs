/*
 * Gathers app-wide facts in one place: the running version, the colour palette used by the
 * custom-drawn controls, the exe path that shell menu commands point at, the per-user data folder
 * for settings and update stamps, and the home site that report and update URLs build on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PdfMnS
{
    internal static class AppInfo
    {
        public static string VersionText => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        // 아이콘 그림은 아직 없다: 시스템 기본 아이콘을 자리 표시로 쓴다.
        public static Icon AppIcon => SystemIcons.Application;

        public static readonly Color Accent = Color.FromArgb(222, 98, 36);
        public static readonly Color AccentDark = Color.FromArgb(176, 70, 18);
        public static readonly Color AccentLight = Color.FromArgb(252, 232, 219);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Ok = Color.FromArgb(30, 130, 60);
        public static readonly Color Bad = Color.FromArgb(200, 40, 40);

        /// <summary>
        /// Absolute path of the running exe; ShellMenu quotes it into registry commands and
        /// compares it case-insensitively.
        /// </summary>
        public static string ExePath => Path.GetFullPath(Assembly.GetExecutingAssembly().Location);

        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfMnS");
                // The folder is created on every read, which does nothing when it already exists,
                // so callers can write files into it straight away.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// 홈페이지 주소. 환경 변수 PDFMNS_SITE가 있으면 그것(시험·대역 서버용).
        /// </summary>
        public static string Site => (Environment.GetEnvironmentVariable("PDFMNS_SITE") ?? "https://paperlane.example").TrimEnd('/');
    }
}
