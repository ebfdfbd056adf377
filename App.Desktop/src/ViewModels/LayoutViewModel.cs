/*
 * Edits the document layout (template, accent colour and logo position) and keeps a rendered
 * sample invoice as its preview. LoadAsync reads the stored layout, the company profile and its
 * logo, fills the three properties and renders once. After that, each property change starts
 * another render through UpdatePreviewAsync. Current merges the edited values into the stored
 * layout, and SaveAsync writes that layout after checking the colour. _company also acts as the
 * switch for previews: while it is null, no render starts.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Settings;
using App.Data.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// The document layout: template, accent colour and logo position, stored as
/// <see cref="SettingKeys.DocumentLayout"/>, with a sample document rendered as preview.
/// </summary>
public sealed partial class LayoutViewModel(
    ISettingsStore settings, CompanyProfileService companies, IDocumentRenderer renderer) : EditorViewModel
{
    /// <summary>
    /// The last loaded or saved layout. Current copies it with `with`, so fields this page does not
    /// edit keep their stored values.
    /// </summary>
    private DocumentLayout _stored = DocumentLayout.Default;
    private CompanyProfile? _company;
    private byte[]? _logo;
    /// <summary>
    /// Counts render requests. Each render takes the next number, and only the newest one may set
    /// Preview.
    /// </summary>
    private int _previewVersion;

    public IReadOnlyList<Option<string>> Templates => Options.LayoutTemplates;

    public IReadOnlyList<Option<LogoPosition>> LogoPositions => Options.LogoPositions;

    [ObservableProperty] public partial string Template { get; set; } = DocumentLayout.Classic;
    [ObservableProperty] public partial string Color { get; set; } = DocumentLayout.Default.AccentColor;
    [ObservableProperty] public partial LogoPosition LogoPosition { get; set; }

    /// <summary>The first page of the sample document.</summary>
    [ObservableProperty] public partial ImageSource? Preview { get; set; }

    /// <summary>
    /// The returned task is not awaited, so a change to any of the three values just starts another
    /// render.
    /// </summary>
    partial void OnTemplateChanged(string value) => _ = UpdatePreviewAsync();
    partial void OnColorChanged(string value) => _ = UpdatePreviewAsync();
    partial void OnLogoPositionChanged(LogoPosition value) => _ = UpdatePreviewAsync();

    public async Task LoadAsync()
    {
        // Without a company no preview is rendered, so filling in the values below renders none.
        _company = null;
        _stored = await settings.GetAsync(SettingKeys.DocumentLayout, DocumentLayout.Default);
        var company = await companies.GetAsync();
        // A logo file that is gone only leaves the preview without a logo.
        _logo = companies.GetLogoPath(company) is { } path && File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        // The generated setters raise their change callbacks only when a value differs, so the
        // render at the end is still needed when the loaded values equal the current ones.
        Template = _stored.Template;
        Color = _stored.AccentColor;
        LogoPosition = _stored.LogoPosition;
        _company = company;
        ClearMessages();
        RememberSavedState();
        await UpdatePreviewAsync();
    }

    /// <summary>
    /// The state is built only from the three edited values, with Color untrimmed as typed.
    /// </summary>
    protected override string CurrentState() => StateOf(Template, Color, LogoPosition);

    /// <summary>
    /// Color is trimmed here and in the check below, so " #1A2B3C " is saved as "#1A2B3C".
    /// </summary>
    private DocumentLayout Current => _stored with { Template = Template, AccentColor = Color.Trim(), LogoPosition = LogoPosition };

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!IsHexColor(Color.Trim()))
        {
            ShowErrors([Strings.Layout_ColorInvalid]);
            return;
        }
        var layout = Current;
        // The layout is captured before the save, so _stored becomes exactly what was written.
        // Only when RunAsync reports success do _stored and the remembered state move on.
        if (await RunAsync(() => settings.SetAsync(SettingKeys.DocumentLayout, layout), Strings.Layout_Saved))
        {
            _stored = layout;
            RememberSavedState();
        }
    }

    /// <summary>
    /// Only the seven-character form passes: "#1a2B3c" is accepted, while "#abc" (length 4) and
    /// "1A2B3C4" (no leading #) fail.
    /// </summary>
    private static bool IsHexColor(string value) =>
        value is { Length: 7 } && value[0] == '#' && value[1..].All(Uri.IsHexDigit);

    /// <summary>Renders the sample off the UI thread; a failure is logged and keeps the old preview.</summary>
    private async Task UpdatePreviewAsync()
    {
        if (_company is not { } company)
        {
            return;
        }
        var model = SampleModel(company, _logo, Current);
        // Example: two quick edits start renders 1 and 2. If render 1 finishes last,
        // _previewVersion is already 2, so its pages are dropped.
        var version = ++_previewVersion;
        try
        {
            // Rendered at 60 dpi on a pool thread; only the first page is shown.
            var pages = await Task.Run(() => renderer.RenderPreview(model, 60));
            // A render started later (the user kept typing) wins over this one.
            if (pages.Count == 0 || version != _previewVersion)
            {
                return;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
            // unchangeable, which lets WPF use it from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(pages[0]);
            bitmap.EndInit();
            bitmap.Freeze();
            Preview = bitmap;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Layout preview failed");
        }
    }

    private static DocumentRenderModel SampleModel(CompanyProfile company, byte[]? logo, DocumentLayout layout)
    {
        // A fixed two-line invoice dated today: 12 m² at 85 and one flat-rate item at 45. Its
        // totals come from DocumentCalculator.
        var document = new Document
        {
            Type = DocumentType.Invoice,
            Number = Strings.Layout_SampleNumber,
            Date = DateOnly.FromDateTime(DateTime.Today),
            Subject = Strings.Layout_SampleSubject,
            IntroText = Strings.Layout_SampleSalutation,
            Lines =
            [
                new DocumentLine { Position = 1, ShortText = Strings.Layout_SampleLine1, Quantity = 12, UnitName = "m²", UnitCode = "MTK", UnitPrice = 85m },
                new DocumentLine { Position = 2, ShortText = Strings.Layout_SampleLine2, Quantity = 1, UnitName = "pauschal", UnitCode = "LS", UnitPrice = 45m },
            ],
        };
        return new DocumentRenderModel(document, DocumentCalculator.Calculate(document), company, null, logo, layout, IsDraft: false);
    }
}
