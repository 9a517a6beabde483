/*
 * Turns a file into a command line built from the engine launcher's command, then copies it to the
 * clipboard or registers it as a scheduled task. ScheduleHelper first checks a license capability
 * and that the file exists. When a kind and property are given, it writes a small JSON job file to
 * the jobs folder and builds the command around that job path. ScheduleTaskForm collects name,
 * frequency, time and an optional password, then runs the task scheduler program and keeps the
 * password out of any error shown.
 */
using DorvaRo.Application.Cli;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using App.Buttons;

namespace App.ColumnMappingUi
{
	internal static class ScheduleHelper
	{
		/// <summary>
		/// Read on every GetJobsFolder call that gets no argument, and settable so the source of
		/// the configured folder can be replaced.
		/// </summary>
		internal static Func<string> ConfiguredJobsFolder { get; set; } = () => Resources.UiStrings.af();

		/// <summary>
		/// Same limit that CreateTask checks the command length against before running the
		/// scheduler.
		/// </summary>
		internal const int MaxCommandLength = 261;

		/// <summary>
		/// Packaged builds return a fixed resource string; otherwise the running process path, with
		/// a resource-string fallback when the runtime reports none.
		/// </summary>
		internal static string Executable
		{
			get
			{
				string path;
				if (!PackageEnvironment.IsPackaged)
				{
					path = Environment.ProcessPath;
					if (path == null)
					{
						return Resources.UiStrings.aU();
					}
				}
				else
				{
					path = Resources.UiStrings.au();
				}
				return path;
			}
		}

		/// <summary>
		/// Puts the same string at both ends and one separator string between every part: the
		/// engine launcher's command parts, the job file, then the job file with its extension
		/// changed.
		/// </summary>
		public static string BuildCommandLine(string jobFile)
		{
			return Resources.UiStrings.aV() + string.Join(Resources.UiStrings.av(), EngineLauncher.Command()) + Resources.UiStrings.av() + jobFile + Resources.UiStrings.av() + Path.ChangeExtension(jobFile, Resources.UiStrings.aW()) + Resources.UiStrings.aV();
		}

		/// <summary>
		/// Null means ask ConfiguredJobsFolder; an empty or whitespace answer falls back to a
		/// subfolder of the app data root. CreateDirectory does nothing for an existing folder, so
		/// callers can write into the result at once.
		/// </summary>
		internal static string GetJobsFolder(string configured = null)
		{
			if (configured == null)
			{
				configured = ConfiguredJobsFolder();
			}
			string folder = (string.IsNullOrWhiteSpace(configured) ? Path.Combine(AppDataDir.Root, Resources.UiStrings.aw()) : configured);
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Without both kind and property the file is returned unchanged, so callers schedule the
		/// file itself. Otherwise the written job file's path is returned.
		/// </summary>
		internal static string ExportJobDefinition(string file, string kind, string property, string folder = null)
		{
			if (kind == null || property == null)
			{
				return file;
			}
			string fullPath = Path.GetFullPath(file);
			string jobsFolder = folder ?? GetJobsFolder();
			string target = Path.Combine(jobsFolder, Path.GetFileNameWithoutExtension(file) + Resources.UiStrings.aX());
			// A job file already pointing at the same source is reused and overwritten. A clash
			// with another source tries numbered names starting at 2, then 3, until one is free or
			// matches.
			int suffix = 2;
			while (File.Exists(target) && !IsSameSource(target, property, fullPath))
			{
				target = Path.Combine(jobsFolder, Path.GetFileNameWithoutExtension(file) + Resources.UiStrings.ax() + suffix + Resources.UiStrings.aY());
				suffix++;
			}
			JsonObject jsonObject = new JsonObject
			{
				[Resources.UiStrings.ay()] = Path.GetFileNameWithoutExtension(file),
				[Resources.UiStrings.aZ()] = kind,
				[property] = fullPath
			};
			File.WriteAllText(target, jsonObject.ToJsonString(new JsonSerializerOptions
			{
				WriteIndented = true
			}));
			return target;
		}

		/// <summary>
		/// Case-insensitive comparison of the stored property with the source path. An unreadable
		/// file, bad JSON or a non-string value counts as a different source, so the caller moves
		/// on to the next numbered name.
		/// </summary>
		private static bool IsSameSource(string jobPath, string property, string fullPath)
		{
			try
			{
				return string.Equals(JsonNode.Parse(File.ReadAllText(jobPath))?[property]?.GetValue<string>(), fullPath, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
			{
				return false;
			}
		}

		/// <summary>
		/// The file is a delegate, so the path is read when a button is clicked rather than when
		/// the menu is built. The copied callback runs only after a successful copy.
		/// </summary>
		public static ToolStripItem[] CreateCopyMenuItems(Control owner, Func<string> file, string kind, string property, Action copied = null)
		{
			ToolStripButton copyButton = new ToolStripButton(L.T(Resources.UiStrings.az()), IconFactory.DocumentIcon(), delegate
			{
				if (TryCopyToClipboard(owner, file(), kind, property))
				{
					copied?.Invoke();
				}
			});
			copyButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			copyButton.ToolTipText = L.T(Resources.UiStrings.BA());
			ToolStripButton showButton = new ToolStripButton(L.T(Resources.UiStrings.Ba()), IconFactory.RefreshIcon(), delegate
			{
				ShowCopyDialog(owner, file(), kind, property);
			});
			showButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			showButton.ToolTipText = L.T(Resources.UiStrings.BB());
			return new ToolStripItem[3]
			{
				new ToolStripSeparator(),
				copyButton,
				showButton
			};
		}

		/// <summary>
		/// Needs the Cli capability and an existing file. Failures in export, command building or
		/// the clipboard show a warning and return false instead of throwing.
		/// </summary>
		public static bool TryCopyToClipboard(IWin32Window owner, string file, string kind = null, string property = null)
		{
			if (!CheckCapability(owner, Capability.Cli) || !CheckFileExists(owner, file))
			{
				return false;
			}
			try
			{
				Clipboard.SetText(BuildCommandLine(ExportJobDefinition(file, kind, property)));
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(owner, ex.Message, L.T(Resources.UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
		}

		/// <summary>
		/// Needs the ScheduledTasks capability, not Cli. The dialog gets the exported job path, so
		/// the task's command is built around it.
		/// </summary>
		public static void ShowCopyDialog(IWin32Window owner, string file, string kind = null, string property = null)
		{
			if (!CheckCapability(owner, Capability.ScheduledTasks) || !CheckFileExists(owner, file))
			{
				return;
			}
			string jobPath;
			try
			{
				jobPath = ExportJobDefinition(file, kind, property);
			}
			catch (Exception ex)
			{
				MessageBox.Show(owner, ex.Message, L.T(Resources.UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			using ScheduleTaskForm form = new ScheduleTaskForm(jobPath);
			form.ShowDialog(owner);
		}

		private static bool CheckCapability(IWin32Window owner, Capability capability)
		{
			if (LicenseHelper.IsAllowed(capability))
			{
				return true;
			}
			MessageBox.Show(owner, LicenseHelper.GetUpgradeText(capability), L.T(Resources.UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Information);
			return false;
		}

		private static bool CheckFileExists(IWin32Window owner, string file)
		{
			if (!string.IsNullOrEmpty(file) && File.Exists(file))
			{
				return true;
			}
			MessageBox.Show(owner, L.T(Resources.UiStrings.BC()), L.T(Resources.UiStrings.Bb()), MessageBoxButtons.OK, MessageBoxIcon.Information);
			return false;
		}

		/// <summary>
		/// Forwards to TaskSchedulerArgs.Create; RedactArgs below likewise forwards to Redact.
		/// </summary>
		internal static string[] CreateTaskSchedulerArgs(string name, string command, string schedule, TimeSpan time, string runAsUser = null, string password = null)
		{
			return TaskSchedulerArgs.Create(name, command, schedule, time, runAsUser, password);
		}

		internal static string RedactArgs(string text, string password)
		{
			return TaskSchedulerArgs.Redact(text, password);
		}
	}

	internal sealed class ScheduleTaskForm : Form
	{
		/// <summary>
		/// Parallel to the frequency combo items: the selected index picks the value passed to the
		/// scheduler, so both lists must keep the same order and count.
		/// </summary>
		private static readonly string[] Schedules = new string[3]
		{
			Resources.UiStrings.BN(),
			Resources.UiStrings.Bn(),
			Resources.UiStrings.BO()
		};

		private readonly string _file;

		private readonly TextBox _txtName;

		private readonly ComboBox _cboFrequency;

		private readonly DateTimePicker _time;

		private readonly CheckBox _chkNoLogin;

		private readonly TextBox _txtPassword;

		public ScheduleTaskForm(string file)
		{
			TextBox textBox = new TextBox();
			textBox.Dock = DockStyle.Fill;
			_txtName = textBox;
			_cboFrequency = new ComboBox
			{
				Dock = DockStyle.Fill,
				DropDownStyle = ComboBoxStyle.DropDownList
			};
			_time = new DateTimePicker
			{
				Format = DateTimePickerFormat.Custom,
				CustomFormat = Resources.UiStrings.Bc(),
				ShowUpDown = true,
				Width = 90
			};
			_chkNoLogin = new CheckBox
			{
				Text = L.T(Resources.UiStrings.BD()),
				AutoSize = true
			};
			TextBox passwordBox = new TextBox();
			passwordBox.Dock = DockStyle.Fill;
			passwordBox.UseSystemPasswordChar = true;
			passwordBox.Enabled = false;
			_txtPassword = passwordBox;
			_file = file;
			Text = L.T(Resources.UiStrings.Bd());
			ClientSize = new Size(560, 420);
			MinimumSize = new Size(480, 400);
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = false;
			ShowInTaskbar = false;
			Font = new Font(L.UiFont, 9.5f);
			FormIconHelper.ApplyFormIcon(this);
			// Strips two extensions, so a path ending in report.job.json suggests the name report.
			_txtName.Text = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file));
			_cboFrequency.Items.AddRange(new object[3]
			{
				L.T(Resources.UiStrings.BE()),
				L.T(Resources.UiStrings.Be()),
				L.T(Resources.UiStrings.BF())
			});
			// DropDownList with index 0 selected keeps SelectedIndex valid for the Schedules
			// lookup.
			_cboFrequency.SelectedIndex = 0;
			// Defaults to 02:00; only the time of day is passed on.
			_time.Value = DateTime.Today.AddHours(2.0);
			GroupBox groupBox = UiBuilders.CreateGroupBox(L.T(Resources.UiStrings.Bd()), new Control[7]
			{
				UiBuilders.CreateLabeledRow(L.T(Resources.UiStrings.Bf()), _txtName, null),
				UiBuilders.CreateLabeledRow(L.T(Resources.UiStrings.BG()), _cboFrequency, null),
				UiBuilders.CreateLabeledRow(L.T(Resources.UiStrings.Bg()), _time, null),
				UiBuilders.CreateHostPanel(_chkNoLogin, 28),
				UiBuilders.CreateLabeledRow(L.T(Resources.UiStrings.BH()), _txtPassword, null),
				UiBuilders.CreateHostPanel(new Label
				{
					Text = L.T(Resources.UiStrings.Bh()),
					Dock = DockStyle.Fill,
					ForeColor = Color.Gray,
					Font = new Font(L.UiFont, 8.25f)
				}, 52),
				UiBuilders.CreateHostPanel(new Label
				{
					Text = L.T(Resources.UiStrings.BB()),
					Dock = DockStyle.Fill,
					ForeColor = Color.Gray,
					Font = new Font(L.UiFont, 8.25f)
				}, 40)
			});
			// The password box is usable only while the box is ticked, and unticking it wipes any
			// typed password.
			_chkNoLogin.CheckedChanged += delegate
			{
				_txtPassword.Enabled = _chkNoLogin.Checked;
				if (!_chkNoLogin.Checked)
				{
					_txtPassword.Clear();
				}
			};
			Button btnCreate = UiBuilders.CreatePrimaryButton(L.T(Resources.UiStrings.BI()));
			Button btnCancel = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Bi()));
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCreate.Click += delegate
			{
				CreateTask();
			};
			// RightToLeft puts the first-added Cancel button at the right edge, with Create to its
			// left.
			FlowLayoutPanel buttonPanel = new FlowLayoutPanel
			{
				Dock = DockStyle.Bottom,
				FlowDirection = FlowDirection.RightToLeft,
				Height = 44,
				Padding = new Padding(0, 6, 0, 0)
			};
			buttonPanel.Controls.AddRange(new Control[2] { btnCancel, btnCreate });
			AcceptButton = btnCreate;
			CancelButton = btnCancel;
			Panel body = new Panel
			{
				Dock = DockStyle.Fill,
				Padding = new Padding(10, 8, 10, 8)
			};
			body.Controls.Add(groupBox);
			body.Controls.Add(buttonPanel);
			Controls.Add(body);
			Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
		}

		private void CreateTask()
		{
			// Invalid file-name characters are removed, not rejected: "a/b:c" becomes "abc". A
			// name left empty after trimming and stripping is refused.
			string name = string.Concat(_txtName.Text.Trim().Split(Path.GetInvalidFileNameChars()));
			if (name.Length == 0)
			{
				UiBuilders.ShowError(this, L.T(Resources.UiStrings.Bf()));
				return;
			}
			string command = ScheduleHelper.BuildCommandLine(_file);
			if (command.Length > 261)
			{
				UiBuilders.ShowError(this, L.T(Resources.UiStrings.BJ()));
				return;
			}
			ProcessStartInfo startInfo = new ProcessStartInfo(TaskSchedulerArgs.Program)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};
			string password = null;
			string runAsUser = null;
			// Running without a login needs a non-empty password and runs as the current user
			// qualified by the domain name; otherwise both stay null.
			if (_chkNoLogin.Checked)
			{
				password = _txtPassword.Text;
				if (password.Length == 0)
				{
					UiBuilders.ShowError(this, L.T(Resources.UiStrings.BH()));
					return;
				}
				runAsUser = Environment.UserDomainName + Resources.UiStrings.BK() + Environment.UserName;
			}
			foreach (string item in ScheduleHelper.CreateTaskSchedulerArgs(name, command, Schedules[_cboFrequency.SelectedIndex], _time.Value.TimeOfDay, runAsUser, password))
			{
				startInfo.ArgumentList.Add(TaskSchedulerArgs.Argument(item));
			}
			// Standard error is read to the end, then the wait is capped at 15 seconds. If the
			// process is still running then, reading ExitCode throws and the catch below reports
			// it.
			try
			{
				using Process process = Process.Start(startInfo);
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit(15000);
				if (process.ExitCode != 0)
				{
					// The password is redacted from the scheduler's output, and a
					// password-specific hint is appended when one was supplied.
					string redacted = ScheduleHelper.RedactArgs(error.Trim(), password);
					UiBuilders.ShowError(this, L.T(Resources.UiStrings.Bk(), new object[1]
					{
						(password == null) ? redacted : (redacted + Resources.UiStrings.BL() + L.T(Resources.UiStrings.Bl()))
					}));
					return;
				}
			}
			catch (Exception ex)
			{
				UiBuilders.ShowError(this, L.T(Resources.UiStrings.Bk(), new object[1]
				{
					ScheduleHelper.RedactArgs(ex.Message, password)
				}));
				return;
			}
			finally
			{
				password = null;
				_txtPassword.Clear();
			}
			MessageBox.Show(this, L.T(Resources.UiStrings.BM(), new object[1]
			{
				Resources.UiStrings.Bm() + name
			}), Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			// Reached only on a zero exit code: confirm, refresh the tray host, then close with
			// OK.
			TrayHost.RefreshCurrent();
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
