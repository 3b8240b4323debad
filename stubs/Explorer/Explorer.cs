// Stand-in for Windows Explorer (explorer.exe). With an argument it records what it was asked to
// open: it prints it and appends a line to the log file named by EXPLORER_LOG (explorer.log in the
// working folder when unset), then ends. With none it runs like the shell until it is ended, and
// appends "shell <process id>" to that log so that whoever started it can end it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Explorer
{
    static void Main(string[] args)
    {
        string log = Environment.GetEnvironmentVariable("EXPLORER_LOG") ?? "explorer.log";
        if (args.Length == 0)
        {
            File.AppendAllText(log, "shell " + Process.GetCurrentProcess().Id + Environment.NewLine);
            Thread.Sleep(Timeout.Infinite);
            return;
        }
        string what = string.Join(" ", args);
        Console.WriteLine("open " + what);
        File.AppendAllText(log, what + Environment.NewLine);
    }
}
