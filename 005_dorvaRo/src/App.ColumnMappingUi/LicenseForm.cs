/*
 * Declares the license dialog's shared state: two fixed web addresses, the injected services, and
 * the controls of the trial view, the offline manual panel and the licensed view, each placed at
 * absolute coordinates. The constructor in another part adds these controls to their panels and
 * wires them. Afterwards, Refresh_ and ToggleManualPanel change only visibility, text and the form
 * height. The trial and licensed panels are created hidden, and the request box and copy button
 * stay hidden until an offline request is built.
 */
using System.Drawing;
using System.Windows.Forms;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>
/// Dialog de gestão da licença: estado actual, ativação online com e-mail+código,
/// ativação manual offline por chave ou importação de ficheiro, verificação online
/// e remoção da licença desta instalação.
/// </summary>
internal sealed partial class LicenseForm : Form
{
    // A gestão da conta da licença e a compra de uma licença nova abrem no browser.
    private const string ManageUrl = "https://licenca.dorvaro.example/licenca/renovar";
    private const string BuyUrl = "https://dorvaro.example/pricing";

    /// <summary>
    /// Supplies the snapshot read by Refresh_ and serves every activation, check and removal call.
    /// </summary>
    private readonly DorvaRo.Domain.Interfaces.ILicenseService _license;
    private readonly DorvaRo.Domain.Interfaces.IReleaseHistoryProvider _releaseHistory;
    /// <summary>
    /// Version text with build metadata removed; set once in the constructor and shown in the
    /// header and the release history.
    /// </summary>
    private readonly string _version;

    // ===== vista de avaliação/ativação =====
    private readonly Panel _trialPanel = new() { Dock = DockStyle.Fill, Visible = false };
    /// <summary>
    /// Written only when no license is active; its fixed 500 by 52 size lets a long message wrap.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = false,
        Size = new Size(500, 52),
        Location = new Point(12, 6),
        TextAlign = ContentAlignment.TopLeft,
        Font = new Font(Resources.UiStrings.P(), 9f)
    };
    private readonly Label _emailLabel = new() { AutoSize = true, Location = new Point(12, 74) };
    private readonly TextBox _email = new() { Size = new Size(300, 24), Location = new Point(12, 94) };
    private readonly Label _codeLabel = new() { AutoSize = true, Location = new Point(12, 124) };
    /// <summary>
    /// CharacterCasing.Upper turns typed letters into capitals before ActivateOnlineAsync reads the
    /// text.
    /// </summary>
    private readonly TextBox _code = new()
    {
        Size = new Size(250, 24),
        Location = new Point(12, 144),
        CharacterCasing = CharacterCasing.Upper,
        Font = new Font(Resources.UiStrings.p(), 9.5f)
    };
    /// <summary>
    /// Sits to the right of the code box, on the same row.
    /// </summary>
    private readonly Button _btnActivateOnline = new() { Size = new Size(120, 26), Location = new Point(272, 143) };
    private readonly LinkLabel _linkBuy = new() { AutoSize = true, Location = new Point(12, 178) };
    private readonly Label _prices = new()
    {
        AutoSize = true,
        Location = new Point(12, 200),
        ForeColor = Color.Gray,
        Font = new Font(L.UiFont, 8.5f),
        Text = Resources.UiStrings.Q() + L.T(Resources.UiStrings.q())
    };
    /// <summary>
    /// Toggles the manual panel below it; grey link colors set it apart from the buy link.
    /// </summary>
    private readonly LinkLabel _linkManual = new()
    {
        AutoSize = true,
        Location = new Point(12, 224),
        LinkColor = Color.Gray,
        ActiveLinkColor = Color.DimGray
    };

    // ===== ativação manual offline (encolhida/oculta por omissão) =====
    private readonly Panel _manualPanel = new() { Location = new Point(0, 250), Size = new Size(510, 248), Visible = false };
    /// <summary>
    /// Runs RequestKeyAsync, which first requires the e-mail box to be filled.
    /// </summary>
    private readonly Button _btnRequest = new()
    {
        Text = L.T(Resources.UiStrings.R()),
        Size = new Size(220, 26),
        Location = new Point(12, 4)
    };
    /// <summary>
    /// Read-only target of RequestKeyAsync; hidden until a request exists, and hidden again by
    /// RemoveLicenseAsync.
    /// </summary>
    private readonly TextBox _request = new()
    {
        ReadOnly = true,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Size = new Size(370, 40),
        Location = new Point(12, 36),
        Visible = false,
        Font = new Font(Resources.UiStrings.p(), 8.5f)
    };
    private readonly Button _btnCopy = new()
    {
        Text = L.T(Resources.UiStrings.r()),
        Size = new Size(90, 26),
        Location = new Point(388, 36),
        Visible = false
    };
    /// <summary>
    /// Editable so a key can be pasted; ImportLicenseFile overwrites it with a file's trimmed
    /// content, and ActivateManualKeyAsync sends it unchanged.
    /// </summary>
    private readonly TextBox _key = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Size = new Size(475, 76),
        Location = new Point(12, 86),
        Font = new Font(Resources.UiStrings.p(), 8.5f)
    };
    private readonly Button _btnActivate = new()
    {
        Text = L.T(Resources.UiStrings.S()),
        Size = new Size(120, 28),
        Location = new Point(12, 170)
    };
    private readonly Button _btnImport = new()
    {
        Text = L.T(Resources.UiStrings.s()),
        Size = new Size(150, 28),
        Location = new Point(140, 170)
    };
    private readonly Label _privacy = new()
    {
        Text = L.T(Resources.UiStrings.T()),
        ForeColor = Color.Gray,
        AutoSize = false,
        Size = new Size(490, 34),
        Location = new Point(12, 206),
        Font = new Font(L.UiFont, 8f)
    };
    /// <summary>
    /// Last state set by ToggleManualPanel; a null argument flips it, so it has to stay in step
    /// with _manualPanel.Visible.
    /// </summary>
    private bool _manualShown;
    /// <summary>
    /// Zero until the Load handler stores the form height; it is the height without the manual
    /// panel's 248 pixels and the 8-pixel gap.
    /// </summary>
    private int _baseHeight;

    // ===== vista de licença ativada =====
    private readonly Panel _licensedPanel = new() { Dock = DockStyle.Fill, Visible = false };
    /// <summary>
    /// Refresh_ fills it with the masked licensee e-mail.
    /// </summary>
    private readonly Label _licensedHeader = new()
    {
        AutoSize = false,
        Size = new Size(490, 28),
        Location = new Point(12, 10),
        Font = new Font(Resources.UiStrings.P(), 10f),
        ForeColor = Color.FromArgb(30, 110, 60)
    };
    /// <summary>
    /// Holds the five padded caption lines written by Refresh_.
    /// </summary>
    private readonly Label _licensedDetails = new()
    {
        AutoSize = false,
        Size = new Size(490, 150),
        Location = new Point(12, 44),
        Font = new Font(Resources.UiStrings.p(), 9f)
    };
    private readonly LinkLabel _linkManage = new() { AutoSize = true, Location = new Point(12, 196) };
    /// <summary>
    /// Runs RemoveLicenseAsync, which asks for confirmation first.
    /// </summary>
    private readonly Button _btnRemove = new()
    {
        Text = L.T(Resources.UiStrings.t()),
        Size = new Size(160, 30),
        Location = new Point(12, 224),
        ForeColor = Color.FromArgb(150, 30, 30)
    };
    private readonly Button _btnCheck = new()
    {
        Text = L.T(Resources.UiStrings.U()),
        Size = new Size(160, 30),
        Location = new Point(180, 224)
    };
    /// <summary>
    /// Shares its text member and CheckCurrentLicenseAsync with _btnCheck, but lives in the trial
    /// panel and is shown only while the service reports CanRecheckOnline.
    /// </summary>
    private readonly Button _btnRecheck = new()
    {
        Text = L.T(Resources.UiStrings.U()),
        Size = new Size(160, 26),
        Location = new Point(272, 174),
        Visible = false
    };
}
