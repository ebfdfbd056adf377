using System;

namespace App.Core.Domain;

/// <summary>Foto am Projekt oder am Kunden.</summary>
public sealed class Photo : Entity
{
    /// <summary>
    /// Tells whether OwnerId refers to a project or a customer.
    /// </summary>
    public PhotoOwner OwnerType { get; set; }
    public Guid OwnerId { get; set; }
    public string FileName { get; set; } = "";
    public string OriginalName { get; set; } = "";
}
