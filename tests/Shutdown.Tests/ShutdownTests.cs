using System.Diagnostics;
using Xunit;

// Process names are seen machine-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shutdown.Tests;

public sealed class ShutdownTests : IDisposable
{
    static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/ixledor-program.sh"));
    /// <summary>
    /// Each test instance gets its own fresh directory, and everything the tests create lives
    /// beneath it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("shutdown-test").FullName;
    readonly List<Process> standIns = new();

    // Under Mono, a '\' is a plain character of a file name: these exit files lie in dir itself.
    string Data => dir + "/data";
    string UiExitFile => Data + "\\Ixledor\\Ixledor.exit";
    string Install => dir + "/install";

    public ShutdownTests() => Directory.CreateDirectory(Data);

    public void Dispose()
    {
        foreach (var p in standIns.Where(p => !p.HasExited)) p.Kill();
        Directory.Delete(dir, true);
    }

    // HKLM\SOFTWARE\Ixledor with the given default value, in Mono's file registry.
    void Registry(string installDir)
    {
        Directory.CreateDirectory(dir + "/reg/LocalMachine/software/ixledor");
        File.WriteAllText(dir + "/reg/LocalMachine/software/ixledor/values.xml",
            $"<values><value name=\"\" type=\"string\">{installDir}</value></values>");
    }

    Process Start(string name, string exitFile)
    {
        var psi = new ProcessStartInfo("sh") { ArgumentList = { StandIn, name, exitFile } };
        psi.Environment["TMPDIR"] = dir;
        var p = Process.Start(psi)!;
        standIns.Add(p);
        var until = DateTime.Now.AddSeconds(10);
        while (Process.GetProcessesByName(name).Length == 0 && DateTime.Now < until) Thread.Sleep(50);
        return p;
    }

    // The UI and the three services, each watching the exit file that Shutdown uses for it.
    Process[] StartAll(string install) => new[]
    {
        Start("Ixledor", UiExitFile),
        Start("IxledorService", install + "\\IxledorService.exit"),
        Start("Ixledord", install + "\\Connectifyd.exit"),
        Start("DualServer", install + "\\Connectifyd.exit"),
    };

    void Shutdown(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Shutdown.exe") } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // These three variables redirect the data folder, Mono's registry and the Program Files
        // fallback into the test directory.
        psi.Environment["XDG_DATA_HOME"] = Data;
        psi.Environment["MONO_REGISTRY_PATH"] = dir + "/reg";
        psi.Environment["ProgramFiles(x86)"] = dir + "/pf";
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// A zero exit code within 5 s counts as ending by the exit file; Shutdown has already returned
    /// when this runs.
    /// </summary>
    static void ExitedByFile(Process p) => Assert.True(p.WaitForExit(5000) && p.ExitCode == 0, "not ended by its exit file");

    [Fact]
    public void StopsTheUiAndTheServicesByTheirExitFiles()
    {
        Registry(Install);
        var programs = StartAll(Install);

        Shutdown();

        foreach (var p in programs) ExitedByFile(p);
        // No exit file is left, and each stand-in has removed its own folder.
        Assert.Equal(new[] { "data", "reg" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void NoUiStopsOnlyTheServicesAndAnEmptyRegistryValueFallsBackToProgramFiles()
    {
        Registry("");
        // With an empty default value the services are expected under ProgramFiles(x86) plus
        // \Ixledor, and that variable is set to dir/pf.
        var programs = StartAll(dir + "/pf\\Ixledor");

        Shutdown("-noui");

        foreach (var p in programs.Skip(1)) ExitedByFile(p);
        // programs[0] is the UI, which -noui must leave running.
        Assert.False(programs[0].HasExited);
    }

    [Fact]
    public void AStaleExitFileIsNotWaitedOnAndIsRemoved()
    {
        Registry(Install);
        var stale = Install + "\\IxledorService.exit";
        File.Create(stale).Close();
        var service = Start("IxledorService", dir + "/never");

        var watch = Stopwatch.StartNew();
        Shutdown("-noui");

        // Shutdown must not wait on the stale file for 20 s or more.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.True(service.WaitForExit(5000));
        // A non-zero code shows it ended some way other than by its exit file.
        Assert.NotEqual(0, service.ExitCode);
        Assert.False(File.Exists(stale));
    }
}
