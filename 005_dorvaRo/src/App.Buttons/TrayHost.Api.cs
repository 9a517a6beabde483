using System.Net;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Localization;
using LicenseCapability = DorvaRo.Domain.Entities.Capability;

namespace App.Buttons;

/// <summary>The tray's other half: applying the settings file to the engine and the local API it hosts.</summary>
internal sealed partial class TrayHost
{
    /// <summary>Re-reads the settings: holds or releases the engine's repeats, and starts, stops or rebinds
    /// the local API. A port that failed is not tried again until the settings change. Quiet keeps the
    /// balloon for a started API to itself; failures always show.</summary>
    private void Check(bool quiet)
    {
        var s = AppSettings2.Load();
        _engine?.HoldRepeats(s.SchedulesPaused || !LicenseHelper.IsAllowed(LicenseCapability.EngineService));

        (int Jobs, string Task)? want = _engine is not null && s.ApiEnabled && LicenseHelper.IsAllowed(LicenseCapability.Api)
            ? (s.ApiPort, s.EnsureApiToken())
            : null;
        if (want == _apiRunning || want is not null && want == _apiFailed)
        {
            return;
        }

        _localApi?.Dispose();
        _localApi = null;
        _apiRunning = null;
        _apiFailed = null;
        if (want is not { } api)
        {
            return;
        }

        var mcp = Program.Services is { } services ? McpHandlerFactory.CreateHandler(services, _engine!) : null;
        var candidate = new LocalJobApi(ScheduleHelper.GetJobsFolder(), api.Task, _engine!, mcp);
        try
        {
            candidate.Start(api.Jobs);
            _localApi = candidate;
            _apiRunning = api;
            if (!quiet)
            {
                ShowBalloon(L.T("Main.Tray.ApiStarted", api.Jobs), ToolTipIcon.Info);
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException or System.Net.Sockets.SocketException)
        {
            candidate.Dispose();
            _apiFailed = api;
            ShowBalloon(L.T("Main.Tray.ApiFailed", api.Jobs, ex.Message), ToolTipIcon.Warning);
        }
    }
}
