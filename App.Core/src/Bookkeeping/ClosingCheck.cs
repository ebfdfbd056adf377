/*
 * A check result pairing a level and message with an optional follow-up action.
 */
namespace App.Core.Bookkeeping;

public sealed record ClosingCheck(CheckLevel Level, string Message, CheckAction Action = CheckAction.None);
