/*
 * Entry point that picks a mode from the first argument: a scripted test mode, two UI previews, an
 * Explorer context-menu worker, or the main window. The context-menu path uses SingleInstance so
 * that several files launched together end up in one ProgressForm. The process that becomes
 * primary runs the form and listens for paths, and the others forward their files and exit. Test
 * mode parses key=value arguments into a fresh Settings and runs one operation. It writes
 * tab-separated result lines and returns the failure count as its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfMnS
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Test mode is checked before Settings.Load, so it runs on the default Settings that
            // TestMode builds itself.
            if (args.Length >= 1 && args[0] == "--test") return TestMode(args.Skip(1).ToArray());

            var settings = Settings.Load();

            if (args.Length >= 1 && args[0] == "--newver-ui")
            {
                Ui.ShowNewVersion(null, args.Length > 1 ? args[1] : "9.9.9.0");
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                Application.Run(new ReportForm(settings, new[] { "안내문_11월.pdf: 암호 PDF" }));
                return 0;
            }

            // 탐색기 메뉴 실행(워커): 첫 인스턴스가 되면 받은 파일로 진행, 아니면 전달 후 종료.
            if (args.Length >= 2 && args[0].StartsWith("--rc-"))
            {
                var files = args.Skip(1).ToArray();
                // Substring(5) strips "--rc-". For example, "--rc-merge-sub" gives merge with
                // SubFolder, and "--rc-split" gives split with SameFolder. Any mode not starting
                // with "merge" is treated as split.
                string mode = args[0].Substring(5);
                WorkMode work = mode.StartsWith("merge") ? WorkMode.Merge : WorkMode.Split;
                SaveMode save = mode.EndsWith("-sub") ? SaveMode.SubFolder : SaveMode.SameFolder;
                SingleInstance.Init(mode);
                // 묶은 인스턴스 레이스(A->B 전달 직후 A 종료) 대비 짧은 재시도.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Each attempt either becomes primary or forwards the files. After three
                    // attempts that both fail, spaced 300 ms apart, the process exits with 1.
                    if (SingleInstance.TryBecomePrimary())
                    {
                        // The first file seeds the form and the rest are added. Listen is
                        // registered before Application.Run, so paths forwarded by later processes
                        // are added to the running form.
                        var form = new ProgressForm(settings, work, save, files[0]);
                        foreach (var f in files.Skip(1)) form.Add(f);
                        SingleInstance.Listen(p => form.Add(p));
                        Application.Run(form);
                        return 0;
                    }
                    // All stops at the first file that cannot be sent, and the next attempt starts
                    // again from the whole list.
                    if (files.All(SingleInstance.SendToPrimary)) return 0;
                    Thread.Sleep(300);
                }
                return 1;
            }

            // 자가 치유: 포터블에서 폴더를 옮기면 기존 진입점이 깨진 경로를 가리키므로 등록된 쪽만 갱신.
            if (!Packaged.IsStore)
            {
                ShellMenu.FixIfMoved();
                StartMenu.FixIfMoved();
            }

            // Arguments starting with "--" are dropped, and the rest are handed to the main window
            // as files.
            Application.Run(new MainForm(settings, args.Where(a => !a.StartsWith("--"))));
            return 0;
        }

        // 개발/검증용: --test [키=값...] 파일...
        //   op=merge|split  log=경로  order=name|selected  count  preview=png경로
        //   how=range:1-3,5  out=each|range|page  save=모드|fixed:폴더
        //   menu=...  storemenu=...  explorer=restart  start=register|unregister|fix
        //   report=URL  body=본문  mail=주소  attach=파일(여러 번 가능)
        static int TestMode(string[] args)
        {
            // A new Settings is used instead of Settings.Load, so results do not depend on saved
            // preferences.
            var s = new Settings();
            string log = null, op = "split", preview = null, reportUrl = null, reportBody = "", reportMail = "";
            var attach = new List<string>();
            bool count = false;
            var files = new List<string>();
            var sb = new StringBuilder();
            foreach (var a in args)
            {
                // Without '=' (or with it first), the whole argument is the key. Anything that is
                // not a key, such as a path holding '=', falls through to default whole, with its
                // original case. Keys are case-insensitive and values are not.
                int eq = a.IndexOf('=');
                string key = eq > 0 ? a.Substring(0, eq).ToLowerInvariant() : a.ToLowerInvariant();
                string value = eq > 0 ? a.Substring(eq + 1) : a;
                switch (key)
                {
                    case "log": log = value; break;
                    case "op": op = value; break;
                    // Any value other than "name" means Added order.
                    case "order": s.Order = value == "name" ? MergeOrder.Name : MergeOrder.Added; break;
                    case "how":
                        if (value.StartsWith("range:"))
                        {
                            s.How = SplitHow.Range;
                            // "range:1-3,5" stores "1-3,5" as the range. It is validated later,
                            // and only on the split path.
                            s.Range = value.Substring(6);
                        }
                        else s.How = (SplitHow)Enum.Parse(typeof(SplitHow), value, true);
                        break;
                    // Any value other than "range" or "page" selects Each.
                    case "out": s.Out = value == "range" ? SplitOut.Range : value == "page" ? SplitOut.Page : SplitOut.Each; break;
                    case "save":
                    {
                        SaveMode m; string d = "";
                        // "fixed:" plus a folder selects Fixed with that folder. Other values are
                        // parsed as SaveMode names with an empty folder, and both work modes get
                        // the same choice.
                        if (value.StartsWith("fixed:")) { m = SaveMode.Fixed; d = value.Substring(6); }
                        else m = (SaveMode)Enum.Parse(typeof(SaveMode), value, true);
                        s.SetSave(WorkMode.Merge, m, d);
                        s.SetSave(WorkMode.Split, m, d);
                        break;
                    }
                    case "count": count = true; break;
                    case "preview": preview = value; break;
                    case "menu":
                        if (value == "register" || value == "unregister")
                        {
                            ShellMenu.Set(WorkMode.Merge, value == "register");
                            ShellMenu.Set(WorkMode.Split, value == "register");
                        }
                        else if (value == "fix") ShellMenu.FixIfMoved();
                        else ShellMenu.Set(value.StartsWith("merge") ? WorkMode.Merge : WorkMode.Split, value.EndsWith("-on"));
                        sb.AppendLine("menu merge=" + (ShellMenu.RegisteredExe(WorkMode.Merge) ?? "(none)")
                            + " split=" + (ShellMenu.RegisteredExe(WorkMode.Split) ?? "(none)"));
                        break;
                    case "storemenu":
                        StoreMenu.Set(value.StartsWith("merge") ? WorkMode.Merge : WorkMode.Split, value.EndsWith("-on"));
                        sb.AppendLine(string.Format("storemenu dir={0} merge={1} split={2}",
                            StoreMenu.Dir, StoreMenu.IsOn(WorkMode.Merge), StoreMenu.IsOn(WorkMode.Split)));
                        break;
                    case "explorer":
                        // Explorer is restarted only for "restart", but the explorer process count
                        // is logged for every value.
                        if (value == "restart") sb.AppendLine(string.Format("restart={0} reopen={1}",
                            StoreMenu.RestartExplorer(), StoreMenu.LastReopen));
                        sb.AppendLine("explorer=" + Process.GetProcessesByName("explorer").Length);
                        break;
                    case "start":
                        if (value == "register") StartMenu.Register();
                        else if (value == "unregister") StartMenu.Unregister();
                        else if (value == "fix") StartMenu.FixIfMoved();
                        sb.AppendLine("start=" + (StartMenu.RegisteredExe() ?? "(none)") + "\tlink=" + StartMenu.LinkPath);
                        break;
                    case "report": reportUrl = value; break;
                    case "body": reportBody = value; break;
                    case "mail": reportMail = value; break;
                    case "attach": attach.Add(value); break;
                    default: files.Add(a); break;
                }
            }
            // The header is inserted after parsing so it reflects the final settings, even though
            // the menu and start lines were appended first.
            sb.Insert(0, "Iz PDF Merge & Split " + AppInfo.VersionText + " test op=" + op + " " + s.Describe() + Environment.NewLine);
            int fail = 0;
            var reportErrors = new List<string>();

            // Only one action runs, in this priority: count, then preview, then merge, then split.
            if (count)
            {
                foreach (var f in files)
                {
                    try
                    {
                        // Task.Run runs the async call on a pool thread, so its continuations do
                        // not need this thread, which blocks on the result.
                        int n = Task.Run(() => Preview.CountPagesAsync(f)).GetAwaiter().GetResult();
                        sb.AppendLine($"COUNT\t{f}\t{n}");
                    }
                    catch (Exception ex) { sb.AppendLine($"COUNT\t{f}\t-1\terr={Preview.ErrorText(ex)}"); fail++; }
                }
            }
            else if (preview != null)
            {
                try
                {
                    // Only the first file is previewed, in a 180×240 box. With no files, files[0]
                    // throws, and the catch logs it as a failure.
                    using (var bmp = Task.Run(() => Preview.RenderFirstAsync(files[0], 180, 240)).GetAwaiter().GetResult())
                    {
                        bmp.Save(preview, System.Drawing.Imaging.ImageFormat.Png);
                        sb.AppendLine($"PREVIEW OK\t{bmp.Width}x{bmp.Height}");
                    }
                }
                catch (Exception ex) { sb.AppendLine($"PREVIEW FAIL\t{Preview.ErrorText(ex)}\tdetail={PdfOps.Detail(ex)}"); fail++; }
            }
            else if (op == "merge")
            {
                var ordered = files.ToList();
                // Name order compares file names only, not full paths, using
                // PageSelector.CompareNames.
                if (s.Order == MergeOrder.Name) ordered.Sort((x, y) => PageSelector.CompareNames(Path.GetFileName(x), Path.GetFileName(y)));
                var start = DateTime.Now;
                var r = PdfOps.Merge(ordered, s.MergeSave, s.MergeDir, null, CancellationToken.None);
                sb.AppendLine($"{(r.Ok ? "OK" : "FAIL")}\tmerge\tpages={r.Pages}\tsec={(DateTime.Now - start).TotalSeconds:0.0}\tout={string.Join("|", r.Outputs)}\terr={r.Error}\tbad={r.BadFile}" + (r.Detail != null ? "\tdetail=" + r.Detail : ""));
                if (!r.Ok) { fail++; reportErrors.Add(r.Error); }
            }
            else if (files.Count > 0)
            {
                // Validate returns error text or null. The range is checked once up front, and if
                // it is invalid, no file is split.
                if (s.How == SplitHow.Range && PageSelector.Validate(s.Range) is string verr)
                {
                    sb.AppendLine("FAIL\trange\terr=" + verr);
                    fail++;
                }
                else
                foreach (var f in files)
                {
                    var start = DateTime.Now;
                    var r = PdfOps.Split(f, s, null, CancellationToken.None);
                    sb.AppendLine($"{(r.Ok ? "OK" : "FAIL")}\t{f}\tpages={r.Pages}\tsec={(DateTime.Now - start).TotalSeconds:0.0}\tout={string.Join("|", r.Outputs)}\terr={r.Error}" + (r.Detail != null ? "\tdetail=" + r.Detail : ""));
                    // Errors are recorded as "name: reason", the same shape as the --report-ui
                    // sample line.
                    if (!r.Ok) { fail++; reportErrors.Add(Path.GetFileName(f) + ": " + r.Error); }
                }
            }

            // The report is sent after the operation, so the errors collected above go into its
            // info block.
            if (reportUrl != null)
            {
                string info = Report.Info(s, reportErrors);
                string err = Task.Run(() => Report.SendAsync(reportUrl, reportBody, reportMail, info, attach, CancellationToken.None)).GetAwaiter().GetResult();
                // SendAsync is treated as returning null on success and error text otherwise.
                sb.AppendLine(err == null ? "REPORT OK" : "REPORT FAIL\t" + err);
                if (err != null) fail++;
            }

            // UTF8Encoding(false) writes the log without a byte-order mark.
            if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
            // The exit code is the number of failures, so 0 means every step passed.
            return fail;
        }
    }
}
