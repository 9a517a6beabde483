using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;


using DorvaRo.Domain.Observability;
using Resources;
namespace DorvaRo.Application.Cli;

/// <summary>Conjunto mínimo de fila (nome, capacidade, prioridade e limites).</summary>
/// <param name="Name">Identificador da fila.</param>
/// <param name="Parallel">Número máximo de execuções simultâneas.</param>
/// <param name="Priority">Prioridade predefinida das execuções nela colocadas.</param>
/// <param name="CpuCores">Núcleos atribuídos (0 = sem limite).</param>
/// <param name="MemoryMb">Memória máxima em megabytes (0 = sem limite).</param>
public sealed record EngineQueue(string Name, int Parallel = 1, int Priority = 5, double CpuCores = 0, int MemoryMb = 0);
/// <summary>Limites de recursos atribuídos a cada execução.</summary>
/// <param name="CpuCores">Núcleos alocados (0 = sem limite).</param>
/// <param name="MemoryMb">Memória máxima em megabytes (0 = sem limite).</param>
public sealed record EngineLimits(double CpuCores, int MemoryMb);
/// <summary>Instrução de lançamento de uma execução (script, limites, fila e origem).</summary>
/// <param name="File">Ficheiro da template a executar.</param>
/// <param name="Limits">Limites de recursos a aplicar.</param>
/// <param name="Queue">Fila de destino.</param>
/// <param name="Origin">Origem da execução.</param>
/// <param name="TraceParent">Ligação a uma span pai, se encadeada.</param>
public sealed record EngineLaunch(string File, EngineLimits Limits, string Queue, string Origin, string TraceParent);
/// <summary>Desfecho de uma execução.</summary>
/// <param name="ExitCode">Código de término do processo.</param>
/// <param name="Log">Registo completo produzido.</param>
/// <param name="Usage">Contabilidade do uso de recursos, se medida.</param>
public sealed record EngineResult(int ExitCode, string Log, DorvaRo.Domain.Observability.DorvaRoTelemetry.RunUsage? Usage = null);
/// <summary>Configuração das filas do motor.</summary>
/// <param name="MaxParallel">Número máximo de scripts em simultâneo.</param>
/// <param name="Queues">Filas disponíveis, com concorrência, prioridade e limites de recursos.</param>
public sealed record EngineConfig(int MaxParallel, IReadOnlyList<EngineQueue> Queues)
{
    /// <summary>Nome da fila usada quando nenhuma é indicada.</summary>
    public const string DefaultQueue = "padrao";

    /// <summary>Conjunto por defeito: uma fila com concorrência 2 e prioridade 5, outra com
    /// concorrência 4, prioridade 7 e limites de 1 núcleo e 512 MB, e outra com concorrência 1,
    /// prioridade 2 e meio núcleo.</summary>
    public static EngineConfig Default { get; } = new(
        Math.Max(2, Environment.ProcessorCount / 2),
        [
            new(LocalizedStrings.GestaoPadrao(), 2, 5),
            new(LocalizedStrings.GestaoUtilizador(), 4, 7, 1, 512),
            new(LocalizedStrings.GovernacaoAdmin(), 1, 2, 0.5)
        ]);
}
/// <summary>Execução recorrente fixa (template + cadência + política); contadores e última
/// execução refletem o estado entre ciclos.</summary>
public sealed class EngineRepeat
{
    /// <summary>Nome do trabalho (chave da execução periódica).</summary>
    public required string Job { get; init; }
    /// <summary>Template disparada a cada ciclo.</summary>
    public required string File { get; init; }
    /// <summary>Cadência entre execuções.</summary>
    public required TimeSpan Every { get; init; }
    /// <summary>Nome da fila em que cada ciclo entra; <c>null</c> quando não indicada.</summary>
    public string? Queue { get; init; }
    /// <summary>Prioridade de fila de cada ciclo; <c>null</c> quando não indicada.</summary>
    public int? Priority { get; init; }

    /// <summary>Falhas consecutivas.</summary>
    public int Failures { get; internal set; }
    /// <summary>Próximo instante de disparo.</summary>
    public DateTime NextUtc { get; internal set; }
    /// <summary>Se o trabalho está pausado (sem disparos).</summary>
    public bool Paused { get; internal set; }
    /// <summary>Estado da última execução ou <c>null</c>.</summary>
    public string? Last { get; internal set; }
    /// <summary>Instante em que terminou a execução mais recente; <c>null</c> enquanto não
    /// houver nenhuma.</summary>
    public DateTime? LastEndedUtc { get; internal set; }

    /// <summary>Quando foi adicionado.</summary>
    public DateTime CreatedUtc { get; internal init; }
    /// <summary>Instante do último sucesso; <c>null</c> enquanto nenhum ciclo concluiu com sucesso.</summary>
    public DateTime? LastSuccessUtc { get; internal set; }

    /// <summary>Limite de falhas seguidas (5 por omissão).</summary>
    public int MaxFailures { get; init; } = 5;
}
/// <summary>Registo de execução (fila, estado, tempos, log, uso e telemetria).</summary>
public sealed class EngineRun
{
    /// <summary>Identificador único da execução.</summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>Nome do trabalho (script), definido na submissão.</summary>
    public required string Job { get; init; }
    /// <summary>Caminho do ficheiro de entrada.</summary>
    public required string File { get; init; }
    /// <summary>Nome da fila em que a execução aguarda ou ocorre.</summary>
    public required string Queue { get; init; }
    /// <summary>Prioridade dentro da fila.</summary>
    public int Priority { get; internal set; }
    /// <summary>Origem da execução; definida na submissão.</summary>
    public required string Origin { get; init; }
    /// <summary>Estado atual.</summary>
    public string Status { get; internal set; } = LocalizedStrings.Planeada();
    /// <summary>Registo de execução.</summary>
    public string Log { get; internal set; } = "";
    /// <summary>Momento em que a execução foi enfileirada.</summary>
    public DateTime QueuedUtc { get; internal init; }
    /// <summary>Momento em que a execução começou; <c>null</c> enquanto pendente.</summary>
    public DateTime? StartedUtc { get; internal set; }
    /// <summary>Momento em que a execução terminou; <c>null</c> se ainda em curso.</summary>
    public DateTime? EndedUtc { get; internal set; }
    /// <summary>Resumo textual do resultado da execução, quando disponível.</summary>
    public string? Summary { get; internal set; }
    /// <summary>Contabiliza o uso de recursos do processo.</summary>
    public DorvaRoTelemetry.RunUsage? Usage { get; internal set; }
    /// <summary>Tempo de espera na fila (desde o enfileiramento até ao início); <c>null</c>
    /// enquanto a execução não começou.</summary>
    public TimeSpan? Wait => StartedUtc is { } started ? started - QueuedUtc : null;

    /// <summary>
    /// This is the activity that traces this run, and TraceId is derived from it. TraceId stays
    /// null while the span is null, for example when no listener sampled the activity. The span is
    /// kept internal so only the engine can attach or replace it. Because of this, TraceId can
    /// change if the span is set again after a caller has already read it.
    /// </summary>
    internal Activity? Span { get; set; }
    /// <summary>Identificador da traça desta execução (<c>null</c> se não houver span).</summary>
    public string? TraceId => Span?.TraceId.ToString();
    /// <summary>Verdadeiro quando a execução está num estado terminal.</summary>
    public bool Finished => Status == LocalizedStrings.Concluida()
        || Status == LocalizedStrings.Cancelada()
        || Status == LocalizedStrings.Falho();
    /// <summary>
    /// One source is created with each run and can never be replaced, because the property has no
    /// setter. Once it has been cancelled it stays cancelled, so a run cannot be restarted with
    /// this token. Cancelling it does not change Status by itself. Finished reads only Status, so a
    /// cancelled run counts as terminal only after Status is set to the cancelled text.
    /// </summary>
    internal CancellationTokenSource Cancel { get; } = new();
}
