using System.Windows.Forms;

namespace DorvaRo.UI.Controls;

/// <summary>
/// Read-only, syntax-highlighted code preview. Highlighting runs once the handle exists:
/// immediately in <see cref="SetCode"/> when it already does, otherwise on handle creation.
/// </summary>
public sealed class HighlightPreview : RichTextBox
{
    private CodeLang _lang;
    /// <summary>
    /// Kept so that code set before the handle exists can be highlighted once the handle is
    /// created.
    /// </summary>
    private string _pending = string.Empty;

    public HighlightPreview()
    {
        ReadOnly = true;
        WordWrap = false;          // overflow → scroll bars
        DetectUrls = false;
        ScrollBars = RichTextBoxScrollBars.Both;
        Font = new System.Drawing.Font(SystemFonts.MessageBoxFont!.Name, 9.5f);
        BackColor = System.Drawing.Color.FromArgb(30, 30, 36);
        ForeColor = System.Drawing.Color.Gainsboro;
        BorderStyle = BorderStyle.None;
    }

    /// <summary>Render <paramref name="code"/> with <paramref name="lang"/>'s highlighter.</summary>
    public void SetCode(string code, CodeLang lang)
    {
        _pending = code ?? string.Empty;
        _lang = lang;
        WordWrap = false;         // overflow → horizontal scroll bar
        Text = _pending;

        // Highlighting needs a handle, and empty text has nothing to colour.
        if (IsHandleCreated && _pending.Length > 0)
            CodeHighlighter.Apply(this, lang);

        ScrollToTop();
    }

    /// <summary>Plain-text variant for free-form notes (markdown / prose).</summary>
    public void SetPlain(string text, bool wrap = false)
    {
        // Cleared so handle creation does not highlight this plain text as earlier code.
        _pending = string.Empty;   // no coded body fallback in plain mode
        WordWrap = wrap;
        Text = text ?? string.Empty;
        // The whole text is selected so the colour reaches every character.
        SelectAll();
        SelectionColor = ForeColor;   // RichTextBox overrides the Control.ForeColor
        ScrollToTop();
    }

    public void ScrollToTop() { Select(0, 0); ScrollToCaret(); }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_pending.Length > 0)
            CodeHighlighter.Apply(this, _lang);     // first paint after a SetCode() done while hidden
        // The caret is reset to the start after any highlighting.
        ScrollToTop();
    }
}
