namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a change waiting to be sent to the server.
/// </summary>
public class SyncQueueItem
{
    /// <summary>
    /// Gets the unique identifier.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the operation (for example "Create", "Update" or "Delete").
    /// </summary>
    public string Operation { get; private set; } = null!;

    /// <summary>
    /// Gets the type of the changed entity.
    /// </summary>
    public string EntityType { get; private set; } = null!;

    /// <summary>
    /// Gets the id of the changed entity.
    /// </summary>
    public string EntityId { get; private set; } = null!;

    /// <summary>
    /// Gets how many times sending was attempted.
    /// </summary>
    public int AttemptCount { get; private set; }

    /// <summary>
    /// Gets when sending was last attempted.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private SyncQueueItem()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncQueueItem"/> class.
    /// </summary>
    public SyncQueueItem(Guid id, string operation, string entityType, string entityId)
    {
        Id = id;
        Operation = operation;
        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Records a sending attempt: the count rises and the time is stamped.
    /// </summary>
    public void MarkAttempt(DateTimeOffset attemptedAtUtc)
    {
        AttemptCount++;
        LastAttemptUtc = attemptedAtUtc;
    }
}
