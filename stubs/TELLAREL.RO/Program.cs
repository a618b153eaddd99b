// Stand-in for the TELLAREL.RO application, which is not in this repository:
// it prints the folder it runs in and exits with the number in TELLAREL_RO_EXIT (0 when unset or not a number).
using System;
using System.IO;

internal static class Program
{
    private static int Main()
    {
        Console.WriteLine(Directory.GetCurrentDirectory());

        int exitCode;
        int.TryParse(Environment.GetEnvironmentVariable("TELLAREL_RO_EXIT"), out exitCode);
        return exitCode;
    }
}
