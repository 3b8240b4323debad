// Stand-in for Windows Explorer (explorer.exe). With an argument it records what it was asked to
// open: it prints it and appends a line to the log file named by EXPLORER_LOG (explorer.log in the
// working folder when unset), then ends. With none it runs like the shell until it is ended.
using System;
using System.IO;
using System.Threading;

static class Explorer
{
    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Thread.Sleep(Timeout.Infinite);
            return;
        }
        string what = string.Join(" ", args);
        Console.WriteLine("open " + what);
        File.AppendAllText(Environment.GetEnvironmentVariable("EXPLORER_LOG") ?? "explorer.log", what + Environment.NewLine);
    }
}
