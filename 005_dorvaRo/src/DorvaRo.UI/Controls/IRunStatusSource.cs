/*
 * Contract exposing a run's title, busy flag, cancellation, and status-change notifications.
 */
using System;

namespace DorvaRo.UI.Controls;

public interface IRunStatusSource
{
    string RunTitle { get; }
    bool IsBusy { get; }
    void CancelRunning();
    event Action<RunStatus> RunStatusChanged;
}
