// Stand-in for lib/setWindowPos.exe, the helper the recording service runs for the actions setWindowTop,
// setWindowTopMost and setWindowNoTopMost (arguments: the action, then the action's content). It moves no
// window: it reports its arguments, one line (joined by spaces) appended to the file named by the
// environment variable DORVATRO_SETWINDOWPOS_LOG, else to setWindowPos.log beside this exe, and to stdout.
using System;
using System.IO;

namespace com.milefen.dorvatro.stubs
{
    public static class SetWindowPos
    {
        public static int Main(string[] args)
        {
            string line = string.Join(" ", args);
            string log = Environment.GetEnvironmentVariable("DORVATRO_SETWINDOWPOS_LOG");
            if (string.IsNullOrEmpty(log))
                log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setWindowPos.log");
            File.AppendAllText(log, line + Environment.NewLine);
            Console.WriteLine(line);
            return args.Length > 0 ? 0 : 1;
        }
    }
}
