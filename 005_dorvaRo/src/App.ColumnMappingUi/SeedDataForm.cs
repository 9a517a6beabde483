/*
 * Lets the user pick row counts for four demo tables, then seed or delete demo profiles through
 * DemoDatabase, showing progress and allowing cancellation. DetectAsync runs on load and after
 * every create or delete; it sets _configured, which decides whether Create first asks to replace
 * existing data and whether Delete is enabled. During a create, SetBusy holds a
 * CancellationTokenSource that the Close button and FormClosing both cancel. A close requested
 * mid-run sets _closeAfterCancel, so the form closes once the seed stops. Changed tells the caller
 * that profiles were added or removed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using UiStrings = Resources.UiStrings;

namespace App.ColumnMappingUi;

/// <summary>
/// サンプルデータ用 DB を指定件数で作成・削除する画面。
/// </summary>
internal sealed class SeedDataForm : Form
{
    private readonly IAppSettings _settings;
    private readonly IProfileService _profiles;
    /// <summary>
    /// Non-null only while CreateAsync runs, between SetBusy(true) and SetBusy(false); DeleteAsync
    /// never sets it, so a delete cannot be cancelled.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Last result of DetectAsync; when true, Create asks before seeding over the existing demo
    /// profiles.
    /// </summary>
    private bool _configured;
    /// <summary>
    /// Set by OnFormClosing while a create is running; CreateAsync then closes the form instead of
    /// refreshing the status.
    /// </summary>
    private bool _closeAfterCancel;

    /// <summary>
    /// Only ever set to true, after a seed or delete succeeds, and never reset while the form is
    /// open.
    /// </summary>
    public bool Changed { get; private set; }

    private readonly NumericUpDown _customers = CreateCountBox(DemoRowCounts.Default.Customers, min: 1);
    private readonly NumericUpDown _items = CreateCountBox(DemoRowCounts.Default.Items, min: 1);
    private readonly NumericUpDown _orders = CreateCountBox(DemoRowCounts.Default.Orders, min: 1);
    /// <summary>
    /// Order items may be zero; the other three counts need at least one row.
    /// </summary>
    private readonly NumericUpDown _orderItems = CreateCountBox(DemoRowCounts.Default.OrderItems, min: 0);
    private readonly Label _status = new()
    {
        Dock = DockStyle.Top,
        Height = 44,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font(L.UiFont, 9.5f, FontStyle.Bold)
    };
    private readonly Label _total = new()
    {
        Dock = DockStyle.Top,
        Height = 24,
        TextAlign = ContentAlignment.MiddleRight,
        ForeColor = Color.Gray
    };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 14, Visible = false };
    private readonly Label _progressText = new()
    {
        Dock = DockStyle.Top,
        Height = 24,
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly Button _create = UiBuilders.CreatePrimaryButton(L.T(UiStrings.dw()));
    private readonly Button _delete = UiBuilders.CreateSecondaryButton(L.T(UiStrings.dX()));
    private readonly Button _defaults = UiBuilders.CreateSecondaryButton(L.T(UiStrings.dx()));
    private readonly Button _close = UiBuilders.CreateSecondaryButton(L.T(UiStrings.cP()));

    public SeedDataForm(IAppSettings settings, IProfileService profiles)
    {
        _settings = settings;
        _profiles = profiles;
        Text = L.T(UiStrings.dY());
        ClientSize = new Size(640, 500);
        MinimumSize = new Size(560, 480);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        Label commands = new()
        {
            Text = L.T(UiStrings.dy()),
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(0, 4, 0, 0)
        };

        GroupBox counts = UiBuilders.CreateGroupBox(L.T(UiStrings.dZ()),
            CreateCountRow(UiStrings.dz(), _customers, UiStrings.EA()),
            CreateCountRow(UiStrings.Ea(), _items, UiStrings.EB()),
            CreateCountRow(UiStrings.Eb(), _orders, UiStrings.EC()),
            CreateCountRow(UiStrings.Ec(), _orderItems, UiStrings.ED()),
            _total);
        // Each box's ValueChanged recomputes the total, so the total label follows typing,
        // spinning and Defaults.
        foreach (NumericUpDown box in new[] { _customers, _items, _orders, _orderItems })
        {
            box.ValueChanged += OnCountChanged;
        }
        _defaults.Click += OnDefaults;

        FlowLayoutPanel countActions = UiBuilders.CreateFlowPanel(DockStyle.Top);
        countActions.FlowDirection = FlowDirection.RightToLeft;
        countActions.Controls.Add(_defaults);

        _create.Click += OnCreateAsync;
        _delete.Click += OnDeleteAsync;
        // While idle, Close ends the dialog through DialogResult.Cancel; SetBusy swaps this to
        // None during a run so the click only cancels.
        _close.DialogResult = DialogResult.Cancel;
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(0, 8, 0, 0)
        };
        // With RightToLeft flow, _close is placed rightmost and _delete leftmost.
        buttons.Controls.AddRange(new Control[] { _close, _create, _delete });
        CancelButton = _close;

        Panel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 10) };
        // Top-docked controls added later are docked first, so this list runs bottom-to-top:
        // commands ends up at the top and _progressText lowest.
        foreach (Control control in new Control[]
        {
            _progressText, _progress, countActions, counts, _status, commands
        })
        {
            layout.Controls.Add(control);
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));

        // Field initializers set the box values before the ValueChanged handlers exist, so the
        // first total is computed explicitly here.
        UpdateTotal();
        Load += OnLoadAsync;
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// A Maximum of 10,000,000 keeps each value within range for the (int) casts in ReadCounts.
    /// </summary>
    private static NumericUpDown CreateCountBox(int value, int min) => new()
    {
        Minimum = min,
        Maximum = 10_000_000,
        Value = value,
        ThousandsSeparator = true,
        Width = 130,
        // Mono draws the last digits of right-aligned text under the spin buttons.
        TextAlign = UiBuilders.IsMono ? HorizontalAlignment.Left : HorizontalAlignment.Right
    };

    private static TableLayoutPanel CreateCountRow(string label, NumericUpDown box, string hint)
    {
        Label note = new()
        {
            Text = L.T(hint),
            AutoSize = false,
            Width = UiBuilders.IsMono ? 330 : 300, // Mono's stand-in for Segoe UI is wider
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.Gray
        };
        return UiBuilders.CreateLabeledRow(label, box, note);
    }

    private DemoRowCounts ReadCounts() => new((int)_customers.Value, (int)_items.Value,
        (int)_orders.Value, (int)_orderItems.Value);

    private void ApplyCounts(DemoRowCounts counts)
    {
        _customers.Value = counts.Customers;
        _items.Value = counts.Items;
        _orders.Value = counts.Orders;
        _orderItems.Value = counts.OrderItems;
    }

    private void UpdateTotal()
    {
        _total.Text = L.T(UiStrings.Ed(), ReadCounts().Total);
    }

    private async Task DetectAsync()
    {
        _configured = await DemoDatabase.HasDemoProfilesAsync(_profiles);
        _status.Text = _configured
            ? L.T(UiStrings.zf(), DemoDatabase.Dir)
            : L.T(UiStrings.zF());
        // Green marks the state where demo profiles were found; otherwise the default text colour
        // is used.
        _status.ForeColor = _configured ? Color.FromArgb(0x2E, 0x7D, 0x32) : SystemColors.ControlText;
        _create.Text = L.T(_configured ? UiStrings.zG() : UiStrings.dw());
        _delete.Enabled = _configured;
    }

    private bool Confirm(string message, MessageBoxDefaultButton defaultButton)
        => MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, defaultButton) == DialogResult.Yes;

    private void SetBusy(bool busy)
    {
        // Dispose the previous source before replacing it; SetBusy(false) leaves null, which lets
        // OnFormClosing close the form normally again.
        _running?.Dispose();
        _running = busy ? new CancellationTokenSource() : null;
        _progress.Visible = busy;
        foreach (Control control in new Control[]
        {
            _create, _delete, _defaults, _customers, _items, _orders, _orderItems
        })
        {
            control.Enabled = !busy;
        }
        _close.Text = L.T(busy ? UiStrings.Bi() : UiStrings.cP());
        _close.DialogResult = busy ? DialogResult.None : DialogResult.Cancel;
        // Each busy or idle switch adds or removes the handler once, so repeated runs never stack
        // cancel handlers.
        if (busy)
        {
            _close.Click += OnCloseCancel;
        }
        else
        {
            _close.Click -= OnCloseCancel;
        }
        UseWaitCursor = busy;
    }

    private void OnCloseCancel(object? sender, EventArgs e)
    {
        _running?.Cancel();
    }

    private void OnCountChanged(object? sender, EventArgs e) => UpdateTotal();

    private void OnDefaults(object? sender, EventArgs e) => ApplyCounts(DemoRowCounts.Default);

    /// <summary>
    /// This async void handler awaits CreateAsync, so an unexpected error rethrown there surfaces
    /// on the UI thread.
    /// </summary>
    private async void OnCreateAsync(object? sender, EventArgs e) => await CreateAsync();

    private async Task CreateAsync()
    {
        // Only asked when profiles already exist; Yes is the default here.
        if (_configured && !Confirm(L.T(UiStrings.zB()), MessageBoxDefaultButton.Button1))
        {
            return;
        }

        DemoRowCounts counts = ReadCounts();
        // Captured before DetectAsync can change _configured, so the rebuild prompt below depends
        // on the state at the start of the run.
        bool replacing = _configured;
        SetBusy(true);
        // ProgressBar.Maximum is an int, so the total is clamped to the range 1 to int.MaxValue.
        _progress.Maximum = (int)Math.Min(int.MaxValue, Math.Max(1, counts.Total));
        _progress.Value = 0;
        _progressText.Text = L.T(UiStrings.zb());
        // Progress<T> created on the UI thread posts its callbacks back there, so touching
        // controls is allowed. Value is capped at Maximum because a larger Value throws.
        Progress<long> progress = new(written =>
        {
            _progress.Value = (int)Math.Min(_progress.Maximum, written);
            _progressText.Text = L.T(UiStrings.za(), written, counts.Total);
        });

        Exception? failure = null;
        try
        {
            await DemoDatabase.SeedDemoProfilesAsync(_settings, _profiles, counts, false,
                progress, _running!.Token);
            Changed = true;
            if (replacing && Confirm(L.T(UiStrings.zC()), MessageBoxDefaultButton.Button1))
            {
                // Runs on the thread pool with a default token, so the rebuild cannot be cancelled
                // and occurs only after a replacing seed the user confirms.
                await Task.Run(() => DemoDatabase.BuildDatabaseFile(DemoDatabase.TargetPath, null, null, default));
            }
            _progressText.Text = L.T(UiStrings.zc(), counts.Total);
        }
        catch (OperationCanceledException)
        {
            _progressText.Text = L.T(UiStrings.zD());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            // Expected file and database errors are reported in a dialog, and the form stays
            // usable.
            _progressText.Text = UiStrings.af();
            UiBuilders.ShowError(this, L.T(UiStrings.zd(), ex.Message));
        }
        catch (Exception ex)
        {
            // Any other error is held until the UI is back to idle, then rethrown below.
            failure = ex;
        }
        // Clears _running before Close, so OnFormClosing lets this close through instead of
        // cancelling it again.
        SetBusy(false);
        if (_closeAfterCancel)
        {
            Close();
        }
        else
        {
            await DetectAsync();
        }
        if (failure is not null)
        {
            // Rethrows with the original stack trace rather than one starting here.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private async void OnDeleteAsync(object? sender, EventArgs e) => await DeleteAsync();

    private async Task DeleteAsync()
    {
        // Button2 makes No the default answer for this delete.
        if (!Confirm(L.T(UiStrings.zE()), MessageBoxDefaultButton.Button2))
        {
            return;
        }
        try
        {
            // Runs without SetBusy, so no progress is shown and the controls stay enabled.
            await DemoDatabase.DeleteDemoProfilesAsync(_profiles);
            Changed = true;
            _progressText.Text = L.T(UiStrings.ze());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiBuilders.ShowError(this, L.T(UiStrings.zd(), ex.Message));
        }
        // Refreshes the status after both success and reported failure.
        await DetectAsync();
    }

    private async void OnLoadAsync(object? sender, EventArgs e) => await DetectAsync();

    /// <summary>
    /// During a create, the close is refused and cancellation is requested; CreateAsync calls Close
    /// after the seed stops. Closing again before then just cancels again.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_running is null)
        {
            return;
        }
        _running.Cancel();
        _closeAfterCancel = true;
        e.Cancel = true;
    }
}
