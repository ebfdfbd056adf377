namespace App.Licensing;

/// <summary>
/// Remembers when the trial started.
/// </summary>
public interface ITrialMarker
{
    /// <summary>
    /// Null means no trial start has been recorded yet.
    /// </summary>
    DateOnly? Read();
    /// <summary>
    /// Stores only a calendar date, so trial length is counted in whole days.
    /// </summary>
    void Write(DateOnly start);
}
