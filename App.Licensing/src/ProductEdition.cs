namespace App.Licensing;

/// <summary>
/// The two tiers the product can be sold in.
/// </summary>
public enum ProductEdition
{
    /// <summary>
    /// Edition_Basic and Edition_Pro in LicenseTexts give the display names for these values.
    /// </summary>
    Basic,
    Pro
}
