using System.Text.Json.Serialization;

namespace App.Licensing;

/// Das Token, das der Server ausstellt — die Datenfelder der Lizenz.
public sealed record LicenseToken
{
    [JsonPropertyName("licenseId")] public required string LicenseId { get; init; }
    /// <summary>
    /// When the field is missing it defaults to "standard", which Editions.Parse maps to Basic.
    /// </summary>
    [JsonPropertyName("edition")] public string Edition { get; init; } = "standard";
    [JsonPropertyName("features")] public IReadOnlyList<string> Features { get; init; } = [];
    [JsonPropertyName("customerName")] public string? CustomerName { get; init; }
    /// <summary>
    /// ValidUntil is inclusive: the evaluator treats the token as expired only on the following
    /// day.
    /// </summary>
    [JsonPropertyName("validUntil")] public required DateOnly ValidUntil { get; init; }

    /// Bis wann das Produkt offline laufen darf.
    [JsonPropertyName("checkBy")] public required DateOnly CheckBy { get; init; }

    /// <summary>
    /// The fields marked required make deserialization fail when they are missing from the JSON.
    /// </summary>
    [JsonPropertyName("deviceHash")] public required string DeviceHash { get; init; }
    [JsonPropertyName("issuedAt")] public required DateTimeOffset IssuedAt { get; init; }
}
