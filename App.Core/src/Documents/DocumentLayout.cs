/*
 * Holds a document's visual settings as an immutable record: a template name from six string
 * constants, an accent colour, a logo position and a GiroCode flag.
 */
namespace App.Core.Documents;

public sealed record DocumentLayout
{
	public const string Classic = "classic";
	public const string Modern = "modern";
	public const string Compact = "compact";
	public const string Elegant = "elegant";
	public const string Bold = "bold";
	public const string Minimal = "minimal";

	public static readonly IReadOnlyList<string> AllTemplates = [Classic, Modern, Compact, Elegant, Bold, Minimal];

	/// <summary>
	/// One shared instance whose values are the property defaults, meaning classic template and
	/// GiroCode shown.
	/// </summary>
	public static readonly DocumentLayout Default = new();

	public string Template { get; init; } = Classic;
	public string AccentColor { get; init; } = "#1F4E79";
	public LogoPosition LogoPosition { get; init; }
	public bool ShowGiroCode { get; init; } = true;
}
