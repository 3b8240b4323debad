/*
 * Keeps a Start Menu shortcut to the running executable inside a group folder under the user's
 * Programs folder. It reaches the WScript.Shell COM object by late binding. Register fills in the
 * shortcut's target, working directory, icon and description, then saves it. Unregister deletes
 * the current link and any OldNames links, and removes the folder once it is empty. FixIfMoved
 * swallows all exceptions. It replaces an OldNames link with a fresh one, or re-registers when the
 * stored target differs from AppInfo.ExePath, ignoring case.
 */
using System;
using System.IO;
using System.Reflection;

namespace PdfMnS
{
    /// <summary>
    /// 시작 메뉴 바로가기 제어 — 다른 프로그램과 같은 그룹.
    /// 그룹 안의 노출명은 폴더 창에서 다른 앱과 한 갈래로 정렬되게 글자로 둔다.
    /// </summary>
    internal static class StartMenu
    {
        public const string Group = "Welvirel Works";

        /// <summary>
        /// This is resolved again on each access, and LinkPath and every OldNames link are built
        /// inside it.
        /// </summary>
        static string Dir => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Programs), Group);

        public static string LinkPath
            => Path.Combine(Dir, "EldeRia Merge & Split.lnk");

        static readonly string[] OldNames =
            { "Welvirel pdf Merge&Split", "Welvirel PDF Merge & Split" };

        /// <summary>
        /// Returns the first OldNames link that exists, in array order, or null when none does.
        /// </summary>
        static string OldLink()
        {
            foreach (string n in OldNames) {
                string p = Path.Combine(Dir, n + ".lnk");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // COM 인터페이스 캐스트 없이 리플렉션으로 쓴다 (의존성 無).
        static object Shortcut(string path)
        {
            // CreateShortcut opens an existing .lnk file or prepares a new one in memory; nothing
            // is written to disk until Save is invoked.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            return t.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }

        static void Set(object o, string name, object v)
            => o.GetType().InvokeMember(name,
                BindingFlags.SetProperty, null, o, new object[] { v });

        static object Get(object o, string name)
            => o.GetType().InvokeMember(name,
                BindingFlags.GetProperty, null, o, null);

        public static string RegisteredExe()
        {
            try {
                if (!File.Exists(LinkPath)) return null;
                // Any exception, including a COM failure, yields null, and so does an empty
                // target.
                string t = Get(Shortcut(LinkPath), "TargetPath") as string;
                return string.IsNullOrEmpty(t) ? null : t;
            } catch { return null; }
        }

        public static bool IsRegistered => File.Exists(LinkPath);

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            // Creates the group folder if it is missing, so Save has a directory to write into.
            Directory.CreateDirectory(Dir);
            object lnk = Shortcut(LinkPath);
            Set(lnk, "TargetPath", exe);
            Set(lnk, "WorkingDirectory", Path.GetDirectoryName(exe));
            // The ",0" suffix selects the first icon resource in the executable.
            Set(lnk, "IconLocation", exe + ",0");
            Set(lnk, "Description", "PDF 합치기·나누기");
            lnk.GetType().InvokeMember("Save",
                BindingFlags.InvokeMethod, null, lnk, null);
        }

        public static void Unregister()
        {
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            // 이전 버전의 문자 이름 바로가기도 같이 치운다.
            foreach (string n in OldNames) {
                string p = Path.Combine(Dir, n + ".lnk");
                if (File.Exists(p)) File.Delete(p);
            }
            // 우리 그룹 폴더를 비웠으면 폴더까지 치운다(빈 표시는 남기지 않는다).
            try {
                // The folder is deleted only when nothing else remains in the shared group, and
                // any error here is ignored.
                if (Directory.Exists(Dir)
                    && Directory.GetFileSystemEntries(Dir).Length == 0)
                    Directory.Delete(Dir);
            } catch { }
        }

        /// <summary>
        /// 옛 위치(문자 이름 바로가기)를 정리하고 새 바로가기를 만든다.
        /// </summary>
        public static void FixIfMoved()
        {
            try {
                string old = OldLink();
                if (old != null) {
                    // Only the first old link found is deleted; Register then writes the link at
                    // LinkPath.
                    File.Delete(old);
                    Register();
                    return;
                }
                // A null from RegisteredExe, such as an unreadable link, also counts as a mismatch
                // and triggers Register.
                if (IsRegistered
                    && !string.Equals(RegisteredExe(), AppInfo.ExePath,
                        StringComparison.OrdinalIgnoreCase))
                    Register();
            } catch { }
        }
    }
}
