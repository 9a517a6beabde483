// Stand-in for Windows' schtasks.exe, which Mono has not: only the two /Create forms DorvaRo runs (a job's task:
// /TN /TR /SC DAILY|WEEKLY|MONTHLY /ST; the engine's task: /TN /XML), each with /F and /RU /RP. It writes the task
// into the task files that the scheduler service's stand-in (TaskService.cs) reads. The password is not kept.

using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DorvaRo.Stubs.TaskScheduler;

public static class Schtasks
{
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0 || !args[0].Equals("/Create", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid argument/option - '" + string.Join(" ", args) + "': only /Create is here.");
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < args.Length; i++)
                options[args[i]] = args[i].Equals("/F", StringComparison.OrdinalIgnoreCase) ? ""
                    : i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value for " + args[i] + ".");
            var path = Value(options, "/TN");
            var cut = path.LastIndexOf('\\');
            var folder = TaskFolder.Directory(path.Substring(0, cut + 1));
            var file = Path.Combine(folder, path.Substring(cut + 1) + ".json");
            if (File.Exists(file) && !options.ContainsKey("/F"))
                throw new ArgumentException("Cannot create a file when that file already exists.");
            var task = options.TryGetValue("/XML", out var xml) ? FromXml(xml) : FromCommandLine(options);
            Directory.CreateDirectory(folder);
            task.Save(file);
            Console.WriteLine($"SUCCESS: The scheduled task \"{path.Substring(cut + 1)}\" has successfully been created.");
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or XmlException or FormatException)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            return 1;
        }
    }

    private static string Value(Dictionary<string, string> options, string name)
        => options.TryGetValue(name, out var value) && value.Length > 0 ? value : throw new ArgumentException("Missing " + name + ".");

    /// <summary>/TR's command line parted into its program and arguments, run on /SC at /ST.</summary>
    private static TaskDefinition FromCommandLine(Dictionary<string, string> options)
    {
        var command = Value(options, "/TR").Trim();
        var end = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
        if (end <= 0) end = command.Length;
        var schedule = Value(options, "/SC").ToUpperInvariant();
        if (schedule is not ("DAILY" or "WEEKLY" or "MONTHLY"))
            throw new ArgumentException("Invalid value for /SC: " + schedule + ".");
        return new TaskDefinition
        {
            Command = command.Substring(0, end).Trim('"'),
            Arguments = command.Substring(end).Trim(),
            Schedule = schedule,
            StartTime = TimeSpan.ParseExact(Value(options, "/ST"), "hh\\:mm", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>A task definition's Exec Command and Arguments, and the kind of its trigger (at start-up or at logon).</summary>
    private static TaskDefinition FromXml(string file)
    {
        var task = XDocument.Load(file).Root!;
        string? Find(string name) => task.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        var trigger = task.Descendants().FirstOrDefault(e => e.Parent?.Name.LocalName == "Triggers")?.Name.LocalName;
        return new TaskDefinition
        {
            Command = Find("Command") ?? throw new ArgumentException("The task has no Exec Command."),
            Arguments = Find("Arguments") ?? "",
            Schedule = trigger switch
            {
                "BootTrigger" => "ONSTART",
                "LogonTrigger" => "ONLOGON",
                _ => throw new ArgumentException("The trigger " + trigger + " is not kept here."),
            },
        };
    }
}
