using System.Diagnostics;

namespace Lambda.Tests;

/// <summary>Starts one of the two programs from the test output folder, as a user would start it.</summary>
public static class Run
{
    public static (int Code, string Out, string Err) Program(string assembly, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public static (int Code, string Out, string Err) Nav(params string[] args) => Program("NavMeshGenerator", args);

    /// <summary>The repository root, found above the test output folder.</summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "LambdaTools.slnx")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return dir;
    }

    /// <summary>
    /// Checks a committed stand-in file against what the builder writes now; with WRITE_STUBS=1 it
    /// writes the file instead.
    /// </summary>
    public static void Stub(string relativePath, byte[] content)
    {
        var path = Path.Combine(Root, relativePath);
        if (Environment.GetEnvironmentVariable("WRITE_STUBS") == "1")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, content);
        }
        Assert.Equal(content, File.ReadAllBytes(path));
    }

    /// <summary>
    /// A game folder in a fresh folder that holds only cfg/mount.cfg, which mounts a folder beside
    /// it holding the stand-in VPK.
    /// </summary>
    public static string MountedGame(string root)
    {
        var external = Directory.CreateDirectory(Path.Combine(root, "external")).FullName;
        foreach (var part in new[] { "pak01_dir.vpk", "pak01_000.vpk" })
            File.Copy(Path.Combine(Root, "stubs/game/csgo", part), Path.Combine(external, part));
        var game = Directory.CreateDirectory(Path.Combine(root, "game", "cfg")).Parent!.FullName;
        File.WriteAllText(Path.Combine(game, "cfg", "mount.cfg"), $"\"mountcfg\"\n{{\n\t\"csgo\"\t\"{external}\"\n}}\n");
        return game;
    }

    /// <summary>A copy of the sample map, alone in a fresh folder.</summary>
    public static string SampleMapCopy()
    {
        var map = Path.Combine(TempDir(), "de_sample.bsp");
        File.Copy(Path.Combine(Root, "stubs/game/csgo/maps/de_sample.bsp"), map);
        return map;
    }

    /// <summary>A fresh empty folder under the system temp folder.</summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lambda-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
