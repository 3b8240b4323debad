/*
 * Lets the user turn two context-menu entries on or off, records the first launch, and restarts
 * Windows Explorer so shell changes show up. Settings live as marker files in a folder chosen by
 * Dir: the packaged LocalState folder when a package identity exists, otherwise AppInfo.DataDir. A
 * merge or split entry counts as on unless its "off" marker file exists, so a missing file or an
 * unreadable folder reads as on. RestartExplorer records the open Explorer folder windows, kills
 * every explorer process, and makes sure a new one starts. It then reopens those folders at their
 * saved placements and stores the count in LastReopen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PdfMnS
{
    /// <summary>우클릭「PDF병합_별창으로」/「PDF분할_별창으로」가 이 프로그램을 별도 창으로 띄울지.
    /// 파일을 못 쓰는(샌드박스) 환경이거나 파일이 없으면 켜짐으로 간주.</summary>
    internal static class StoreMenu
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder name);

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>설정 파일 폴더. 패키지로 실행되면 패키지의 LocalState, 아니면 앱 데이터 폴더.</summary>
        public static string Dir
        {
            get
            {
                string dir = null;
                try
                {
                    int n = 0;
                    // The first call passes no buffer so that n receives the required length; the
                    // second call fills sb and returns 0 on success.
                    GetCurrentPackageFamilyName(ref n, null);
                    var sb = new StringBuilder(n);
                    // If n stays 0 or the second call fails, dir stays null and the code falls
                    // back to the app data folder, as it also does after any exception above.
                    if (n > 0 && GetCurrentPackageFamilyName(ref n, sb) == 0)
                        dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Packages", sb.ToString(), "LocalState");
                }
                catch { }
                if (dir == null) dir = AppInfo.DataDir;
                // Dir is recomputed on every read, so each access also makes sure the folder
                // exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Merge maps to one marker file, and every other WorkMode value maps to the split marker.
        /// </summary>
        static string OffFile(WorkMode m)
        {
            return Path.Combine(Dir, m == WorkMode.Merge ? "menu_off_merge" : "menu_off_split");
        }

        public static bool IsOn(WorkMode m)
        {
            // Any I/O error reports the entry as on, matching the missing-file case.
            try { return !File.Exists(OffFile(m)); }
            catch { return true; }
        }

        /// <summary>
        /// Turning an entry on deletes its marker and turning it off writes one, so repeated calls
        /// are harmless. Errors are not caught here, and on failure the shell is not notified.
        /// </summary>
        public static void Set(WorkMode m, bool on)
        {
            string f = OffFile(m);
            if (on)
            {
                if (File.Exists(f)) File.Delete(f);
            }
            else
            {
                File.WriteAllText(f, "off");
            }
            // Tells the shell that settings changed so the menus pick up the new state.
            Refresh();
        }

        /// <summary>
        /// Returns true only on the call that creates the "welcomed" marker; every later call
        /// returns false. If the marker cannot be written it also returns false, so a read-only
        /// environment is never treated as a first run.
        /// </summary>
        public static bool FirstRun()
        {
            try
            {
                string f = Path.Combine(Dir, "welcomed");
                if (File.Exists(f)) return false;
                File.WriteAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                return true;
            }
            catch { return false; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta,
            bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
        [DllImport("user32.dll")]
        static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
        [DllImport("user32.dll")]
        static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string c, string n);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr retSize);
        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int l, t, r, b; }
        [StructLayout(LayoutKind.Sequential)]
        struct WINDOWPLACEMENT
        {
            /// <summary>
            /// length must be set to the struct size before GetWindowPlacement is called, as
            /// OpenFolders does.
            /// </summary>
            public int length, flags, showCmd;
            public POINT min, max;
            public RECT normal;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb; public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        /// <summary>
        /// Saved state for one Explorer folder window: its path, and its placement if that could be
        /// read.
        /// </summary>
        class FolderWin
        {
            public string Path;
            public WINDOWPLACEMENT Place;
            public bool HasPlace;
        }

        /// <summary>
        /// Holds "reopened/total" from the last restart. For example, 3 saved windows with 2
        /// reopened gives "2/3", and a failed restart with 3 saved windows gives "0/3".
        /// </summary>
        public static string LastReopen = "0/0";

        public static void Refresh()
        {
            // The notification carries no item pointers, and any exception from it is ignored.
            try { SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        /// <summary>
        /// Folder windows must be captured before the kill, because afterwards the shell's window
        /// list is gone.
        /// </summary>
        public static bool RestartExplorer()
        {
            // 1) 열려 있던 폴더 창의 경로·위치 저장
            var wins = OpenFolders();

            // 2) 종료
            var olds = Process.GetProcessesByName("explorer");
            // The old process IDs are kept so the wait loop can tell a newly started explorer from
            // one still shutting down.
            int[] oldIds = olds.Select(p => p.Id).ToArray();
            foreach (var p in olds)
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            // 3) 새 탐색기가 스스로 뜨기를 기다리고, 안 뜨면 %WINDIR%\explorer.exe를 직접 실행
            bool ok = false;
            // Polls every 200 ms for up to 30 rounds, about 6 seconds, waiting for Windows to
            // restart explorer on its own.
            for (int i = 0; i < 30 && !ok; i++)
            {
                Thread.Sleep(200);
                ok = Process.GetProcessesByName("explorer").Any(p => !oldIds.Contains(p.Id));
            }
            if (!ok)
            {
                string xp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // First fallback is a direct launch through StartOutsidePackage; if that fails,
                // Process.Start is tried.
                ok = StartOutsidePackage(xp);
            }
            if (!ok)
            {
                try { Process.Start("explorer.exe"); ok = true; }
                catch { }
            }

            // Windows are reopened only if an explorer is known to be running.
            LastReopen = (ok ? Reopen(wins) : 0) + "/" + wins.Count;
            return ok;
        }

        static object Shell()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
        }

        // 탐색기 창의 폴더 경로. 파일 시스템 폴더가 아니면 셸 경로(::...)만 쓰고, zip 내부는 제외.
        static string FolderPath(object w)
        {
            // Only windows whose host executable is explorer.exe are kept; any other shell window
            // returns null.
            string full = ((dynamic)w).FullName;
            if (full == null || !full.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) return null;
            string loc = ((dynamic)w).LocationURL;
            string path = null;
            if (!string.IsNullOrEmpty(loc) && loc.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                path = new Uri(loc).LocalPath;
            else
            {
                try { string shellPath = ((dynamic)w).Document.Folder.Self.Path; if (shellPath != null && shellPath.StartsWith("::")) path = shellPath; } catch { }
            }
            // Any path containing ".zip" anywhere is dropped, for example C:\a\b.zip\c.
            if (path == null || path.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            return path;
        }

        static List<FolderWin> OpenFolders()
        {
            var wins = new List<FolderWin>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (dynamic w in ((dynamic)Shell()).Windows())
                {
                    try
                    {
                        string p = FolderPath(w);
                        // seen ignores letter case, so two windows on the same folder are saved
                        // once.
                        if (p == null || !seen.Add(p)) continue;
                        var fw = new FolderWin { Path = p };
                        fw.Place.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                        // HasPlace records whether the placement was read, so Reopen restores the
                        // position only when it is valid.
                        fw.HasPlace = GetWindowPlacement(new IntPtr((long)w.HWND), ref fw.Place);
                        wins.Add(fw);
                    }
                    catch { }
                }
            }
            catch { }
            return wins;
        }

        /// <summary>
        /// Takes a snapshot of current shell window handles. Reopen compares snapshots taken before
        /// and after opening to find the new window.
        /// </summary>
        static HashSet<long> Hwnds()
        {
            var set = new HashSet<long>();
            try { foreach (dynamic w in ((dynamic)Shell()).Windows()) { try { set.Add((long)w.HWND); } catch { } } } catch { }
            return set;
        }

        static int Reopen(List<FolderWin> wins)
        {
            if (wins.Count == 0) return 0;
            // Waits up to 10 seconds (50 × 200 ms) for the taskbar window to appear before opening
            // folders.
            for (int i = 0; i < 50 && FindWindow("Shell_TrayWnd", null) == IntPtr.Zero; i++) Thread.Sleep(200);
            Thread.Sleep(1500);                  // 셸/COM이 먼저 열리도록
            int n = 0;
            foreach (var fw in wins)
            {
                try
                {
                    // File-system folders that no longer exist are skipped; shell paths starting
                    // with "::" are always attempted.
                    if (!fw.Path.StartsWith("::") && !Directory.Exists(fw.Path)) continue;
                    var before = Hwnds();
                    // If Shell.Open throws, explorer.exe is started with the path in quotes.
                    try { ((dynamic)Shell()).Open(fw.Path); } catch { Process.Start("explorer.exe", "\"" + fw.Path + "\""); }
                    for (int t = 0; t < 30; t++)
                    {
                        Thread.Sleep(200);
                        // FirstOrDefault gives 0 when no new handle exists yet, which the check
                        // below treats as not found. Each folder gets up to 6 seconds.
                        long h = Hwnds().FirstOrDefault(x => !before.Contains(x));
                        if (h != 0)
                        {
                            if (fw.HasPlace)
                            {
                                var pl = fw.Place;
                                if (pl.showCmd == 2) pl.showCmd = 7;   // SW_SHOWMINIMIZED→SW_SHOWMINNOACTIVE(포커스 뺏지 않음)
                                SetWindowPlacement(new IntPtr(h), ref pl);
                            }
                            // A window counts as reopened even without saved placement data.
                            n++;
                            break;
                        }
                    }
                }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// Starts explorer through CreateProcessW with an extended startup attribute list that sets
        /// the desktop-app policy to the breakaway-override flag. Returns false on any failure.
        /// </summary>
        static bool StartOutsidePackage(string exe)
        {
            IntPtr attrList = IntPtr.Zero, policy = IntPtr.Zero;
            try
            {
                IntPtr sz = IntPtr.Zero;
                // This sizing call passes no buffer and only reports in sz how much memory the
                // list needs.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref sz);
                attrList = Marshal.AllocHGlobal(sz);
                if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref sz)) return false;
                const uint PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY = 0x00020012;
                const int PROCESS_CREATION_DESKTOP_APP_BREAKAWAY_OVERRIDE = 0x04;
                policy = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(policy, PROCESS_CREATION_DESKTOP_APP_BREAKAWAY_OVERRIDE);
                if (!UpdateProcThreadAttribute(attrList, 0, (IntPtr)PROC_THREAD_ATTRIBUTE_DESKTOP_APP_POLICY, policy,
                    (IntPtr)4, IntPtr.Zero, IntPtr.Zero)) return false;

                var si = new STARTUPINFOEX();
                si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
                si.lpAttributeList = attrList;
                const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
                PROCESS_INFORMATION pi;
                bool ok = CreateProcessW(exe, new StringBuilder("\"" + exe + "\""), IntPtr.Zero, IntPtr.Zero,
                    false, EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, null, ref si, out pi);
                if (!ok) return false;
                // Only the success result is needed, so both returned handles are closed right
                // away.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            catch { return false; }
            finally
            {
                // The attribute list is deleted before its memory is freed, on every exit path.
                if (attrList != IntPtr.Zero) { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); }
                if (policy != IntPtr.Zero) Marshal.FreeHGlobal(policy);
            }
        }
    }
}
