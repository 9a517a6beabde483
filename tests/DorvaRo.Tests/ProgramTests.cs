using System.Reflection;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorvaRo.Tests;

/// <summary>The command line as the program dispatches it (Program.Main, CliCommands), in a data folder of its own.</summary>
[Collection("Program")]
public class ProgramTests : IDisposable
{
    private static readonly Type Program = Type.GetType("App.ColumnMappingUi.Program, DorvaRo", true)!;
    private static readonly MethodInfo RunJob = Type.GetType("App.Buttons.CliCommands, DorvaRo", true)!.GetMethod("RunJob")!;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorvaro-cli-" + Guid.NewGuid().ToString("N"));
    private readonly string? _dataDir = Environment.GetEnvironmentVariable("DORVARO_DATA_DIR");

    public ProgramTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("DORVARO_DATA_DIR", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORVARO_DATA_DIR", _dataDir);
        Directory.Delete(_dir, true);
    }

    /// <summary>DorvaRo.exe run as a user runs it, under Mono, with this test's data folder.</summary>
    private (int Code, string Output) Run(string input, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo("mono", string.Join(" ", new[] { Program.Assembly.Location }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["DORVARO_DATA_DIR"] = _dir;
        using var process = System.Diagnostics.Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Replace("\uFEFF", ""));
    }

    [Fact]
    public void Each_switch_reaches_its_command_and_exit_code()
    {
        var help = Run("", "-help");
        Assert.Equal(0, help.Code);
        Assert.Contains("-template", help.Output);
        Assert.Equal((0, true), (Run("", "-version").Code, Run("", "-version").Output.Contains("DorvaRo")));
        var template = Path.Combine(_dir, "t.job.json");
        Assert.Equal(0, Run("", "-template", "sync", template).Code);
        Assert.Contains("\"tipo\": \"sync\"", File.ReadAllText(template));
        Assert.Contains("sourceprofile", Run("", "-reference").Output);
        var secret = Run("s3cret\n", "-protect");
        Assert.Equal(0, secret.Code);
        Assert.Equal("s3cret", SecretProtector.Unprotect(secret.Output.Trim()));
        // With no licence (the Free tier) the MCP server and job files are refused with their own codes.
        Assert.Equal(4, Run("", "-mcp").Code);
        Assert.Equal(2, Run("", template).Code);
    }

    [Fact]
    public async Task An_unreadable_job_file_gives_its_exit_code_and_a_readable_one_runs()
    {
        var services = (ServiceCollection)Program.GetMethod("BuildServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new AppSettingsStore(Path.Combine(_dir, "settings.json")) })!;
        var licence = await LicensingTests.ActivatedAsync("pro", Path.Combine(_dir, "licence.dat"));
        services.AddSingleton<ILicenseService>(licence);
        using var provider = services.BuildServiceProvider();
        var bad = Path.Combine(_dir, "bad.job.json");
        File.WriteAllText(bad, "{ not json");
        Assert.Equal(2, RunJob.Invoke(null, new object[] { new[] { bad }, provider }));

        var template = Path.Combine(_dir, "t.job.json");
        Assert.Equal(0, Run("", "-template", "export", template).Code);
        Assert.Equal(1, RunJob.Invoke(null, new object[] { new[] { template }, provider }));
    }

    [Fact]
    public async Task A_scheduled_job_is_created_listed_run_disabled_and_deleted_on_the_task_scheduler()
    {
        var scheduler = Type.GetType("App.Buttons.TaskSchedulerArgs, DorvaRo", true)!;
        var host = Type.GetType("App.Buttons.SliceHost, DorvaRo", true)!;
        object? Call(string method, params object?[] args) => host.GetMethod(method)!.Invoke(null, args);
        object? Get(object task, string property) => task.GetType().GetProperty(property)!.GetValue(task);
        object? Task() => ((System.Collections.IEnumerable)Call("GetInstances")!).Cast<object>().SingleOrDefault();

        var create = new System.Diagnostics.ProcessStartInfo((string)scheduler.GetProperty("Program")!.GetValue(null)!) { UseShellExecute = false };
        create.EnvironmentVariables["DORVARO_DATA_DIR"] = _dir;
        foreach (var arg in (string[])scheduler.GetMethod("Create")!.Invoke(null, new object?[] { "nightly", "\"/bin/sh\" -c \"exit 3\"", "DAILY", TimeSpan.FromHours(2), null, null })!)
            create.ArgumentList.Add((string)scheduler.GetMethod("Argument")!.Invoke(null, new object[] { arg })!);
        using (var process = System.Diagnostics.Process.Start(create)!)
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        Assert.Equal(("nightly", true, null), ((string)Get(Task()!, "Name")!, (bool)Get(Task()!, "Enabled")!, Get(Task()!, "LastRun")));
        Assert.Equal(TimeSpan.FromHours(2), ((DateTime)Get(Task()!, "NextRun")!).TimeOfDay);

        Call("Run", "nightly");
        for (int i = 0; i < 100 && ((bool)Get(Task()!, "Running")! || (int)Get(Task()!, "LastResult")! != 3); i++) await System.Threading.Tasks.Task.Delay(100);
        Assert.Equal((false, 3), ((bool)Get(Task()!, "Running")!, (int)Get(Task()!, "LastResult")!));
        Call("SetEnabled", "nightly", false);
        Assert.False((bool)Get(Task()!, "Enabled")!);
        Call("Delete", "nightly");
        Assert.Null(Task());
    }
}
