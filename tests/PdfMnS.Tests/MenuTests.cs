/*
 * Starts the built program in its `--test` mode with menu commands inside a Work folder and checks
 * the state line it adds to the log after each run. Runs within a test build on each other, since
 * what one run registers or turns off is what the next run reports.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// Explorer's right-click menu and the store build's menu switch, as `--test` drives them.
    /// </summary>
    public class MenuTests
    {
        [Fact]
        public void MenuRegistersTurnsOffFollowsAMoveAndGoes()
        {
            using (var w = new Work())
            {
                string exe = Path.Combine(Work.Bin, "PdfMnS.exe");
                w.Run("--test", "menu=register", "log=L");
                Assert.Contains($"menu merge={exe} split={exe}", w.Log);
                w.Run("--test", "menu=merge-off", "log=L");
                Assert.Contains($"menu merge=(none) split={exe}", w.Log);

                // The program copied elsewhere puts the menu that is on at itself.
                Directory.CreateDirectory(w.P("moved"));
                foreach (string f in Directory.GetFiles(Work.Bin, "*.dll"))
                    File.Copy(f, Path.Combine(w.P("moved"), Path.GetFileName(f)));
                string moved = Path.Combine(w.P("moved"), "PdfMnS.exe");
                File.Copy(exe, moved);
                // Run from the copy, fix points the entry that is on at the copy: split now names
                // the moved exe, while merge, turned off earlier, stays (none).
                using (var p = w.Start(moved, "--test", "menu=fix", "log=L")) p.WaitForExit();
                Assert.Contains($"menu merge=(none) split={moved}", w.Log);

                w.Run("--test", "menu=unregister", "log=L");
                Assert.Contains("menu merge=(none) split=(none)", w.Log);
            }
        }

        [Fact]
        public void StoreMenuSwitchAndExplorerRestart()
        {
            using (var w = new Work())
            {
                // One run switches merge off in the store menu and restarts Explorer; the restart
                // line with 0/0 must come directly before the explorer line.
                w.Run("--test", "storemenu=merge-off", "explorer=restart", "log=L");
                Assert.Contains("merge=False split=True", w.Log);
                Assert.Contains("restart=True reopen=0/0\nexplorer=", w.Log);
                // The restart started a shell, which runs until it is ended: by the id it logged.
                string shell = null;
                // The shell writes its id on its own time, so the file is polled up to 50 times at
                // 100 ms, about five seconds, stopping at the first match.
                for (int i = 0; i < 50 && shell == null; i++)
                {
                    Thread.Sleep(100);
                    if (File.Exists(w.P("explorer.log")))
                        shell = File.ReadAllLines(w.P("explorer.log")).FirstOrDefault(l => l.StartsWith("shell "));
                }
                Assert.NotNull(shell);
                // The line is "shell " plus the id, so Substring(6) leaves only the number: "shell
                // 4242" gives 4242.
                using (Process p = Process.GetProcessById(int.Parse(shell.Substring(6)))) p.Kill();
                w.Run("--test", "storemenu=merge-on", "log=L");
                Assert.Contains("merge=True split=True", w.Log);
            }
        }
    }
}
