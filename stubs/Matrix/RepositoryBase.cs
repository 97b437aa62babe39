// Stand-in for the maker's shared library Matrix.Data (not served by any registry): a repository over
// one entity set of an EF Core context. Every create and update stamps updated_at, where the entity
// has it, with the local time.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Matrix.Data.EntityFrameworkCore;

public abstract class RepositoryBase<T> where T : class
{
    protected readonly DbContext r_DbContext;

    protected RepositoryBase(DbContext dbContext)
    {
        r_DbContext = dbContext;
    }

    public async Task<T?> FindOneAsync(Expression<Func<T, bool>> predicate)
    {
        return await r_DbContext.Set<T>().FirstOrDefaultAsync(predicate);
    }

    public async Task<IEnumerable<T>?> FindManyAsync(Expression<Func<T, bool>> predicate)
    {
        return await r_DbContext.Set<T>().Where(predicate).ToListAsync();
    }

    public async Task<T> CreateAsync(T entity)
    {
        Touch(r_DbContext.Add(entity));
        await r_DbContext.SaveChangesAsync();
        return entity;
    }

    public async Task<T> UpdateAsync(T entity)
    {
        Touch(r_DbContext.Update(entity));
        await r_DbContext.SaveChangesAsync();
        return entity;
    }

    static void Touch(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<T> entry)
    {
        if (entry.Metadata.FindProperty("updated_at") != null)
        {
            entry.Property("updated_at").CurrentValue = DateTime.Now;
        }
    }
}
