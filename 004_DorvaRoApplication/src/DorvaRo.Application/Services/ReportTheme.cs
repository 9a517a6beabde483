namespace DorvaRo.Application.Services;

/// <summary>The stylesheet of the assessment reports: banner, KPI table, level colours, type matrix.</summary>
internal static class ReportTheme
{
    public const string Css = "body{font-family:Segoe UI,Arial,sans-serif;margin:0 auto;max-width:1100px;padding:24px 20px;color:#1c2330;background:#f6f8fa}h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px;color:#071b2d;border-bottom:1px solid #c9d3db;padding-bottom:4px}h3{font-size:14px;margin:16px 0 6px}.meta,.note,footer{color:#4a5e6d;font-size:12px}.note{margin:6px 0}footer{margin-top:28px}table{border-collapse:collapse;margin-top:6px;background:#fff}th,td{border:1px solid #c9d3db;padding:5px 9px;text-align:left;vertical-align:top}th{background:#eef2f5;font-weight:600}.num,.kpi td{text-align:right;font-variant-numeric:tabular-nums}.banner{font-size:16px;font-weight:600;padding:10px 14px;border-radius:6px;margin:12px 0}.banner.blk{background:#fbeaea;color:#b3261e}.banner.warn{background:#fdf3e1;color:#8a5a00}.banner.ok{background:#e6f4e9;color:#176c2a}.lvl-blocker,.cell-blocker{color:#b3261e;font-weight:600}.lvl-attention,.cell-attention{color:#8a5a00;font-weight:600}.lvl-ok,.cell-ok{color:#176c2a}.matrix td:last-child{white-space:nowrap}details summary{cursor:pointer;color:#0b6bc2;margin:6px 0}@media print{body{background:#fff}details{display:block}}\n";
}
