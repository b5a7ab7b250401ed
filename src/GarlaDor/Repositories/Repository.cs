/*
 * Implements IRepository on one DbContext. Each write calls SaveChangesAsync right away, and every
 * read and save except ExistsAsync runs through SqliteRetryHelper, so a busy or locked database is
 * retried. Batch methods loop over the single-entity methods. The context's change tracker is the
 * cache: GetAllFreshAsync and ClearCache detach tracked instances so that the next read comes from
 * the database.
 */
using GarlaDor.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VALRELIO.Entities;

namespace GarlaDor.Repositories;

/// <summary>
/// Generisches Repository über einem DbContext; jede schreibende Methode speichert sofort.
/// </summary>
public class Repository<TEntity, TContext> : IRepository<TEntity>
    where TEntity : BaseEntity
    where TContext : DbContext
{
    protected readonly TContext _context;
    protected readonly DbSet<TEntity> _dbSet;
    protected readonly ILogger _logger;

    public Repository(TContext context, ILogger<Repository<TEntity, TContext>>? logger)
    {
        _context = context;
        _dbSet = context.Set<TEntity>();
        // A missing logger is replaced by NullLogger, so the logging calls need no null checks.
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public virtual async Task<TEntity?> GetByIdAsync(int id)
    {
        // FindAsync returns an instance that is already tracked without querying the database, so
        // the result can be older than the stored row.
        return await SqliteRetryHelper.ExecuteWithRetryAsync(async () => await _dbSet.FindAsync(id), _logger);
    }

    public virtual async Task<IEnumerable<TEntity>> GetAllAsync()
    {
        return await SqliteRetryHelper.ExecuteWithRetryAsync(() => _dbSet.ToListAsync(), _logger);
    }

    public virtual async Task<IEnumerable<TEntity>> GetAllFreshAsync()
    {
        // Clear detaches every tracked entity of every type in this context, not only TEntity.
        _context.ChangeTracker.Clear();
        return await GetAllAsync();
    }

    public virtual async Task<TEntity> AddAsync(TEntity entity)
    {
        await _dbSet.AddAsync(entity);
        // Only the save is retried. The entity stays in the Added state until a save succeeds, so
        // a retry writes the same insert again.
        await SqliteRetryHelper.ExecuteWithRetryAsync(() => _context.SaveChangesAsync(), _logger);
        return entity;
    }

    public virtual async Task<IEnumerable<TEntity>> AddRangeAsync(IEnumerable<TEntity> entities)
    {
        var list = entities.ToList();
        await _dbSet.AddRangeAsync(list);
        await SqliteRetryHelper.ExecuteWithRetryAsync(() => _context.SaveChangesAsync(), _logger);
        // Returns the same instances that were passed in; EF Core fills in database-generated keys
        // during the save.
        return list;
    }

    public virtual async Task UpdateAsync(TEntity entity)
    {
        // This handles three cases. An untracked entity is attached with Update, which marks all
        // its properties as modified. When another instance with the same Id is tracked, its
        // values are copied onto the tracked one, because EF Core cannot track two instances with
        // the same key. When the same instance is already tracked, the save detects its changes.
        var tracked = _dbSet.Local.FirstOrDefault(e => e.Id == entity.Id);
        if (tracked == null)
        {
            _dbSet.Update(entity);
        }
        else if (!ReferenceEquals(tracked, entity))
        {
            _context.Entry(tracked).CurrentValues.SetValues(entity);
        }
        await SqliteRetryHelper.ExecuteWithRetryAsync(() => _context.SaveChangesAsync(), _logger);
    }

    public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities)
    {
        foreach (var entity in entities.ToList())
        {
            // Each entity is saved separately. If one fails, the rest are skipped, and the
            // entities saved before it stay saved.
            await UpdateAsync(entity);
        }
    }

    public virtual async Task DeleteAsync(int id)
    {
        // Lokal getrackte (ggf. veraltete) Instanz lösen, damit frisch aus der Datenbank gelöscht wird.
        var tracked = _dbSet.Local.FirstOrDefault(e => e.Id == id);
        if (tracked != null)
        {
            _context.Entry(tracked).State = EntityState.Detached;
        }

        // After the tracked instance is detached, FindAsync queries the database. An Id that does
        // not exist is ignored without an error.
        var entity = await _dbSet.FindAsync(id);
        if (entity != null)
        {
            _dbSet.Remove(entity);
            await SqliteRetryHelper.ExecuteWithRetryAsync(() => _context.SaveChangesAsync(), _logger);
        }
    }

    public virtual async Task DeleteRangeAsync(IEnumerable<int> ids)
    {
        foreach (var id in ids.ToList())
        {
            await DeleteAsync(id);
        }
    }

    /// <summary>
    /// This default does nothing; derived repositories can override it.
    /// </summary>
    public virtual Task DeleteRelatedEntitiesAsync(int id) => Task.CompletedTask;

    public virtual async Task<bool> ExistsAsync(int id)
    {
        // This query hits the database directly and is not retried.
        return await _dbSet.AnyAsync(e => e.Id == id);
    }

    /// <summary>Löst alle getrackten Instanzen dieses Typs, damit der nächste Zugriff frisch liest.</summary>
    public virtual void ClearCache()
    {
        // The entries are copied to a list first, because detaching changes the tracker while it
        // is being enumerated.
        foreach (var entry in _context.ChangeTracker.Entries<TEntity>().ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
