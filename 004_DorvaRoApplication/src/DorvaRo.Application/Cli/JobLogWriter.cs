using System.Text;

namespace DorvaRo.Application.Cli;

/// <summary>The log of a command-line run: each line goes to the console and, when a log file is given,
/// to that file (UTF-8, appended, time-stamped). As the run's progress it writes each line as it is reported.</summary>
public sealed class JobLogWriter : IDisposable, IProgress<string>
{
    private readonly StreamWriter? _file;
    private readonly object _gate = new();

    public JobLogWriter(string? logFile)
    {
        if (string.IsNullOrWhiteSpace(logFile)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
        _file = new StreamWriter(logFile, append: true, new UTF8Encoding(false));
    }

    /// <summary>Writes one line.</summary>
    public void Write(string line)
    {
        lock (_gate)
        {
            Console.WriteLine(line);
            _file?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
        }
    }

    void IProgress<string>.Report(string value) => Write(value);

    /// <summary>Pushes what was written to the console and the file.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            Console.Out.Flush();
            _file?.Flush();
        }
    }

    public void Dispose()
    {
        lock (_gate) _file?.Dispose();
    }
}
