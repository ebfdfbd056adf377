namespace App.Core.Domain;

/// <summary>Wem ein Foto zugeordnet ist.</summary>
public enum PhotoOwner { Project, Appointment }
