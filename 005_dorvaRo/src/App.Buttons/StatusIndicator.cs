namespace App.Buttons;

using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>
/// Per-connection status indicators. Green = last action succeeded, red = last action failed,
/// absent = never ran. Subscribers to <see cref="Changed"/> are notified whenever a status flips or is removed.
/// </summary>
static class StatusIndicator {
	static readonly Dictionary<Guid, bool> Status = new();
	public static readonly Color OkColor = Color.FromArgb(40, 167, 69);
	public static readonly Color FailColor = Color.FromArgb(214, 51, 51);

	public static event Action? Changed;

	public static bool? GetStatus(Guid connectionId) => Status.TryGetValue(connectionId, out var ok) ? ok : null;

	public static void SetStatus(Guid connectionId, bool ok) {
		if (Status.TryGetValue(connectionId, out var current) && current == ok) return;	// no-op — keep icon stable
		Status[connectionId] = ok;
		// The event carries no id, so subscribers re-read whichever statuses they show.
		Changed?.Invoke();
	}

	public static void RemoveStatus(Guid connectionId) {
		// Unknown ids remove nothing and raise no event.
		if (Status.Remove(connectionId)) Changed?.Invoke();
	}

	/// <summary>
	/// Builds the 16×16 green/red overlay: a check mark on green for success, a cross on red for failure.
	/// </summary>
	public static Bitmap CreateStatusBitmap(bool ok) {
		// Returned undisposed; the caller owns the bitmap and must dispose it.
		Bitmap bmp = new Bitmap(16, 16);
		using Graphics g = Graphics.FromImage(bmp);
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		// The 2-pixel inset places the 12-pixel dot from 2 to 14, leaving room for its border
		// inside the 16×16 image.
		DrawStatusDot(g, new Rectangle(2, 2, 12, 12), ok);
		using Pen pen = new Pen(Color.White, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
		if (ok) {
			// Check mark for ok — separate path so the distinction reads even without color.
			g.DrawLines(pen, [new PointF(5.0f, 8.3f), new PointF(7.2f, 10.5f), new PointF(11.0f, 5.8f)]);
		}
		else {
			// Cross for fail.
			g.DrawLine(pen, 5.6f, 5.6f, 10.4f, 10.4f);
			g.DrawLine(pen, 10.4f, 5.6f, 5.6f, 10.4f);
		}
		return bmp;
	}

	public static void DrawStatusDot(Graphics g, Rectangle r, bool ok) {
		Color fill = ok ? OkColor : FailColor;
		using SolidBrush brush = new SolidBrush(fill);
		using Pen border = new Pen(ControlPaint.Dark(fill, 0.15f), 1);
		// Save and restore the smoothing mode so callers painting other items on the same Graphics
		// keep their own setting.
		var prev = g.SmoothingMode;
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		g.FillEllipse(brush, r);
		g.DrawEllipse(border, r);
		g.SmoothingMode = prev;
	}
}
