/*
 * Defines generic data access for BaseEntity types keyed by an int Id. It covers single and batch
 * reads, writes and deletes, a read that bypasses tracked instances, an existence check, deletion
 * of related data and clearing of cached instances. Repository<TEntity, TContext> implements it
 * and saves after every write.
 */
using VALRELIO.Entities;

namespace GarlaDor.Repositories;

public interface IRepository<T> where T : BaseEntity
{
    Task<T?> GetByIdAsync(int id);
    Task<IEnumerable<T>> GetAllAsync();
    Task<IEnumerable<T>> GetAllFreshAsync();
    Task<T> AddAsync(T entity);
    Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities);
    Task UpdateAsync(T entity);
    Task UpdateRangeAsync(IEnumerable<T> entities);
    Task DeleteAsync(int id);
    Task DeleteRangeAsync(IEnumerable<int> ids);
    Task DeleteRelatedEntitiesAsync(int id);
    Task<bool> ExistsAsync(int id);
    void ClearCache();
}
