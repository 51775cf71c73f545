/*
 * Generic data access for one entity type. Reads go by id, fetch all, or take an expression
 * predicate. Only the add methods are asynchronous among the writes, and a separate
 * SaveChangesAsync returns an int.
 */
using System.Linq.Expressions;

namespace Calritix.Bvas.Core.Interfaces;

/// <summary>
/// Genel amaçlı repository arayüzü.
/// </summary>
public interface IRepository<TEntity> where TEntity : class
{
    Task<TEntity?> GetAsync(object id);

    Task<List<TEntity>> GetAllAsync();

    /// <summary>
    /// Takes an expression tree rather than a delegate, so a LINQ provider can translate the
    /// filter.
    /// </summary>
    Task<List<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate);

    Task AddAsync(TEntity entity);

    Task AddRangeAsync(IEnumerable<TEntity> entities);

    void Update(TEntity entity);

    void Remove(TEntity entity);

    void RemoveRange(IEnumerable<TEntity> entities);

    Task<int> SaveChangesAsync();
}
