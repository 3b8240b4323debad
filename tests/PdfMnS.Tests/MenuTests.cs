using System.Diagnostics;
using System.IO;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// Explorer's right-click menu and the store build's menu switch, as `--test` drives them.
    /// </summary>
    public class MenuTests
    {
        static int Pkill()
        {
            using (Process p = Process.Start("pkill", "-f \"explorer\\.exe$\""))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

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
                w.Run("--test", "storemenu=merge-off", "explorer=restart", "log=L");
                Assert.Contains("merge=False split=True", w.Log);
                Assert.Contains("restart=True reopen=0/0\nexplorer=", w.Log);
                // The restart started a shell, which runs until it is ended.
                Assert.Equal(0, Pkill());
                w.Run("--test", "storemenu=merge-on", "log=L");
                Assert.Contains("merge=True split=True", w.Log);
            }
        }
    }
}
