/*
 * Adds or removes per-user Explorer right-click entries for .pdf files: each mode has an entry for
 * the file's own folder and one for a subfolder, each running this exe with a mode switch and the
 * clicked file. Registration is read back from the first entry's command to tell whether it is on
 * and which exe it points to.
 */
using System;
using Microsoft.Win32;

namespace PdfMnS
{
    /// <summary>
    /// 탐색기 우클릭 메뉴(현재 사용자, .pdf). 모드마다 "여기서"와 "하위 폴더" 두 항목.
    /// </summary>
    internal static class ShellMenu
    {
        /// <summary>
        /// Under the current user's classes, so no admin rights are needed and other users are not
        /// affected.
        /// </summary>
        const string Root = @"Software\Classes\SystemFileAssociations\.pdf\shell\";

        static string[] Keys(WorkMode m)
        {
            string k = m == WorkMode.Merge ? "merge" : "split";
            // For merge this gives "PdfMnS.merge" and "PdfMnS.merge-sub"; index 0 is the
            // same-folder entry and index 1 the subfolder entry.
            return new[] { "PdfMnS." + k, "PdfMnS." + k + "-sub" };
        }

        public static string[] Texts(WorkMode m)
        {
            string t = m == WorkMode.Merge ? "Paperlane PDF 합치기" : "Paperlane PDF 나누기";
            return new[] { t + " - 여기서", t + " - 하위 폴더" };
        }

        public static void Set(WorkMode m, bool on)
        {
            string[] keys = Keys(m), texts = Texts(m);
            for (int i = 0; i < keys.Length; i++)
            {
                // The old key is always removed first (without error if absent), so turning on
                // rewrites the entry cleanly and turning off just removes it.
                Registry.CurrentUser.DeleteSubKeyTree(Root + keys[i], false);
                if (!on) continue;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Root + keys[i]))
                {
                    k.SetValue("MUIVerb", texts[i]);
                    // 여러 파일을 골라도 파일마다 한 번씩 실행되게.
                    k.SetValue("MultiSelectModel", "Player");
                    // Substring(7) drops "PdfMnS.", so the subfolder split entry runs: "exe path"
                    // --rc-split-sub "%1".
                    using (RegistryKey c = k.CreateSubKey("command"))
                        c.SetValue("", "\"" + AppInfo.ExePath + "\" --rc-" + keys[i].Substring(7) + " \"%1\"");
                }
            }
        }

        public static bool IsOn(WorkMode m)
        {
            return RegisteredExe(m) != null;
        }

        /// <summary>
        /// 메뉴가 실행하는 exe 경로, 없으면 null.
        /// </summary>
        public static string RegisteredExe(WorkMode m)
        {
            using (RegistryKey c = Registry.CurrentUser.OpenSubKey(Root + Keys(m)[0] + @"\command"))
            {
                string cmd = c?.GetValue("") as string;
                if (cmd == null || !cmd.StartsWith("\"")) return null;
                // The exe is the text between the first quote and the next one.
                return cmd.Substring(1, cmd.IndexOf('"', 1) - 1);
            }
        }

        /// <summary>
        /// 등록된 메뉴가 다른 exe를 가리키면 지금 exe로 다시 등록한다.
        /// </summary>
        public static void FixIfMoved()
        {
            foreach (WorkMode m in new[] { WorkMode.Merge, WorkMode.Split })
            {
                try
                {
                    string exe = RegisteredExe(m);
                    // Case is ignored because Windows paths are not case-sensitive; both entries
                    // of the mode are rewritten. Failures are ignored one mode at a time.
                    if (exe != null && !string.Equals(exe, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)) Set(m, true);
                }
                catch { }
            }
        }
    }
}
