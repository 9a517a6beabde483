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
				DiffLineKind.Added => Color.Aqua,
				DiffLineKind.Unchanged => Color.DimGray,
				DiffLineKind.ObjectAdded => Color.LightGreen,
				DiffLineKind.ObjectRemoved => Color.Khaki,
				DiffLineKind.ObjectUpdated => Color.LightSkyBlue,
				_ => Color.Gainsboro,
			};
			box.AppendText(text + Environment.NewLine);
		}
		box.ScrollToCaret();
	}
}
