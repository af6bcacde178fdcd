using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Xunit;

namespace NoPopUpsInMyValheim.Tests;

// One class, so the tests that share the console and the silencer's static state never run in
// parallel. The starts themselves run in the stand-in host, each in a process of its own.
public class SilencerTests
{
    static readonly string TestMods = Path.Combine(AppContext.BaseDirectory, "TestMods.dll");

    // Loaded before the start, so only the startup scan can find it.
    static readonly Assembly Early = LoadCopy().Copy;
    static readonly string StartLog = Capture(Patcher.Finish);

    // Loaded after the start, so only the load event can find it.
    static readonly (Assembly Copy, string Log) Late = LoadCopy();
    static readonly string LateRun = Run(Late.Copy);

    [Fact]
    public void PreloaderStartSilencesModsLoadedAfterIt()
    {
        Assert.Empty(Patcher.TargetDLLs);
        using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(TestMods);
        MemoryStream before = new(), after = new();
        assembly.Write(before);
        Patcher.Patch(assembly);
        assembly.Write(after);
        Assert.Equal(before.ToArray(), after.ToArray());

        string log = Host("patchers");
        Assert.Contains("✓ TestMods: welcome message disabled", log);
        Assert.DoesNotContain("welcome message shown", log);
    }

    [Fact]
    public void PluginStartSilencesModsLoadedAfterIt()
    {
        string log = Host("plugins");
        Assert.Contains("Loading [NoPopUpsInMyValheim 1.0.0]", log);
        Assert.Contains("✓ TestMods: welcome message disabled", log);
        Assert.DoesNotContain("welcome message shown", log);
    }

    [Fact]
    public void ModLoadedBeforeTheStartIsFoundByTheScan()
    {
        Assert.Contains("✓ TestMods: welcome message disabled", StartLog);
        Assert.DoesNotContain("welcome message shown", Run(Early));
    }

    [Fact]
    public void ModLoadedAfterTheStartIsSilencedAsItLoads() =>
        Assert.Contains("✓ TestMods: welcome message disabled", Late.Log);

    [Fact]
    public void EmptiedVoidMethodRunsNoBody() => Assert.DoesNotContain("telemetry sent", LateRun);

    [Fact]
    public void PromptsAreSkippedAndReturnTheirDefault()
    {
        Assert.DoesNotContain("welcome message shown", LateRun);
        Assert.DoesNotContain("config reset prompt shown", LateRun);
        Assert.Contains("config reset prompt answered: False", LateRun);
    }

    [Fact]
    public void DifficultyWindowIsSkippedAndTheFallbackAppliedOnce()
    {
        Assert.DoesNotContain("difficulty window shown", LateRun);
        Assert.Single(Lines(LateRun, "fallback difficulty applied"));
    }

    [Fact]
    public void TypeWithoutItsMethodWarns() => Assert.Contains("[Warning:NoPopUpsInMyValheim] TestMods: " +
        "TrollTamerMod.TitleMessage.FejdStartup_Start_TitleMessage not found, the title screen message may still be active",
        Late.Log);

    [Fact]
    public void TargetThatCannotBeEmptiedLogsAnErrorAndTheOthersStaySilenced()
    {
        Assert.Contains("[Error:NoPopUpsInMyValheim] TestMods: could not disable the startup splash screen: " +
            "CheckAndQueueStartupSplashes returns Boolean, only a void method can be emptied", Late.Log);
        Assert.Contains("splash screen queued", LateRun);
        Assert.Equal(4, Lines(Late.Log, "✓ TestMods:").Length);
    }

    [Fact]
    public void EachAssemblyIsHandledOnceWhenBothStartsRun()
    {
        Assert.Empty(Lines(Capture(new NoPopUpsInMyValheimPlugin().Awake), "✓"));
        Assert.Single(Lines(LoadCopy().Log, "✓ TestMods: welcome message disabled"));
    }

    static string[] Lines(string log, string text) =>
        log.Split('\n').Where(line => line.Contains(text)).ToArray();

    // A new copy of the fake mods, loaded from a file of its own, and what its load logged.
    static (Assembly Copy, string Log) LoadCopy()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TestMods.dll");
        File.Copy(TestMods, path);
        Assembly copy = null;
        string log = Capture(() => copy = Assembly.LoadFile(path));
        return (copy, log);
    }

    // Runs the copy's own plugin, which calls every target.
    static string Run(Assembly copy)
    {
        Type plugin = copy.GetType("CaptainSkillTree.Plugin");
        return Capture(() => plugin.GetMethod("Awake").Invoke(Activator.CreateInstance(plugin), null));
    }

    static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    // A game folder with this mod in BepInEx/{folder} and the fake mods in a plugin subfolder,
    // started by the stand-in host as the README starts it; its console output.
    static string Host(string folder)
    {
        string game = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", folder));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "TestMods"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "NoPopUpsInMyValheim.dll"),
            Path.Combine(game, "BepInEx", folder, "NoPopUpsInMyValheim.dll"));
        File.Copy(TestMods, Path.Combine(game, "BepInEx", "plugins", "TestMods", "TestMods.dll"));

        using Process host = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BepInEx.dll"), game },
            RedirectStandardOutput = true,
        });
        string log = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        return log;
    }
}
