using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

[Collection("ModConfig")]
public class StartTests
{
    [Fact]
    public void TheExampleHostStartsTheModAndRunsConsoleLines()
    {
        string folder = Directory.CreateTempSubdirectory("son-start-").FullName;
        TextReader input = System.Console.In;
        TextWriter output = System.Console.Out;
        var log = new StringWriter();
        try
        {
            System.Console.SetIn(new StringReader("help son\nstart son\nbypasssonrequirements\n"));
            System.Console.SetOut(log);
            System.Reflection.Assembly.Load("example").EntryPoint!.Invoke(null, new object[] { new[] { Path.Combine(folder, "UserData") } });
        }
        finally
        {
            System.Console.SetIn(input);
            System.Console.SetOut(output);
            ModConfig.Settings = new ModSettings();
        }

        string text = log.ToString();
        Assert.Contains("Loaded. Beta V 0.1.2 single-player build.", text);
        Assert.Contains("start son - Completes missions up to Warehouse unlock.", text);
        Assert.Contains("Command error: EnableDeveloperConsole is false.", text);
        Assert.Contains("SON requirements bypass enabled and saved.", text);
        string cfg = File.ReadAllText(Path.Combine(folder, "UserData", SettingsFile.Filename));
        Assert.True(SettingsFile.Parse(cfg).BypassSONRequirements);
    }
}
