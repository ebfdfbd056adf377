namespace App.Licensing;

/// Was das Produkt sich von der Lizenz merken muss: das Token, der
/// Testbeginn, und der Schutz gegen eine zurücklaufende Systemuhr.
public sealed record LicenseState
{
    /// <summary>
    /// The serialized token as stored; this record does not parse it.
    /// </summary>
    public string? Token { get; init; }

    /// Der erste Start — Anker der 30-Tage-Testphase.
    public DateOnly? TrialStart { get; init; }

    /// <summary>
    /// Latest time seen, used as the reference for EffectiveNow so that setting the clock back more
    /// than one day makes time stand still.
    /// </summary>
    public DateTimeOffset? LastSeen { get; init; }

    /// Letzter Abruf beim Server.
    public DateTimeOffset? LastRefresh { get; init; }

    /// Die letzte Antwort des Servers war ein Widerruf.
    public bool Revoked { get; init; }

    /// Ob beim Abruf der Gerätename mitgesendet wird — voreingestellt ja.
    public bool SendDeviceName { get; init; } = true;
}
