namespace App.Buttons;

using System.Drawing;
using System.Windows.Forms;
using DorvaRo.Application.Services;

/// <summary>
/// All diff querying / markup happens in <see cref="DiffReport"/>; this shell only appends the computed
/// segments into an already-created <see cref="RichTextBox"/>, each <see cref="DiffLineKind"/> drawn in its
/// own color.
/// </summary>
static class DiffReportWriter {
	public static void AppendDiffReport(RichTextBox box, DiffReportData data) {
		AppendDiffLines(box, DiffReport.Lines(data));
	}

	public static void AppendDiffLines(RichTextBox box, IEnumerable<(string Text, DiffLineKind Kind)> lines) {
		foreach ((string text, DiffLineKind kind) in lines) {
			box.SelectionStart = box.TextLength;
			box.SelectionColor = kind switch {
				DiffLineKind.Head => Color.Aqua,
				DiffLineKind.Rule => Color.DimGray,
				DiffLineKind.Ok => Color.LightGreen,
				DiffLineKind.Warn => Color.Khaki,
				DiffLineKind.Hint => Color.LightSkyBlue,
				_ => Color.Gainsboro,
			};
			box.AppendText(text + Environment.NewLine);
		}
		box.ScrollToCaret();
	}
}
