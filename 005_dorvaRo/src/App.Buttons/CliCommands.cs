/*
 * Implements the exe's command-line modes: the Is…Argument predicates test only the first argument
 * to pick a mode, and each mode method returns the process exit code. Most modes attach to the
 * parent console, switch output to UTF-8 and write progress through a JobLogWriter. Job and
 * benchmark runs follow one sequence: a license gate in CheckLicense, a Ctrl+C handler that
 * cancels a token instead of ending the process, a blocking wait on the async runner, then a
 * flush. RunJob also formats a report, optionally emails it and posts a webhook. RunMcpServer
 * serves stdio and hands each job to RunEngineJobAsync, which tries the REST API before the local
 * engine queue.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using Microsoft.Extensions.DependencyInjection;
using M = DorvaRo.Application.Cli.McpServer;
using JD = DorvaRo.Application.Cli.JobDefinition;
using JT = DorvaRo.Application.Cli.JobType;
using RB = DorvaRo.Application.Cli.ReferenceBenchmarkConfig;
using RM = DorvaRo.Application.Cli.ReferenceBenchmarkJob;
using UiStrings = Resources.UiStrings;
using static DorvaRo.Localization.L;

namespace App.Buttons { /// <summary>Modos de saída do exe: versão, template e execução via linha de comando.</summary>
/// <summary>
/// Exit codes used here: 0 for success, 1 for a job that ran and failed, 2 for bad input or a
/// license block, and 4 for a denied MCP capability.
/// </summary>
internal static class CliCommands {
/// <summary>Anexa o console do processo pai (Windows). Sem parent, retorna false e o entry point continua sem console.</summary>
[DllImport("kernel32.dll", EntryPoint = "AttachConsole")] private static extern bool AttachConsoleNative(int p);
// Off Windows (Mono) there is no kernel32: the process already writes to the terminal it was started from.
private static bool AttachConsole(int p) { try { return AttachConsoleNative(p); } catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return false; } }
/// <summary>
/// -1 is the Windows ATTACH_PARENT_PROCESS value, which attaches to the console of the launching
/// process.
/// </summary>
private const int AttachParentProcess = -1;
public static bool IsVersionArgument(string[] x) => x.Length >= 1 && x[0].Equals(UiStrings.XT(), StringComparison.OrdinalIgnoreCase);

/// <summary>
/// The third alternative uses StringComparison.Ordinal, so unlike the other two it is
/// case-sensitive; an empty array never matches.
/// </summary>
public static bool IsHelpArgument(string[] x) => x.Length >= 1 && (x[0].Equals(UiStrings.Xt(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.XU(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.Xu(), StringComparison.Ordinal));
public static bool IsStatusArgument(string[] x) => x.Length >= 1 && (x[0].Equals(UiStrings.XV(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.Xv(), StringComparison.OrdinalIgnoreCase));

public static int PrintVersion() { AttachConsole(AttachParentProcess);
    var ax = typeof(CliCommands).Assembly;
    // Falls back from the informational version to the assembly version, then to UiStrings.tk()
    // when neither exists.
    var x = ax.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? ax.GetName().Version?.ToString() ?? UiStrings.tk();
    // Text from the first '+' on is dropped. Because the test is y > 0, both -1 (no '+') and a
    // leading '+' leave the string whole.
    var y = x.IndexOf('+');
    Console.WriteLine(UiStrings.ak() + (y > 0 ? x[..y] : x));
    return 0; }
public static int PrintBanner() { AttachConsole(AttachParentProcess);
    // Any exception from setting OutputEncoding is swallowed, so output continues in the existing
    // encoding.
    try { Console.OutputEncoding = Encoding.UTF8; } catch { }
    Console.WriteLine(UiStrings.XW());
    // default(JT) is the enum member with value 0, so the banner shows that type's template.
    Console.WriteLine(JD.Template(default(JT)));
    return 0;
}

public static bool IsRunArgument(string[] x) => x.Length >= 1 && (x[0].Equals(UiStrings.Xw(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.XX(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.Xx(), StringComparison.OrdinalIgnoreCase));
public static bool IsSettingsArgument(string[] x) => x.Length >= 1 && (x[0].Equals(UiStrings.XY(), StringComparison.OrdinalIgnoreCase) || x[0].Equals(UiStrings.Xy(), StringComparison.OrdinalIgnoreCase));

// Modo headless do benchmark: sem arquivo imprime o template; com arquivo roda a referência.
public static int RunReferenceBenchmark(string[] x, IServiceProvider y) {
    AttachConsole(AttachParentProcess);
    try { Console.OutputEncoding = Encoding.UTF8; } catch { }
    // A missing or blank second argument prints RB.Template() and exits 0 without any license
    // check.
    if (x.Length < 2 || string.IsNullOrWhiteSpace(x[1])) {
        Console.WriteLine(RB.Template());
        return 0;
    }

    var z = Path.GetFullPath(x[1]);
    var x0 = x.Length >= 3 && !string.IsNullOrWhiteSpace(x[2]) ? Path.GetFullPath(x[2]) : null;
    using var zj = new JobLogWriter(x0);
    if (!CheckLicense(y, zj)) { return 2; } // licença vencida: o benchmark encerra como os jobs
    using var ax = new CancellationTokenSource();
    // Setting Cancel = true stops Ctrl+C from ending the process. Cancelling ax stops RunAsync
    // through its token, and the code below still flushes and returns an exit code.
    Console.CancelKeyPress += (_, w) => { w.Cancel = true; zj.Write(L.T(UiStrings.aFR())); ax.Cancel(); };
    try {
        var config = RB.Load(z);
        var job = y.GetRequiredService<RM>();
        IProgress<string> log = zj;
        // Exits 0 on success and 1 on a failed result or any exception, including config errors
        // from RB.Load.
        var result = job.RunAsync(config, log, ax.Token).GetAwaiter().GetResult();
        zj.Flush();
        return result.Success ? 0 : 1;
    } catch (Exception ex) {
        zj.Write(L.T(UiStrings.XZ(), ex.Message));
        zj.Flush();
        return 1;
    }
}

// Template: grava a definição de um job como JSON no caminho pedido e imprime o caminho.
public static int WriteJobTemplate(string[] x) {
    AttachConsole(AttachParentProcess);
    try { Console.OutputEncoding = Encoding.UTF8; } catch { }
    // Without a type argument, the name from UiStrings.Hq() is parsed. Parsing ignores case, and
    // as with any Enum.TryParse, numeric text also parses.
    var x0 = x.Length >= 2 ? x[1].Trim() : UiStrings.Hq();
    if (!Enum.TryParse<JT>(x0, true, out var type)) {
        Console.Error.WriteLine(L.T(UiStrings.Xz(), x0));
        return 2;
    }

    var json = JD.Template(type);
    // Default name is the lower-cased type plus UiStrings.xA(). The next line appends
    // UiStrings.HN() only when the name lacks it, so a supplied name never gets the suffix twice.
    var y = x.Length >= 3 && !string.IsNullOrWhiteSpace(x[2]) ? x[2] : type.ToString().ToLowerInvariant() + UiStrings.xA();
    if (!y.EndsWith(UiStrings.HN(), StringComparison.OrdinalIgnoreCase)) { y += UiStrings.HN(); }

    var y0 = Path.GetFullPath(y);
    // An existing file is never overwritten; the method exits 2.
    if (File.Exists(y0)) {
        Console.Error.WriteLine(L.T(UiStrings.xa(), y0));
        return 2;
    }

    try {
        // Path.GetDirectoryName returns null for a root path. CreateDirectory then throws, and the
        // catch turns that into exit 2, as it does for any write error.
        Directory.CreateDirectory(Path.GetDirectoryName(y0));
        // UTF-8 sem BOM.
        File.WriteAllText(y0, json, new UTF8Encoding(false));
    } catch (Exception ex) {
        Console.Error.WriteLine(L.T(UiStrings.XZ(), ex.Message));
        return 2;
    }

    Console.WriteLine(L.T(UiStrings.xB(), y0));
    // Send and Replicate share the xb message and differ only in its second argument; every other
    // type uses xC.
    Console.WriteLine(type switch {
        JT.Send => L.T(UiStrings.xb(), Path.GetFileName(y0), UiStrings.ib()),
        JT.Replicate => L.T(UiStrings.xb(), Path.GetFileName(y0), UiStrings.HQ()),
        _ => L.T(UiStrings.xC(), Path.GetFileName(y0))
    });
    return 0;
}

/// <summary>
/// Arguments starting with UiStrings.wP() never count. A name ending in HN() qualifies even when
/// the file is missing, and RunJob's load step then exits 2.
/// </summary>
public static bool IsJobFileArgument(string[] x) => x.Length >= 1 && !x[0].StartsWith(UiStrings.wP(), StringComparison.Ordinal) && (x[0].EndsWith(UiStrings.HN(), StringComparison.OrdinalIgnoreCase) || File.Exists(x[0]));

[SupportedOSPlatform("windows")]
public static int ProtectSecret(string[] x) {
    AttachConsole(AttachParentProcess);
    // The secret comes from the second argument or from one line of standard input. End of input
    // yields null, which the empty check rejects with exit 2.
    var x0 = x.Length >= 2 ? x[1] : Console.In.ReadLine();
    if (string.IsNullOrEmpty(x0)) {
        Console.Error.WriteLine(L.T(UiStrings.xc()));
        return 2;
    }

    Console.WriteLine(DorvaRo.Infrastructure.Services.SecretProtector.Protect(x0));
    return 0;
}

// Expõe o dorvaRo como servidor MCP (stdio) para IAs executarem jobs. Quando a API REST está ligada,
// os jobs passam pela API, com fallback na fila local de engenhos.
public static int RunMcpServer(IServiceProvider x) {
    // The license is checked before any settings are read. A denied Mcp capability writes the
    // upgrade text to stderr and exits 4.
    if (!LicenseHelper.IsAllowedAfterRefresh(x, Capability.Mcp)) { Console.Error.WriteLine(LicenseHelper.GetUpgradeText(Capability.Mcp)); return 4; }
    var rc = x.GetRequiredService<DorvaRo.Infrastructure.Services.IAppSettings>().Current;
    // RunEngineJobAsync is the callback McpServer gets for running a job.
    var y = new McpOptions(ScheduleHelper.GetJobsFolder(rc.JobsFolder), rc.McpRunEnvironments, RunEngineJobAsync, Program.GetAppVersion());
    var z = new M(x.GetRequiredService<DorvaRo.Domain.Interfaces.IProfileRepository>(), x.GetRequiredService<DorvaRo.Domain.Interfaces.IProviderFactory>(), y);
    using var a = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));  // UTF-8 sem BOM
    // The writer emits no BOM, so the first bytes on stdout belong to the first message McpServer
    // writes.
    using var b = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
    z.RunAsync(a, b).GetAwaiter().GetResult();
    return 0;
}

// Roteamento via API REST quando ligada; sem resposta da API, o job roda na fila local de engenhos.
internal static async Task<(int Code, string Message)> RunEngineJobAsync(string x, CancellationToken y) {
    // Settings are loaded on each call, not captured when the server starts.
    var z = AppSettings2.Load();
    if (z.ApiEnabled) {
        // Only a null result, meaning the API was unreachable, falls through to the local queue.
        // An HTTP error status comes back as a failure without a fallback.
        var ax = await RunRemoteAsync(z, x, y).ConfigureAwait(false);
        if (ax.HasValue) { return ax.Value; }
    }

    // If no queue has the UiStrings.aFq() name, a default EngineQueue with that name is used. Its
    // CpuCores and MemoryMb become the EngineLimits.
    var b = z.ToEngineConfig().Queues.FirstOrDefault(w => w.Name == UiStrings.aFq()) ?? new EngineQueue(UiStrings.aFq(), 1, 5, 0d, 0);
    return await EngineLauncher.LaunchAsync(x, new EngineLimits(b.CpuCores, b.MemoryMb), y).ConfigureAwait(false);
}

static async Task<(int, string)?> RunRemoteAsync(AppSettings2 x, string y, CancellationToken z) {
    using var ax = new HttpClient { BaseAddress = new Uri(UiStrings.PM() + x.ApiPort + UiStrings.zS()) };
    ax.DefaultRequestHeaders.Authorization = new(UiStrings.zs(), x.EnsureApiToken());
    HttpResponseMessage y0;
    try {
        // The job file's name, without extension and URL-escaped, goes into the POST path with no
        // body. Only HttpRequestException maps to null; a cancelled token throws to the caller.
        y0 = await ax.PostAsync(UiStrings.zv() + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(y)) + UiStrings.aFs(), content: null, z).ConfigureAwait(false);
    } catch (HttpRequestException) { return null; }

    var z0 = await y0.Content.ReadAsStringAsync(z).ConfigureAwait(false);
    // Any status other than 202 Accepted returns code 1, with the numeric status and the response
    // body in the message.
    if (y0.StatusCode != System.Net.HttpStatusCode.Accepted) { return (1, UiStrings.aFT() + (int)y0.StatusCode + UiStrings.aFt() + z0); }

    var x1 = JsonNode.Parse(z0)![UiStrings.Lb()]!.GetValue<string>();
    string y1;
    while (true) {
        // Polls once per second. The loop ends only when the status leaves the two values checked
        // below or the token is cancelled.
        await Task.Delay(1000, z).ConfigureAwait(false);
        var x2 = JsonNode.Parse(await ax.GetStringAsync(UiStrings.zu() + x1, z).ConfigureAwait(false))!;
        y1 = x2[UiStrings.cU()]!.GetValue<string>();
        if (y1 == UiStrings.fk() || y1 == UiStrings.fL()) { continue; }

        var z1 = new StringBuilder(y1 == UiStrings.aFU() ? 0 : 1).Append(UiStrings.bE()).Append(y1).Append(UiStrings.hj())
            .Append(x2[UiStrings.aFu()]).Append(UiStrings.aFV());
        // Code 0 only when the final status equals UiStrings.aFU(). The message joins the status,
        // the aFu() field and the text of a second GET on the job's sub-path.
        return (y1 == UiStrings.aFU() ? 0 : 1, z1 + await ax.GetStringAsync(UiStrings.zu() + x1 + UiStrings.aFv(), z).ConfigureAwait(false));
    }
}

// Exec: carrega o JSON, roda o provider e relata. Sai 0 só se o job concluiu com sucesso.
public static int RunJob(string[] x, IServiceProvider y) {
    AttachConsole(AttachParentProcess);
    try { Console.OutputEncoding = Encoding.UTF8; } catch { }
    var jobFile = Path.GetFullPath(x[0]);
    var x0 = x.Length >= 2 && !string.IsNullOrWhiteSpace(x[1]) ? Path.GetFullPath(x[1]) : null;
    using var zj = new JobLogWriter(x0);
    // zz receives the license notice, which goes into the report and the webhook payload.
    if (!CheckLicense(y, zj, out var zz)) { return 2; }
    using var ax = new CancellationTokenSource();
    Console.CancelKeyPress += (_, z) => { z.Cancel = true; zj.Write(L.T(UiStrings.aFR())); ax.Cancel(); };

    JobDefinition job;
    try {
        zj.Write(L.T(UiStrings.xD(), jobFile));
        // A load failure exits 2, the same code as a license block, and sends no webhook.
        job = JD.Load(jobFile);
    } catch (Exception ex) {
        zj.Write(L.T(UiStrings.xd(), ex.Message));
        zj.Flush();
        return 2;
    }

    var y0 = y.GetRequiredService<JobRunner>();
    IProgress<string> y1 = zj;
    // Captured before the run so the report built in the catch still has a start time.
    var y2 = DateTime.UtcNow;
    JobReport y3;
    try {
        y3 = y0.RunAsync(job, y1, ax.Token).GetAwaiter().GetResult();
    } catch (Exception z) {
        // falha fora do provider: vira relatório de erro para o webhook.
        zj.Write(L.T(UiStrings.XZ(), z.Message));
        // This path posts the webhook but sends no email alert.
        PostWebhook(y, job, new JobReport()
        {
            Type = job.Tipo,
            Name = job.Nome,
            Source = job.Origem.Db,
            Target = job.Destino?.Db,
            Success = false,
            StartUtc = y2,
            EndUtc = DateTime.UtcNow,
            Error = z.Message
        }, zz, zj);
        zj.Flush();
        return 1;
    }

    var z0 = FormatReport(y3, zz);
    zj.Write(UiStrings.af());
    zj.Write(z0);

    // alerta por e-mail é responsabilidade do exe (orquestrador): roda sempre que o job tem alerta e destinatário, sucesso ou erro.
    if (job.AlertEmail && job.Email.Count > 0) {
        var z1 = MailNotifier.Send(y.GetRequiredService<DorvaRo.Infrastructure.Services.IAppSettings>().Current.Smtp, job.Email, y3, z0);
        // A null return from MailNotifier.Send logs xe with the recipients joined by Lc().
        // Otherwise the returned text is logged through xE. Neither outcome changes the exit code.
        zj.Write(z1 is null ? L.T(UiStrings.xe(), string.Join(UiStrings.Lc(), job.Email)) : L.T(UiStrings.xE(), z1));
    }

    PostWebhook(y, job, y3, zz, zj);
    zj.Flush();
    // The exit code depends only on y3.Success, not on the email or webhook results.
    return y3.Success ? 0 : 1;
}

// Bloqueio do exec por capability: sem JobExecution não roda; com atualizações vencidas mas dentro da carência, roda com aviso.
static bool CheckLicense(IServiceProvider x, JobLogWriter y) => CheckLicense(x, y, out _);

/// <summary>
/// This is also the online check's token timeout. The Wait below allows one extra second, so the
/// token normally fires first.
/// </summary>
internal static readonly TimeSpan LicenseOnlineWait = TimeSpan.FromSeconds(5);

/// <summary>Exec: bloqueio por capability e mensagens de licença; devolve o aviso de atualizações, se houver.</summary>
static bool CheckLicense(IServiceProvider x, JobLogWriter y, out string notice) {
    notice = null;
    var g = x.GetRequiredService<ILicenseService>();

    // Exec espera no máximo 10s pelo refresh e 5s pela checagem online antes do gate.
    try { g.RefreshAsync().Wait(TimeSpan.FromSeconds(10)); } catch { }
    // onlineCheck stays null when the check times out or throws. Exceptions from Wait are
    // swallowed.
    LicenseOnlineCheck onlineCheck = null;
    try {
        using var ctsOnline = new CancellationTokenSource(LicenseOnlineWait);
        var t = g.CheckOnlineAsync(force: false, ctsOnline.Token);
        if (t.Wait(LicenseOnlineWait + TimeSpan.FromSeconds(1))) { onlineCheck = t.Result; }
    } catch { }

    // The gate checks Capability.Cli. The message is chosen in this order: an activated license
    // gives xG, a Revoked online check gives DescribeLicenseError, a need for online confirmation
    // gives xf, and anything else gives xF.
    if (!g.Current.Allows(Capability.Cli)) {
        y.Write(L.T(g.IsActivated ? UiStrings.xG() : onlineCheck is { Status: LicenseOnlineCheckStatus.Revoked } ? DescribeLicenseError(onlineCheck.ErrorCode) : g.NeedsOnlineConfirmation ? UiStrings.xf() : UiStrings.xF()));
        y.Flush();
        return false;
    }

    var l = g.Current;
    if (!l.UpdatesActive) {
        // UpdatesUntilUtc is dereferenced as non-null once updates are inactive. The date is
        // formatted with aM() in the invariant culture.
        var d = ((DateTimeOffset)l.UpdatesUntilUtc!).ToLocalTime().ToString(UiStrings.aM(), CultureInfo.InvariantCulture);

        // Atualizações vencidas: o exec usa a carência de manutenção; sem carência disponível, é bloqueado.
        var grace = g.UseMaintenanceGraceAsync().GetAwaiter().GetResult();
        // With no grace left, xg is logged with the date and the gate fails. Otherwise the notice
        // carries the date, DaysLeft and MaxDays.
        if (!grace.Allowed) {
            y.Write(L.T(UiStrings.xg(), d));
            y.Flush();
            return false;
        }

        notice = L.T(UiStrings.xH(), d, grace.DaysLeft, grace.MaxDays);
    } else {
        notice = DescribeUpdateWindow(l);
    }

    // The notice is both logged here and returned, so RunJob can add it to the report.
    if (notice is not null) { y.Write(notice); }
    return true;
}

/// <summary>
/// Returns null when UpdatesDaysLeft is null; otherwise a message with the days left and the local
/// end date.
/// </summary>
internal static string DescribeUpdateWindow(LicenseSnapshot x) =>
    x.UpdatesDaysLeft is int z ? L.T(UiStrings.xh(), z, ((DateTimeOffset)x.UpdatesUntilUtc!).ToLocalTime().ToString(UiStrings.aM(), CultureInfo.InvariantCulture)) : null;

/// <summary>
/// One specific code maps to xJ; every other code, null included, maps to xi.
/// </summary>
internal static string DescribeLicenseError(string errorCode) => errorCode == UiStrings.xI() ? UiStrings.xJ() : UiStrings.xi();

// Resumo do job no console; o mesmo texto vai no alerta por e-mail.
static string FormatReport(JobReport x, string licenseNotice = null) {
    var y = new StringBuilder();
    y.AppendLine(UiStrings.xj());
    // xK() follows the name only when Name is not null; OneLine always ends the line.
    y.AppendLine($"{UiStrings.kM()}{(x.Name is null ? UiStrings.af() : x.Name + UiStrings.xK())}{x.OneLine}");
    y.AppendLine(UiStrings.xj());
    y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xk())}{UiStrings.xL()}{x.StartUtc.ToLocalTime().ToString(UiStrings.Em())}");
    y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xl())}{UiStrings.xL()}{x.EndUtc.ToLocalTime().ToString(UiStrings.Em())}{UiStrings.xM()}{x.Duration.TotalSeconds.ToString(UiStrings.hi())}{UiStrings.xm()}");
    if (x.ObjectName is not null) { y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xN())}{UiStrings.xL()}{x.ObjectName}"); }
    y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xn())}{UiStrings.xL()}{x.RowsProcessed.ToString(UiStrings.DB())}");
    // Metric names are left-aligned in 22 characters, so a 4-character name gets 18 spaces; longer
    // names are not cut.
    foreach (var (ae, af) in x.Metrics) { y.AppendLine($"{UiStrings.kM()}{ae,-22}{UiStrings.hj()}{af.ToString(UiStrings.DB())}"); }
    if (x.OutputPath is not null) { y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xO())}{UiStrings.hj()}{x.OutputPath}"); }
    y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xo())}{UiStrings.xL()}{x.Summary}");
    if (licenseNotice is not null) { y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xP())}{UiStrings.xL()}{licenseNotice}"); }
    // Error text appears only for a failed report whose Error is not null.
    if (!x.Success && x.Error is not null) {
        y.AppendLine($"{UiStrings.kM()}{L.T(UiStrings.xp())}{UiStrings.xQ()}");
        y.AppendLine(x.Error);
    }

    // TrimEnd removes the line break left by the last AppendLine.
    return y.ToString().TrimEnd();
}

// Webhook: aviso best-effort — falha de rede não muda o código de saída nem o alerta por e-mail.
static void PostWebhook(IServiceProvider provider, JobDefinition job, JobReport x, string licenseNotice, JobLogWriter log) {
    DorvaRo.Infrastructure.Services.WebhookSettings y = provider.GetRequiredService<DorvaRo.Infrastructure.Services.IAppSettings>().Current.Webhooks;
    // Webhooks may be null; the null-conditional accesses then pass null URLs to ResolveUrl.
    var z = WebhookNotifier.ResolveUrl(job, x.Success, y?.OnSuccessUrl, y?.OnFailureUrl);
    // When no URL applies to this job and outcome, nothing is posted or logged.
    if (z is null) { return; }

    var aa = WebhookNotifier.TryPostAsync(z, WebhookNotifier.BuildPayload(x, Program.GetAppVersion(), licenseNotice)).GetAwaiter().GetResult();
    var zj = WebhookNotifier.SafeTarget(z);
    // A null result from TryPostAsync logs aFS, and anything else logs aFr with that text. The log
    // shows SafeTarget(z) instead of z.
    log.Write(aa is null ? L.T(UiStrings.aFS(), zj) : L.T(UiStrings.aFr(), zj, aa));
}
} }
