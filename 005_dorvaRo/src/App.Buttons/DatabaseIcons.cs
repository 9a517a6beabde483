/*
 * Supplies 16×16 icons per database type, cached for the process lifetime. GetIcon first looks for
 * an embedded PNG named after the enum value and otherwise paints a colored rounded badge with a
 * short label taken from Metadata. DrawIcon paints that cached icon, and LoadEmbeddedBitmap reads
 * an arbitrary embedded PNG without caching it.
 */
namespace App.Buttons;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using DorvaRo.Domain.Entities;

/// <summary>
/// Central lookup for per-database-type explorer icons. If the embedded image is missing, a
/// generic rounded badge is built in code so extending <see cref="DatabaseType"/> never breaks the UI.
/// </summary>
static class DatabaseIcons {
	/// <summary>
	/// Every caller gets the same cached Bitmap instance, so disposing a returned icon would break
	/// later draws; all access happens under a lock on this dictionary.
	/// </summary>
	static readonly Dictionary<DatabaseType, Bitmap> Cache = new();

	public static Bitmap GetIcon(DatabaseType type) {
		lock (Cache) {
			if (Cache.TryGetValue(type, out var hit)) return hit;
			var asm = typeof(DatabaseIcons).Assembly;
			using var stream = asm.GetManifestResourceStream($"DorvaRo.DatabaseIcons.{type}.png");
			if (stream != null) {
				using var raw = new Bitmap(stream);
				// Copying into a new Bitmap detaches the image from the stream, which is disposed
				// when this method returns.
				return Cache[type] = new Bitmap(raw);
			}

			(Color fill, string label) = Metadata(type);
			var bmp = new Bitmap(16, 16);
			using Graphics g = Graphics.FromImage(bmp);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
			using var outer = new GraphicsPath();
			const int radius = 5;
			// Four 5-pixel corner arcs inset by one pixel; the right and bottom arcs start at 16 -
			// 1 - 5 = 10.
			outer.AddArc(1, 1, radius, radius, 180, 90);
			outer.AddArc(16 - 1 - radius, 1, radius, radius, 270, 90);
			outer.AddArc(16 - 1 - radius, 16 - 1 - radius, radius, radius, 0, 90);
			outer.AddArc(1, 16 - 1 - radius, radius, radius, 90, 90);
			outer.CloseFigure();
			using SolidBrush brush = new(fill);
			g.FillPath(brush, outer);
			using var format = new StringFormat(StringFormatFlags.NoWrap) {
				Alignment = StringAlignment.Center,
				LineAlignment = StringAlignment.Center
			};
			float em = 9f;
			Font font;
			// Shrinks the font in 0.5 px steps from 9 px until the label measures at most 14.5 px
			// wide; once em reaches 6 px it stops without measuring.
			while (true) {
				font = new Font("Segoe UI", em, FontStyle.Bold, GraphicsUnit.Pixel);
				if (em <= 6f) break;
				SizeF sz = g.MeasureString(label, font, PointF.Empty, format);
				if (sz.Width <= 14.5f) break;
				font.Dispose();
				em -= 0.5f;
			}
			// Only the font that survives the loop is still undisposed, and it is released here
			// after drawing.
			using (font)
				g.DrawString(label, font, Brushes.White, new RectangleF(0f, 0.5f, 16f, 16f), format);
			return Cache[type] = bmp;
		}
	}

	/// <summary>
	/// Unlike GetIcon, this returns a fresh bitmap the caller owns, or null when no such resource
	/// exists.
	/// </summary>
	public static Bitmap? LoadEmbeddedBitmap(string path16Png) {
		var asm = typeof(DatabaseIcons).Assembly;
		using var stream = asm.GetManifestResourceStream($"DorvaRo.DatabaseIcons.{path16Png}.png");
		if (stream == null) return null;
		using var raw = new Bitmap(stream);
		return new Bitmap(raw);
	}

	public static void DrawIcon(Graphics g, DatabaseType type, Rectangle bounds) {
		// Centers vertically using integer division, so a 21-pixel-high row draws at Y + 2.
		g.DrawImage(GetIcon(type), bounds.X, bounds.Y + (bounds.Height - 16) / 2, 16, 16);
	}

	static (Color Fill, string Label) Metadata(DatabaseType type) => type switch {
		DatabaseType.MySql => (Color.FromArgb(180, 40, 40), "My"),
		DatabaseType.MariaDb => (Color.FromArgb(51, 103, 145), "Ma"),
		DatabaseType.PostgreSql => (Color.FromArgb(0, 117, 143), "Pg"),
		DatabaseType.TimescaleDb => (Color.FromArgb(0, 140, 130), "Tm"),
		DatabaseType.Iris => (Color.FromArgb(40, 95, 120), "Ir"),
		DatabaseType.OracleDatabase => (Color.FromArgb(225, 30, 20), "Or"),
		DatabaseType.Cache => (Color.FromArgb(150, 95, 70), "Cc"),
		DatabaseType.SqlServer => (Color.FromArgb(30, 120, 190), "Sq"),
		DatabaseType.Firebird => (Color.FromArgb(230, 110, 30), "Fb"),
		DatabaseType.MongoDb => (Color.FromArgb(60, 140, 70), "Mo"),
		DatabaseType.Sqlite => (Color.FromArgb(20, 130, 170), "Sl"),
		DatabaseType.Redis => (Color.FromArgb(220, 40, 50), "Rd"),
		DatabaseType.Cassandra => (Color.FromArgb(0, 120, 160), "Cs"),
		DatabaseType.Couchbase => (Color.FromArgb(200, 40, 30), "Cb"),
		DatabaseType.Elasticsearch => (Color.FromArgb(253, 184, 39), "Es"),
		// A DatabaseType not listed above still produces a usable generic icon rather than a blank one.
		_ => (Color.Gray, "?")
	};
}
