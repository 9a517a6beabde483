using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Services;

/// <summary>
/// Records when the comparison started and when each side was first seen as done,
/// based on the reported progress phases.
/// </summary>
public sealed class DiffClock
{
	// Each time is set once; later progress reports leave it unchanged.
	public DateTime Started { get; } = DateTime.Now;
	public DateTime? TargetDone { get; private set; }
	public DateTime? SourceDone { get; private set; }

	public void Track(CompareProgress p)
	{
		// Reaching ScanningSource means the target side is done. Completed also sets the time if
		// that phase was never reported.
		if (p.Phase is ComparePhase.ScanningSource or ComparePhase.Completed)
			TargetDone ??= DateTime.Now;
		if (p.Phase == ComparePhase.Completed) SourceDone ??= DateTime.Now;
	}
}
