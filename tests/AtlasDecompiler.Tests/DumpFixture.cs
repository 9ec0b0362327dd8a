using System.Diagnostics;

namespace AtlasDecompiler.Tests;

/// <summary>A GPT dump made by make_dump.py, and stubs/ first on PATH as the README's start command has it.</summary>
public sealed class DumpFixture
{
    public static readonly string Repo = FindRepo();
    public readonly string Dir;
    public string Image => Path.Combine(Dir, "user_area.img");

    public DumpFixture() : this("vivo", "V2333", "mt6765") { }

    /// <summary>The folder is named after the model: MainForm reads the folder name as a device hint.</summary>
    internal DumpFixture(string brand, string model, string platform)
    {
        Dir = Directory.CreateDirectory(Path.Combine(Ui.Home, "dump-" + model.ToLowerInvariant())).FullName;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var stubs = Path.Combine(Repo, "stubs");
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        var script = Path.Combine(Repo, "tests", "AtlasDecompiler.Tests", "make_dump.py");
        using var p = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{Image}\" --brand {brand} --model {model} --platform {platform}") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    private static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent!;
        return d.FullName;
    }
}
