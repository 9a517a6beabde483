/*
 * Loads an icon once from an embedded resource and applies it, with the dark theme, to forms.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App.Buttons;

namespace App.ColumnMappingUi
{
	internal static class FormIconHelper
	{
		private static readonly Lazy<Icon> LazyIcon = new Lazy<Icon>(() =>
		{
			using Stream stream = typeof(FormIconHelper).Assembly.GetManifestResourceStream(Resources.UiStrings.Yh());
			// A missing resource yields null; forms then keep their default icon but still get the
			// theme.
			return stream == null ? null : new Icon(stream);
		});

		public static Icon Value => LazyIcon.Value;

		public static void ApplyFormIcon(Form form)
		{
			Icon icon = Value;
			if (icon != null)
			{
				form.Icon = icon;
			}
			DarkModeTheme.ApplyToForm(form);
		}
	}
}
