/*
 * Runs Launcher.exe under mono with XDG_DATA_HOME set to a fresh temp folder, then checks its exit
 * code, its standard output and what it leaves under TELLAREL.RO-runtime. The launched application
 * prints its working directory and exits with TELLAREL_RO_EXIT, so the output shows where it ran.
 * One test unpacks, runs and restarts. The other deletes the executable and closes the resulting
 * dialog with xdotool keys.
 */
using System.Diagnostics;
using Xunit;

public class LauncherTests : IDisposable
{
    private readonly string dataHome = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    private string RuntimeRoot => Path.Combine(dataHome, "TELLAREL.RO-runtime");

    public void Dispose() => Directory.Delete(dataHome, true);

    private Process Start(string exitCode)
    {
        var startInfo = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Launcher.exe"))
        {
            RedirectStandardOutput = true,
        };
        startInfo.Environment["XDG_DATA_HOME"] = dataHome;
        startInfo.Environment["TELLAREL_RO_EXIT"] = exitCode;
        return Process.Start(startInfo)!;
    }

    private static void WaitOrKill(Process process)
    {
        // Waits up to 60 seconds. On timeout it kills the whole process tree so a hung child does
        // not outlive the test, then fails.
        bool exited = process.WaitForExit(60_000);
        if (!exited)
        {
            process.Kill(true);
        }
        Assert.True(exited, process.StartInfo.FileName + " " + process.StartInfo.Arguments + " did not exit");
    }

    private static (int ExitCode, string Output) Finish(Process process)
    {
        WaitOrKill(process);
        return (process.ExitCode, process.StandardOutput.ReadToEnd());
    }

    private static void Xdotool(string arguments)
    {
        using Process process = Process.Start("xdotool", arguments);
        WaitOrKill(process);
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void FirstStartUnpacksAndRunsTheApplication_RestartReusesTheFolder()
    {
        var (exitCode, output) = Finish(Start("7"));

        Assert.Equal(7, exitCode);
        string installDir = Assert.Single(Directory.GetDirectories(RuntimeRoot));
        string version = Path.GetFileName(installDir);
        // The folder name is 20 uppercase hex characters, and the .ready marker holds the same
        // text.
        Assert.Matches("^[0-9A-F]{20}$", version);
        Assert.Equal(version, File.ReadAllText(Path.Combine(installDir, ".ready")));
        Assert.True(File.Exists(Path.Combine(installDir, "TELLAREL.RO.exe")));
        Assert.Equal(installDir, output.Trim());

        // The second run must leave this deleted file missing, which shows it reused the folder
        // rather than unpacking again.
        string removed = Directory.GetFiles(installDir)
            .First(f => Path.GetFileName(f) is not (".ready" or "TELLAREL.RO.exe"));
        File.Delete(removed);

        (exitCode, output) = Finish(Start("3"));

        Assert.Equal(3, exitCode);
        Assert.Equal(installDir, output.Trim());
        Assert.False(File.Exists(removed));
        Assert.Single(Directory.GetDirectories(RuntimeRoot));
    }

    [Fact]
    public void MissingApplicationShowsTheDialogAndExitsWithOne()
    {
        Assert.Equal(0, Finish(Start("0")).ExitCode);
        // The first run creates the folder, and deleting the executable makes the next launch
        // fail.
        File.Delete(Path.Combine(Assert.Single(Directory.GetDirectories(RuntimeRoot)), "TELLAREL.RO.exe"));

        using Process launcher = Start("0");
        // --sync blocks until a window titled exactly TELLAREL.RO exists.
        Xdotool("search --sync --name ^TELLAREL.RO$");
        // The window is named before the dialog takes keys: press Return until it closes.
        for (int i = 0; i < 60 && !launcher.WaitForExit(1000); i++)
        {
            Xdotool("key Return");
        }

        Assert.Equal(1, Finish(launcher).ExitCode);
    }
}
