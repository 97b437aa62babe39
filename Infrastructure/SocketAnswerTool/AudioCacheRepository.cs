/*
 * Persists AudioCache entities by handing the SQLite context to the generic repository base,
 * adding no queries of its own.
 */
using Headphone.Domain.SocketAnswerTool;
using Matrix.Data.EntityFrameworkCore;

namespace Headphone.Infrastructure.SocketAnswerTool;
public class AudioCacheRepository : RepositoryBase<AudioCache>, IAudioCacheRepository
{
    public AudioCacheRepository(HeadphoneSqliteDbContext dbContext) : base(dbContext)
    {
    }
}
