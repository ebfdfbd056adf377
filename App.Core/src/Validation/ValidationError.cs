namespace App.Core.Validation;

/// <summary>One failed check: the field it concerns and the message for the user.</summary>
public sealed record ValidationError(string Field, string Message);
