// Stand-in for Windows' DxDiag.exe (the DirectX diagnostic tool), which this machine lacks.
// "DxDiag /t <path>" writes a short text report of this machine (OS, processor, memory) to <path>.
using System;
using System.IO;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        var switchIndex = Array.FindIndex(args, arg => string.Equals(arg, "/t", StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0 || switchIndex + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: DxDiag /t <path>");
            return 1;
        }

        var report = new[]
        {
            "------------------",
            "System Information",
            "------------------",
            "Machine name: " + Environment.MachineName,
            "Operating System: " + Environment.OSVersion.VersionString,
            "Processor: " + ReadCpuInfo("model name") + ", " + Environment.ProcessorCount + " CPUs",
            "Memory: " + ReadMemInfo("MemTotal"),
            "Available OS Memory: " + ReadMemInfo("MemAvailable"),
        };
        // The report is moved into place whole, so that a reader polling for it never copies a
        // half-written file.
        var target = args[switchIndex + 1];
        var temporary = target + "." + Guid.NewGuid().ToString("N");
        File.WriteAllLines(temporary, report);
        if (File.Exists(target))
        {
            File.Replace(temporary, target, null);
        }
        else
        {
            File.Move(temporary, target);
        }

        return 0;
    }

    private static string ReadCpuInfo(string field)
    {
        return ReadField("/proc/cpuinfo", field) ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "unknown";
    }

    private static string ReadMemInfo(string field)
    {
        return ReadField("/proc/meminfo", field) ?? "unknown";
    }

    private static string ReadField(string file, string field)
    {
        if (!File.Exists(file))
        {
            return null;
        }

        var line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith(field));
        return line?.Substring(line.IndexOf(':') + 1).Trim();
    }
}
