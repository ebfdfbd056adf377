using System;

namespace App.Core.Domain;

/// <summary>Foto am Projekt oder am Termin.</summary>
public sealed class Photo : Entity
{
    /// <summary>
    /// Tells whether OwnerId refers to a project or an appointment.
    /// </summary>
    public PhotoOwner OwnerType { get; set; }
    public Guid OwnerId { get; set; }
    public string FileName { get; set; } = "";
    public string OriginalName { get; set; } = "";
}
