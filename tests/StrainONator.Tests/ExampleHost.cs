/*
 * Runs the example host as a child process in a fresh temp folder, feeding it console lines and
 * returning its standard output. The constructor optionally writes a settings file under UserData
 * before any run; Run starts the host with that UserData path, and Dispose deletes the whole
 * folder.
 */
using System.Diagnostics;
using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Runs the example host (example.dll beside the tests) as a child process in its own temp folder: console lines in, its log out.
internal sealed class ExampleHost : System.IDisposable
{
    /// <summary>
    /// A new object on each read, so callers can change it without affecting others.
    /// </summary>
    public static ModSettings Developer => new() { EnableDeveloperConsole = true, VerboseLogging = true };

    public ExampleHost(ModSettings settings = null)
    {
        // Without settings no UserData folder or config file is written; the host then starts with
        // none. Folder is already set here, since property initializers run before the constructor
        // body.
        if (settings == null) return;
        Directory.CreateDirectory(UserData);
        File.WriteAllText(Cfg, SettingsFile.Render(settings));
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("son-host-").FullName;

    public string UserData => Path.Combine(Folder, "UserData");

    public string Cfg => Path.Combine(UserData, SettingsFile.Filename);

    public string Save => Path.Combine(Folder, "Saves", "SaveGame_1");

    public string Run(params string[] lines)
    {
        // The SDK sets DOTNET_HOST_PATH when it runs tests; otherwise "dotnet" is taken from PATH.
        var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add(UserData);
        using var process = Process.Start(start)!;
        // Both streams are read before any input is written, so a full output pipe cannot block
        // the child while the test waits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        // After two minutes the process tree is killed; the following wait returns once it has
        // exited.
        if (!process.WaitForExit(120_000)) process.Kill(true);
        process.WaitForExit();
        // A nonzero exit fails the test with both streams in the message.
        Assert.True(process.ExitCode == 0, "The example host failed (" + process.ExitCode + "):\n" + output.Result + error.Result);
        return output.Result;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
