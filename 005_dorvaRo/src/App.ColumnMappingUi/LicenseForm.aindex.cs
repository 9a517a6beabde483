/*
 * Builds the whole license dialog in the constructor. It derives the header version, creates the
 * header, support-link and notice controls, and places the trial and licensed panels prepared as
 * fields into a group box. It then wires every button and link to its handler and calls Refresh_
 * so the right panel is visible. Field initializers run before this body, so every control used
 * here already exists. The Load handler is the only place that records the base height
 * ToggleManualPanel grows from.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    /// <summary>
    /// Both services are kept for the handlers; the license state is read right away by the
    /// Refresh_ call at the end.
    /// </summary>
    public LicenseForm(DorvaRo.Domain.Interfaces.ILicenseService license, DorvaRo.Domain.Interfaces.IReleaseHistoryProvider releaseHistory)
    {
        _license = license;
        _releaseHistory = releaseHistory;
        Assembly asm = Assembly.GetExecutingAssembly();
        // Prefers the informational version, then the assembly version, then a question mark.
        string raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                     ?? asm.GetName().Version?.ToString() ?? "?";
        // Cuts build metadata after a plus, so 1.4.0+abc123 becomes 1.4.0; a plus at index 0, or
        // none at all, leaves the text unchanged.
        int plus = raw.IndexOf('+');
        _version = plus > 0 ? raw[..plus] : raw;
        string copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "Example Author";
        Text = L.T("Ativação da licença");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        // DPI scaling applies to the 540 by 650 client size and the absolute field positions
        // alike, under a fixed border with no minimize or maximize.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(540, 650);
        Font = new Font(L.UiFont, 9.5f);

        FormIconHelper.ApplyFormIcon(this);

        // The header image falls back from the embedded image to the form icon's bitmap and can
        // still be null, which leaves the picture box empty.
        Image? chipHeaderImg = LazyEmbeddedImage.Value ?? FormIconHelper.Value?.ToBitmap();
        var logo = new PictureBox
        {
            Image = chipHeaderImg,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(84, 84),
            Margin = new Padding(0, 0, 16, 0)
        };
        var nome = new Label
        {
            Text = Resources.UiStrings.W(),
            Font = new Font(L.UiFont, 20f, FontStyle.Bold),
            ForeColor = Color.FromArgb(26, 54, 93),
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        var versao = new Label
        {
            Text = L.T("Versão {0}", _version),
            ForeColor = Color.Gray,
            AutoSize = true,
            Margin = new Padding(2, 0, 0, 0)
        };
        var historyLink = new LinkLabel
        {
            Text = L.T("Histórico"),
            AutoSize = true,
            Margin = new Padding(2, 2, 0, 0),
            Font = new Font(L.UiFont, 8.5f)
        };
        historyLink.LinkClicked += (_, _) => ShowReleaseHistory();
        var nomeVersao = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 8, 0, 0)
        };
        nomeVersao.Controls.Add(nome);
        nomeVersao.Controls.Add(versao);
        nomeVersao.Controls.Add(historyLink);
        var identidade = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0)
        };
        identidade.Controls.Add(logo);
        identidade.Controls.Add(nomeVersao);

        var cabecalho = new Label
        {
            Text = L.T("Gerir o estado desta instalação:"),
            Dock = DockStyle.Fill, AutoSize = false, Height = 40,
            Margin = new Padding(0, 8, 0, 0)
        };

        var linkFB = new LinkLabel
        {
            Text = Resources.UiStrings.Y(),
            AutoSize = true,
            Margin = new Padding(0, 0, 16, 0)
        };
        // The two support links open addresses returned by resource members when clicked.
        linkFB.LinkClicked += (_, _) => OpenUrl(Resources.UiStrings.xz());
        var linkTG = new LinkLabel
        {
            Text = Resources.UiStrings.y(),
            AutoSize = true,
            Margin = new Padding(0, 0, 16, 0)
        };
        linkTG.LinkClicked += (_, _) => OpenUrl(Resources.UiStrings.YA());
        var canaisApoio = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 4, 0, 0)
        };
        canaisApoio.Controls.Add(linkFB);
        canaisApoio.Controls.Add(linkTG);

        var copyrightLabel = new Label
        {
            Text = copyright,
            ForeColor = Color.Gray,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };

        var limitacoesLabel = new Label
        {
            Text = L.T("Por ser um serviço artesanal pode ser falho no registo automático do pagamento (lamentando os possíveis incómodos). Entre em contacto, ajudo de imediato."),
            ForeColor = Color.Gray,
            Dock = DockStyle.Fill,
            AutoSize = false,
            Height = 54,
            Font = new Font(L.UiFont, 8f),
            Margin = new Padding(0, 4, 0, 0)
        };

        // MinimumSize keeps the group box at least 330 pixels tall even when the percent row
        // leaves less space.
        var licenca = new GroupBox
        {
            Text = L.T("Licença"),
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 6),
            MinimumSize = new Size(0, 330)
        };

        _emailLabel.Text = L.T("E-mail:");
        _codeLabel.Text = L.T("Código:");
        _code.PlaceholderText = L.T("0000-0000");
        _btnActivateOnline.Text = L.T("Ativar online");
        _linkBuy.Text = L.T("Comprar licença");
        _linkManual.Text = L.T("Opções avançadas ▸");
        _linkManage.Text = L.T("Gerir licença/denúncia 🆕");
        _key.PlaceholderText = L.T("chave -dbs.lic");
        // The manual panel is nested inside the trial panel, so it can only appear in the trial
        // view; ToggleManualPanel controls it separately.
        _manualPanel.Controls.AddRange(new Control[] {
            _btnRequest, _request, _btnCopy, _key, _btnActivate, _btnImport, _privacy
        });
        _trialPanel.Controls.AddRange(new Control[] {
            _status, _emailLabel, _email, _codeLabel, _code, _btnActivateOnline, _btnRecheck,
            _linkBuy, _prices, _linkManual, _manualPanel
        });
        _licensedPanel.Controls.AddRange(new Control[] {
            _licensedHeader, _licensedDetails, _linkManage, _btnRemove, _btnCheck
        });
        // Both panels fill the group box, and Refresh_ keeps only one of them visible.
        licenca.Controls.Add(_trialPanel);
        licenca.Controls.Add(_licensedPanel);

        var fechar = new Button
        {
            Text = L.T("Fechar"), DialogResult = DialogResult.OK, Width = 120, Dock = DockStyle.Right
        };
        var bar = new Panel
        {
            Dock = DockStyle.Bottom, Height = 42,
            Padding = new Padding(0, 6, 16, 6)
        };
        bar.Controls.Add(fechar);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(16, 14, 16, 0),
            AutoSize = false
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var headerTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        // The identity block takes the stretching left column; the author card, when present, sits
        // in the auto-sized right column.
        headerTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        headerTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerTable.Controls.Add(identidade, 0, 0);
        Image? authorCardImg = ThemedLogo.Value;
        // The author card is added only when a themed logo exists; otherwise the right column
        // stays empty.
        if (authorCardImg is not null)
        {
            var authorCard = new PictureBox
            {
                Image = authorCardImg,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(164, 36),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                TabStop = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 0, 4, 0)
            };
            authorCard.Click += (_, _) => OpenUrl(Resources.UiStrings.Ya());
            new ToolTip().SetToolTip(authorCard, "Sobre/Ajuda");
            headerTable.Controls.Add(authorCard, 1, 0);
        }
        layout.Controls.Add(headerTable, 0, 0);
        layout.Controls.Add(cabecalho, 0, 1);
        layout.Controls.Add(canaisApoio, 0, 2);
        layout.Controls.Add(copyrightLabel, 0, 3);
        layout.Controls.Add(limitacoesLabel, 0, 4);
        layout.Controls.Add(licenca, 0, 5);
        // Docking is processed from the back of the z-order, so the bar, added after the layout,
        // claims the bottom strip first and the layout fills what remains.
        Controls.Add(layout);
        Controls.Add(bar);
        // Enter and Escape both press the close button, which returns OK.
        AcceptButton = fechar;
        CancelButton = fechar;

        // Handlers are attached only after all controls exist; the async ones are async void
        // wrappers around the Task-returning actions.
        _btnActivateOnline.Click += BtnOnlineActivate_Click;
        _linkBuy.LinkClicked += (_, _) => OpenUrl(BuyUrl);
        _linkManual.LinkClicked += LinkManual_Clicked;
        _linkManage.LinkClicked += (_, _) => OpenUrl(ManageUrl);
        _btnRequest.Click += BtnRequest_Click;
        _btnCopy.Click += BtnCopy_Click;
        _btnActivate.Click += BtnActivate_Click;
        _btnImport.Click += BtnImport_Click;
        _btnRemove.Click += BtnRemove_Click;
        _btnCheck.Click += BtnCheck_Click;
        _btnRecheck.Click += BtnRecheckOnline_Click;

        // Load is raised before the form is first shown, while the manual panel is still hidden,
        // so the stored value is the collapsed height; until then ToggleManualPanel leaves Height
        // alone.
        Load += (_, _) => { _baseHeight = Height; };

        // Both panels start hidden in their field initializers; this call makes the one matching
        // the current license visible.
        Refresh_();
    }
}
