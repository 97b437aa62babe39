/*
 * Reads the AudioCache records that match a predicate, either one or many, and creates or updates
 * single records.
 */
using System.Linq.Expressions;

namespace Headphone.Domain.SocketAnswerTool;

public interface IAudioCacheRepository
{
    Task<AudioCache?> FindOneAsync(Expression<Func<AudioCache, bool>> predicate);
    Task<IEnumerable<AudioCache>?> FindManyAsync(Expression<Func<AudioCache, bool>> predicate);
    Task<AudioCache> CreateAsync(AudioCache entity);
    Task<AudioCache> UpdateAsync(AudioCache entity);
}
