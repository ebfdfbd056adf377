/*
 * Gives strongly typed access to the library's localized texts, which are resolved by key from a
 * ResourceManager bound to this type. Each property looks its string up again on every read, so a
 * change to Culture affects all later messages. When Culture is null, ResourceManager uses the
 * current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace App.Mail.Resources;

public static class MailTexts
{
    private static ResourceManager? s_resourceManager;
    public static ResourceManager ResourceManager
        => s_resourceManager ??= new ResourceManager(typeof(MailTexts));
    /// <summary>
    /// Setting this overrides the thread's UI culture for all lookups here; null restores the
    /// default.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// A default value guarantees a non-null result, and the attribute tells the compiler so.
    /// Without a default, a missing key yields null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(defaultValue))]
    internal static string? GetResourceString(string resourceKey, string? defaultValue = null)
        => ResourceManager.GetString(resourceKey, Culture) ?? defaultValue;

    /// <summary>
    /// No default is passed, so a key missing from the resources returns null here; the '!' only
    /// silences the compiler's nullability warning.
    /// </summary>
    public static string Error_NotConfigured => GetResourceString("Error_NotConfigured")!;
    public static string Error_Authentication => GetResourceString("Error_Authentication")!;
    public static string Error_Connect => GetResourceString("Error_Connect")!;
    public static string Error_Tls => GetResourceString("Error_Tls")!;
    public static string Error_Rejected => GetResourceString("Error_Rejected")!;
    public static string Error_RecipientInvalid => GetResourceString("Error_RecipientInvalid")!;
    public static string Error_Unknown => GetResourceString("Error_Unknown")!;
    public static string Error_TooLarge => GetResourceString("Error_TooLarge")!;
    public static string Test_Subject => GetResourceString("Test_Subject")!;
    public static string Test_Body => GetResourceString("Test_Body")!;
    public static string Hint_AppPassword => GetResourceString("Hint_AppPassword")!;
    public static string Hint_Microsoft => GetResourceString("Hint_Microsoft")!;
    public static string Hint_EnableSmtp => GetResourceString("Hint_EnableSmtp")!;
    public static string Preset_Other => GetResourceString("Preset_Other")!;
    public static string Hint_Gmail => GetResourceString("Hint_Gmail")!;
    public static string Hint_MicrosoftBlocked => GetResourceString("Hint_MicrosoftBlocked")!;
    public static string Hint_Gmx => GetResourceString("Hint_Gmx")!;
    public static string Hint_WebDe => GetResourceString("Hint_WebDe")!;
    public static string Hint_TOnline => GetResourceString("Hint_TOnline")!;
    public static string Hint_ICloud => GetResourceString("Hint_ICloud")!;
}
