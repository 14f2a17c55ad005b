// Stand-in for Windows' explorer.exe, which this machine lacks. The app runs
// "explorer.exe /select,<file>" to show a file it made; this accepts the arguments, says what it
// would show, and ends.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("explorer " + string.Join(" ", args));
        return 0;
    }
}
