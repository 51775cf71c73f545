/*
 * Base for domain entities, giving each a typed Id that only derived classes can set.
 */
namespace Calritix.Ded.Domain.Common;

public abstract class Entity<TKey>
{
    public TKey Id { get; protected set; } = default!;
}
