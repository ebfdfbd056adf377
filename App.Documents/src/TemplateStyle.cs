namespace App.Documents;

using App.Core.Documents;

/// <summary>
/// Visual style for generated documents: font sizes, row spacing, whether the header sits on a
/// band and how accented the tables are. The firm's accent colour is drawn on top. Unknown
/// templates simply use the classic simple layout.
/// </summary>
internal sealed record TemplateStyle(
    string Key,
    float FontSize,
    float SmallFontSize,
    float TitleFontSize,
    float RowPadding,
    bool HeaderBand,
    bool FilledTableHeader,
    bool ZebraRows)
{
    public const string Font = "Lato";
    public const string TextColor = "#202020";
    public const string MutedColor = "#666666";
    public const string LineColor = "#C8C8C8";
    public const string ZebraColor = "#F5F5F5";

    /// <summary>
    /// Always set by For, which has already validated it or swapped in a fallback, so renderers can
    /// use it as a colour as it stands.
    /// </summary>
    public required string Accent { get; init; }

    /// <summary>Where the firm's logo sits on document pages.</summary>
    public required LogoPosition LogoPosition { get; init; }

    /// <summary>Table rules and heading in black rather than the accent colour (the elegant look).</summary>
    public bool MonochromeLines { get; init; }

    /// <summary>Document titles in capital letters with a wide tracking (the elegant look).</summary>
    public bool UppercaseTitle { get; init; }

    /// <summary>Colour of table rules and total lines.</summary>
    public string RuleColor => MonochromeLines ? TextColor : Accent;

    /// <summary>Colour of document titles and section headings.</summary>
    public string HeadingColor => MonochromeLines ? TextColor : Accent;

    public static TemplateStyle For(DocumentLayout layout)
    {
        // Only a seven-character "#RRGGBB" value is accepted; a short form, a named colour or null
        // falls back to the default layout's accent.
        var accent = IsHexColor(layout.AccentColor) ? layout.AccentColor : DocumentLayout.Default.AccentColor;
        return layout.Template switch
        {
            // A bold banner across the header, a filled table header, roomy spacing.
            DocumentLayout.Modern => new TemplateStyle(DocumentLayout.Modern, 9.5f, 7.5f, 18, 4f, true, true, true) { Accent = accent, LogoPosition = layout.LogoPosition },
            // Sparse, narrow, compressed.
            DocumentLayout.Compact => new TemplateStyle(DocumentLayout.Compact, 8.5f, 7f, 14, 2f, false, false, false) { Accent = accent, LogoPosition = layout.LogoPosition },
            // Sparse, with roomy spacing; rules and headings in black, titles spaced out in capitals.
            DocumentLayout.Elegant => new TemplateStyle(DocumentLayout.Elegant, 10f, 7.5f, 17, 5f, false, false, false) { Accent = accent, LogoPosition = layout.LogoPosition, MonochromeLines = true, UppercaseTitle = true },
            // A heavy accent band behind the header and a filled table header.
            DocumentLayout.Bold => new TemplateStyle(DocumentLayout.Bold, 10.5f, 8f, 22, 4.5f, true, true, false) { Accent = accent, LogoPosition = layout.LogoPosition },
            // Graphite palette instead of the accent: text-dark rules, zebra rows.
            DocumentLayout.Minimal => new TemplateStyle(DocumentLayout.Minimal, 9.5f, 7.5f, 16, 3.5f, false, false, true) { Accent = TextColor, LogoPosition = layout.LogoPosition, MonochromeLines = true },
            _ => new TemplateStyle(DocumentLayout.Classic, 10f, 7.5f, 16, 3.5f, false, false, false) { Accent = accent, LogoPosition = layout.LogoPosition },
        };
    }

    /// <summary>
    /// Requires exactly '#' plus six hex digits of either case, so "#1a2B3c" passes while "#123" or
    /// "#1234567" fail.
    /// </summary>
    private static bool IsHexColor(string value) =>
        value is { Length: 7 } && value[0] == '#' && value.Substring(1).All(Uri.IsHexDigit);
}
