using System.Windows.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Meldung für die Startseite: eine Überschrift, ein kurzer Erklärtext und optional eine
/// Aktion, mit der die Nutzerin direkt dorthin springt.
/// </summary>
public sealed record StartHint(string Title, string Message, string? ActionText, ICommand? Action, bool IsWarning = true)
{
    /// <summary>
    /// Only the title is used wherever the hint is turned into text, so the message and action are
    /// not shown there.
    /// </summary>
    public override string ToString() => Title;
}
