/*
 * Abstract base giving every entity a random Guid identity plus creation and update timestamps.
 */
namespace App.Core.Domain;

public abstract class Entity
{
    /// <summary>
    /// Each new instance draws a fresh Guid; the setter lets stored ids replace it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
